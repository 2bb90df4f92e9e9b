/*
 * Holds the outcome of an IIS site setup; strings default to empty and ports to an empty array, so
 * none start null.
 */
namespace Belveza.Management.Windows;

public sealed class IisSiteResult
{
    public string SiteName { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    public string DirectoryPath { get; set; } = string.Empty;
    public int[] Ports { get; set; } = Array.Empty<int>();
    public bool ProxyConfigured { get; set; }
}
