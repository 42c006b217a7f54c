/*
 * Unit tests for the parts behind web protection. HostsFile builds, composes and splits marked
 * sections of a hosts file, and BlocklistParser filters list lines. WebProtection reads setting
 * JSON and matches hosts against a domain list. TrackerMonitor parses DNS cache JSON and records
 * sightings to a JSON file. The classes are called directly with fixed IDs and a fixed timestamp,
 * so parsed section headers can be compared exactly. The tracker test works in its own temp folder
 * and deletes it at the end.
 */
using Alneto.Core;

namespace Alneto.Tests;

public class WebRulesTests
{
    /// <summary>
    /// Two fixed 32-hex-digit IDs, so the ID parsed back from each section can be checked.
    /// </summary>
    private const string Id1 = "0123456789abcdef0123456789abcdef";
    private const string Id2 = "fedcba9876543210fedcba9876543210";
    private static readonly DateTimeOffset When = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

    [Theory]
    [InlineData("127.0.0.1 localhost\r\n# mine\r\n")]
    [InlineData("127.0.0.1 localhost\n10.0.0.2 nas")]
    [InlineData("")]
    public void SectionsComposeAndSplitBackToTheSameFile(string original)
    {
        // The malware section uses the default kind and the ads section BlockListKind.Ads;
        // composing each onto the text in turn puts both into one file.
        var malware = HostsFile.BuildSection(Id1, ["evil.example", "bad.example"], "list", When);
        var ads = HostsFile.BuildSection(Id2, ["ads.example"], "ads", When, BlockListKind.Ads);
        var both = HostsFile.Compose(HostsFile.Compose(original, malware), ads);

        // Split without a kind finds the malware section; each call returns the remaining text and
        // the parsed section, or null when none is found.
        var (restM, m) = HostsFile.Split(both);
        var (restA, a) = HostsFile.Split(both, BlockListKind.Ads);
        Assert.Equal((Id1, 2, "list", When), (m!.Id, m.Count, m.Source, m.Updated));
        Assert.Equal(["evil.example", "bad.example"], m.Domains);
        Assert.Equal((Id2, 1), (a!.Id, a.Count));
        // Removing one section leaves the other kind in place.
        Assert.Null(HostsFile.Split(restM).Section);
        Assert.NotNull(HostsFile.Split(restM, BlockListKind.Ads).Section);
        // Taking both sections off gives back the original bytes.
        var (bare, _) = HostsFile.Split(HostsFile.Split(both, BlockListKind.Ads).Remainder);
        // The expected text gains a final newline when the original lacked one; an empty original
        // stays empty.
        var expected = original.Length > 0 && !original.EndsWith('\n') ? original + "\n" : original;
        Assert.Equal(expected, bare);
        Assert.Contains("0.0.0.0 ads.example", restM);
        Assert.DoesNotContain("ads.example", restA);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DamagedOrDoubledSectionIsRefused(bool doubled)
    {
        var s = HostsFile.BuildSection(Id1, ["evil.example"], "x", When);
        // Both a doubled section and a section whose end marker has been removed must make Split
        // throw InvalidDataException.
        var text = doubled ? s + "\r\n" + s + "\r\n" : "127.0.0.1 localhost\r\n" + s.Replace(HostsFile.EndMarker, "");
        Assert.Throws<InvalidDataException>(() => HostsFile.Split(text));
    }

    [Fact]
    public void BuildSectionStripsControlCharactersFromTheSource()
    {
        // The source holds CR LF and a host line, yet the section still splits into four CR LF
        // parts and counts one domain, so the injected line never becomes an entry.
        var s = HostsFile.BuildSection(Id1, ["a.example"], "evil\r\n0.0.0.0 microsoft.com", When);
        Assert.Equal(4, s.Split("\r\n").Length);
        Assert.Equal(1, HostsFile.Split(s).Section!.Count);
    }

    [Fact]
    public void ParserKeepsDomainsSkipsProtectedAndCountsInvalid()
    {
        // Mixed input: a comment, localhost, an uppercase trailing-dot domain with an inline
        // comment, a bare domain, a protected update host, a duplicate and a non-sink address.
        var list = BlocklistParser.Parse(
            "# comment\n127.0.0.1 localhost\n0.0.0.0 Evil.Example. # trailing\nbad.example\n" +
            "0.0.0.0 update.microsoft.com\n0.0.0.0 evil.example\n10.1.2.3 other.example\nnot a_domain\n");
        // Domains are lower-cased, lose the trailing dot and are kept once in first-seen order;
        // the protected host is reported separately.
        Assert.Equal(["evil.example", "bad.example"], list.Domains);
        Assert.Equal(["update.microsoft.com"], list.ProtectedSkipped);
        Assert.Equal(3, list.Invalid); // localhost and the two lines not starting with a sink address
    }

    /// <summary>
    /// Rows: NP 1 gives on and 2 gives off, while null gives unknown; PUA 0 gives off, 1 gives on
    /// and 7 gives unknown; SmartScreen Off or Warn decides directly, a policy value of 1 decides
    /// when SS is null, and only a present SSPolicy marks it managed.
    /// </summary>
    [Theory]
    [InlineData("""{"NP":1,"PUA":0,"SS":"Off","SSPolicy":null}""", true, false, false, false)]
    [InlineData("""{"NP":2,"PUA":1,"SS":null,"SSPolicy":1}""", false, true, true, true)]
    [InlineData("""{"NP":null,"PUA":7,"SS":"Warn"}""", null, null, true, false)]
    public void SettingsAreReadWithoutGuessing(string json, bool? np, bool? pua, bool? ss, bool managed)
    {
        var s = WebProtection.ParseSettings(json).ToDictionary(x => x.Id);
        Assert.Equal(np, s[WebSettingId.NetworkProtection].IsOn);
        Assert.Equal(pua, s[WebSettingId.PuaProtection].IsOn);
        Assert.Equal(ss, s[WebSettingId.SmartScreen].IsOn);
        Assert.Equal(managed, s[WebSettingId.SmartScreen].ManagedByPolicy);
    }

    [Fact]
    public void UnreadableSettingsAreUnknown() =>
        Assert.All(WebProtection.ParseSettings("not json"), s => Assert.Null(s.IsOn));

    /// <summary>
    /// Result is (exact hit, listed parent): case and a trailing dot are ignored, a subdomain
    /// reports its parent with false, and a shared suffix without a dot boundary matches nothing.
    /// </summary>
    [Theory]
    [InlineData("EVIL.example.", true, null)]
    [InlineData("a.b.evil.example", false, "evil.example")]
    [InlineData("notevil.example", false, null)]
    public void MatchExactOrParent(string host, bool blocked, string? parent) =>
        Assert.Equal((blocked, parent), WebProtection.Match(["evil.example"], host));

    [Fact]
    public void TrackerRecordNamesCompanyAndCountsOnlyChanges()
    {
        var dir = Directory.CreateTempSubdirectory("alneto-tr").FullName;
        try
        {
            // The injected set of blocked domains is what marks a sighting as blocked.
            var monitor = new TrackerMonitor(new NoShell(), new AuditLog(Path.Combine(dir, "audit.jsonl")),
                Path.Combine(dir, "trackers.json"), () => new HashSet<string> { "ads.listed.example" });
            // The last cache row has no Entry and is dropped, leaving three rows.
            var cache = TrackerMonitor.ParseCache(
                """[{"Entry":"www.google-analytics.com","Data":"142.250.1.1"},{"Entry":"ads.listed.example","Data":"0.0.0.0"},""" +
                """{"Entry":"example.org","Data":"93.184.216.34"},{"Data":"1.1.1.1"}]""");
            Assert.Equal(3, cache.Count);

            // example.org is not recorded, which leaves two sightings.
            var first = monitor.Record(cache).ToDictionary(s => s.Domain);
            Assert.Equal(("Google", TrackerCatalog.Analytics, false), (first["www.google-analytics.com"].Company,
                first["www.google-analytics.com"].Category, first["www.google-analytics.com"].Blocked));
            Assert.True(first["ads.listed.example"].Blocked);
            Assert.Equal(2, first.Count);
            Assert.Empty(monitor.Record(cache)); // still in the cache, nothing new

            // A new monitor on the same file loads the two saved sightings.
            var reread = new TrackerMonitor(new NoShell(), new AuditLog(Path.Combine(dir, "audit.jsonl")),
                Path.Combine(dir, "trackers.json"));
            Assert.Equal(2, reread.Sightings.Count);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// A single object instead of an array counts as one row; empty or broken JSON gives zero rows.
    /// </summary>
    [Theory]
    [InlineData("""{"Entry":"doubleclick.net","Data":"1.2.3.4"}""", 1)]
    [InlineData("", 0)]
    [InlineData("{broken", 0)]
    public void ParseCacheAcceptsOneObjectAndToleratesGarbage(string json, int rows) =>
        Assert.Equal(rows, TrackerMonitor.ParseCache(json).Count);

    /// <summary>
    /// Returns exit code 1 for any script.
    /// </summary>
    private sealed class NoShell : IShellRunner
    {
        public CommandResult RunPowerShell(string script) => new(1, "", "not used");
    }
}
