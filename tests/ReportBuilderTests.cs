/*
 * Checks ReportBuilder's HTML and Markdown output, built from one AssessmentData that Build can
 * fill or leave empty. The filled data puts a string holding a tag, a quote and an ampersand into
 * threat names, paths, startup entries, connections, alert rules and the could-not-check notes.
 * RiskScorer scores the same data before ReportBuilder builds the report, so the score and the
 * findings come from one input. The first test checks escaping in both forms. The second checks
 * the sections and the texts shown when nothing was found.
 */
using Alneto.Core;

namespace Alneto.Tests;

public class ReportBuilderTests
{
    /// <summary>
    /// Holds each character that HTML escaping must change: angle brackets, a single quote and an
    /// ampersand.
    /// </summary>
    private const string Evil = "<script>alert('x')</script>&";

    /// <summary>
    /// With withFindings false every list is empty and the posture is null, which brings out the
    /// empty-state sentences.
    /// </summary>
    private static BuiltReport Build(string? ai, bool withFindings = true)
    {
        var data = new AssessmentData(DateTimeOffset.Now,
            withFindings ? [new ThreatInfo(1, "Trojan:" + Evil, 5, true, [@"file:_C:\t\" + Evil])] : [],
            withFindings ? [new StartupItem("Registry Run key", "HKCU", "run" + Evil, "c.exe", null, ["Runs from a temporary folder"]),
                            new StartupItem("Registry Run key", "HKCU", "QuietOne", "ok.exe", null, [])] : [],
            withFindings ? [new NetConnection(7, "nc" + Evil, null, 5, "203.0.113.9", 4444, "Established", ["Suspicious port"])] : [],
            withFindings ? [new BehaviorAlert(Severity.High, "Rule" + Evil, "desc", 9, "p.exe")] : [],
            withFindings ? new SecurityPosture(false, true, 3, null, true) : null,
            ["Scheduled tasks could not be read: " + Evil]);
        // The score comes from the same data through ToInputs, so the "Why this score" section
        // describes the findings listed below it.
        return ReportBuilder.Build(data, RiskScorer.Score(data.ToInputs()), ai);
    }

    [Fact]
    public void EveryScanValueIsEscapedInBothForms()
    {
        var r = Build("Advice " + Evil);
        foreach (var text in new[] { r.Html, r.Markdown })
        {
            Assert.DoesNotContain("<script>", text);
            Assert.Contains("&lt;script&gt;", text);
        }
        // Traced on the AI text: < becomes &lt;, > &gt;, ' &#39; and & &amp;, so the AI text is
        // escaped like any scan value.
        Assert.Contains("Advice &lt;script&gt;alert(&#39;x&#39;)&lt;/script&gt;&amp;", r.Html);
    }

    [Fact]
    public void SectionsCarryScoreFindingsAndTheAiTextWhenGiven()
    {
        var r = Build("The machine needs attention.");
        Assert.Contains("Risk score: ", r.Markdown);
        foreach (var part in new[] { "## Why this score", "Defender: Active threat", "## Could not be checked", "Scheduled tasks could not be read",
                     "Tamper protection status unknown", "Real-time protection: OFF", "203.0.113.9:4444", "[High] Rule", "(PID 9, p.exe)",
                     "## AI explanation", "The machine needs attention." })
            Assert.Contains(part, r.Markdown);
        Assert.DoesNotContain("QuietOne", r.Markdown); // only flagged startup items are listed

        // With no findings and a null AI text, the AI section is left out and each empty section
        // prints its fallback sentence.
        var empty = Build(null, withFindings: false);
        Assert.DoesNotContain("AI explanation", empty.Html);
        foreach (var part in new[] { "Defender reports no threats.", "No startup item was flagged.", "Protection status could not be read." })
            Assert.Contains(part, empty.Html);
    }
}
