/*
 * Unit tests for the parsing and decision rules behind the leak checks, VirusTotal lookups and the
 * AI explanation. They feed literal response text to static helpers and compare the results, so no
 * live service is contacted. FakeHttp is an HttpMessageHandler that records each request and its
 * body text and replies with whatever the supplied function returns. A test can hand it to an
 * HttpClient and check afterwards what was sent.
 */
using System.Net;
using Alneto.Core;

namespace Alneto.Tests;

/// <summary>Stands in for a remote server: answers each request and remembers what was asked.</summary>
internal sealed class FakeHttp(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Each request passed to SendAsync, in call order; Bodies holds the matching content text at
    /// the same index.
    /// </summary>
    public List<HttpRequestMessage> Requests { get; } = [];
    public List<string> Bodies { get; } = [];

    /// <summary>
    /// Builds a response with the given status and a string body, empty by default, for use inside
    /// the answer function.
    /// </summary>
    public static HttpResponseMessage Reply(HttpStatusCode code, string body = "") => new(code) { Content = new StringContent(body) };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        // The body is read at send time; a request without content is recorded as an empty string,
        // so Bodies stays index-aligned with Requests.
        Bodies.Add(request.Content?.ReadAsStringAsync(ct).Result ?? "");
        // The response comes straight from the supplied function as an already completed task, so
        // no network call is made.
        return Task.FromResult(answer(request));
    }
}

/// <summary>The rules under the leak checks, VirusTotal lookups and the AI explanation.</summary>
public class LeakVtRuleTests
{
    /// <summary>
    /// FindInRange reads newline-separated SUFFIX:COUNT lines. In the first row a lowercase suffix
    /// matches uppercase text across CRLF endings and returns 9659365. In the second no line
    /// matches and the result is 0. In the third, a matching line whose count is not a number, a
    /// line with an empty suffix and a line with no colon all give 0 rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("1E4C9B93F3F0682250B6CF8331B7EE68FD8:9659365\r\nAAAAA00000000000000000000000000000:0", "1e4c9b93f3f0682250b6cf8331b7ee68fd8", 9659365)]
    [InlineData("AAAAA00000000000000000000000000000:0\r\n", "1E4C9B93F3F0682250B6CF8331B7EE68FD8", 0)]
    [InlineData("1E4C9B93F3F0682250B6CF8331B7EE68FD8:lots\n:5\nnonsense", "1E4C9B93F3F0682250B6CF8331B7EE68FD8", 0)]
    public void RangeLinesGiveTheCountOfTheSuffix(string body, string suffix, long count) =>
        Assert.Equal(count, LeakChecker.FindInRange(body, suffix));

    /// <summary>
    /// Each rejected row takes away one part: no @, nothing before the @, no dot in the domain, a
    /// space in the local part, or a domain that starts with a dot.
    /// </summary>
    [Theory]
    [InlineData("alice@example.com", true)]
    [InlineData("alice", false)]
    [InlineData("@example.com", false)]
    [InlineData("alice@example", false)]
    [InlineData("al ice@example.com", false)]
    [InlineData("a@.com", false)]
    public void EmailShape(string text, bool ok) => Assert.Equal(ok, LeakChecker.LooksLikeEmail(text));

    [Fact]
    public void BreachesAreNewestFirstWithTitleOrName()
    {
        // Two breaches, oldest first; the first has only Name, the second has both Name and Title.
        var list = LeakChecker.ParseBreaches("""
            [{"Name":"Old","BreachDate":"2012-05-05","DataClasses":["Passwords"]},
             {"Name":"New","Title":"New Site","BreachDate":"2019-05-24","DataClasses":["Email addresses","Names"]}]
            """);
        // The list is sorted by BreachDate, newest first, and Title falls back to Name when it is
        // absent.
        Assert.Equal(["New Site", "Old"], list.Select(b => b.Title));
        Assert.Equal(["Email addresses", "Names"], list[0].DataClasses);
        // Truncated JSON throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => LeakChecker.ParseBreaches("""[{"Name":"Old","BreachDate":"2012-"""));
        // A single JSON object instead of an array gives an empty list, not an error.
        Assert.Empty(LeakChecker.ParseBreaches("""{"Name":"x"}"""));
    }

