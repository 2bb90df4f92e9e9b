/*
 * Finds, downloads and silently installs OpenVPN through Windows Installer, then reports what
 * changed. Install checks its arguments, uses either a caller-supplied MSI or one streamed into a
 * per-call temporary file by the shared HttpClient, checks the package signature, and runs msiexec
 * under a timeout. Before and after the run it reads the HKLM uninstall entries through
 * FindOpenVpnProduct to fill the result's before and after versions and the install path. The exit
 * code is classified by IsRebootRequired, IsSuccessExitCode and DescribeExitCode. A downloaded MSI
 * is deleted in a finally block whether the install succeeds, fails or times out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Belveza.Management.Windows
{
    /// <summary>
    /// Provides helpers for downloading and installing OpenVPN on Windows.
    /// </summary>
    public static class OpenVPNInstaller
    {
        /// <summary>
        /// One client is created when the type initializes and reused for every download, so its
        /// User-Agent header is set only once.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();

        /// <summary>
        /// Gets the display version of the installed OpenVPN product.
        /// </summary>
        /// <returns>The installed version or <see langword="null"/>.</returns>
        public static string? GetInstalledVersion()
        {
            // Each call rescans the registry, so the value reflects the current machine state and
            // is null when no entry's display name contains "OpenVPN".
            return FindOpenVpnProduct()?.DisplayVersion;
        }

        /// <summary>
        /// Gets the installation location reported by Windows Installer.
        /// </summary>
        /// <returns>The installation directory or <see langword="null"/>.</returns>
        public static string? GetInstallPath()
        {
            return FindOpenVpnProduct()?.InstallLocation;
        }

        /// <summary>
        /// Installs OpenVPN using <c>msiexec</c>.
        /// </summary>
        /// <param name="options">Installation options.</param>
        /// <returns>Installation result.</returns>
        public static OpenVpnInstallationResult Install(OpenVpnInstallerOptions options)
        {
            // Every argument and platform check runs before anything is downloaded or started, so
            // bad input fails without leaving temporary files.
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            EnsureSupportedPlatform();

            if (options.TimeoutMinutes <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(options), "TimeoutMinutes must be greater than zero.");
            }

            // This snapshot is taken before msiexec runs; it is compared with the post-install
            // version further down.
            string? installedVersion = GetInstalledVersion();
            OpenVpnInstallationResult result = new OpenVpnInstallationResult()
            {
                VersionBefore = installedVersion,
                DownloadUrl = options.DownloadUrl.ToString(),
            };

            bool msiDownloaded = false;
            string msiPath = string.Empty;

            // A blank MsiPath means download from DownloadUrl; only then is msiDownloaded set,
            // which limits the cleanup in finally to files this method created.
            if (string.IsNullOrWhiteSpace(options.MsiPath))
            {
                msiPath = DownloadMsi(options.DownloadUrl);
                msiDownloaded = true;
            }
            else
            {
                msiPath = Path.GetFullPath(options.MsiPath.Trim());
                if (!File.Exists(msiPath))
                {
                    throw new FileNotFoundException("The OpenVPN MSI file was not found.", msiPath);
                }
            }

            result.SourceMsiPath = msiPath;

            try
            {
                // This also runs for caller-supplied files, so a non-MSI file is rejected before
                // msiexec is started.
                EnsureMsiFile(msiPath);

                int exitCode = RunMsi(msiPath, options.NoReboot, options.TimeoutMinutes);
                result.ExitCode = exitCode;
                result.RebootRequired = IsRebootRequired(exitCode);

                OpenVpnProductInfo? installedProduct = FindOpenVpnProduct();
                result.VersionAfter = installedProduct?.DisplayVersion;
                result.InstallPath = installedProduct?.InstallLocation;
                // AlreadyInstalled is true only when a version existed beforehand and is
                // unchanged, compared case-insensitively: "3.4.2" before and "3.4.2" after gives
                // true, while null before gives false even if a version now exists.
                result.AlreadyInstalled = string.Equals(
                    installedVersion,
                    result.VersionAfter,
                    StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(installedVersion);

                // On failure the populated result is not returned; the caller gets only the
                // exception, whose message includes the exit code description.
                if (!IsSuccessExitCode(exitCode))
                {
                    throw new InvalidOperationException(
                        "The OpenVPN installation failed. " + DescribeExitCode(exitCode));
                }

                return result;
            }
            finally
            {
                // Runs after a return or an exception, including a timeout, so a downloaded
                // installer never outlives the call; a caller's own MSI is left alone.
                if (msiDownloaded && File.Exists(msiPath))
                {
                    File.Delete(msiPath);
                    TryCleanupTempFolder();
                }
            }
        }

        /// <summary>
        /// Determines whether the given Windows Installer exit code indicates success,
        /// including success-with-reboot codes.
        /// </summary>
        /// <param name="exitCode">Windows Installer exit code.</param>
        /// <returns><see langword="true"/> if the exit code indicates success.</returns>
        public static bool IsSuccessExitCode(int exitCode)
        {
            // Codes 1641, 3010 and 3011 count as success, so a reboot-pending install does not
            // throw in Install.
            return exitCode == 0 || IsRebootRequired(exitCode);
        }

        /// <summary>
        /// Determines whether the given Windows Installer exit code requires a restart.
        /// </summary>
        /// <param name="exitCode">Windows Installer exit code.</param>
        /// <returns><see langword="true"/> when a restart is required.</returns>
        public static bool IsRebootRequired(int exitCode)
        {
            return exitCode == 1641 || exitCode == 3010 || exitCode == 3011;
        }

        /// <summary>
        /// Returns a human-readable description for a Windows Installer exit code.
        /// </summary>
        /// <param name="exitCode">Windows Installer exit code.</param>
        /// <returns>Human-readable description.</returns>
        public static string DescribeExitCode(int exitCode)
        {
            switch (exitCode)
            {
                case 0:
                    return "The installation completed successfully.";
                case 3010:
                case 3011:
                    return "The installation completed, but a system restart is required.";
                case 1641:
                    return "The installation completed, and the installer has started a system restart.";
                case 1602:
                    return "The installation was canceled by the user.";
                case 1603:
                    return "The Windows Installer reported a fatal error during installation. " +
                           "Run the installer elevated or check the MSI package.";
                case 1618:
                    return "Another installation is already in progress. Wait for it to finish and try again.";
                case 1619:
                    return "The MSI package could not be opened or is not a valid Windows Installer package.";
                case 1622:
                    return "Error opening the Windows Installer log file.";
                case 1623:
                    return "The installation language is not supported by the MSI package.";
                case 1635:
                    return "The MSI package could not be opened because it is missing or invalid.";
                default:
                    // Any code not listed, such as 1605, falls back to a generic message that
                    // includes the number.
                    return $"The Windows Installer returned exit code {exitCode}.";
            }
        }

        private static int RunMsi(string msiPath, bool noReboot, int timeoutMinutes)
        {
            // For "C:\t\a.msi" with noReboot this yields /i "C:\t\a.msi" /qn /norestart, a fully
            // silent install.
            string arguments = "/i \"" + msiPath + "\" /qn";
            if (noReboot)
            {
                arguments += " /norestart";
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "msiexec.exe";
            startInfo.Arguments = arguments;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            using (Process? process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    throw new InvalidOperationException("Failed to start Windows Installer (msiexec.exe).");
                }

                // Minutes are converted to milliseconds, so 5 becomes 300000. Convert.ToInt32
                // throws OverflowException above int.MaxValue milliseconds, which is roughly 35791
                // minutes.
                int timeoutMilliseconds = Convert.ToInt32(TimeSpan.FromMinutes(timeoutMinutes).TotalMilliseconds);
                if (!process.WaitForExit(timeoutMilliseconds))
                {
                    try
                    {
                        // After a kill, TimeoutException is thrown rather than an exit code being
                        // returned, and the finally block in Install still removes a downloaded
                        // file.
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // Process may have already exited.
                    }

                    throw new TimeoutException($"The OpenVPN installation did not complete within {timeoutMinutes} minute(s).");
                }

                return process.ExitCode;
            }
        }

        private static string DownloadMsi(Uri downloadUrl)
        {
            // Every download goes into a shared subfolder under the user temp path. The GUID "N"
            // format gives each call its own 32-hex-digit file name, so concurrent calls never
            // write to the same file.
            string tempFolder = Path.Combine(Path.GetTempPath(), "Belveza.Management.Windows", "openvpn");
            Directory.CreateDirectory(tempFolder);
            string msiPath = Path.Combine(tempFolder, $"openvpn-connect-{Guid.NewGuid():N}.msi");

            try
            {
                // ResponseHeadersRead lets the body be copied straight to disk as a stream instead
                // of being buffered in memory; a non-success status throws before the file is
                // created.
                using (HttpResponseMessage response = HttpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();

                    using (Stream contentStream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (FileStream fileStream = File.Create(msiPath))
                    {
                        contentStream.CopyTo(fileStream);
                    }
                }
            }
            catch
            {
                // Removes the partial file and possibly the now-empty folder, then rethrows the
                // original exception unchanged.
                File.Delete(msiPath);
                TryCleanupTempFolder();
                throw;
            }

            return msiPath;
        }

        private static void TryCleanupTempFolder()
        {
            try
            {
                string tempFolder = Path.Combine(Path.GetTempPath(), "Belveza.Management.Windows", "openvpn");
                // The folder is removed only when it is empty, so files belonging to another
                // in-flight download keep it in place. The parent folder is never deleted.
                if (Directory.Exists(tempFolder) && !Directory.EnumerateFileSystemEntries(tempFolder).Any())
                {
                    Directory.Delete(tempFolder);
                }
            }
            catch (IOException)
            {
                // Ignore cleanup failures; the temporary installer can remain in place.
            }
            catch (UnauthorizedAccessException)
            {
                // Ignore cleanup failures; the temporary installer can remain in place.
            }
        }

        private static void EnsureMsiFile(string msiPath)
        {
            if (!File.Exists(msiPath))
            {
                throw new FileNotFoundException("The OpenVPN MSI file was not found.", msiPath);
            }

            using (FileStream stream = File.OpenRead(msiPath))
            {
                // Files shorter than the signature are rejected before reading. The first eight
                // bytes must then equal the fixed signature exactly; a short read or any
                // mismatched byte raises InvalidDataException.
                if (stream.Length < 8)
                {
                    throw new InvalidDataException($"The file '{msiPath}' is not a valid Windows Installer package.");
                }

                byte[] header = new byte[8];
                if (stream.Read(header, 0, header.Length) < header.Length ||
                    header[0] != 0xD0 || header[1] != 0xCF || header[2] != 0x11 || header[3] != 0xE0 ||
                    header[4] != 0xA1 || header[5] != 0xB1 || header[6] != 0x1A || header[7] != 0xE1)
                {
                    throw new InvalidDataException($"The file '{msiPath}' is not a valid Windows Installer package (missing OLE header).");
                }
            }
        }

        private static OpenVpnProductInfo? FindOpenVpnProduct()
        {
            EnsureSupportedPlatform();
            List<OpenVpnProductInfo> candidates = new List<OpenVpnProductInfo>();

            // Both the native and the WOW6432Node uninstall roots are scanned, so 32-bit and
            // 64-bit installs are both found; a missing root is skipped.
            string[] registryRoots =
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            };

            foreach (string rootPath in registryRoots)
            {
                using (RegistryKey? rootKey = Registry.LocalMachine.OpenSubKey(rootPath))
                {
                    if (rootKey == null)
                    {
                        continue;
                    }

                    foreach (string subKeyName in rootKey.GetSubKeyNames())
                    {
                        using (RegistryKey? productKey = rootKey.OpenSubKey(subKeyName))
                        {
                            if (productKey == null)
                            {
                                continue;
                            }

                            // Entries with no string DisplayName, or one without "OpenVPN" in any
                            // casing, are ignored.
                            string? displayName = productKey.GetValue("DisplayName") as string;
                            if (string.IsNullOrWhiteSpace(displayName) ||
                                displayName.IndexOf("OpenVPN", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }

                            candidates.Add(new OpenVpnProductInfo()
                            {
                                DisplayName = displayName,
                                DisplayVersion = productKey.GetValue("DisplayVersion") as string,
                                InstallLocation = productKey.GetValue("InstallLocation") as string,
                            });
                        }
                    }
                }
            }

            // Names containing "Connect" rank first, then names in descending order. Given
            // "OpenVPN 2.6.8" and "OpenVPN Connect", the Connect entry is chosen. No candidates
            // yields null.
            return candidates
                .OrderByDescending(candidate => candidate.DisplayName.IndexOf("Connect", StringComparison.OrdinalIgnoreCase) >= 0)
                .ThenByDescending(candidate => candidate.DisplayName)
                .FirstOrDefault();
        }

        private static void EnsureSupportedPlatform()
        {
            // The check runs in Install and in every registry lookup, so non-Windows callers get
            // PlatformNotSupportedException instead of a registry failure.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("OpenVPN installation is supported only on Windows.");
            }
        }

        private static HttpClient CreateHttpClient()
        {
            HttpClient httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Belveza.Management.Windows/1.0");
            return httpClient;
        }

        private sealed class OpenVpnProductInfo
        {
            public string DisplayName { get; set; } = string.Empty;
            public string? DisplayVersion { get; set; }
            public string? InstallLocation { get; set; }
        }
    }
}
