using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Alneto.Core;

/// <summary>What VirusTotal knows about a file, by hash. Never the file itself.</summary>
/// <param name="Found">VirusTotal had seen this hash before.</param>
/// <param name="ThreatLabel">VirusTotal's suggested name, when a vendor agreed enough to classify it.</param>
public sealed record VtVerdict(
    string Sha256,
    bool Found,
    int Malicious,
    int Suspicious,
    int Harmless,
    int Undetected,
    string? ThreatLabel,
    string Permalink)
{
    public int Engines => Malicious + Suspicious + Harmless + Undetected;

    /// <summary>
    /// One honest sentence. Counts are evidence, not a verdict: up to three engines
    /// flagging a file is often a false positive, more is a strong signal, and neither proves it.
    /// </summary>
    public string Summary()
    {
        if (!Found)
        {
            return "VirusTotal has never seen this file. That is neither good nor bad; new or rare files are often unknown.";
        }
        var flagged = Malicious + Suspicious;
        var label = ThreatLabel is null ? "" : $" Suggested label: {ThreatLabel}.";
        if (flagged == 0)
        {
            return $"0 of {Engines} engines flagged it.{label} This lowers concern but does not prove the file is safe.";
        }
        if (flagged <= 3)
        {
            return $"{flagged} of {Engines} engines flagged it.{label} A low count is often a false positive; compare with Defender's verdict before acting.";
        }
        return $"{flagged} of {Engines} engines flagged it.{label} This is a strong signal; review and consider quarantine.";
    }
}

/// <summary>
/// Looks a file up by its SHA-256. The API key is passed in, not stored here; where it
/// lives is the caller's decision. Only the hash ever leaves the machine: this client
/// has no upload method, so a file cannot be sent by accident.
/// </summary>
public sealed class VirusTotalClient
{
    private static readonly Regex Sha256Regex = new(@"^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

    private readonly HttpClient _http;
    private readonly string _apiKey;

    public VirusTotalClient(HttpClient http, string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("A VirusTotal API key is required.", nameof(apiKey));
        }
        _http = http;
        _apiKey = apiKey;
    }

    public async Task<VtVerdict> LookupAsync(string sha256, CancellationToken ct = default)
    {
        if (!Sha256Regex.IsMatch(sha256))
        {
            throw new ArgumentException("Not a valid SHA-256 hash.", nameof(sha256));
        }
        var hash = sha256.ToLowerInvariant();

        using var req = new HttpRequestMessage(HttpMethod.Get, "https://www.virustotal.com/api/v3/files/" + hash);
        req.Headers.Add("x-apikey", _apiKey);
        req.Headers.Add("accept", "application/json");

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        switch ((int)resp.StatusCode)
        {
            case 404:
                // A documented answer, not a failure: the file simply was never submitted.
                return new VtVerdict(hash, false, 0, 0, 0, 0, null, Permalink(hash));
            case 401 or 403:
                throw new InvalidOperationException("VirusTotal rejected the API key.");
            case 429:
                throw new InvalidOperationException("VirusTotal rate limit reached (free keys allow about 4 lookups per minute). Wait and retry.");
        }
        if (!resp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"VirusTotal returned HTTP {(int)resp.StatusCode}.");
        }

        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return Parse(hash, json);
    }

    /// <summary>
    /// Parses the v3 response. Relies on last_analysis_stats; a record without it counts
    /// as found, with no engine results.
    /// </summary>
    public static VtVerdict Parse(string sha256, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var attrs = doc.RootElement.GetProperty("data").GetProperty("attributes");

        bool hasStats = attrs.TryGetProperty("last_analysis_stats", out var stats);

        string? label = null;
        if (attrs.TryGetProperty("popular_threat_classification", out var popular) &&
            popular.TryGetProperty("suggested_threat_label", out var labelEl) &&
            labelEl.ValueKind == JsonValueKind.String)
        {
            label = labelEl.GetString();
        }

        return !hasStats || stats.ValueKind != JsonValueKind.Object
            ? new VtVerdict(sha256, Found: true, 0, 0, 0, 0, label, Permalink(sha256))
            : new VtVerdict(sha256, true, Stat(stats, "malicious"), Stat(stats, "suspicious"), Stat(stats, "harmless"), Stat(stats, "undetected"), label, Permalink(sha256));
    }

    private static int Stat(JsonElement stats, string name)
        => stats.TryGetProperty(name, out var e) && e.TryGetInt32(out var v) ? v : 0;

    private static string Permalink(string sha256) => "https://www.virustotal.com/gui/file/" + sha256;

    /// <summary>
    /// VirusTotal's URL id is the unpadded URL-safe Base64 of the exact URL string, in
    /// place of the SHA-256 that a file lookup uses.
    /// </summary>
    public static string UrlId(string url)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(url)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public async Task<VtUrlVerdict> LookupUrlAsync(string url, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("Not an http or https address.", nameof(url));
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, "https://www.virustotal.com/api/v3/urls/" + UrlId(url));
        req.Headers.Add("x-apikey", _apiKey);
        req.Headers.Add("accept", "application/json");

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        switch ((int)resp.StatusCode)
        {
            case 404:
                return new VtUrlVerdict(url, false, 0, 0, 0, 0, "https://www.virustotal.com/gui/home/url");
            case 401 or 403:
                throw new InvalidOperationException("VirusTotal rejected the API key.");
            case 429:
                throw new InvalidOperationException("VirusTotal rate limit reached (free keys allow about 4 lookups per minute). Wait and retry.");
        }
        if (!resp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"VirusTotal returned HTTP {(int)resp.StatusCode}.");
        }

        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return ParseUrl(url, json);
    }

    /// <summary>
    /// The gui link is built from data.id when it is a 64-character lowercase hex id,
    /// and the verdict shape mirrors the file one.
    /// </summary>
    public static VtUrlVerdict ParseUrl(string url, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var data = doc.RootElement.GetProperty("data");

        var id = data.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
            ? idEl.GetString() ?? ""
            : "";
        var permalink = Regex.IsMatch(id, @"^[0-9a-f]{64}$")
            ? "https://www.virustotal.com/gui/url/" + id
            : "https://www.virustotal.com/gui/home/url";

        if (data.TryGetProperty("attributes", out var attrs) &&
            attrs.TryGetProperty("last_analysis_stats", out var stats) &&
            stats.ValueKind == JsonValueKind.Object)
        {
            return new VtUrlVerdict(url, true, Stat(stats, "malicious"), Stat(stats, "suspicious"), Stat(stats, "harmless"), Stat(stats, "undetected"), permalink);
        }
        return new VtUrlVerdict(url, true, 0, 0, 0, 0, permalink);
    }
}
