/*
 * Input for creating a site: host name, optional document folder, Apache root, and a port that
 * defaults to 80.
 */
namespace Belveza.Management.Windows
{
    public sealed class ApacheSiteOptions
    {
        public string HostName { get; set; } = string.Empty;

        public string? DirectoryPath { get; set; }

        public string ApacheRoot { get; set; } = string.Empty;

        public int Port { get; set; } = 80;
    }
}
