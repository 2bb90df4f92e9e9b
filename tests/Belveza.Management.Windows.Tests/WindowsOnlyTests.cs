namespace Belveza.Management.Windows.Tests;

public class WindowsOnlyTests
{
    public static TheoryData<string, Action> WindowsOnlyJobs => new()
    {
        { "ApacheInstaller.Install", () => ApacheInstaller.Install(new ApacheInstallerOptions()) },
        { "ApacheUtils.DiscoverLocalInstances", () => ApacheUtils.DiscoverLocalInstances() },
        { "ApacheUtils.EnsureSite", () => ApacheUtils.EnsureSite(new ApacheSiteOptions { HostName = "example.com", ApacheRoot = "/tmp" }) },
        { "IISTools.EnsureSite", () => IISTools.EnsureSite(new IisSiteOptions { HostName = "example.com" }) },
        { "IISTools.SiteExists", () => IISTools.SiteExists("example.com") },
        { "IISTools.GetInstalledComponents", () => IISTools.GetInstalledComponents(false, false) },
        { "IISTools.IsProxyInstalled", () => IISTools.IsProxyInstalled() },
        { "LsaSecurityTools.IsLoopbackCheckEnabled", () => LsaSecurityTools.IsLoopbackCheckEnabled("example.com") },
        { "LsaSecurityTools.AppendBackConnectionHostNames", () => LsaSecurityTools.AppendBackConnectionHostNames(new[] { "example.com" }) },
        { "LsaSecurityTools.SetLoopbackCheckEnabled", () => LsaSecurityTools.SetLoopbackCheckEnabled(true) },
        { "LsaSecurityTools.DisableLoopbackCheckGlobally", () => LsaSecurityTools.DisableLoopbackCheckGlobally() },
        { "DomainTools.GetSysVolFolder", () => DomainTools.GetSysVolFolder() },
        { "OpenVPNInstaller.Install", () => OpenVPNInstaller.Install(new OpenVpnInstallerOptions()) },
        { "OpenVPNInstaller.GetInstalledVersion", () => OpenVPNInstaller.GetInstalledVersion() },
        { "OpenVPNInstaller.GetInstallPath", () => OpenVPNInstaller.GetInstallPath() },
    };

    [Theory]
    [MemberData(nameof(WindowsOnlyJobs))]
    public void WindowsOnlyJobsRefuseLinux(string job, Action call)
    {
        Assert.NotEmpty(job);
        Assert.Throws<PlatformNotSupportedException>(call);
    }
}
