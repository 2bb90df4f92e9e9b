/*
 * Manages Apache virtual-host sites on an existing Windows install. DiscoverLocalInstances queries
 * WMI for services whose executable is httpd.exe and derives each install root. EnsureSite writes
 * a per-host file under conf\extra and makes sure httpd.conf has a Listen line for the port and an
 * Include line for that file. It then restarts the service whose root matches, found through the
 * same discovery. Host names pass through NormalizeHostName everywhere, so file names, Include
 * lines and ServerName values share one trimmed, lower-case form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace Belveza.Management.Windows
{
    public static class ApacheUtils
    {
        /// <summary>
        /// Each WMI result is disposed after use. A service is kept only if httpd.exe appears in
        /// the executable part of its command line, not just in its arguments, and its root
        /// directory exists. The root comes from a -d argument when present, otherwise from the
        /// executable's location.
        /// </summary>
        public static ApacheInstanceInfo[] DiscoverLocalInstances()
        {
            EnsureSupportedPlatform();

            var instances = new List<ApacheInstanceInfo>();

            using var searcher = new ManagementObjectSearcher("SELECT Name, State, PathName FROM Win32_Service WHERE PathName IS NOT NULL");
            using var services = searcher.Get();

            foreach (ManagementBaseObject serviceObject in services)
            {
                using (serviceObject)
                {
                    var pathName = serviceObject["PathName"] as string;
                    if (string.IsNullOrWhiteSpace(pathName) || !ContainsIgnoreCase(pathName, "httpd.exe"))
                    {
                        continue;
                    }

                    var (executablePath, arguments) = SplitCommandLine(pathName);
                    if (!ContainsIgnoreCase(executablePath, "httpd.exe"))
                    {
                        continue;
                    }

                    var apacheRoot = ExtractServerRootArgument(arguments) ?? InferApacheRootFromExePath(executablePath);
                    if (string.IsNullOrWhiteSpace(apacheRoot) || !Directory.Exists(apacheRoot))
                    {
                        continue;
                    }

                    var normalizedRoot = Path.GetFullPath(apacheRoot);
                    instances.Add(new ApacheInstanceInfo
                    {
                        ServiceName = (string)(serviceObject["Name"] ?? string.Empty),
                        ServiceStatus = (string)(serviceObject["State"] ?? string.Empty),
                        ApacheRoot = normalizedRoot,
                        HttpdExePath = executablePath,
                        ConfFilePath = GetHttpdConfPath(normalizedRoot)
                    });
                }
            }

            return instances.ToArray();
        }

        /// <summary>
        /// Returns the sites folder under the full root joined with the normalized host; for
        /// example, root C:\Apache and host Example.com give C:\Apache\sites\example.com.
        /// </summary>
        public static string GetDefaultSiteDirectory(string apacheRoot, string hostName)
        {
            if (string.IsNullOrWhiteSpace(apacheRoot))
            {
                throw new ArgumentException("An Apache root directory is required.", nameof(apacheRoot));
            }

            return Path.Combine(Path.GetFullPath(apacheRoot.Trim()), "sites", NormalizeHostName(hostName));
        }

        /// <summary>
        /// A site counts as existing when its vhost file is present; the Include line in httpd.conf
        /// is not consulted.
        /// </summary>
        public static bool SiteExists(string apacheRoot, string hostName)
        {
            if (string.IsNullOrWhiteSpace(apacheRoot))
            {
                throw new ArgumentException("An Apache root directory is required.", nameof(apacheRoot));
            }

            return File.Exists(GetVhostConfigPath(Path.GetFullPath(apacheRoot.Trim()), NormalizeHostName(hostName)));
        }

        /// <summary>
        /// Looks only for the module file under modules; whether httpd.conf loads it is not
        /// examined.
        /// </summary>
        public static bool IsFcgidModuleInstalled(string apacheRoot)
        {
            if (string.IsNullOrWhiteSpace(apacheRoot))
            {
                throw new ArgumentException("An Apache root directory is required.", nameof(apacheRoot));
            }

            return File.Exists(Path.Combine(Path.GetFullPath(apacheRoot.Trim()), "modules", "mod_fcgid.so"));
        }

        /// <summary>
        /// Steps run in order: create the document folder, overwrite the vhost file, add the Listen
        /// line, add the Include line, then restart. Repeating a call with the same inputs changes
        /// nothing, because the vhost file is rewritten and EnsureIncludeLine skips lines already
        /// present. A new port for the same host rewrites the vhost and adds a further Listen line
        /// beside the old one.
        /// </summary>
        public static ApacheSiteResult EnsureSite(ApacheSiteOptions options)
        {
            if (options is null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            EnsureSupportedPlatform();

            if (string.IsNullOrWhiteSpace(options.ApacheRoot))
            {
                throw new ArgumentException("An Apache root directory is required.", nameof(options));
            }

            var apacheRoot = Path.GetFullPath(options.ApacheRoot.Trim());
            var hostName = NormalizeHostName(options.HostName);
            var directoryPath = Path.GetFullPath(string.IsNullOrWhiteSpace(options.DirectoryPath)
                ? GetDefaultSiteDirectory(apacheRoot, hostName)
                : options.DirectoryPath.Trim());

            // A zero or negative port falls back to 80.
            var port = options.Port <= 0 ? 80 : options.Port;
            var httpdConfPath = GetHttpdConfPath(apacheRoot);

            // Checked before any folder or file is created, so a wrong root leaves nothing behind.
            if (!File.Exists(httpdConfPath))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "httpd.conf was not found under '{0}'.", apacheRoot));
            }

            Directory.CreateDirectory(directoryPath);

            var vhostConfigPath = GetVhostConfigPath(apacheRoot, hostName);
            Directory.CreateDirectory(Path.GetDirectoryName(vhostConfigPath)!);
            File.WriteAllText(vhostConfigPath, BuildVirtualHostBlock(hostName, directoryPath, port));

            EnsureIncludeLine(httpdConfPath, "Listen " + port.ToString(CultureInfo.InvariantCulture));
            EnsureIncludeLine(httpdConfPath, BuildIncludeLine(hostName));

            var serviceRestarted = TryRestartMatchingService(apacheRoot);

            return new ApacheSiteResult
            {
                HostName = hostName,
                DirectoryPath = directoryPath,
                Port = port,
                ConfigFilePath = vhostConfigPath,
                ServiceRestarted = serviceRestarted
            };
        }

        /// <summary>
        /// Example: host a.test, folder C:\sites\a and port 8080 give a VirtualHost *:8080 block
        /// with ServerName a.test and DocumentRoot "C:/sites/a", each line ended by
        /// Environment.NewLine.
        /// </summary>
        private static string BuildVirtualHostBlock(string hostName, string directoryPath, int port)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "<VirtualHost *:{0}>{1}    ServerName {2}{1}    DocumentRoot \"{3}\"{1}</VirtualHost>{1}",
                port, Environment.NewLine, hostName, directoryPath.Replace('\\', '/'));
        }

        /// <summary>
        /// The relative path resolves against ServerRoot and names the same file GetVhostConfigPath
        /// writes.
        /// </summary>
        private static string BuildIncludeLine(string hostName)
        {
            return "Include conf/extra/vhost-" + hostName + ".conf";
        }

        /// <summary>
        /// Matching ignores surrounding whitespace and case, so an existing line "  listen 8080 "
        /// counts as present. A missing line is appended at the end of the file. EnsureSite uses
        /// this for both Include and Listen lines.
        /// </summary>
        internal static void EnsureIncludeLine(string httpdConfPath, string includeLine)
        {
            var lines = File.ReadAllLines(httpdConfPath).ToList();

            if (lines.Any(line => line.Trim().Equals(includeLine, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            lines.Add(includeLine);
            File.WriteAllLines(httpdConfPath, lines);
        }

        /// <summary>
        /// Picks the first discovered instance whose normalized root equals this root, ignoring
        /// case. Only a running service is restarted, with up to 15 seconds allowed for the stop
        /// and 15 for the start. A missing or stopped service, or any exception including a wait
        /// timeout, yields false, so a failed restart never fails site creation.
        /// </summary>
        private static bool TryRestartMatchingService(string apacheRoot)
        {
            var instance = DiscoverLocalInstances().FirstOrDefault(i =>
                string.Equals(i.ApacheRoot, apacheRoot, StringComparison.OrdinalIgnoreCase));

            if (instance is null)
            {
                return false;
            }

            try
            {
                using var controller = new ServiceController(instance.ServiceName);
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    return false;
                }

                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A quoted command line such as "C:\Apache\bin\httpd.exe" -k runservice splits into the
        /// path and -k runservice. Unquoted, the split is at the first space, so an unquoted path
        /// containing spaces is cut there. With no space at all, the whole line is the path and the
        /// arguments are null.
        /// </summary>
        private static (string ExecutablePath, string? Arguments) SplitCommandLine(string commandLine)
        {
            commandLine = commandLine.Trim();

            if (commandLine.StartsWith("\"", StringComparison.Ordinal))
            {
                var closingQuote = commandLine.IndexOf('"', 1);
                if (closingQuote > 0)
                {
                    var executablePath = commandLine.Substring(1, closingQuote - 1);
                    var arguments = commandLine.Substring(closingQuote + 1).Trim();
                    return (executablePath, arguments);
                }
            }

            var spaceIndex = commandLine.IndexOf(' ');
            if (spaceIndex >= 0)
            {
                return (commandLine.Substring(0, spaceIndex), commandLine.Substring(spaceIndex + 1).Trim());
            }

            return (commandLine, null);
        }

        /// <summary>
        /// Takes the value after -d and prefers the quoted form: -d "C:\My Apache" gives C:\My
        /// Apache through group 1, and -d C:\Apache gives C:\Apache through group 2.
        /// </summary>
        private static string? ExtractServerRootArgument(string? arguments)
        {
            if (string.IsNullOrWhiteSpace(arguments))
            {
                return null;
            }

            var match = Regex.Match(arguments, "-d\\s+\"([^\"]+)\"|-d\\s+(\\S+)");
            if (!match.Success)
            {
                return null;
            }

            return match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        }

        /// <summary>
        /// C:\Apache\bin\httpd.exe gives C:\Apache; an executable outside a bin folder gives its
        /// own folder.
        /// </summary>
        private static string? InferApacheRootFromExePath(string exePath)
        {
            var directory = Path.GetDirectoryName(exePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return null;
            }

            var trimmed = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Path.GetFileName(trimmed).Equals("bin", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }

            return Path.GetDirectoryName(trimmed);
        }

        private static string GetVhostConfigPath(string apacheRoot, string hostName)
        {
            return Path.Combine(apacheRoot, "conf", "extra", "vhost-" + hostName + ".conf");
        }

        private static string GetHttpdConfPath(string apacheRoot)
        {
            return Path.Combine(apacheRoot, "conf", "httpd.conf");
        }

        private static string NormalizeHostName(string hostName)
        {
            if (string.IsNullOrWhiteSpace(hostName))
            {
                throw new ArgumentException("A host name is required.", nameof(hostName));
            }

            return hostName.Trim().Trim('.').ToLowerInvariant();
        }

        private static bool ContainsIgnoreCase(string value, string expected)
        {
            return value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void EnsureSupportedPlatform()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("Apache management is supported only on Windows.");
            }
        }
    }
}
