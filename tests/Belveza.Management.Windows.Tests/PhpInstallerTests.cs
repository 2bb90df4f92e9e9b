/*
 * These tests run PHPInstaller.ParseLatestWindowsZipDownload against a sample downloads page. They
 * check how a build is chosen by architecture and thread safety, how relative and absolute links
 * resolve, and which inputs fail.
 */
namespace Belveza.Management.Windows.Tests;

public class PhpInstallerTests
{
    /// <summary>
    /// The debug and devel packs come first and are rejected by the file-name pattern. Relative
    /// links with and without a leading slash, an absolute link and an older 8.3 build test the
    /// order and URL rules.
    /// </summary>
    private const string DownloadsPage = """
        <a href="/downloads/releases/php-debug-pack-8.4.1-nts-Win32-vs17-x64.zip">Debug Pack</a>
        <a href="/downloads/releases/php-devel-pack-8.4.1-Win32-vs17-x86.zip">Development package</a>
        <a href="/downloads/releases/php-8.4.1-Win32-vs17-x64.zip">Zip</a>
        <a href="/downloads/releases/php-8.4.1-nts-Win32-vs17-x64.zip">Zip</a>
        <a href="downloads/releases/php-8.4.1-Win32-vs17-x86.zip">Zip</a>
        <a href="https://windows.php.net/downloads/releases/php-8.4.1-nts-Win32-vs17-x86.zip">Zip</a>
        <a href="/downloads/releases/php-8.3.14-Win32-vs16-x86.zip">Zip</a>
        """;

    [Fact]
    public void ParseLatestWindowsZipDownloadPicksTheBuildOfTheArchitectureAndThreadSafety()
    {
        // With the defaults, x64 and non-thread-safe, the first match is the "nts-" x64 link, and
        // its root-relative href is resolved to windows.php.net.
        PhpDownloadInfo nonThreadSafe = PHPInstaller.ParseLatestWindowsZipDownload(DownloadsPage);
        // After the devel pack is rejected, the first thread-safe x86 match is the href without a
        // leading slash, which resolves to the same site-root URL. Its Architecture comes back as
        // "x86" from the href, not as the "X86" that was passed in.
        PhpDownloadInfo threadSafe = PHPInstaller.ParseLatestWindowsZipDownload(DownloadsPage, "X86", threadSafe: true);

        Assert.Equal("https://windows.php.net/downloads/releases/php-8.4.1-nts-Win32-vs17-x64.zip", nonThreadSafe.DownloadUrl);
        Assert.Equal(("8.4.1", "x64", false, "vs17"), (nonThreadSafe.Version, nonThreadSafe.Architecture, nonThreadSafe.ThreadSafe, nonThreadSafe.Compiler));
        Assert.Equal("https://windows.php.net/downloads/releases/php-8.4.1-Win32-vs17-x86.zip", threadSafe.DownloadUrl);
        Assert.Equal(("8.4.1", "x86", true, "vs17"), (threadSafe.Version, threadSafe.Architecture, threadSafe.ThreadSafe, threadSafe.Compiler));
    }

    [Fact]
    public void ParseLatestWindowsZipDownloadRejectsEmptyInputAndPagesWithoutAMatchingBuild()
    {
        Assert.Throws<ArgumentException>(() => PHPInstaller.ParseLatestWindowsZipDownload(""));
        Assert.Throws<ArgumentException>(() => PHPInstaller.ParseLatestWindowsZipDownload(DownloadsPage, " "));
        // No arm64 build exists, and the message includes both the requested architecture and the
        // thread-safety label.
        InvalidOperationException exception = Assert.Throws<InvalidOperationException>(
            () => PHPInstaller.ParseLatestWindowsZipDownload(DownloadsPage, "arm64", threadSafe: true));
        Assert.Contains("arm64", exception.Message);
        Assert.Contains("Thread Safe", exception.Message);
    }
}
