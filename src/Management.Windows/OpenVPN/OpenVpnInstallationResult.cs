/*
 * Records the outcome of an OpenVPN install: versions before and after, paths, exit code and
 * reboot need. IsInstalled is true only when VersionAfter is non-empty.
 */
namespace Belveza.Management.Windows;

public sealed class OpenVpnInstallationResult
{
    public string? VersionBefore { get; set; }
    public string? VersionAfter { get; set; }
    public string? InstallPath { get; set; }
    public string SourceMsiPath { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public int ExitCode { get; set; }
    public bool RebootRequired { get; set; }
    public bool AlreadyInstalled { get; set; }
    public bool IsInstalled => !string.IsNullOrEmpty(VersionAfter);
}
