/*
 * Outcome of creating a site: the normalized host, folder and port, the written vhost file path,
 * and whether the service restarted.
 */
namespace Belveza.Management.Windows
{
    public sealed class ApacheSiteResult
    {
        public string HostName { get; set; } = string.Empty;

        public string DirectoryPath { get; set; } = string.Empty;

        public int Port { get; set; }

        public string ConfigFilePath { get; set; } = string.Empty;

        public bool ServiceRestarted { get; set; }
    }
}
