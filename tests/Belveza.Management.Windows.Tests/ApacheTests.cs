/*
 * These tests cover two pieces of Apache support. The first is picking an httpd build from an
 * Apache Lounge downloads page. The second is querying a temporary Apache root for site files, the
 * default site folder and mod_fcgid.
 */
namespace Belveza.Management.Windows.Tests;

public class ApacheTests
{
    [Fact]
    public void ParseLatestWindowsZipDownloadTakesTheFirstHttpdZipOfTheArchitecture()
    {
        // The page mixes a mod_fcgid module ZIP, builds for both architectures and an older 2.4.61
        // build. This shows that the first httpd ZIP of the requested architecture wins, with the
        // 64-bit build as the default.
        string html = """
            <a href="/download/VS17/modules/mod_fcgid-2.3.10-win64-VS17.zip">mod_fcgid</a>
            <a href="/download/VS17/binaries/httpd-2.4.62-240904-win32-VS17.zip">32 bit</a>
            <a href="/download/VS17/binaries/httpd-2.4.62-240904-win64-VS17.zip">64 bit</a>
            <a href="/download/VS17/binaries/httpd-2.4.61-240703-win64-VS17.zip">older</a>
            """;

        ApacheDownloadInfo download = ApacheInstaller.ParseLatestWindowsZipDownload(html);

        Assert.Equal("2.4.62", download.Version);
        // The test expects "Win64" even though the href spells it "win64".
        Assert.Equal("Win64", download.Architecture);
        Assert.Equal("VS17", download.Compiler);
        // The relative href is expected to resolve against the Apache Lounge site.
        Assert.Equal("https://www.apachelounge.com/download/VS17/binaries/httpd-2.4.62-240904-win64-VS17.zip", download.DownloadUrl);
        Assert.Equal("httpd-2.4.62-240904-win32-VS17.zip", Path.GetFileName(ApacheInstaller.ParseLatestWindowsZipDownload(html, "win32").DownloadUrl));
    }

    [Fact]
    public void ParseLatestWindowsZipDownloadRejectsEmptyPagesAndPagesWithoutABuild()
    {
        Assert.Throws<ArgumentException>(() => ApacheInstaller.ParseLatestWindowsZipDownload(" "));
        Assert.Throws<InvalidOperationException>(() => ApacheInstaller.ParseLatestWindowsZipDownload("<p>no links</p>"));
        // This file name fits the pattern, but the link points at another host, and the test still
        // expects no build to be found.
        Assert.Throws<InvalidOperationException>(() => ApacheInstaller.ParseLatestWindowsZipDownload(
            "<a href=\"https://example.org/httpd-2.4.62-240904-win32-VS17.zip\">32 bit</a>"));
    }

    [Fact]
    public void ApacheRootQueriesFindSitesFoldersAndModFcgid()
    {
        // The temp folder starts empty, so both queries first return false. They turn true once
        // the expected files exist.
        string apacheRoot = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.False(ApacheUtils.SiteExists(apacheRoot, "www.example.com"));
            Assert.False(ApacheUtils.IsFcgidModuleInstalled(apacheRoot));

            Directory.CreateDirectory(Path.Combine(apacheRoot, "conf", "extra"));
            File.WriteAllText(Path.Combine(apacheRoot, "conf", "extra", "vhost-www.example.com.conf"), string.Empty);
            Directory.CreateDirectory(Path.Combine(apacheRoot, "modules"));
            File.WriteAllText(Path.Combine(apacheRoot, "modules", "mod_fcgid.so"), string.Empty);

            Assert.True(ApacheUtils.SiteExists(apacheRoot, " WWW.Example.com. "));
            Assert.True(ApacheUtils.IsFcgidModuleInstalled(apacheRoot));
            // The default site directory is sites\<normalized host> under the Apache root.
            Assert.Equal(Path.Combine(apacheRoot, "sites", "www.example.com"), ApacheUtils.GetDefaultSiteDirectory(apacheRoot, "WWW.Example.com"));
            Assert.Throws<ArgumentException>(() => ApacheUtils.SiteExists(apacheRoot, " "));
            Assert.Throws<ArgumentException>(() => ApacheUtils.IsFcgidModuleInstalled(""));
        }
        finally
        {
            Directory.Delete(apacheRoot, true);
        }
    }
}
