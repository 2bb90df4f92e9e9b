/*
 * Provisions IIS sites by running appcmd.exe and netsh and parsing their output. EnsureSite is the
 * main path. It normalizes the host name, picks the directory and ports, and creates the site if
 * it is missing. It then points the site's root at the directory, replaces its bindings, binds a
 * certificate to every SSL port, and can write a reverse-proxy web.config. Site lookups re-run
 * "appcmd list site" on every call, so nothing is cached between steps. Certificates come from the
 * LocalMachine personal store, then ManagementGlobals.HostCertCreationCallback, then a new
 * self-signed certificate.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Belveza.Management.Windows;

public static class IISTools
{
    /// <summary>
    /// Sent as the netsh appid for every certificate binding made here, so all of them share one
    /// application id.
    /// </summary>
    private static readonly Guid SslBindingAppId = Guid.Parse("7E6B65F6-2E53-4A6D-9F9E-1E1AF3B9FA58");

    public static bool IsFastCgiInstalled()
    {
        return PHPInstaller.IsIisFastCgiEnabled();
    }

    /// <summary>
    /// Returns false when appcmd.exe is absent, when listing modules fails, or when no module name
    /// contains "RewriteModule"; the proxy check only requires that the proxy config section can be
    /// listed with exit code 0.
    /// </summary>
    public static bool IsProxyInstalled()
    {
        EnsureSupportedPlatform();
        string appCmdPath = GetAppCmdPath();
        if (!File.Exists(appCmdPath))
        {
            return false;
        }

        ProcessResult moduleResult = RunProcess(appCmdPath, "list modules /text:name", throwOnError: false);
        if (moduleResult.ExitCode != 0 ||
            !ContainsIgnoreCase(moduleResult.StandardOutput, "RewriteModule"))
        {
            return false;
        }

        ProcessResult proxyResult = RunProcess(appCmdPath, "list config -section:system.webServer/proxy", throwOnError: false);
        return proxyResult.ExitCode == 0;
    }

    public static string[] GetInstalledComponents(bool checkFastCgiInstalled, bool checkProxyInstalled)
    {
        // Passing false for both means check everything, so the result is never empty just because
        // no check was requested.
        if (!checkFastCgiInstalled && !checkProxyInstalled)
        {
            checkFastCgiInstalled = true;
            checkProxyInstalled = true;
        }

        List<string> installedComponents = new List<string>();
        if (checkFastCgiInstalled && IsFastCgiInstalled())
        {
            installedComponents.Add("FastCGI");
        }

        if (checkProxyInstalled && IsProxyInstalled())
        {
            installedComponents.Add("Proxy");
        }

        return installedComponents.ToArray();
    }

    public static bool SiteExists(string hostName)
    {
        EnsureSupportedPlatform();

        if (string.IsNullOrWhiteSpace(hostName))
        {
            throw new ArgumentException("A host name is required.", nameof(hostName));
        }

        return GetSiteElement(NormalizeHostName(hostName)) != null;
    }

    public static bool IsSslPort(int port)
    {
        if (port <= 0 || port > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535.");
        }

        // SSL is decided only by the last digit: 443 % 10 = 3 and 8443 % 10 = 3 give https, while
        // 80 and 8080 give http, and so does 13.
        return port % 10 == 3;
    }

    public static string GetDefaultSiteDirectory(string hostName)
    {
        if (string.IsNullOrWhiteSpace(hostName))
        {
            throw new ArgumentException("A host name is required.", nameof(hostName));
        }

        // Pure path building with no platform check; the name is normalized, so "Example.Test"
        // gives C:\inetpub\sites\example.test.
        return Path.Combine(@"C:\inetpub\sites", NormalizeHostName(hostName));
    }

    public static IisSiteBinding[] BuildBindings(string hostName, IEnumerable<int> ports)
    {
        if (ports == null)
        {
            throw new ArgumentNullException(nameof(ports));
        }

        string normalizedHostName = NormalizeHostName(hostName);
        // Duplicates are dropped and ports sorted, so {443, 80, 443} yields 80/http then
        // 443/https; an empty sequence yields an empty array.
        return ports
            .Distinct()
            .OrderBy(port => port)
            .Select(port => new IisSiteBinding
            {
                HostName = normalizedHostName,
                Port = port,
                IsSsl = IsSslPort(port),
                Protocol = IsSslPort(port) ? "https" : "http",
            })
            .ToArray();
    }

    public static string BuildReverseProxyWebConfig(string forwardTo)
    {
        if (string.IsNullOrWhiteSpace(forwardTo))
        {
            throw new ArgumentException("A forward target URL is required.", nameof(forwardTo));
        }

        string normalizedForwardTo = new Uri(forwardTo.Trim(), UriKind.Absolute)
            .ToString()
            .TrimEnd('/');

        // Requests that do not map to an existing file or directory are rewritten to the target,
        // with the whole path captured as {R:1} and the query string appended.
        XDocument document = new XDocument(
            new XElement("configuration",
                new XElement("system.webServer",
                    new XElement("rewrite",
                        new XElement("rules",
                            new XElement("rule",
                                new XAttribute("name", "ReverseProxyToUpstream"),
                                new XAttribute("stopProcessing", "true"),
                                new XElement("match",
                                    new XAttribute("url", "(.*)")
                                ),
                                new XElement("conditions",
                                    new XAttribute("logicalGrouping", "MatchAll"),
                                    new XElement("add",
                                        new XAttribute("input", "{REQUEST_FILENAME}"),
                                        new XAttribute("matchType", "IsFile"),
                                        new XAttribute("negate", "true")
                                    ),
                                    new XElement("add",
                                        new XAttribute("input", "{REQUEST_FILENAME}"),
                                        new XAttribute("matchType", "IsDirectory"),
                                        new XAttribute("negate", "true")
                                    )
                                ),
                                new XElement("action",
                                    new XAttribute("type", "Rewrite"),
                                    new XAttribute("url", normalizedForwardTo + "/{R:1}"),
                                    new XAttribute("appendQueryString", "true")
                                )
                            )
                        )
                    )
                )
            )
        );

        // Returns one unformatted line with no XML declaration, and this text becomes the whole
        // web.config.
        return document.ToString(SaveOptions.DisableFormatting);
    }

    public static IisSiteResult EnsureSite(IisSiteOptions options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        EnsureSupportedPlatform();

        string normalizedHostName = NormalizeHostName(options.HostName);
        // A relative DirectoryPath is resolved against the process's current directory; when it is
        // blank the default under C:\inetpub\sites is used.
        string normalizedDirectoryPath = Path.GetFullPath(string.IsNullOrWhiteSpace(options.DirectoryPath)
            ? GetDefaultSiteDirectory(normalizedHostName)
            : options.DirectoryPath.Trim());
        // A null or empty port list means 80 and 443, which also guarantees EnsureSiteExists has
        // at least one binding to index.
        int[] ports = options.Ports == null || options.Ports.Length == 0
            ? new[] { 80, 443 }
            : options.Ports;
        IisSiteBinding[] bindings = BuildBindings(normalizedHostName, ports);
        // The site is named after the normalized host, so a site whose name differs from its host
        // name is not found by this method.
        string siteName = normalizedHostName;

        // The directory is created before appcmd is called; it is a no-op if the directory already
        // exists.
        Directory.CreateDirectory(normalizedDirectoryPath);
        // The order matters: the site must exist before its root can be re-pointed and its
        // bindings replaced. SSL certificate bindings are made last, after the site's https
        // bindings exist.
        EnsureSiteExists(siteName, normalizedDirectoryPath, bindings);
        SetSitePhysicalPath(siteName, normalizedDirectoryPath);
        SyncBindings(siteName, bindings);
        ConfigureSslBindings(bindings);

        // With a blank ForwardTo, nothing is proxied and any existing web.config is left as it is.
        bool proxyConfigured = !string.IsNullOrWhiteSpace(options.ForwardTo);
        if (proxyConfigured)
        {
            ConfigureReverseProxy(normalizedDirectoryPath, options.ForwardTo);
        }

        return new IisSiteResult
        {
            SiteName = siteName,
            HostName = normalizedHostName,
            DirectoryPath = normalizedDirectoryPath,
            Ports = bindings.Select(binding => binding.Port).ToArray(),
            ProxyConfigured = proxyConfigured,
        };
    }

    private static void EnsureSiteExists(string siteName, string directoryPath, IReadOnlyList<IisSiteBinding> bindings)
    {
        string appCmdPath = GetAppCmdPath();
        if (!File.Exists(appCmdPath))
        {
            throw new InvalidOperationException("IIS AppCmd was not found. Install IIS management tools first.");
        }

        // An existing site is left alone here; its path and bindings are brought in line by the
        // later steps of EnsureSite.
        if (GetSiteElement(siteName) != null)
        {
            return;
        }

        // Only the first (lowest) port is used at creation, because SyncBindings removes and
        // re-adds the full set right after. The "*" in the binding string means all IP addresses.
        IisSiteBinding primaryBinding = bindings[0];
        string arguments = string.Format(
            CultureInfo.InvariantCulture,
            "add site /name:\"{0}\" /bindings:\"{1}/*:{2}:{3}\" /physicalPath:\"{4}\"",
            siteName,
            primaryBinding.Protocol,
            primaryBinding.Port,
            primaryBinding.HostName,
            directoryPath);

        RunProcess(appCmdPath, arguments);
    }

    private static void SetSitePhysicalPath(string siteName, string directoryPath)
    {
        string appCmdPath = GetAppCmdPath();
        // Targets the site's root virtual directory ("name/"), so an existing site is moved to the
        // requested directory on every run.
        string arguments = string.Format(
            CultureInfo.InvariantCulture,
            "set vdir \"{0}/\" -physicalPath:\"{1}\"",
            siteName,
            directoryPath);

        RunProcess(appCmdPath, arguments);
    }

    private static void SyncBindings(string siteName, IReadOnlyList<IisSiteBinding> desiredBindings)
    {
        string appCmdPath = GetAppCmdPath();
        // Every existing binding is removed and the desired set is then added, so the site briefly
        // has no bindings. Removal failures are ignored, but a failed add throws and can leave the
        // set incomplete.
        IisSiteBinding[] existingBindings = GetSiteBindings(siteName);
        foreach (IisSiteBinding existingBinding in existingBindings)
        {
            string removeArguments = string.Format(
                CultureInfo.InvariantCulture,
                "set site /site.name:\"{0}\" /-bindings.[protocol='{1}',bindingInformation='{2}']",
                siteName,
                existingBinding.Protocol,
                EscapeAppCmdValue(existingBinding.BindingInformation));
            RunProcess(appCmdPath, removeArguments, throwOnError: false);
        }

        foreach (IisSiteBinding desiredBinding in desiredBindings)
        {
            // https bindings are added with sslFlags='1'; in both branches single quotes in the
            // binding information are doubled for appcmd.
            string addArguments = desiredBinding.IsSsl
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    "set site /site.name:\"{0}\" /+bindings.[protocol='{1}',bindingInformation='{2}',sslFlags='1']",
                    siteName,
                    desiredBinding.Protocol,
                    EscapeAppCmdValue(desiredBinding.BindingInformation))
                : string.Format(
                    CultureInfo.InvariantCulture,
                    "set site /site.name:\"{0}\" /+bindings.[protocol='{1}',bindingInformation='{2}']",
                    siteName,
                    desiredBinding.Protocol,
                    EscapeAppCmdValue(desiredBinding.BindingInformation));
            RunProcess(appCmdPath, addArguments);
        }
    }

    private static void ConfigureSslBindings(IEnumerable<IisSiteBinding> bindings)
    {
        // Each SSL binding gets its own lookup. A certificate created for the first SSL port is
        // stored in the machine store and can be found again for the next port on the same host.
        foreach (IisSiteBinding binding in bindings.Where(binding => binding.IsSsl))
        {
            X509Certificate2 certificate = EnsureCertificateForHostName(binding.HostName);
            BindCertificate(binding.HostName, binding.Port, certificate);
        }
    }

    private static void ConfigureReverseProxy(string directoryPath, string forwardTo)
    {
        // Throws before any change if the rewrite module and proxy section are not available.
        if (!IsProxyInstalled())
        {
            throw new InvalidOperationException("IIS ARR/URL Rewrite is not installed. Install ARR and URL Rewrite before configuring proxy forwarding.");
        }

        string appCmdPath = GetAppCmdPath();
        // No site path is given, so proxying is enabled for the whole server rather than for this
        // site only.
        RunProcess(
            appCmdPath,
            "set config -section:system.webServer/proxy /enabled:\"True\" /preserveHostHeader:\"True\" /reverseRewriteHostInResponseHeaders:\"True\"");

        string webConfigPath = Path.Combine(directoryPath, "web.config");
        // Overwrites any existing web.config in the site directory.
        File.WriteAllText(webConfigPath, BuildReverseProxyWebConfig(forwardTo));
    }

    private static XElement? GetSiteElement(string siteName)
    {
        string appCmdPath = GetAppCmdPath();
        if (!File.Exists(appCmdPath))
        {
            return null;
        }

        // Every call runs appcmd again, and XDocument.Parse throws if the output is not
        // well-formed XML.
        ProcessResult result = RunProcess(appCmdPath, "list site /config /xml", throwOnError: false);
        if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return null;
        }

        XDocument document = XDocument.Parse(result.StandardOutput);
        // Sites are matched by their SITE.NAME attribute, ignoring case.
        return document.Descendants("SITE")
            .FirstOrDefault(site => string.Equals(site.Attribute("SITE.NAME")?.Value, siteName, StringComparison.OrdinalIgnoreCase));
    }

    private static IisSiteBinding[] GetSiteBindings(string siteName)
    {
        XElement? siteElement = GetSiteElement(siteName);
        if (siteElement == null)
        {
            return Array.Empty<IisSiteBinding>();
        }

        return siteElement.Descendants("binding")
            .Select(binding =>
            {
                // A binding with no protocol attribute is treated as http.
                string protocol = binding.Attribute("protocol")?.Value ?? "http";
                string bindingInformation = binding.Attribute("bindingInformation")?.Value ?? string.Empty;
                // bindingInformation has the form ip:port:host. For example, "*:443:example.test"
                // gives port 443 and host example.test. A missing attribute gives one part, so
                // port 80 and an empty host; a non-numeric port makes int.Parse throw.
                string[] parts = bindingInformation.Split(':');
                int port = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 80;
                string bindingHostName = parts.Length > 2 ? parts[2] : string.Empty;

                return new IisSiteBinding
                {
                    Protocol = protocol,
                    Port = port,
                    HostName = bindingHostName,
                    IsSsl = string.Equals(protocol, "https", StringComparison.OrdinalIgnoreCase),
                };
            })
            .ToArray();
    }

    private static X509Certificate2? FindCertificateForHostName(string hostName)
    {
        using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadOnly);

            // Candidates must be unexpired by local time, carry a private key and match the host.
            // The one that expires last wins, or null if none qualifies.
            return store.Certificates
                .Where(certificate => certificate.NotAfter > DateTime.Now)
                .Where(certificate => certificate.HasPrivateKey)
                .Where(certificate => CertificateMatchesHostName(certificate, hostName))
                .OrderByDescending(certificate => certificate.NotAfter)
                .FirstOrDefault();
        }
    }

    private static X509Certificate2 EnsureCertificateForHostName(string hostName)
    {
        // The order of sources is: the store first, then the configured callback, then a new
        // self-signed certificate.
        X509Certificate2? certificate = FindCertificateForHostName(hostName);
        if (certificate != null)
        {
            return certificate;
        }

        if (ManagementGlobals.HostCertCreationCallback != null)
        {
            // The callback's certificate is used as returned; it is not checked against the host
            // or added to the store here.
            certificate = ManagementGlobals.HostCertCreationCallback(hostName);
            if (certificate == null)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture,
                    "The configured HostCertCreationCallback returned null for host name '{0}'.",
                    hostName));
            }

            return certificate;
        }

        return CreateSelfSignedCertificate(hostName);
    }

    private static X509Certificate2 CreateSelfSignedCertificate(string hostName)
    {
        string normalizedHostName = NormalizeHostName(hostName);

        using (RSA rsa = RSA.Create(2048))
        {
            // The subject CN and the single SAN DNS name are both the normalized host. The
            // certificate is not a CA and is limited to signature and key-encipherment use.
            X500DistinguishedName subject = new X500DistinguishedName("CN=" + normalizedHostName);
            CertificateRequest request = new CertificateRequest(
                subject,
                rsa,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            request.CertificateExtensions.Add(
                new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(
                new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
                    false));
            request.CertificateExtensions.Add(
                new X509EnhancedKeyUsageExtension(
                    new OidCollection
                    {
                        new Oid("1.3.6.1.5.5.7.3.1"),
                    },
                    false));

            SubjectAlternativeNameBuilder sanBuilder = new SubjectAlternativeNameBuilder();
            sanBuilder.AddDnsName(normalizedHostName);
            request.CertificateExtensions.Add(sanBuilder.Build());

            // Starting five minutes in the past makes the certificate valid at once; it expires
            // three years later.
            DateTimeOffset notBefore = DateTimeOffset.Now.AddMinutes(-5);
            DateTimeOffset notAfter = notBefore.AddYears(3);
            using (X509Certificate2 generatedCertificate = request.CreateSelfSigned(notBefore, notAfter))
            {
                using X509Certificate2 storedCertificate = new X509Certificate2(
                    generatedCertificate.Export(X509ContentType.Pfx),
                    string.Empty,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(storedCertificate);
                    // A new instance is returned because storedCertificate is disposed when its
                    // using block ends.
                    return new X509Certificate2(storedCertificate);
                }
            }
        }
    }

    private static bool CertificateMatchesHostName(X509Certificate2 certificate, string hostName)
    {
        if (certificate == null)
        {
            throw new ArgumentNullException(nameof(certificate));
        }

        string normalizedHostName = NormalizeHostName(hostName);
        // Checks in order: the DNS name reported by GetNameInfo, then each SAN DNS entry, then the
        // CN parsed from the subject. The first pattern match wins.
        string subjectAlternativeName = SafeGetNameInfo(certificate, X509NameType.DnsName);
        if (HostNameMatchesPattern(normalizedHostName, subjectAlternativeName))
        {
            return true;
        }

        foreach (string dnsAlternativeName in certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().SelectMany(extension => extension.EnumerateDnsNames()))
        {
            if (HostNameMatchesPattern(normalizedHostName, dnsAlternativeName))
            {
                return true;
            }
        }

        string commonName = ExtractCommonName(certificate.Subject);
        return HostNameMatchesPattern(normalizedHostName, commonName);
    }

    private static void BindCertificate(string hostName, int port, X509Certificate2 certificate)
    {
        string normalizedHostName = NormalizeHostName(hostName);
        // Spaces are stripped from the thumbprint before it is passed to netsh as certhash.
        string thumbprint = certificate.Thumbprint?.Replace(" ", string.Empty) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            throw new InvalidOperationException("The certificate thumbprint could not be determined.");
        }

        string hostNamePort = string.Format(
            CultureInfo.InvariantCulture,
            "{0}:{1}",
            normalizedHostName,
            port);

        string showArguments = string.Format(
            CultureInfo.InvariantCulture,
            "http show sslcert hostnameport={0}",
            hostNamePort);
        ProcessResult showResult = RunProcess("netsh", showArguments, throwOnError: false);

        // A successful "show" means a binding already exists for host:port, so it is updated; any
        // other exit code leads to "add". A failed add or update throws.
        string action = showResult.ExitCode == 0 ? "update" : "add";
        string bindArguments = string.Format(
            CultureInfo.InvariantCulture,
            "http {0} sslcert hostnameport={1} certhash={2} appid=\"{{{3}}}\" certstorename=MY",
            action,
            hostNamePort,
            thumbprint,
            SslBindingAppId);

        RunProcess("netsh", bindArguments);
    }

    private static string SafeGetNameInfo(X509Certificate2 certificate, X509NameType nameType)
    {
        try
        {
            return certificate.GetNameInfo(nameType, false);
        }
        catch (CryptographicException)
        {
            // Certificates whose name data cannot be read count as having no DNS name, so the
            // remaining checks still run.
            return string.Empty;
        }
    }

    private static string ExtractCommonName(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            return string.Empty;
        }

        string[] parts = subject.Split(',');
        foreach (string part in parts)
        {
            string trimmedPart = part.Trim();
            if (trimmedPart.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                return trimmedPart.Substring(3).Trim();
            }
        }

        return string.Empty;
    }

    private static bool HostNameMatchesPattern(string hostName, string certificateName)
    {
        if (string.IsNullOrWhiteSpace(certificateName))
        {
            return false;
        }

        // Both sides drop outer whitespace and dots and are lowercased before comparing.
        string certificateNameValue = certificateName.Trim().Trim('.').ToLowerInvariant();
        string normalizedHostName = NormalizeHostName(hostName);
        if (string.Equals(normalizedHostName, certificateNameValue, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!certificateNameValue.StartsWith("*.", StringComparison.Ordinal))
        {
            return false;
        }

        // For "*.example.test" the suffix is ".example.test". The dot-count check lets
        // "a.example.test" match (2 dots each) but rejects "a.b.example.test" (3 dots).
        // "example.test" fails the suffix check.
        string wildcardSuffix = certificateNameValue.Substring(1);
        if (!normalizedHostName.EndsWith(wildcardSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return normalizedHostName.Count(character => character == '.') == certificateNameValue.Count(character => character == '.');
    }

    private static string NormalizeHostName(string hostName)
    {
        if (string.IsNullOrWhiteSpace(hostName))
        {
            throw new ArgumentException("A host name is required.", nameof(hostName));
        }

        string normalizedHostName = hostName.Trim().Trim('.').ToLowerInvariant();
        if (normalizedHostName.Any(character => !char.IsLetterOrDigit(character) && character != '-' && character != '.' && character != '_' && character != '*'))
        {
            throw new ArgumentException("The host name contains invalid characters.", nameof(hostName));
        }

        return normalizedHostName;
    }

    internal static string GetAppCmdPath()
    {
        // Only builds the path under the Windows folder; callers check whether the file exists.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32",
            "inetsrv",
            "appcmd.exe");
    }

    private static string EscapeAppCmdValue(string value)
    {
        // Single quotes are doubled because binding values sit inside single quotes in appcmd
        // arguments.
        return value.Replace("'", "''");
    }

    internal static ProcessResult RunProcess(string fileName, string arguments, bool throwOnError = true)
    {
        using (Process process = Process.Start(new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        }) ?? throw new InvalidOperationException(
            string.Format(CultureInfo.InvariantCulture, "Failed to start process '{0}'.", fileName)))
        {
            // stderr is read asynchronously while stdout is read to its end, so a full stderr pipe
            // cannot stall the child while this thread waits on stdout.
            Task<string> standardErrorTask = process.StandardError.ReadToEndAsync();
            string standardOutput = process.StandardOutput.ReadToEnd();
            string standardError = standardErrorTask.GetAwaiter().GetResult();
            process.WaitForExit();

            ProcessResult result = new ProcessResult(process.ExitCode, standardOutput, standardError);
            // With throwOnError false, the caller must check ExitCode; otherwise the message
            // includes the full command, exit code, stdout and stderr.
            if (throwOnError && result.ExitCode != 0)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture,
                    "The command '{0} {1}' failed with exit code {2}.{5}{3}{5}{4}",
                    fileName,
                    arguments,
                    result.ExitCode,
                    result.StandardOutput,
                    result.StandardError,
                    Environment.NewLine).Trim());
            }

            return result;
        }
    }

    /// <summary>
    /// An immutable snapshot of one finished process run.
    /// </summary>
    internal sealed class ProcessResult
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

    private static bool ContainsIgnoreCase(string value, string expected)
    {
        // Ordinal, case-insensitive substring test; a null value would throw.
        return value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static void EnsureSupportedPlatform()
    {
        // IsSslPort, GetDefaultSiteDirectory, BuildBindings and BuildReverseProxyWebConfig skip
        // this check, so they also work off Windows.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new PlatformNotSupportedException("IIS operations are supported only on Windows.");
        }
    }
}
