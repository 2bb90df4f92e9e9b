/*
 * Data record for one discovered Apache service: its name, state, install root, executable and
 * httpd.conf path, each defaulting to an empty string.
 */
namespace Belveza.Management.Windows
{
    public sealed class ApacheInstanceInfo
    {
        public string ServiceName { get; set; } = string.Empty;

        public string ServiceStatus { get; set; } = string.Empty;

        public string ApacheRoot { get; set; } = string.Empty;

        public string HttpdExePath { get; set; } = string.Empty;

        public string ConfFilePath { get; set; } = string.Empty;
    }
}
