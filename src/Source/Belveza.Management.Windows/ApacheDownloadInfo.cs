/*
 * Describes one Apache download; version, architecture and URL default to empty, while the
 * compiler may be null.
 */
namespace Belveza.Management.Windows
{
    public sealed class ApacheDownloadInfo
    {
        public string Version { get; set; } = string.Empty;

        public string Architecture { get; set; } = string.Empty;

        public string DownloadUrl { get; set; } = string.Empty;

        public string? Compiler { get; set; }
    }
}
