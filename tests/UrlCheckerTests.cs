/*
 * Tests UrlChecker.Check, giving it a block list of one host that is matched through
 * WebProtection.Match. Each case checks the worst risk and looks for a finding that contains an
 * expected phrase. Input with no readable host throws.
 */
using Alneto.Core;

namespace Alneto.Tests;

public class UrlCheckerTests
{
    /// <summary>
    /// The cdn case shows that a subdomain of the listed host is matched as well.
    /// </summary>
    private static readonly HashSet<string> Listed = ["evil.example"];

    private static UrlCheckResult Check(string input) =>
        UrlChecker.Check(input, h => WebProtection.Match(Listed, h));

    /// <summary>
    /// Traced: userinfo before "@" hides the real host (Caution), a bare IP is Caution, an xn--
    /// label is Caution, a scheme other than http or https is Caution, and plain http is only Info.
    /// </summary>
    [Theory]
    [InlineData("https://evil.example/x", UrlRisk.Danger, "on the malicious-site block list")]
    [InlineData("cdn.evil.example/a", UrlRisk.Danger, "belongs to evil.example")] // a bare name is read as a web address
    [InlineData("https://bank.example@203.0.113.9/login", UrlRisk.Caution, "not where the link goes")]
    [InlineData("https://203.0.113.9/", UrlRisk.Caution, "bare IP address")]
    [InlineData("https://xn--pypal-4ve.com/", UrlRisk.Caution, "international characters")]
    [InlineData("ftp://files.example/a.exe", UrlRisk.Caution, "not a web page link")]
    [InlineData("http://plain.example:8080/", UrlRisk.Info, "not encrypted")]
    public void FindingsAndWorst(string url, UrlRisk worst, string text)
    {
        var r = Check(url);
        Assert.Equal(worst, r.Worst);
        Assert.Contains(r.Findings, f => f.Text.Contains(text));
    }

    [Fact]
    public void CleanLinkHasNoFindings()
    {
        // A bare name is read as a web address; the host is taken without the path, and no finding
        // results.
        var r = Check("www.example.org/page"); // bare: read as a web address, not flagged as http
        Assert.Equal("www.example.org", r.Host);
        Assert.Empty(r.Findings);
    }

    /// <summary>
    /// Whitespace alone, or a scheme with no host, throws ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("   ")]
    [InlineData("https://")]
    public void UnreadableInputIsRefused(string input) =>
        Assert.Throws<ArgumentException>(() => Check(input));
}
