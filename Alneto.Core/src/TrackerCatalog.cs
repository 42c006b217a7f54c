/*
 * Maps a host name to the company and kind of tracker behind it. Identify normalises the host,
 * then prefers the longest curated domain that equals it or is a parent of it. Only when no
 * curated domain matches does it walk the optional ad list, from the full host down to its
 * two-label suffix, and return a generic entry. TrackerSighting is a separate record for
 * per-domain counts, timestamps and blocked state.
 */
namespace Alneto.Core;

/// <summary>
/// Where a tracking domain belongs: the company behind it and whether it is
/// advertising, analytics or social media tracking.
/// </summary>
public sealed record TrackerInfo(string Domain, string Company, string Category);

public static class TrackerCatalog
{
    /// <summary>
    /// Category labels used by the curated entries; ad-list hits carry a different label of their
    /// own.
    /// </summary>
    public const string Advertising = "Advertising";
    public const string Analytics = "Analytics";
    public const string Social = "Social media tracking";

    /// <summary>
    /// Counts only the curated entries; ad-list domains are not included.
    /// </summary>
    public static int Count => Known.Length;

    /// <summary>
    /// Checks the curated names first, which say what a company is for. The
    /// ad list is only the net under it: it knows <em>that</em> a domain is
    /// tracking, never who runs it.
    /// </summary>
    public static TrackerInfo? Identify(string host, System.Collections.Generic.ISet<string>? adList = null)
    {
        // Lower-cases the host and strips surrounding space and every trailing dot, so
        // "Ads.Example.com." compares as "ads.example.com".
        var h = host.Trim().TrimEnd('.').ToLowerInvariant();
        // An empty or whitespace-only host has nothing to match and yields null.
        if (h.Length == 0) return null;

        // A curated domain matches the host itself or any subdomain of it; the "." prefix keeps
        // "notcriteo.com" from matching "criteo.com". The longest matching domain wins, so a more
        // specific entry beats a shorter parent when both match.
        var known = Known
            .Where(k => h == k.Domain || h.EndsWith("." + k.Domain, StringComparison.Ordinal))
            .OrderByDescending(k => k.Domain.Length)
            .FirstOrDefault();
        if (known is not null) return known;

        // The ad list is consulted only when it has entries and the host has at least one dot, so
        // single-label hosts are never looked up.
        if (adList is not null && adList.Count > 0 && h.Contains('.'))
            for (var rest = h; rest.Length > 0;)
            {
                // Each pass tests the current suffix and then drops one leading label. For
                // "a.b.tracker.com" the checks are "a.b.tracker.com", "b.tracker.com", then
                // "tracker.com", and the loop stops before the bare "com".
                if (adList.Contains(rest))
                    return new TrackerInfo(rest, "Listed ad / tracking server", "Ads and tracking");
                var dot = rest.IndexOf('.');
                if (dot < 0) break;
                rest = rest[(dot + 1)..];
                // Stopping at a dotless suffix keeps a bare top-level label such as "com" from
                // ever being matched against the list.
                if (!rest.Contains('.')) break;
            }
        // Null means neither source recognised the host.
        return null;
    }

    /// <summary>
    /// Entries are scanned in full on every call, and list order does not affect the result because
    /// the longest match is chosen.
    /// </summary>
    private static readonly TrackerInfo[] Known =
    {
        new("doubleclick.net", "Google", Advertising),
        new("googlesyndication.com", "Google", Advertising),
        new("googleadservices.com", "Google", Advertising),
        new("google-analytics.com", "Google", Analytics),
        new("googletagmanager.com", "Google", Analytics),
        new("googletagservices.com", "Google", Advertising),
        new("app-measurement.com", "Google", Analytics),
        new("adservice.google.com", "Google", Advertising),
        new("connect.facebook.net", "Meta (Facebook)", Social),
        new("pixel.facebook.com", "Meta (Facebook)", Social),
        new("graph.instagram.com", "Meta (Instagram)", Social),
        new("amazon-adsystem.com", "Amazon", Advertising),
        new("adnxs.com", "Microsoft (Xandr)", Advertising),
        new("clarity.ms", "Microsoft (Clarity)", Analytics),
        new("bat.bing.com", "Microsoft (Bing Ads)", Advertising),
        new("ads-twitter.com", "X (Twitter)", Advertising),
        new("analytics.twitter.com", "X (Twitter)", Analytics),
        new("ads.linkedin.com", "LinkedIn", Advertising),
        new("snap.licdn.com", "LinkedIn", Analytics),
        new("analytics.tiktok.com", "TikTok", Analytics),
        new("ads.tiktok.com", "TikTok", Advertising),
        new("sc-static.net", "Snap", Social),
        new("ct.pinterest.com", "Pinterest", Advertising),
        new("criteo.com", "Criteo", Advertising),
        new("criteo.net", "Criteo", Advertising),
        new("taboola.com", "Taboola", Advertising),
        new("outbrain.com", "Outbrain", Advertising),
        new("adsrvr.org", "The Trade Desk", Advertising),
        new("rubiconproject.com", "Magnite", Advertising),
        new("pubmatic.com", "PubMatic", Advertising),
        new("openx.net", "OpenX", Advertising),
        new("casalemedia.com", "Index Exchange", Advertising),
        new("smartadserver.com", "Equativ", Advertising),
        new("moatads.com", "Oracle (Moat)", Analytics),
        new("demdex.net", "Adobe", Advertising),
        new("omtrdc.net", "Adobe", Analytics),
        new("everesttech.net", "Adobe", Advertising),
        new("scorecardresearch.com", "Comscore", Analytics),
        new("quantserve.com", "Quantcast", Advertising),
        new("quantcount.com", "Quantcast", Analytics),
        new("hotjar.com", "Hotjar", Analytics),
        new("mixpanel.com", "Mixpanel", Analytics),
        new("segment.io", "Twilio Segment", Analytics),
        new("segment.com", "Twilio Segment", Analytics),
        new("amplitude.com", "Amplitude", Analytics),
        new("chartbeat.com", "Chartbeat", Analytics),
        new("chartbeat.net", "Chartbeat", Analytics),
        new("nr-data.net", "New Relic", Analytics),
        new("mc.yandex.ru", "Yandex", Analytics),
        new("adform.net", "Adform", Advertising),
        new("bidswitch.net", "BidSwitch", Advertising),
        new("3lift.com", "TripleLift", Advertising),
        new("teads.tv", "Teads", Advertising),
        new("media.net", "Media.net", Advertising),
        new("zemanta.com", "Outbrain (Zemanta)", Advertising),
        new("bluekai.com", "Oracle (BlueKai)", Advertising),
        new("krxd.net", "Salesforce (Krux)", Advertising),
        new("exelator.com", "Nielsen", Advertising),
        new("imrworldwide.com", "Nielsen", Analytics),
        new("addthis.com", "Oracle (AddThis)", Social),
        new("sharethis.com", "ShareThis", Social),
        new("branch.io", "Branch", Analytics),
        new("appsflyer.com", "AppsFlyer", Analytics),
        new("adjust.com", "Adjust", Analytics),
        new("onesignal.com", "OneSignal", Analytics),
    };
}

/// <summary>One tracking domain as seen so far: when, how often, and whether it was blocked.</summary>
public sealed record TrackerSighting(
    string Domain,
    string Company,
    string Category,
    DateTimeOffset FirstSeen,
    DateTimeOffset LastSeen,
    int Times,
    bool Blocked);
