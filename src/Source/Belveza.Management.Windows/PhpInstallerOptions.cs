using System;
using System.IO;

namespace Belveza.Management.Windows
{
    /// <summary>
    /// Options used when installing PHP.
    /// </summary>
    public sealed class PhpInstallerOptions
    {
        /// <summary>
        /// Gets or sets the installation directory for PHP.
        /// </summary>
        public string InstallPath { get; set; } = "C:\\PHP";

        /// <summary>
        /// Gets or sets a value indicating whether the thread-safe build should be installed.
        /// </summary>
        public bool ThreadSafe { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of requests a FastCGI process may serve.
        /// </summary>
        public int MaxRequests { get; set; } = 10000;

        /// <summary>
        /// Gets or sets a value indicating whether IIS FastCGI should be configured.
        /// </summary>
        public bool ConfigureIisFastCgi { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Apache FastCGI should be configured.
        /// </summary>
        public bool ConfigureApacheFastCgi { get; set; }

        /// <summary>
        /// Gets or sets the Apache installation root.
        /// </summary>
        public string? ApacheRoot { get; set; }

        /// <summary>
        /// Gets or sets the downloads page URL used to discover the latest release.
        /// </summary>
        public Uri DownloadsPageUri { get; set; } = new Uri("https://www.php.net/downloads.php?os=windows");

        /// <summary>
        /// Gets or sets the architecture to install. Supported values are <c>x64</c> and <c>x86</c>.
        /// </summary>
        public string Architecture { get; set; } = "x64";
    }

    /// <summary>
    /// Result returned after a PHP installation.
    /// </summary>
    public sealed class PhpInstallationResult
    {
        /// <summary>
        /// Gets the installation directory.
        /// </summary>
        public string InstallPath { get; set; } = string.Empty;

        /// <summary>
        /// Gets the downloaded release URL.
        /// </summary>
        public string DownloadUrl { get; set; } = string.Empty;

        /// <summary>
        /// Gets the detected PHP version string.
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Gets the architecture that was installed.
        /// </summary>
        public string Architecture { get; set; } = string.Empty;

        /// <summary>
        /// Gets a value indicating whether the thread-safe build was selected.
        /// </summary>
        public bool ThreadSafe { get; set; }

        /// <summary>
        /// Gets a value indicating whether IIS FastCGI was configured.
        /// </summary>
        public bool IisFastCgiConfigured { get; set; }

        /// <summary>
        /// Gets a value indicating whether Apache FastCGI was configured.
        /// </summary>
        public bool ApacheFastCgiConfigured { get; set; }

        /// <summary>
        /// Gets the configured FastCGI request limit.
        /// </summary>
        public int MaxRequests { get; set; }

        /// <summary>
        /// Gets the full path to php.exe.
        /// </summary>
        public string PhpExePath => Path.Combine(this.InstallPath, "php.exe");

        /// <summary>
        /// Gets the full path to php-cgi.exe.
        /// </summary>
        public string PhpCgiExePath => Path.Combine(this.InstallPath, "php-cgi.exe");
    }

    /// <summary>
    /// Downloadable PHP release metadata.
    /// </summary>
    public sealed class PhpDownloadInfo
    {
        /// <summary>
        /// Gets the PHP version string.
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Gets the architecture identifier such as <c>x64</c> or <c>x86</c>.
        /// </summary>
        public string Architecture { get; set; } = string.Empty;

        /// <summary>
        /// Gets a value indicating whether the release is thread-safe.
        /// </summary>
        public bool ThreadSafe { get; set; }

        /// <summary>
        /// Gets the direct download URL.
        /// </summary>
        public string DownloadUrl { get; set; } = string.Empty;

        /// <summary>
        /// Gets the compiler identifier when present.
        /// </summary>
        public string? Compiler { get; set; }

        /// <summary>
        /// Gets the publish timestamp when present.
        /// </summary>
        public string? PublishedAtUtc { get; set; }

        /// <summary>
        /// Gets a user-friendly thread safety label.
        /// </summary>
        public string ThreadSafetyLabel => this.ThreadSafe ? "Thread Safe" : "Non Thread Safe";
    }
}
