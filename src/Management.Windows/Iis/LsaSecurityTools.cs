/*
 * Reads and writes two LSA registry settings under HKEY_LOCAL_MACHINE: the DisableLoopbackCheck
 * DWORD in the Lsa key and the BackConnectionHostNames multi-string in its MSV1_0 subkey. Writes
 * create the key if it is missing. Reads tolerate a missing key or value. IsLoopbackCheckEnabled
 * combines both settings: a nonzero global flag wins, and otherwise the host counts as enabled
 * unless it appears in the list.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Belveza.Management.Windows;

public static class LsaSecurityTools
{
    private const string LsaRegistryPath = @"SYSTEM\CurrentControlSet\Control\Lsa";
    private const string Msv10RegistryPath = @"SYSTEM\CurrentControlSet\Control\Lsa\MSV1_0";
    private const string DisableLoopbackCheckValueName = "DisableLoopbackCheck";
    private const string BackConnectionHostNamesValueName = "BackConnectionHostNames";

    public static void DisableLoopbackCheckGlobally()
    {
        EnsureSupportedPlatform();

        using (RegistryKey key = OpenWritableLocalMachineSubKey(LsaRegistryPath))
        {
            // Has the same effect as SetLoopbackCheckEnabled(false).
            key.SetValue(DisableLoopbackCheckValueName, 1, RegistryValueKind.DWord);
        }
    }

    public static void SetLoopbackCheckEnabled(bool enabled)
    {
        EnsureSupportedPlatform();

        using (RegistryKey key = OpenWritableLocalMachineSubKey(LsaRegistryPath))
        {
            if (enabled)
            {
                // Enabling removes the value instead of writing 0, and does not throw if it is
                // already gone.
                key.DeleteValue(DisableLoopbackCheckValueName, throwOnMissingValue: false);
                return;
            }

            key.SetValue(DisableLoopbackCheckValueName, 1, RegistryValueKind.DWord);
        }
    }

    public static void SetBackConnectionHostNames(IEnumerable<string> hostNames)
    {
        EnsureSupportedPlatform();

        string[] normalizedHostNames = NormalizeHostNames(hostNames);
        using (RegistryKey key = OpenWritableLocalMachineSubKey(Msv10RegistryPath))
        {
            // An empty list deletes the value rather than storing an empty multi-string; otherwise
            // the stored list is replaced.
            if (normalizedHostNames.Length == 0)
            {
                key.DeleteValue(BackConnectionHostNamesValueName, throwOnMissingValue: false);
                return;
            }

            key.SetValue(BackConnectionHostNamesValueName, normalizedHostNames, RegistryValueKind.MultiString);
        }
    }

    public static void AppendBackConnectionHostNames(IEnumerable<string> hostNames)
    {
        EnsureSupportedPlatform();

        IReadOnlyList<string> existingHostNames = GetBackConnectionHostNames();
        // Existing names come first and duplicates are removed ignoring case, so existing ["a"]
        // plus ["A", "b"] gives ["a", "b"]. The read and the write are separate steps.
        SetBackConnectionHostNames(existingHostNames.Concat(NormalizeHostNames(hostNames)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    public static IReadOnlyList<string> GetBackConnectionHostNames()
    {
        EnsureSupportedPlatform();

        using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(Msv10RegistryPath, false))
        {
            // A missing key, a missing value, or a value that is not a multi-string all give an
            // empty list.
            return key?.GetValue(BackConnectionHostNamesValueName) as string[] ?? Array.Empty<string>();
        }
    }

    public static bool IsLoopbackCheckEnabled(string hostName)
    {
        if (string.IsNullOrWhiteSpace(hostName))
        {
            throw new ArgumentException("A host name is required.", nameof(hostName));
        }

        EnsureSupportedPlatform();

        using (RegistryKey? lsaKey = Registry.LocalMachine.OpenSubKey(LsaRegistryPath, false))
        {
            object? disableLoopbackCheckValue = lsaKey?.GetValue(DisableLoopbackCheckValueName);
            // Only a DWORD (read as int) that is nonzero disables the check for every host.
            if (disableLoopbackCheckValue is int disableLoopbackCheck && disableLoopbackCheck != 0)
            {
                return false;
            }
        }

        // The host is only trimmed; it is compared case-insensitively against the stored names.
        string normalizedHostName = hostName.Trim();
        return !GetBackConnectionHostNames().Contains(normalizedHostName, StringComparer.OrdinalIgnoreCase);
    }

    private static RegistryKey OpenWritableLocalMachineSubKey(string subKeyPath)
    {
        // CreateSubKey opens the key, creating it if it does not exist.
        RegistryKey? key = Registry.LocalMachine.CreateSubKey(subKeyPath, writable: true);
        if (key == null)
        {
            throw new InvalidOperationException("The registry key HKEY_LOCAL_MACHINE\\" + subKeyPath + " could not be opened.");
        }

        return key;
    }

    private static string[] NormalizeHostNames(IEnumerable<string> hostNames)
    {
        if (hostNames == null)
        {
            throw new ArgumentNullException(nameof(hostNames));
        }

        // Blank entries are dropped and names trimmed; among case-insensitive duplicates the first
        // is kept.
        return hostNames
            .Where(hostName => !string.IsNullOrWhiteSpace(hostName))
            .Select(hostName => hostName.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static void EnsureSupportedPlatform()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new PlatformNotSupportedException("LSA security registry operations are supported only on Windows.");
        }
    }
}
