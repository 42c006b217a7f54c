using System.Net;
using System.Net.Sockets;

namespace Alneto.Core;

/// <summary>One thing noticed about a link, with how much it matters.</summary>
public sealed record UrlFinding(UrlRisk Level, string Text);

/// <summary>
/// The outcome of a link check. <see cref="Worst"/> and <see cref="Verdict"/> are worked out from
/// <see cref="Findings"/>, so a result extended with <c>with { Findings = ... }</c> stays consistent.
/// </summary>
public sealed record UrlCheckResult(string Url, string Host, IReadOnlyList<UrlFinding> Findings)
{
    /// <summary>The most serious finding's level; null when nothing was found.</summary>
    public UrlRisk? Worst => Findings.Count == 0 ? null : Findings.Max(f => f.Level);

    /// <summary>A one-line sentence for the whole link.</summary>
    public string Verdict => Worst switch
    {
        UrlRisk.Danger => "DANGER: this address is known to be malicious. Do not open it.",
        UrlRisk.Caution => "Be careful: this address has signs often used to trick people.",
        _ => "No known problems found with this address. That does not prove it is safe."
    };
}

/// <summary>
/// Checks a link without opening it: static signs in the address itself, and ALNETO's malicious-site
/// list through <c>isBlocked</c> (a host that is listed, or whose parent domain is).
/// </summary>
public static class UrlChecker
{
    public static UrlCheckResult Check(string? input, Func<string, (bool Blocked, string? MatchedParent)> isBlocked)
    {
        var text = input?.Trim() ?? "";
        if (text.Length == 0)
            throw new ArgumentException("Enter a web address to check.");
        // A bare "example.com/page" is what people paste; read it as a web address.
        var bare = !text.Contains("://", StringComparison.Ordinal);
        if (bare)
            text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            throw new ArgumentException("That is not a web address ALNETO can read.");

        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        var findings = new List<UrlFinding>();

        var (blocked, parent) = isBlocked(host);
        if (blocked)
            findings.Add(new(UrlRisk.Danger, $"{host} is on the malicious-site block list."));
        else if (parent is not null)
            findings.Add(new(UrlRisk.Danger, $"{host} belongs to {parent}, which is on the malicious-site block list."));

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            findings.Add(new(UrlRisk.Caution, $"This is not a web page link ({uri.Scheme}:)."));
        else if (uri.Scheme == Uri.UriSchemeHttp && !bare)
            findings.Add(new(UrlRisk.Info, "The connection is not encrypted (http, not https)."));

        if (uri.UserInfo.Length > 0)
            findings.Add(new(UrlRisk.Caution,
                $"The text before '@' ({uri.UserInfo}) is not where the link goes; it goes to {host}."));

        if (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6
            || IPAddress.TryParse(host, out var ip) && ip.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            findings.Add(new(UrlRisk.Caution, "The link uses a bare IP address instead of a site name."));

        if (host.Split('.').Any(l => l.StartsWith("xn--", StringComparison.Ordinal)))
            findings.Add(new(UrlRisk.Caution,
                $"The name uses international characters ({uri.Host}) that can imitate a familiar site."));

        if (!uri.IsDefaultPort)
            findings.Add(new(UrlRisk.Info, $"The link uses an unusual port ({uri.Port})."));

        return new UrlCheckResult(uri.AbsoluteUri, host, findings);
    }
}
