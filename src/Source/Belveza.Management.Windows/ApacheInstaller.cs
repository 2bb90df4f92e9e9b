/*
 * Installs Apache httpd on Windows from a downloads page. It fetches the page HTML, picks a ZIP
 * link for the requested architecture, downloads and extracts it into a per-call temporary folder,
 * and copies the tree holding bin\httpd.exe into the install path. It then rewrites SRVROOT and
 * Listen in conf\httpd.conf and registers and starts a Windows service through httpd.exe and net.
 * The configuration is rewritten before the service is registered, so the service starts with the
 * chosen root and port. One shared HttpClient serves both the page request and the archive
 * download, and the temporary folder is deleted whether or not a step fails.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Belveza.Management.Windows
{
    public static class ApacheInstaller
    {
        /// <summary>
        /// Created once and shared by every request made here and by anything else in the assembly
        /// that uses it; it carries the fixed User-Agent header set in CreateHttpClient.
        /// </summary>
        internal static readonly HttpClient HttpClient = CreateHttpClient();

        /// <summary>
        /// Scans every anchor with an href and returns the first one, in page order, that
        /// qualifies: its file name ends in .zip, starts with httpd-, contains the architecture
        /// text ignoring case, and yields a version. For example, a link ending
        /// httpd-1.2.3-Win64-VS10.zip with architecture Win64 gives version 1.2.3 and compiler
        /// VS10. Throws when the HTML is blank, has no links or has no match.
        /// </summary>
        public static ApacheDownloadInfo ParseLatestWindowsZipDownload(string html, string architecture = "Win64")
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                throw new ArgumentException("The Apache Lounge downloads page HTML must not be empty.", nameof(html));
            }

            if (string.IsNullOrWhiteSpace(architecture))
            {
                throw new ArgumentException("An architecture is required.", nameof(architecture));
            }

            var normalizedArchitecture = architecture.Trim();
            var document = new HtmlDocument();
            document.LoadHtml(html);

            // SelectNodes returns null rather than an empty collection when nothing matches, hence
            // the null check.
            var links = document.DocumentNode.SelectNodes("//a[@href]");
            if (links is null || links.Count == 0)
            {
                throw new InvalidOperationException("No download links were found on the Apache Lounge downloads page.");
            }

            foreach (var link in links)
            {
                var href = link.GetAttributeValue("href", string.Empty);
                if (string.IsNullOrWhiteSpace(href) || !href.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Takes the text after the last slash or backslash; when there is none,
                // LastIndexOfAny gives -1 and the +1 starts the slice at 0, so the whole href is
                // used.
                var fileName = href[(href.LastIndexOfAny(new[] { '/', '\\' }) + 1)..];
                if (!fileName.StartsWith("httpd-", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!ContainsIgnoreCase(fileName, normalizedArchitecture))
                {
                    continue;
                }

                // A link whose name lacks digits and dots between httpd- and a following dash is
                // skipped rather than failing the search.
                var version = ExtractVersion(fileName);
                if (string.IsNullOrEmpty(version))
                {
                    continue;
                }

                return new ApacheDownloadInfo
                {
                    Version = version,
                    Architecture = normalizedArchitecture,
                    DownloadUrl = NormalizeApacheUrl(href),
                    Compiler = ExtractCompiler(fileName)
                };
            }

            throw new InvalidOperationException($"No Apache Windows ZIP download matching architecture '{normalizedArchitecture}' was found.");
        }

        /// <summary>
        /// Validates options, checks the platform, then runs the whole install synchronously,
        /// blocking on each HTTP call. Architecture falls back to Win64 when blank. Existing files
        /// in the install path are overwritten by the copy, and files copied there stay if a later
        /// step throws; only the temporary folder is removed.
        /// </summary>
        public static ApacheInstallationResult Install(ApacheInstallerOptions options)
        {
            if (options is null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            EnsureSupportedPlatform();

            if (string.IsNullOrWhiteSpace(options.InstallPath))
            {
                throw new ArgumentException("An install path is required.", nameof(options));
            }

            if (string.IsNullOrWhiteSpace(options.ServiceName))
            {
                throw new ArgumentException("A service name is required.", nameof(options));
            }

            if (options.ListenPort <= 0 || options.ListenPort > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(options), "ListenPort must be between 1 and 65535.");
            }

            var installPath = Path.GetFullPath(options.InstallPath.Trim());
            var serviceName = options.ServiceName.Trim();
            // Quotation marks are refused because the name is placed between quotes on the
            // httpd.exe and net command lines.
            if (serviceName.IndexOf('"') >= 0)
            {
                throw new ArgumentException("The service name must not contain quotation marks.", nameof(options));
            }

            var architecture = string.IsNullOrWhiteSpace(options.Architecture) ? "Win64" : options.Architecture.Trim();

            var downloadsHtml = HttpClient.GetStringAsync(options.DownloadsPageUri).GetAwaiter().GetResult();
            var download = ParseLatestWindowsZipDownload(downloadsHtml, architecture);

            // A fresh GUID in N format (32 hex digits, no dashes) keeps concurrent calls from
            // sharing a download or extract folder.
            var tempRoot = Path.Combine(Path.GetTempPath(), "Belveza.Management.Windows", "apache", Guid.NewGuid().ToString("N"));
            var archivePath = Path.Combine(tempRoot, "apache.zip");
            var extractPath = Path.Combine(tempRoot, "extract");

            Directory.CreateDirectory(tempRoot);

            try
            {
                DownloadFile(download.DownloadUrl, archivePath);
                ZipFile.ExtractToDirectory(archivePath, extractPath);

                var sourceRoot = FindApacheSourceRoot(extractPath);
                Directory.CreateDirectory(installPath);
                CopyDirectoryContents(sourceRoot, installPath);
                ConfigureHttpdConf(installPath, options.ListenPort);
                InstallAndStartService(installPath, serviceName);

                return new ApacheInstallationResult
                {
                    InstallPath = installPath,
                    DownloadUrl = download.DownloadUrl,
                    Version = download.Version,
                    ServiceName = serviceName,
                    ListenPort = options.ListenPort
                };
            }
            finally
            {
                // Runs after a successful return and after any exception, deleting the archive and
                // extracted tree recursively.
                if (Directory.Exists(tempRoot))
                {
                    Directory.Delete(tempRoot, true);
                }
            }
        }

        /// <summary>
        /// Accepts archives with bin\httpd.exe either at the top or one folder down. Only direct
        /// children are searched, and the first child in enumeration order that has the executable
        /// wins.
        /// </summary>
        private static string FindApacheSourceRoot(string extractPath)
        {
            if (File.Exists(Path.Combine(extractPath, "bin", "httpd.exe")))
            {
                return extractPath;
            }

            var childDirectory = Directory.GetDirectories(extractPath)
                .FirstOrDefault(dir => File.Exists(Path.Combine(dir, "bin", "httpd.exe")));

            return childDirectory ?? throw new InvalidOperationException("httpd.exe was not found in the downloaded Apache archive.");
        }

        /// <summary>
        /// Rewrites every line whose start, after leading whitespace, is Define SRVROOT or Listen
        /// followed by a space, so each such directive gets the new root or port. Lines beginning
        /// with # are left alone. Backslashes become forward slashes, so root C:\Apache is written
        /// as Define SRVROOT "C:/Apache".
        /// </summary>
        private static void ConfigureHttpdConf(string installPath, int listenPort)
        {
            var confPath = Path.Combine(installPath, "conf", "httpd.conf");
            if (!File.Exists(confPath))
            {
                throw new FileNotFoundException("httpd.conf was not found in the extracted Apache distribution.", confPath);
            }

            var serverRootValue = installPath.Replace('\\', '/');
            var lines = File.ReadAllLines(confPath);

            for (var index = 0; index < lines.Length; index++)
            {
                var trimmed = lines[index].TrimStart();

                if (trimmed.StartsWith("Define SRVROOT", StringComparison.OrdinalIgnoreCase))
                {
                    lines[index] = $"Define SRVROOT \"{serverRootValue}\"";
                    continue;
                }

                if (trimmed.StartsWith("Listen ", StringComparison.OrdinalIgnoreCase))
                {
                    lines[index] = $"Listen {listenPort.ToString(CultureInfo.InvariantCulture)}";
                }
            }

            File.WriteAllLines(confPath, lines);
        }

        private static void InstallAndStartService(string installPath, string serviceName)
        {
            var apacheExe = Path.Combine(installPath, "bin", "httpd.exe");
            // RunProcess is told not to throw here so that the message below can carry the
            // captured httpd.exe output.
            var installResult = RunProcess(apacheExe, $"-k install -n \"{serviceName}\"", throwOnError: false);

            if (installResult.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    "Failed to install the Apache Windows service. This usually means the Visual C++ Redistributable required by this Apache build (see the notice on the Apache Lounge download page) is not installed." +
                    Environment.NewLine + installResult.StandardOutput + Environment.NewLine + installResult.StandardError);
            }

            // net start runs with the default throwOnError, so a failed start raises an exception
            // that includes its exit code and output.
            _ = RunProcess("net", $"start \"{serviceName}\"");
        }

        private static string ExtractVersion(string fileName)
        {
            // Captures the run of digits and dots after httpd- up to the next dash; an empty
            // string signals no match.
            var match = Regex.Match(fileName, @"httpd-([\d.]+)-", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        private static string? ExtractCompiler(string fileName)
        {
            // Matches only when the name ends with -VS, digits and .zip; otherwise the compiler is
            // reported as null.
            var match = Regex.Match(fileName, @"-(VS\d+)\.zip$", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Absolute http or https links are kept as given. Relative links, and rooted paths that
        /// the Uri parser reads as file paths, are resolved against the site root, so /dl/httpd.zip
        /// becomes a full URL on that host.
        /// </summary>
        private static string NormalizeApacheUrl(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && !uri.IsFile)
            {
                return uri.ToString();
            }

            return new Uri(new Uri("https://www.apachelounge.com/"), url).ToString();
        }

        internal static void DownloadFile(string downloadUrl, string destinationPath)
        {
            // ResponseHeadersRead returns once headers arrive, so the archive body is streamed to
            // disk rather than buffered. EnsureSuccessStatusCode throws on a non-success status
            // before the destination file is created.
            using var response = HttpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();

            using var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
            using var output = File.Create(destinationPath);
            input.CopyTo(output);
        }

        /// <summary>
        /// Directories are created in a first pass so that empty source folders are reproduced;
        /// files then overwrite any existing file at the same relative path.
        /// </summary>
        private static void CopyDirectoryContents(string sourceDirectory, string destinationDirectory)
        {
            foreach (var directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                var relativeDirectory = GetRelativePath(sourceDirectory, directory);
                Directory.CreateDirectory(Path.Combine(destinationDirectory, relativeDirectory));
            }

            foreach (var file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                var relativePath = GetRelativePath(sourceDirectory, file);
                var destinationPath = Path.Combine(destinationDirectory, relativePath);
                var destinationDirectoryForFile = Path.GetDirectoryName(destinationPath);

                if (!string.IsNullOrWhiteSpace(destinationDirectoryForFile))
                {
                    Directory.CreateDirectory(destinationDirectoryForFile);
                }

                File.Copy(file, destinationPath, true);
            }
        }

        /// <summary>
        /// Works through Uri.MakeRelativeUri. With base C:\a\ and path C:\a\b c\d.txt, the relative
        /// URI is b%20c/d.txt, which is unescaped to b c/d.txt and given native separators. The
        /// trailing separator on the base is needed: without it the last segment is treated as a
        /// file and the result would start with a/.
        /// </summary>
        private static string GetRelativePath(string relativeTo, string path)
        {
            var normalizedRelativeTo = AppendDirectorySeparator(Path.GetFullPath(relativeTo));
            var normalizedPath = Path.GetFullPath(path);
            var baseUri = new Uri(normalizedRelativeTo, UriKind.Absolute);
            var targetUri = new Uri(normalizedPath, UriKind.Absolute);

            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(targetUri).ToString())
                .Replace('/', Path.DirectorySeparatorChar);
        }

        private static string AppendDirectorySeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
                   path.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? path
                : $"{path}{Path.DirectorySeparatorChar}";
        }

        private static HttpClient CreateHttpClient()
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Belveza.Management.Windows/1.0");
            return client;
        }

        private static bool ContainsIgnoreCase(string value, string expected)
        {
            return value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void EnsureSupportedPlatform()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("Apache installation is supported only on Windows.");
            }
        }

        private static ProcessResult RunProcess(string fileName, string arguments, bool throwOnError = true)
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }) ?? throw new InvalidOperationException($"Failed to start process '{fileName}'.");

            // Standard error is drained asynchronously while standard output is read to the end,
            // so a child that fills one pipe's buffer cannot stall waiting on the other.
            var standardErrorTask = process.StandardError.ReadToEndAsync();
            var standardOutput = process.StandardOutput.ReadToEnd();
            var standardError = standardErrorTask.GetAwaiter().GetResult();
            process.WaitForExit();

            var result = new ProcessResult(process.ExitCode, standardOutput, standardError);
            if (throwOnError && result.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"The command '{fileName} {arguments}' failed with exit code {result.ExitCode}.{Environment.NewLine}{result.StandardOutput}{Environment.NewLine}{result.StandardError}".Trim());
            }

            return result;
        }

        /// <summary>
        /// Immutable record of a finished process's exit code and both captured output streams.
        /// </summary>
        private sealed class ProcessResult
        {
            public ProcessResult(int exitCode, string standardOutput, string standardError)
            {
                ExitCode = exitCode;
                StandardOutput = standardOutput;
                StandardError = standardError;
            }

            public int ExitCode { get; }

            public string StandardOutput { get; }

            public string StandardError { get; }
        }
    }
}
