/*
 * Settings for installing OpenVPN: a download URL, an optional MSI path, reboot suppression on by
 * default, and a ten-minute default timeout.
 */
namespace Belveza.Management.Windows;

public sealed class OpenVpnInstallerOptions
{
    public Uri DownloadUrl { get; set; } = new Uri("https://openvpn.net/downloads/openvpn-connect-v3-windows.msi");
    public string? MsiPath { get; set; }
    public bool NoReboot { get; set; } = true;
    public int TimeoutMinutes { get; set; } = 10;
}