    [Fact]
    public void FileRecordsGiveCountsAndLabel()
    {
        var v = VirusTotalClient.Parse("ab", """
            {"data":{"attributes":{"last_analysis_stats":{"malicious":5,"suspicious":1,"harmless":2,"undetected":60},
             "popular_threat_classification":{"suggested_threat_label":"trojan.x"}}}}
            """);
        // Engines is the sum of all four stats: 5 + 1 + 2 + 60 = 68.
        Assert.Equal((true, 5, 1, 68, "trojan.x"), (v.Found, v.Malicious, v.Suspicious, v.Engines, v.ThreatLabel));
        // A record with empty attributes still counts as found, with zero engines and no label.
        var bare = VirusTotalClient.Parse("ab", """{"data":{"attributes":{}}}""");
        Assert.Equal((true, 0, null), (bare.Found, bare.Engines, bare.ThreatLabel));
    }

    /// <summary>
    /// A hex id is linked directly under gui/url/; a non-hex id falls back to the generic URL home
    /// page.
    /// </summary>
    [Theory]
    [InlineData("0f115db062b7c0dd030b16878c99dea5c354b49dc37b38eb8846179c7783e9d7", "https://www.virustotal.com/gui/url/0f115db062b7c0dd030b16878c99dea5c354b49dc37b38eb8846179c7783e9d7")]
    [InlineData("u-abc-123", "https://www.virustotal.com/gui/home/url")]
    public void UrlRecordsLinkOnlyToAHexId(string id, string permalink)
    {
        var v = VirusTotalClient.ParseUrl("https://example.com/",
            "{\"data\":{\"id\":\"" + id + "\",\"attributes\":{\"last_analysis_stats\":{\"malicious\":2,\"harmless\":70}}}}");
        // Engines is 2 malicious + 70 harmless = 72, so the missing suspicious and undetected
        // stats count as zero.
        Assert.Equal((true, 2, 72, permalink), (v.Found, v.Malicious, v.Engines, v.Permalink));
    }

    /// <summary>
    /// The id is the URL in base64 with the '=' padding dropped, in the URL-safe alphabet; the
    /// second row yields '_' and '-', where standard base64 would use '/' and '+'.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/", "aHR0cHM6Ly9leGFtcGxlLmNvbS8")]
    [InlineData("http://a.test/?q=>>>", "aHR0cDovL2EudGVzdC8_cT0-Pj4")]
    public void UrlIdIsUnpaddedUrlSafeBase64(string url, string id) => Assert.Equal(id, VirusTotalClient.UrlId(url));

    /// <summary>
    /// In these rows 2 malicious plus 1 suspicious is not dangerous and reads as a likely false
    /// positive, while 3 plus 1 is dangerous; a record that was not found reads as never seen.
    /// </summary>
    [Theory]
    [InlineData(false, 0, 0, false, "never seen")]
    [InlineData(true, 0, 0, false, "0 of 90 engines")]
    [InlineData(true, 2, 1, false, "often a false positive")]
    [InlineData(true, 3, 1, true, "strong signal")]
    public void UrlVerdictMirrorsTheFileThresholds(bool found, int malicious, int suspicious, bool dangerous, string words)
    {
        // The fifth argument fills the count up to 90, so the zero-detection row can expect '0 of
        // 90 engines' in the summary.
        var v = new VtUrlVerdict("https://x.test/", found, malicious, suspicious, 90 - malicious - suspicious, 0, "");
        Assert.Equal(dangerous, v.Dangerous);
        Assert.Contains(words, v.Summary());
    }
}

