/*
 * Locates Group Policy storage under SYSVOL. Given a host name, the SYSVOL path is built as a UNC
 * share without touching the network; without one, it is read from the local Netlogon SysVol
 * registry value. GetPoliciesRootFolder then appends the domain folder chosen by
 * ResolveDomainFolderName, which looks for a Policies subfolder.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Belveza.Management.Windows
{
    public static class DomainTools
    {
        private const string NetlogonParametersRegistryPath = @"SYSTEM\CurrentControlSet\Services\Netlogon\Parameters";
        private const string SysVolValueName = "SysVol";
        private const string SysVolShareName = "SYSVOL";

        /// <summary>
        /// A supplied host name is used even outside Windows; only the registry lookup needs
        /// Windows. The registry value is returned as stored, without checking that the folder
        /// exists.
        /// </summary>
        public static string GetSysVolFolder(string? hostName = null)
        {
            if (!string.IsNullOrWhiteSpace(hostName))
            {
                return BuildSysVolUncPath(hostName);
            }

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("GetSysVolFolder needs an explicit host name outside Windows.");
            }

            using var key = Registry.LocalMachine.OpenSubKey(NetlogonParametersRegistryPath, writable: false)
                ?? throw new InvalidOperationException("The registry key HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Netlogon\\Parameters could not be opened.");

            var value = key.GetValue(SysVolValueName) as string;
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("The registry value HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Netlogon\\Parameters\\SysVol is missing or empty.");
            }

            return value;
        }

        /// <summary>
        /// For example, SYSVOL \\dc1\SYSVOL and domain folder corp.example give
        /// \\dc1\SYSVOL\corp.example.
        /// </summary>
        public static string GetPoliciesRootFolder(string? hostName = null)
        {
            var sysVolFolder = GetSysVolFolder(hostName);
            var domainFolder = ResolveDomainFolderName(sysVolFolder);
            return Path.Combine(sysVolFolder, domainFolder);
        }

        /// <summary>
        /// Tries in order: the configured domain name if it has a Policies subfolder; the single
        /// subfolder holding Policies when exactly one exists; the configured name even without
        /// Policies; otherwise an exception. A missing SYSVOL folder yields no candidates rather
        /// than an error.
        /// </summary>
        private static string ResolveDomainFolderName(string sysVolFolder)
        {
            if (string.IsNullOrWhiteSpace(sysVolFolder))
            {
                throw new ArgumentException("A SYSVOL folder path is required.", nameof(sysVolFolder));
            }

            var configuredDomainName = GetConfiguredDomainName();
            if (!string.IsNullOrWhiteSpace(configuredDomainName) && Directory.Exists(Path.Combine(sysVolFolder, configuredDomainName, "Policies")))
            {
                return configuredDomainName;
            }

            var domainDirectories = Directory.Exists(sysVolFolder)
                ? Directory.GetDirectories(sysVolFolder)
                    .Where(directoryPath => Directory.Exists(Path.Combine(directoryPath, "Policies")))
                    .Select(Path.GetFileName)
                    .Where(directoryName => !string.IsNullOrWhiteSpace(directoryName))
                    .Cast<string>()
                    .ToArray()
                : Array.Empty<string>();

            if (domainDirectories.Length == 1)
            {
                return domainDirectories[0];
            }

            if (!string.IsNullOrWhiteSpace(configuredDomainName))
            {
                return configuredDomainName;
            }

            throw new InvalidOperationException("The domain folder under '" + sysVolFolder + "' could not be determined. Specify PoliciesRootPath explicitly.");
        }

        /// <summary>
        /// USERDNSDOMAIN from the environment takes precedence over the machine's DNS domain from
        /// the network stack; returns null when neither is set.
        /// </summary>
        private static string? GetConfiguredDomainName()
        {
            var userDnsDomain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            if (!string.IsNullOrWhiteSpace(userDnsDomain))
            {
                return userDnsDomain.Trim();
            }

            try
            {
                var domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (!string.IsNullOrWhiteSpace(domainName))
                {
                    return domainName.Trim();
                }
            }
            catch
            {
                // Fall back to directory-based domain discovery when machine metadata is unavailable.
            }

            return null;
        }

        /// <summary>
        /// Leading backslashes are stripped before rebuilding, so dc1 and \\dc1 both give
        /// \\dc1\SYSVOL.
        /// </summary>
        private static string BuildSysVolUncPath(string hostName)
        {
            return @"\\" + hostName.Trim().TrimStart('\\') + "\\" + SysVolShareName;
        }
    }
}
