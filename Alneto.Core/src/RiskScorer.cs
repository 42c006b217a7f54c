namespace Alneto.Core;

/// <summary>A snapshot of everything the score reads.</summary>
public sealed record RiskInputs(
    IReadOnlyList<ThreatInfo> Threats,
    IReadOnlyList<StartupItem> Startup,
    IReadOnlyList<NetConnection> Connections,
    IReadOnlyList<BehaviorAlert> Alerts,
    SecurityPosture Posture);

public static class RiskScorer
{
    /// <summary>A deterministic, pure classifier: the same inputs give the same score and the same
    ///ordered explanation every time. Components sum and cap; nothing unmeasured contributes.</summary>
    public static RiskResult Score(RiskInputs i)
    {
        var c = new List<RiskContribution>();   // every item of the partition, named
        var unknown = new List<string>();

        // 1. Active threats (capped).
        var active = i.Threats.Where(t => t.IsActive).ToList();
        int dw = 0;                             // dw: the detection total, capped at 60
        foreach (var t in active)
        {
            int p = t.SeverityId >= 4 ? 35 : 20; // a severe active detection alone reaches HIGH
            if (dw + p > 60) p = System.Math.Max(0, 60 - dw);
            dw += p;
            if (p > 0) c.Add(new("Defender", p, $"Active threat: {t.Name}"));
        }
        // Past detections that were still severe count a little: a machine that has housed
        // malware before is not the same as one that never has.
        var past = i.Threats.Where(t => !t.IsActive && t.SeverityId >= 4).ToList();
        if (past.Count > 0) c.Add(new("Defender history", System.Math.Min(8, past.Count * 2), $"{past.Count} severe past detection(s) not currently active, such as {past[0].Name}"));

        // 2. Persistence (capped).
        var startup = i.Startup.Where(s => s.IsFlagged).ToList();
        int sp = 0;
        foreach (var s in startup)
        {
            bool hijack = s.Source is "Winlogon" or "Image File Execution Options" or "AppInit_DLLs";
            int p = hijack ? 12 : 6;
            if (sp + p > 30) p = System.Math.Max(0, 30 - sp);
            sp += p;
            if (p > 0) c.Add(new("Persistence", p, $"{s.Source}: {s.Name} - {s.Flags[0]}"));
        }

        // 3. Network (capped, per process).
        int nw = 0;
        foreach (var x in i.Connections.Where(x => x.IsFlagged).GroupBy(x => x.ProcessName ?? "?").Select(g => g.First()))
        {
            if (nw + 3 > 12) break;
            nw += 3;
            c.Add(new("Network", 3, $"{x.ProcessName ?? "?"} -> {x.RemoteAddress}:{x.RemotePort} - {x.Flags[0]}"));
        }

        // 4. Behaviour (capped).
        int bh = 0, bm = 0;
        foreach (var a in i.Alerts.Where(a => a.Severity != Severity.Low))
        {
            if (a.Severity == Severity.High && bh < 45) { bh += 15; c.Add(new("Behaviour", 15, $"{a.Rule}: {a.Description}")); }
            else if (a.Severity == Severity.Medium && bm < 18) { bm += 6; c.Add(new("Behaviour", 6, $"{a.Rule}: {a.Description}")); }
        }

        // 5. Protection posture. Unreadable is unknown, never "off".
        var p2 = i.Posture;
        if (p2 is null)
            unknown.Add("Protection status could not be read");
        else
        {
            if (p2.RealTimeProtection == false) c.Add(new("Protection", 25, "Defender real-time protection is off"));
            else if (p2.RealTimeProtection is null) unknown.Add("Real-time protection status unknown");
            if (p2.AntivirusEnabled == false) c.Add(new("Protection", 25, "Defender antivirus is disabled"));
            else if (p2.AntivirusEnabled is null) unknown.Add("Antivirus enabled status unknown");
            if (p2.TamperProtection == false) c.Add(new("Protection", 5, "Defender tamper protection is off"));
            else if (p2.TamperProtection is null) unknown.Add("Tamper protection status unknown");
            if (p2.SignatureAgeDays is int age)
            {
                if (age > 14) c.Add(new("Protection", 12, $"Defender signatures are {age} days old"));
                else if (age > 7) c.Add(new("Protection", 8, $"Defender signatures are {age} days old"));
            }
            else unknown.Add("Signature age unknown");
            if (p2.FirewallEnabled == false) c.Add(new("Protection", 10, "Windows Firewall is off on at least one profile"));
            else if (p2.FirewallEnabled is null) unknown.Add("Firewall status unknown");
        }

        // Every item has been collected: clamp once at the end so the parts can still surface.
        int total = System.Math.Min(100, c.Sum(x => x.Points));
        var band = total < 15 ? RiskBand.Low
            : total < 35 ? RiskBand.Moderate
            : total < 60 ? RiskBand.High
            : RiskBand.Critical;

        // The biggest contribution first, ties in discovery order (OrderByDescending is a stable sort).
        return new RiskResult(total, band, c.OrderByDescending(x => x.Points).ToList(), unknown);
    }
}
