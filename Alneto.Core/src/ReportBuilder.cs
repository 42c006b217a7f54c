/*
 * Build gathers each part of the report into a list of Section records, each holding its lines and
 * a fallback sentence. It then walks that list once, writing every section to a Markdown builder
 * and an HTML builder side by side, so both forms carry the same content in the same order.
 * Posture turns the nullable protection flags into lines. Html and Md do the escaping for each
 * form. A section with no items prints its fallback sentence, and the AI section goes last, as
 * paragraphs rather than bullets.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Alneto.Core;

/// <summary>
/// Turns one scan and its score into a report, as Markdown and as a stand-alone HTML page:
/// the score and band, what made it, what could not be checked, the protection status,
/// threats, flagged startup items and connections, behaviour alerts, and the AI text when given.
/// Every value that came from the scan (or the AI) is HTML-escaped in both forms, so a file
/// or process name cannot inject markup into a viewer.
/// </summary>
public static class ReportBuilder
{
    /// <summary>
    /// Empty is the sentence printed when Items has no entries; Bullets false writes each item as
    /// its own paragraph instead of a list entry.
    /// </summary>
    private sealed record Section(string Title, IReadOnlyList<string> Items, string Empty, bool Bullets = true);

    public static BuiltReport Build(AssessmentData data, RiskResult risk, string? aiText)
    {
        // A fixed pattern with the invariant culture gives the same timestamp text on any locale,
        // and zzz adds the UTC offset, such as "+02:00".
        var time = data.Time.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
        var score = $"Risk score: {risk.Score}/100 ({risk.Band})";

        var sections = new List<Section>
        {
            new("Why this score", risk.Contributions.Select(c => $"+{c.Points} {c.Source}: {c.Detail}").ToList(),
                "Nothing added to the score."),
            new("Could not be checked", risk.Unknown.Concat(data.Notes).ToList(), "Everything was checked."),
            new("Protection status", Posture(data.Posture), "Protection status could not be read."),
            new("Threats", data.Threats.Select(t =>
                $"{t.Name} (severity {t.SeverityId}, {(t.IsActive ? "active" : "past")})" +
                (t.Resources.Count > 0 ? ": " + string.Join(", ", t.Resources) : "")).ToList(),
                "Defender reports no threats."),
            new("Flagged startup items", data.Startup.Where(s => s.IsFlagged).Select(s =>
                $"{s.Source}: {s.Name} runs {s.Command} ({string.Join("; ", s.Flags)})").ToList(),
                "No startup item was flagged."),
            new("Flagged connections", data.Connections.Where(c => c.IsFlagged).Select(c =>
                $"{c.ProcessName ?? "?"} (PID {c.Pid}) -> {c.RemoteAddress}:{c.RemotePort} ({string.Join("; ", c.Flags)})").ToList(),
                "No connection was flagged."),
            new("Behaviour alerts", data.Alerts.Select(a =>
                $"[{a.Severity}] {a.Rule}: {a.Description}" +
                (a.Pid != 0 ? $" (PID {a.Pid}{(a.ProcessName is null ? "" : ", " + a.ProcessName)})" : "")).ToList(),
                "No behaviour alerts."),
        };
        // CRLF is first turned into LF so paragraphs split at every blank line, e.g. "A\r\n\r\nB"
        // becomes ["A", "B"]; whitespace-only pieces are dropped, and since the text is not blank
        // at least one piece remains, so the empty fallback is never printed.
        if (!string.IsNullOrWhiteSpace(aiText))
            sections.Add(new("AI explanation", aiText.Replace("\r\n", "\n").Split("\n\n")
                .Where(p => p.Trim().Length > 0).ToList(), "", Bullets: false));

        var md = new StringBuilder();
        md.Append("# ALNETO Security report\n\n").Append(Md(time)).Append("\n\n**").Append(score).Append("**\n");
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>ALNETO Security report</title></head><body>\n")
            .Append("<h1>ALNETO Security report</h1>\n<p>").Append(Html(time)).Append("</p>\n<p><strong>")
            .Append(Html(score)).Append("</strong></p>\n");

        foreach (var s in sections)
        {
            md.Append("\n## ").Append(s.Title).Append("\n\n");
            html.Append("<h2>").Append(Html(s.Title)).Append("</h2>\n");
            if (s.Items.Count == 0)
            {
                md.Append(s.Empty).Append('\n');
                html.Append("<p>").Append(Html(s.Empty)).Append("</p>\n");
            }
            else if (s.Bullets)
            {
                // A Markdown list item must stay on one line, so line breaks inside an item become
                // spaces; the HTML form keeps them because the browser folds them anyway.
                foreach (var i in s.Items) md.Append("- ").Append(Md(i.ReplaceLineEndings(" "))).Append('\n');
                html.Append("<ul>\n").AppendJoin("", s.Items.Select(i => "<li>" + Html(i) + "</li>\n")).Append("</ul>\n");
            }
            else
            {
                // Each paragraph ends in "\n" and they are joined with "\n", which leaves the
                // blank line Markdown needs between paragraphs: ["A", "B"] gives "A\n\nB\n".
                md.AppendJoin("\n", s.Items.Select(i => Md(i.Trim()) + "\n"));
                // The "<br>" is added after encoding, so it stays a real tag while the AI text
                // itself stays escaped.
                html.AppendJoin("", s.Items.Select(i => "<p>" + Html(i.Trim()).Replace("\n", "<br>") + "</p>\n"));
            }
        }
        html.Append("</body></html>\n");
        return new BuiltReport(md.ToString(), html.ToString());
    }

    /// <summary>
    /// A null posture gives no items, so the section prints its could-not-be-read sentence; each
    /// null flag inside a read posture prints "unknown" instead.
    /// </summary>
    private static List<string> Posture(SecurityPosture? p)
    {
        if (p is null) return [];
        static string State(bool? v) => v is null ? "unknown" : v.Value ? "on" : "OFF";
        return
        [
            "Defender antivirus: " + State(p.AntivirusEnabled),
            "Real-time protection: " + State(p.RealTimeProtection),
            "Tamper protection: " + State(p.TamperProtection),
            "Signatures: " + (p.SignatureAgeDays is int d ? $"{d} day(s) old" : "unknown"),
            "Windows Firewall: " + State(p.FirewallEnabled),
        ];
    }

    /// <summary>
    /// WebUtility.HtmlEncode escapes &amp;, &lt;, &gt; and quote characters, so the result is safe
    /// inside both element text and attribute values.
    /// </summary>
    private static string Html(string s) => WebUtility.HtmlEncode(s);

    /// <summary>Markdown viewers pass raw HTML through, so the markup characters are escaped there too.</summary>
    private static string Md(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
