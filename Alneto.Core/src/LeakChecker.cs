using System.Net;
using System.Text;
using System.Text.Json;

namespace Alneto.Core;

/// <summary>
/// Credential-exposure checks against Have I Been Pwned.
///
/// Passwords are checked with the k-Anonymity "range" API: a SHA-1 hash is
/// made on this PC, only its first five hex characters leave it, and a list
/// is returned locally to look in. The password is never sent, per the API's
/// own published design.
///
/// Email lookups DO send the address (there is no anonymous way to ask whether
/// an address has breached). That is the point of giving it, so it never
/// happens without an explicit flag and the address is shown before sending.
///
/// On thoroughness, stated honestly: this asks Have I Been Pwned whether this
/// email address or hashed password appears in a known breach, and reports what
/// it is told. It cannot see breaches Have I Been Pwned has not catalogued.
/// </summary>
public sealed class LeakChecker
{
    public const string RangeApi = "https://api.pwnedpasswords.com/range/";
    public const string EmailApi = "https://haveibeenpwned.com/api/v3/breachedaccount/";
    /// <summary>
    /// Have I Been Pwned's email API requires a paid API key; the password
    /// range API used by <see cref="CheckPasswordAsync"/> is free.
    /// </summary>
    public const string KeyHelp =
        "Email checks need a Have I Been Pwned API key, which is a paid " +
        "subscription (from about US$4 a month) at https://haveibeenpwned.com/API/Key. " +
        "Put it in the HIBP_API_KEY environment variable. You can also check an " +
        "email address for free yourself at https://haveibeenpwned.com.";

    private readonly HttpClient _http;
    private readonly AuditLog _audit;

    public LeakChecker(HttpClient http, AuditLog audit) { _http = http; _audit = audit; }

    /// <summary>Hex SHA-1 of the password, uppercase, as it must be sent.</summary>
    public static string Sha1Hex(string password)
    {
        var bytes = System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(password));
        return Convert.ToHexString(bytes);
    }

    public async Task<PasswordLeakResult> CheckPasswordAsync(string password, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("Type a password to check.");
        var hex = Sha1Hex(password);
        var prefix = hex[..5];
        var suffix = hex[5..];

        using var req = new HttpRequestMessage(HttpMethod.Get, RangeApi + prefix);
        // Pad responses so the response size does not reveal how many hash
        // matches there were for the prefix (HIBP's documented option).
        req.Headers.Add("Add-Padding", "true");
        req.Headers.UserAgent.ParseAdd("ALNETO-Security");
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            _audit.Write("leak.password", "failed", new() { ["http"] = ((int)resp.StatusCode).ToString() });
            throw new InvalidOperationException($"The password-check service answered HTTP {(int)resp.StatusCode}. Try again later.");
        }

        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var count = FindInRange(body, suffix);
        var found = count > 0;
        _audit.Write("leak.password", found ? "found" : "not-found", null);
        return new(found, count);
    }

    /// <summary>
    /// Looks for the hash suffix in a range response: lines of "SUFFIX:count".
    /// Returns the count, or 0 when absent or unreadable. Exposed for tests.
    /// </summary>
    public static long FindInRange(string body, string suffix)
    {
        foreach (var raw in body.Split('\n'))
        {
            var line = raw.Trim();
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            if (line.AsSpan(0, colon).Equals(suffix.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return long.TryParse(line[(colon + 1)..], out var c) ? c : 0;
            }
        }
        return 0;
    }

    public static string Advice(PasswordLeakResult r) => r.Found
        ? $"This password has appeared {r.TimesSeen:N0} time(s) in known data breaches. " +
          "Criminals try these first. Stop using it everywhere you use it, and pick a new, " +
          "unique one (a password manager helps)."
        : "This password was not found in known data breaches. That's good, but it does not " +
          "prove it's strong: use a long, unique password for each site.";

    // ----- email breaches --------------------------------------------------

    /// <summary>Shape check only, to refuse obvious non-addresses before sending.</summary>
    public static bool LooksLikeEmail(string s)
    {
        if (s.Length is <= 3 or >= 255) return false;
        var at = s.IndexOf('@');
        return at > 0 && at < s.Length - 3 && s.IndexOf('.', at) > at + 1 && !s.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// Asks Have I Been Pwned which known breaches an email address appears in.
    /// 404 from the API means "no breaches", which we report honestly as such.
    /// </summary>
    public async Task<EmailLeakResult> CheckEmailAsync(string email, string? apiKey,
        IConfirmer confirmer, CancellationToken ct = default)
    {
        email = email.Trim();
        if (!LooksLikeEmail(email)) throw new ArgumentException("That doesn't look like an email address.");
        if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException(KeyHelp);

        if (!confirmer.Confirm($"Send this email address to Have I Been Pwned (haveibeenpwned.com) to look it up?\n\n{email}\n\nThe address itself is sent, using your API key."))
        {
            _audit.Write("leak.email", "declined", null);
            throw new OperationCanceledException("Not sent.");
        }

        // truncateResponse=false asks for breach details, which need the key too.
        using var req = new HttpRequestMessage(HttpMethod.Get, EmailApi + Uri.EscapeDataString(email) + "?truncateResponse=false");
        req.Headers.Add("hibp-api-key", apiKey.Trim());
        req.Headers.UserAgent.ParseAdd("ALNETO-Security");
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);

        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            _audit.Write("leak.email", "not-found", null);
            return new EmailLeakResult(false, Array.Empty<Breach>());   // 404 = no breaches
        }
        if (!resp.IsSuccessStatusCode)
        {
            _audit.Write("leak.email", "failed", new() { ["http"] = ((int)resp.StatusCode).ToString() });
            throw new InvalidOperationException(resp.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "Have I Been Pwned did not accept the API key. Check HIBP_API_KEY.",
                HttpStatusCode.TooManyRequests => "Too many lookups in a short time. Wait a minute and try again.",
                _ => $"Have I Been Pwned answered HTTP {(int)resp.StatusCode}. Try again later.",
            });
        }

        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var breaches = ParseBreaches(json);
        _audit.Write("leak.email", "found", new() { ["breaches"] = breaches.Count.ToString() });
        return new EmailLeakResult(breaches.Count > 0, breaches);
    }

    /// <summary>Parses the breach list. Exposed for tests.</summary>
    public static IReadOnlyList<Breach> ParseBreaches(string json)
    {
        var list = new List<Breach>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                string S(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString() ?? "" : "";
                var classes = e.TryGetProperty("DataClasses", out var dc) && dc.ValueKind == JsonValueKind.Array
                    ? dc.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                    : new List<string>();
                list.Add(new Breach(S("Name"), S("Title").Length > 0 ? S("Title") : S("Name"), S("BreachDate"), classes));
            }
        }
        catch (JsonException) { throw new InvalidOperationException("Have I Been Pwned sent an answer ALNETO could not read. Try again later."); }
        // Most recent breaches first, which is what people expect from a list
        // of "where has this address appeared".
        return list.OrderByDescending(b => b.Date, StringComparer.Ordinal).ToList();
    }
}
