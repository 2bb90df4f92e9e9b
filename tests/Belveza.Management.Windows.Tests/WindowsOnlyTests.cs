/*
 * These tests list every Windows-only entry point as theory data and expect each one to throw
 * PlatformNotSupportedException. The suite is meant to run on a non-Windows host.
 */
namespace Belveza.Management.Windows.Tests;

public class WindowsOnlyTests
{
    // Each call is refused before its first option check, which would throw something else.
    public static TheoryData<string, Action> WindowsOnlyJobs => new()
    {
        { "ApacheInstaller.Install", () => ApacheInstaller.Install(new ApacheInstallerOptions { ListenPort = 0 }) },
        { "ApacheUtils.DiscoverLocalInstances", () => ApacheUtils.DiscoverLocalInstances() },
        { "ApacheUtils.EnsureSite", () => ApacheUtils.EnsureSite(new ApacheSiteOptions { HostName = "example.com" }) },
        { "IISTools.EnsureSite", () => IISTools.EnsureSite(new IisSiteOptions()) },
        { "IISTools.SiteExists", () => IISTools.SiteExists("example.com") },
        { "IISTools.GetInstalledComponents", () => IISTools.GetInstalledComponents(false, false) },
        { "IISTools.IsProxyInstalled", () => IISTools.IsProxyInstalled() },
        { "LsaSecurityTools.IsLoopbackCheckEnabled", () => LsaSecurityTools.IsLoopbackCheckEnabled("example.com") },
        { "LsaSecurityTools.AppendBackConnectionHostNames", () => LsaSecurityTools.AppendBackConnectionHostNames(new[] { "example.com" }) },
        { "LsaSecurityTools.SetLoopbackCheckEnabled", () => LsaSecurityTools.SetLoopbackCheckEnabled(true) },
        { "LsaSecurityTools.DisableLoopbackCheckGlobally", () => LsaSecurityTools.DisableLoopbackCheckGlobally() },
        { "DomainTools.GetSysVolFolder", () => DomainTools.GetSysVolFolder() },
        { "OpenVPNInstaller.Install", () => OpenVPNInstaller.Install(new OpenVpnInstallerOptions { TimeoutMinutes = 0 }) },
        { "OpenVPNInstaller.GetInstalledVersion", () => OpenVPNInstaller.GetInstalledVersion() },
        { "OpenVPNInstaller.GetInstallPath", () => OpenVPNInstaller.GetInstallPath() },
        { "PHPInstaller.Install", () => PHPInstaller.Install(new PhpInstallerOptions { MaxRequests = 0 }) },
        { "PHPInstaller.IsIisFastCgiEnabled", () => PHPInstaller.IsIisFastCgiEnabled() },
    };

    [Theory]
    [MemberData(nameof(WindowsOnlyJobs))]
    public void WindowsOnlyJobsRefuseLinux(string job, Action call)
    {
        // This assertion keeps every row labelled.
        Assert.NotEmpty(job);
        Assert.Throws<PlatformNotSupportedException>(call);
    }
}
