/*
 * These tests exercise the IIS helpers that do not touch IIS itself: planning site bindings from
 * ports, the default site folder, and generating a web.config reverse-proxy rule.
 */
using System.Xml.Linq;

namespace Belveza.Management.Windows.Tests;

public class IisTests
{
    [Fact]
    public void BuildBindingsPlansOneBindingAPortWithSslOnPortsEndingInThree()
    {
        // The duplicate 80 is dropped and the bindings come out in ascending port order, 80, 443
        // and 8443. The host is trimmed, lower-cased and loses its trailing dot.
        IisSiteBinding[] bindings = IISTools.BuildBindings(" WWW.Example.com. ", new[] { 443, 80, 80, 8443 });

        Assert.Equal(new[] { "http *:80:www.example.com", "https *:443:www.example.com", "https *:8443:www.example.com" },
            bindings.Select(binding => binding.Protocol + " " + binding.BindingInformation));
        // Only 443 and 8443 are marked as SSL.
        Assert.Equal(new[] { false, true, true }, bindings.Select(binding => binding.IsSsl));
        Assert.Equal(Path.Combine(@"C:\inetpub\sites", "www.example.com"), IISTools.GetDefaultSiteDirectory("WWW.Example.com"));
    }

    [Fact]
    public void BuildBindingsRejectsPortsOutOfRangeAndInvalidHostNames()
    {
        // One bad port, here 0, rejects the whole list.
        Assert.Throws<ArgumentOutOfRangeException>(() => IISTools.BuildBindings("example.com", new[] { 80, 0 }));
        Assert.Throws<ArgumentException>(() => IISTools.BuildBindings("bad host/name", new[] { 80 }));
        Assert.Throws<ArgumentException>(() => IISTools.GetDefaultSiteDirectory(" "));
    }

    [Fact]
    public void BuildReverseProxyWebConfigRewritesEverythingButFilesToTheTarget()
    {
        // The target URL is trimmed before it is used.
        XDocument document = XDocument.Parse(IISTools.BuildReverseProxyWebConfig(" http://localhost:5000/ "));

        XElement rule = document.Descendants("rule").Single();
        Assert.Equal("(.*)", rule.Element("match")?.Attribute("url")?.Value);
        // {R:1} appends the path captured by "(.*)" to the target, which already ends with a
        // slash.
        Assert.Equal("http://localhost:5000/{R:1}", rule.Element("action")?.Attribute("url")?.Value);
        // The rule carries exactly two conditions, IsFile then IsDirectory, in that order.
        Assert.Equal(new[] { "IsFile", "IsDirectory" },
            rule.Descendants("add").Select(condition => condition.Attribute("matchType")?.Value));
        Assert.Throws<ArgumentException>(() => IISTools.BuildReverseProxyWebConfig(""));
    }
}
