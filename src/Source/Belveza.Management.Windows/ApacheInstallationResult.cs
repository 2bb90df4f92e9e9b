/*
 * Records an Apache installation's path, source URL, version, service name and listen port; the
 * strings default to empty and the port to 0.
 */
namespace Belveza.Management.Windows
{
    public sealed class ApacheInstallationResult
    {
        public string InstallPath { get; set; } = string.Empty;

        public string DownloadUrl { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string ServiceName { get; set; } = string.Empty;

        public int ListenPort { get; set; }
    }
}
