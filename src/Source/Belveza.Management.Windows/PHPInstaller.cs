/*
 * Installs PHP for Windows and, on request, registers it as a FastCGI handler in IIS, in Apache
 * through mod_fcgid, or in both. Install checks the platform, the options and each requested web
 * server's prerequisites before touching the network or disk. It then fetches the downloads page
 * and picks a build with ParseLatestWindowsZipDownload. The ZIP is downloaded into a per-call temp
 * folder and extracted into the install path, php.ini is seeded, and the IIS and Apache steps run
 * last, in that order. The class holds no state besides the compiled file-name regex, which only
 * the parser uses.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Belveza.Management.Windows
{
    /// <summary>
    /// Provides helpers for installing PHP on Windows and wiring it to IIS or Apache through FastCGI.
    /// </summary>
    public static class PHPInstaller
    {
        /// <summary>
        /// Matches a bare ZIP file name: group 1 is the version, group 2 is the optional "nts-"
        /// marker, group 3 is the vc/vs compiler tag and group 4 is the architecture. For example,
        /// "php-8.4.1-nts-Win32-vs17-x64.zip" yields 8.4.1, nts-, vs17 and x64. Debug and devel
        /// packs such as "php-debug-pack-8.4.1-..." fail because the text after "php-" must start
        /// with digits or dots.
        /// </summary>
        private static readonly Regex WindowsZipFileNameRegex = new Regex(
            @"^php-([\d.]+)-(nts-)?Win32-(v[cs]\d+)-(x64|x86)\.zip$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Finds the first PHP Windows build of the given architecture and thread safety on a downloads page.
        /// </summary>
        /// <param name="html">The HTML of the PHP for Windows downloads page.</param>
        /// <param name="architecture">The architecture, <c>x64</c> or <c>x86</c>.</param>
        /// <param name="threadSafe">Whether the thread-safe build is wanted.</param>
        /// <returns>The release metadata of the matching ZIP.</returns>
        public static PhpDownloadInfo ParseLatestWindowsZipDownload(string html, string architecture = "x64", bool threadSafe = false)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                throw new ArgumentException("The PHP downloads page HTML must not be empty.", nameof(html));
            }

            if (string.IsNullOrWhiteSpace(architecture))
            {
                throw new ArgumentException("An architecture is required.", nameof(architecture));
            }

            string normalizedArchitecture = architecture.Trim();
            HtmlDocument document = new HtmlDocument();
            document.LoadHtml(html);

            // Links are tried in document order, and the first acceptable one is returned without
            // comparing versions, so "latest" depends on the page listing newer builds first.
            // SelectNodes returns null when no link exists, so the fallback turns that case into
            // an empty loop and the not-found exception.
            foreach (HtmlNode link in document.DocumentNode.SelectNodes("//a[@href]") ?? Enumerable.Empty<HtmlNode>())
            {
                string href = link.GetAttributeValue("href", string.Empty);
                // Only the part after the last '/' or '\' is matched. When the href has neither,
                // LastIndexOfAny gives -1, and +1 makes the whole href the file name.
                Match match = WindowsZipFileNameRegex.Match(href.Substring(href.LastIndexOfAny(new[] { '/', '\\' }) + 1));
                // A build is skipped when the presence of the "nts-" marker equals threadSafe: a
                // thread-safe request rejects NTS names, and a non-thread-safe request rejects
                // names without the marker. The architecture is compared case-insensitively, so
                // "X86" matches an x86 file.
                if (!match.Success ||
                    match.Groups[2].Success == threadSafe ||
                    !string.Equals(match.Groups[4].Value, normalizedArchitecture, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Architecture is copied from the href as written, not from the argument. Relative
                // hrefs, with or without a leading slash, resolve against the site root, and
                // absolute hrefs are kept unchanged.
                return new PhpDownloadInfo()
                {
                    Version = match.Groups[1].Value,
                    Architecture = match.Groups[4].Value,
                    ThreadSafe = threadSafe,
                    DownloadUrl = new Uri(new Uri("https://windows.php.net/"), href).ToString(),
                    Compiler = match.Groups[3].Value,
                };
            }

            throw new InvalidOperationException(string.Format(
                CultureInfo.InvariantCulture,
                "No PHP Windows ZIP download matching architecture '{0}' ({1}) was found.",
                normalizedArchitecture,
                threadSafe ? "Thread Safe" : "Non Thread Safe"));
        }

        /// <summary>
        /// Downloads and extracts PHP, creates php.ini and configures IIS and/or Apache FastCGI.
        /// </summary>
        /// <param name="options">Installation options.</param>
        /// <returns>Installation result.</returns>
        public static PhpInstallationResult Install(PhpInstallerOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // The platform check comes before every option check, so on a non-Windows host even
            // invalid options produce PlatformNotSupportedException.
            EnsureSupportedPlatform();

            if (string.IsNullOrWhiteSpace(options.InstallPath))
            {
                throw new ArgumentException("An install path is required.", nameof(options));
            }

            if (options.MaxRequests <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(options), "MaxRequests must be greater than zero.");
            }

            // The architecture is lower-cased here. Both the parser's comparison and the regex
            // ignore case, and only x64 and x86 pass.
            string architecture = (options.Architecture ?? string.Empty).Trim().ToLowerInvariant();
            if (architecture != "x64" && architecture != "x86")
            {
                throw new ArgumentException("Architecture must be x64 or x86.", nameof(options));
            }

            // Both web-server prerequisites are checked before anything is downloaded, so a
            // missing FastCGI module or mod_fcgid fails without leaving files behind.
            if (options.ConfigureIisFastCgi && !IsIisFastCgiEnabled())
            {
                throw new InvalidOperationException("IIS FastCGI is not installed. Install the IIS CGI feature before configuring PHP for IIS.");
            }

            string apacheRoot = string.Empty;
            if (options.ConfigureApacheFastCgi)
            {
                if (string.IsNullOrWhiteSpace(options.ApacheRoot) ||
                    !File.Exists(Path.Combine(options.ApacheRoot.Trim(), "conf", "httpd.conf")))
                {
                    throw new InvalidOperationException("An Apache root with conf\\httpd.conf is required to configure Apache FastCGI.");
                }

                // Existence is checked on the trimmed root, while the full path is stored for
                // later use. That full path is what the Apache configuration step writes under.
                apacheRoot = Path.GetFullPath(options.ApacheRoot.Trim());
                if (!ApacheUtils.IsFcgidModuleInstalled(apacheRoot))
                {
                    throw new InvalidOperationException($"mod_fcgid is missing: modules\\mod_fcgid.so was not found under '{apacheRoot}'.");
                }
            }

            // The page is fetched synchronously. GetAwaiter().GetResult() rethrows the original
            // HTTP exception rather than an AggregateException.
            string downloadsHtml = ApacheInstaller.HttpClient.GetStringAsync(options.DownloadsPageUri).GetAwaiter().GetResult();
            PhpDownloadInfo download = ParseLatestWindowsZipDownload(downloadsHtml, architecture, options.ThreadSafe);
            // The two Configured flags copy the options before any configuration runs. If a later
            // step throws, no result is returned, so a returned result means every requested step
            // finished.
            PhpInstallationResult result = new PhpInstallationResult()
            {
                InstallPath = Path.GetFullPath(options.InstallPath.Trim()),
                DownloadUrl = download.DownloadUrl,
                Version = download.Version,
                Architecture = download.Architecture,
                ThreadSafe = download.ThreadSafe,
                MaxRequests = options.MaxRequests,
                IisFastCgiConfigured = options.ConfigureIisFastCgi,
                ApacheFastCgiConfigured = options.ConfigureApacheFastCgi,
            };

            // The GUID in "N" format gives each call its own folder, so concurrent installs do not
            // share the php.zip path.
            string tempRoot = Path.Combine(Path.GetTempPath(), "Belveza.Management.Windows", "php", Guid.NewGuid().ToString("N"));
            string archivePath = Path.Combine(tempRoot, "php.zip");
            Directory.CreateDirectory(tempRoot);

            try
            {
                ApacheInstaller.DownloadFile(download.DownloadUrl, archivePath);
                Directory.CreateDirectory(result.InstallPath);
                // Extraction overwrites files that already exist, but files from an earlier
                // install that are not in the new archive stay in place.
                ZipFile.ExtractToDirectory(archivePath, result.InstallPath, overwriteFiles: true);
            }
            finally
            {
                // The temp folder is removed whether the download or extraction succeeded or
                // threw, and any exception still propagates.
                if (Directory.Exists(tempRoot))
                {
                    Directory.Delete(tempRoot, true);
                }
            }

            string phpIniPath = Path.Combine(result.InstallPath, "php.ini");
            string phpIniProductionPath = Path.Combine(result.InstallPath, "php.ini-production");
            // The production template is copied only when php.ini is absent, so an existing
            // php.ini in the install folder survives a reinstall.
            if (!File.Exists(phpIniPath) && File.Exists(phpIniProductionPath))
            {
                File.Copy(phpIniProductionPath, phpIniPath);
            }

            if (options.ConfigureIisFastCgi)
            {
                ConfigureIisFastCgi(result.PhpCgiExePath, options.MaxRequests);
            }

            if (options.ConfigureApacheFastCgi)
            {
                ConfigureApacheFastCgi(apacheRoot, result.InstallPath, result.PhpCgiExePath, options.MaxRequests);
            }

            return result;
        }

        /// <summary>
        /// Determines whether the IIS FastCGI module is installed.
        /// </summary>
        /// <returns><see langword="true"/> if IIS lists FastCgiModule.</returns>
        public static bool IsIisFastCgiEnabled()
        {
            // A missing appcmd.exe counts as "not enabled" instead of an error. A non-zero exit
            // code from the module listing also yields false.
            EnsureSupportedPlatform();
            string appCmdPath = IISTools.GetAppCmdPath();
            if (!File.Exists(appCmdPath))
            {
                return false;
            }

            IISTools.ProcessResult moduleResult = IISTools.RunProcess(appCmdPath, "list modules /text:name", throwOnError: false);
            return moduleResult.ExitCode == 0 &&
                moduleResult.StandardOutput.IndexOf("FastCgiModule", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The IIS FastCGI setup is kept idempotent by textual checks. Each entry is added only
        /// when the current config listing lacks the exact path. An existing FastCGI entry for the
        /// same path is left as it is, so a rerun with a different maxRequests does not change it.
        /// </summary>
        private static void ConfigureIisFastCgi(string phpCgiExePath, int maxRequests)
        {
            string appCmdPath = IISTools.GetAppCmdPath();

            string fastCgiConfig = IISTools.RunProcess(appCmdPath, "list config /section:system.webServer/fastCgi").StandardOutput;
            if (fastCgiConfig.IndexOf("fullPath=\"" + phpCgiExePath + "\"", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // The application entry has to be added first, because the next command addresses
                // it by fullPath to attach the PHP_FCGI_MAX_REQUESTS variable. Both values receive
                // the same number, formatted with the invariant culture.
                IISTools.RunProcess(appCmdPath, string.Format(
                    CultureInfo.InvariantCulture,
                    "set config /section:system.webServer/fastCgi /+\"[fullPath='{0}',instanceMaxRequests='{1}']\"",
                    phpCgiExePath,
                    maxRequests));
                IISTools.RunProcess(appCmdPath, string.Format(
                    CultureInfo.InvariantCulture,
                    "set config /section:system.webServer/fastCgi /+\"[fullPath='{0}'].environmentVariables.[name='PHP_FCGI_MAX_REQUESTS',value='{1}']\"",
                    phpCgiExePath,
                    maxRequests));
            }

            string handlersConfig = IISTools.RunProcess(appCmdPath, "list config /section:system.webServer/handlers").StandardOutput;
            // A handler is added only when no handler in the listing already uses this executable.
            // The new handler maps *.php for every verb to FastCgiModule, under the name
            // PHP_via_FastCGI.
            if (handlersConfig.IndexOf("scriptProcessor=\"" + phpCgiExePath + "\"", StringComparison.OrdinalIgnoreCase) < 0)
            {
                IISTools.RunProcess(appCmdPath, string.Format(
                    CultureInfo.InvariantCulture,
                    "set config /section:system.webServer/handlers /+\"[name='PHP_via_FastCGI',path='*.php',verb='*',modules='FastCgiModule',scriptProcessor='{0}',resourceType='Either']\"",
                    phpCgiExePath));
            }
        }

        private static void ConfigureApacheFastCgi(string apacheRoot, string installPath, string phpCgiExePath, int maxRequests)
        {
            // Backslashes become forward slashes for Apache, so an install path of C:\php yields
            // FcgidInitialEnv PHPRC "C:/php". PHPRC tells PHP which directory holds php.ini.
            string[] lines =
            {
                "LoadModule fcgid_module modules/mod_fcgid.so",
                "FcgidInitialEnv PHPRC \"" + installPath.Replace('\\', '/') + "\"",
                "FcgidMaxRequestsPerProcess " + maxRequests.ToString(CultureInfo.InvariantCulture),
                "AddHandler fcgid-script .php",
                "FcgidWrapper \"" + phpCgiExePath.Replace('\\', '/') + "\" .php",
                "<Files ~ \"\\.php$\">",
                "    Options +ExecCGI",
                "</Files>",
            };

            Directory.CreateDirectory(Path.Combine(apacheRoot, "conf", "extra"));
            // WriteAllLines replaces the whole file, so repeated runs rewrite the same eight
            // directives instead of appending them.
            File.WriteAllLines(Path.Combine(apacheRoot, "conf", "extra", "httpd-php-fcgid.conf"), lines);
            // httpd.conf is only pointed at the separate file, through
            // ApacheUtils.EnsureIncludeLine. The PHP directives themselves live in conf\extra.
            ApacheUtils.EnsureIncludeLine(Path.Combine(apacheRoot, "conf", "httpd.conf"), "Include conf/extra/httpd-php-fcgid.conf");
        }

        /// <summary>
        /// This guard is shared by Install and IsIisFastCgiEnabled. It throws
        /// PlatformNotSupportedException on any OS other than Windows.
        /// </summary>
        private static void EnsureSupportedPlatform()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("PHP installation is supported only on Windows.");
            }
        }
    }
}