/// <summary>What the AI explanation sends and to whom.</summary>
public class AiExplanationRuleTests
{
    [Fact]
    public void PayloadMasksNamesAndIsBounded()
    {
        // Ten startup items, each with a command over 3000 characters that contains the user and
        // host names, so the payload has to be capped.
        var startup = Enumerable.Range(0, 10).Select(i => new StartupItem("Registry Run key", "HKCU", "item" + i,
            @"C:\Users\alexander\AppData\x.exe on WORKSTATION7 " + new string('z', 3000), null, ["odd"])).ToList();
        var data = new AssessmentData(DateTimeOffset.Now, [], startup, [], [], null, []);
        // The risk factor text holds another account's profile folder as well as the configured
        // user name.
        var risk = new RiskResult(40, RiskBand.Moderate, [new("Startup", 40, @"D:\Users\Bob.Smith\evil.exe run by alexander")], []);

        // The host name is given in lowercase while the text has it in uppercase, so masking has
        // to ignore case.
        var payload = AiAnalyzer.BuildPayload(data, risk, new Redactor("alexander", "workstation7"));

        // Ten commands of over 3000 characters each exceed the cap, so the payload is cut to
        // exactly 12000 characters.
        Assert.Equal(12000, payload.Length);
        // A folder name directly under Users is replaced with <user> even when it is not the
        // configured name; a bare occurrence of the configured name is masked as well.
        Assert.Contains(@"D:\Users\<user>\evil.exe run by <user>", payload);
        Assert.Contains(@"C:\Users\<user>\AppData\x.exe on <host>", payload);
        Assert.DoesNotContain("alexander", payload, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("Bob.Smith", payload);
        // Names under three letters would mangle other words, so they are left alone.
        Assert.Equal("pc of al", new Redactor("al", "pc").Redact("pc of al"));
    }

    /// <summary>
    /// The provider name is kind:model. With no provider chosen, the Anthropic key wins over the
    /// OpenAI key, and ALNETO_AI_MODEL overrides the default model. ALNETO_AI_PROVIDER picks the
    /// provider outright, with 'local' mapping to ollama. With no keys and no provider the factory
    /// returns null.
    /// </summary>
    [Theory]
    [InlineData("", "", "", "", null)]
    [InlineData("a-key", "", "", "", "anthropic:claude-sonnet-5-5")]
    [InlineData("a-key", "o-key", "m1", "", "anthropic:m1")]
    [InlineData("", "o-key", "gpt-x", "", "openai:gpt-x")]
    [InlineData("a-key", "o-key", "gpt-x", "openai", "openai:gpt-x")]
    [InlineData("a-key", "", "", "ollama", "ollama:llama3.2")]
    [InlineData("", "", "qwen3", "local", "ollama:qwen3")]
    public void ProviderComesFromTheEnvironment(string anthropic, string openai, string model, string which, string? name)
    {
        var env = new Dictionary<string, string?>
        {
            ["ANTHROPIC_API_KEY"] = anthropic, ["OPENAI_API_KEY"] = openai, ["ALNETO_AI_MODEL"] = model,
            ["ALNETO_AI_PROVIDER"] = which.Length == 0 ? null : which,
        };
        // The lambda stands in for reading environment variables; keys that are not in the
        // dictionary give null.
        Assert.Equal(name, AiProviderFactory.FromEnvironment(new HttpClient(), k => env.GetValueOrDefault(k))?.Name);
    }

    /// <summary>
    /// An OpenAI key without ALNETO_AI_MODEL throws instead of falling back to a default model.
    /// </summary>
    [Fact]
    public void OpenAiNeedsAModelName() =>
        Assert.Throws<InvalidOperationException>(() =>
            AiProviderFactory.FromEnvironment(new HttpClient(), k => k == "OPENAI_API_KEY" ? "o-key" : null));
}
