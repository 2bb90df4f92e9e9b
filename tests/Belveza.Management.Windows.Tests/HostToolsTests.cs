/*
 * These tests check the SYSVOL path helpers and the Windows Installer exit-code helpers that
 * OpenVPNInstaller exposes.
 */
namespace Belveza.Management.Windows.Tests;

public class HostToolsTests
{
    [Fact]
    public void SysVolAndPoliciesFoldersAreFoundOnANamedHost()
    {
        // USERDNSDOMAIN is process-wide, so the test saves it and restores it in finally to keep
        // other tests unaffected.
        string? userDnsDomain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
        Environment.SetEnvironmentVariable("USERDNSDOMAIN", "corp.example.com");
        try
        {
            // Surrounding spaces and a leading "\\" on the host are both accepted.
            Assert.Equal(@"\\dc01\SYSVOL", DomainTools.GetSysVolFolder(@" \\dc01 "));
            // The policies root is SYSVOL followed by the USERDNSDOMAIN value.
            Assert.Equal(Path.Combine(@"\\dc01\SYSVOL", "corp.example.com"), DomainTools.GetPoliciesRootFolder("dc01"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", userDnsDomain);
        }
    }

    [Fact]
    public void WindowsInstallerExitCodesTellSuccessRebootAndCause()
    {
        // 0, 1641, 3010 and 3011 count as success, while 1603 and 1 do not.
        Assert.Equal(new[] { true, true, true, true, false, false },
            new[] { 0, 1641, 3010, 3011, 1603, 1 }.Select(OpenVPNInstaller.IsSuccessExitCode));
        // A reboot is reported for 1641, 3010 and 3011, but not for a plain 0 or for a failure.
        Assert.Equal(new[] { false, true, true, true, false },
            new[] { 0, 1641, 3010, 3011, 1603 }.Select(OpenVPNInstaller.IsRebootRequired));
        Assert.Contains("already in progress", OpenVPNInstaller.DescribeExitCode(1618));
        // Codes without a known meaning get a generic sentence that includes the number.
        Assert.Equal("The Windows Installer returned exit code 42.", OpenVPNInstaller.DescribeExitCode(42));
    }
}
