/*
 * Holds IIS site settings: a host name plus optional directory, ports and forwarding target.
 */
namespace Belveza.Management.Windows;

public sealed class IisSiteOptions
{
    public string HostName { get; set; } = string.Empty;
    public string? DirectoryPath { get; set; }
    public int[]? Ports { get; set; }
    public string? ForwardTo { get; set; }
}
