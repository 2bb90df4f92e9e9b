/*
 * These tests check PHPConfigurationTools against a real php.ini on disk. xUnit creates a new
 * instance for each test, so every test gets a freshly seeded temp file, and Dispose deletes it.
 */
namespace Belveza.Management.Windows.Tests;

public sealed class PhpConfigurationTests : IDisposable
{
    /// <summary>
    /// GetTempFileName creates the empty file immediately, so the constructor only has to fill it.
    /// </summary>
    private readonly string phpIniPath = Path.GetTempFileName();

    public PhpConfigurationTests()
    {
        // The seed mixes the cases the parser has to handle: a commented directive that is not an
        // extension, a bare DLL name, a commented extension with a trailing comment, a quoted full
        // path, and a section header after the extensions.
        File.WriteAllLines(phpIniPath, new[]
        {
            "[PHP]",
            ";upload_max_filesize = 2M",
            "extension=php_gd.dll",
            ";extension=curl ; needs libcurl",
            "extension=\"C:/php/ext/php_mbstring.dll\"",
            "[Date]",
        });
    }

    public void Dispose()
    {
        File.Delete(phpIniPath);
    }

    [Fact]
    public void GetModulesReadsEnabledAndCommentedExtensionsByTheirShortName()
    {
        IReadOnlyDictionary<string, bool> modules = PHPConfigurationTools.GetModules(phpIniPath);

        // All three forms are reduced to short names, gd, curl and mbstring. A leading ';' means
        // disabled, and the commented upload_max_filesize line is not counted.
        Assert.Equal(new Dictionary<string, bool> { ["gd"] = true, ["curl"] = false, ["mbstring"] = true }, modules);
        // The lookup normalizes the "php_" prefix, the ".dll" suffix and the letter case.
        Assert.True(PHPConfigurationTools.IsModuleEnabled(phpIniPath, "php_GD.dll"));
        // A module with no line at all reads as disabled, with no exception.
        Assert.False(PHPConfigurationTools.IsModuleEnabled(phpIniPath, "zip"));
        Assert.Throws<ArgumentException>(() => PHPConfigurationTools.IsModuleEnabled(phpIniPath, " "));
    }

    [Fact]
    public void PhpIniPathMustNameAnExistingFile()
    {
        Assert.Equal(phpIniPath, PHPConfigurationTools.ResolvePhpIniPath(" " + phpIniPath + " "));
        Assert.Throws<ArgumentException>(() => PHPConfigurationTools.ResolvePhpIniPath(""));
        // A path to a file that does not exist fails with FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => PHPConfigurationTools.GetModules(phpIniPath + ".missing"));
    }

    [Fact]
    public void SetModulesEnabledRewritesModuleLinesAndAddsMissingOnesAfterTheLastExtension()
    {
        // Enabling curl rewrites its commented line as a plain "extension=curl", and the trailing
        // comment is dropped.
        PHPConfigurationTools.SetModuleEnabled(phpIniPath, "curl", true);
        // gd is rewritten in its short form and commented out. zip is missing, so it is added
        // commented out after the last extension line and before [Date]. The empty name is skipped
        // without an error.
        PHPConfigurationTools.SetModulesEnabled(phpIniPath, new[] { "gd", "zip", "" }, false);

        Assert.Equal(new[]
        {
            "[PHP]",
            ";upload_max_filesize = 2M",
            ";extension=gd",
            "extension=curl",
            "extension=\"C:/php/ext/php_mbstring.dll\"",
            ";extension=zip",
            "[Date]",
        }, File.ReadAllLines(phpIniPath));
    }

    [Fact]
    public void ApplyBestPracticeModulesEnablesEveryRecommendedModule()
    {
        PHPConfigurationTools.ApplyBestPracticeModules(phpIniPath);

        IReadOnlyDictionary<string, bool> modules = PHPConfigurationTools.GetModules(phpIniPath);
        Assert.Contains("curl", PHPConfigurationTools.RecommendedModules);
        Assert.All(PHPConfigurationTools.RecommendedModules, module => Assert.True(modules[module], module));
        // Enabling modules leaves unrelated lines untouched.
        Assert.Equal(";upload_max_filesize = 2M", File.ReadLines(phpIniPath).ElementAt(1));
    }

    [Fact]
    public void SetUploadMaxFileSizeReplacesTheDirectiveOrAppendsIt()
    {
        // The commented directive is replaced in place, and the value is written in megabytes.
        PHPConfigurationTools.SetUploadMaxFileSize(phpIniPath, 64);
        Assert.Equal("upload_max_filesize = 64M", File.ReadLines(phpIniPath).ElementAt(1));

        File.WriteAllText(phpIniPath, "[PHP]" + Environment.NewLine);
        PHPConfigurationTools.SetUploadMaxFileSize(phpIniPath, 8);
        // When there is no directive to replace, a blank line and the directive are appended after
        // the existing content.
        Assert.Equal(new[] { "[PHP]", "", "upload_max_filesize = 8M" }, File.ReadAllLines(phpIniPath));
        Assert.Throws<ArgumentOutOfRangeException>(() => PHPConfigurationTools.SetUploadMaxFileSize(phpIniPath, 0));
    }
}
