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
    public static RiskResult Score(RiskInputs inputs)
    {
        var contributions = new List<RiskContribution>();   // every item of the partition, named
        var unknown = new List<string>();

        // 1. Active threats (capped).
        var active = inputs.Threats.Where(t => t.IsActive).ToList();
        int detectionPoints = 0;                // capped at 60
        foreach (var t in active)
        {
            int p = t.SeverityId >= 4 ? 35 : 20; // a severe active detection alone reaches HIGH
            if (detectionPoints + p > 60) p = System.Math.Max(0, 60 - detectionPoints);
            detectionPoints += p;
            if (p > 0) contributions.Add(new("Defender", p, $"Active threat: {t.Name}"));
        }
        // Past detections that were still severe count a little: a machine that has housed
        // malware before is not the same as one that never has.
        var past = inputs.Threats.Where(t => !t.IsActive && t.SeverityId >= 4).ToList();
        if (past.Count > 0) contributions.Add(new("Defender history", System.Math.Min(8, past.Count * 2), $"{past.Count} severe past detection(s) not currently active, such as {past[0].Name}"));

        // 2. Persistence (capped).
        var startup = inputs.Startup.Where(s => s.IsFlagged).ToList();
        int persistencePoints = 0;
        foreach (var s in startup)
        {
            bool hijack = s.Source is "Winlogon" or "Image File Execution Options" or "AppInit_DLLs";
            int p = hijack ? 12 : 6;
            if (persistencePoints + p > 30) p = System.Math.Max(0, 30 - persistencePoints);
            persistencePoints += p;
            if (p > 0) contributions.Add(new("Persistence", p, $"{s.Source}: {s.Name} - {s.Flags[0]}"));
        }

        // 3. Network (capped, per process).
        int networkPoints = 0;
        foreach (var x in inputs.Connections.Where(x => x.IsFlagged).GroupBy(x => x.ProcessName ?? "?").Select(g => g.First()))
        {
            if (networkPoints + 3 > 12) break;
            networkPoints += 3;
            contributions.Add(new("Network", 3, $"{x.ProcessName ?? "?"} -> {x.RemoteAddress}:{x.RemotePort} - {x.Flags[0]}"));
        }

        // 4. Behaviour (capped).
        int highPoints = 0, mediumPoints = 0;
        foreach (var a in inputs.Alerts.Where(a => a.Severity != Severity.Low))
        {
            if (a.Severity == Severity.High && highPoints < 45) { highPoints += 15; contributions.Add(new("Behaviour", 15, $"{a.Rule}: {a.Description}")); }
            else if (a.Severity == Severity.Medium && mediumPoints < 18) { mediumPoints += 6; contributions.Add(new("Behaviour", 6, $"{a.Rule}: {a.Description}")); }
        }

        // 5. Protection posture. Unreadable is unknown, never "off".
        var posture = inputs.Posture;
        if (posture is null)
            unknown.Add("Protection status could not be read");
        else
        {
            if (posture.RealTimeProtection == false) contributions.Add(new("Protection", 25, "Defender real-time protection is off"));
            else if (posture.RealTimeProtection is null) unknown.Add("Real-time protection status unknown");
            if (posture.AntivirusEnabled == false) contributions.Add(new("Protection", 25, "Defender antivirus is disabled"));
            else if (posture.AntivirusEnabled is null) unknown.Add("Antivirus enabled status unknown");
            if (posture.TamperProtection == false) contributions.Add(new("Protection", 5, "Defender tamper protection is off"));
            else if (posture.TamperProtection is null) unknown.Add("Tamper protection status unknown");
            if (posture.SignatureAgeDays is int age)
            {
                if (age > 14) contributions.Add(new("Protection", 12, $"Defender signatures are {age} days old"));
                else if (age > 7) contributions.Add(new("Protection", 8, $"Defender signatures are {age} days old"));
            }
            else unknown.Add("Signature age unknown");
            if (posture.FirewallEnabled == false) contributions.Add(new("Protection", 10, "Windows Firewall is off on at least one profile"));
            else if (posture.FirewallEnabled is null) unknown.Add("Firewall status unknown");
        }

        // Every item has been collected: clamp once at the end so the parts can still surface.
        int total = System.Math.Min(100, contributions.Sum(x => x.Points));
        var band = total < 15 ? RiskBand.Low
            : total < 35 ? RiskBand.Moderate
            : total < 60 ? RiskBand.High
            : RiskBand.Critical;

        // The biggest contribution first, ties in discovery order (OrderByDescending is a stable sort).
        return new RiskResult(total, band, contributions.OrderByDescending(x => x.Points).ToList(), unknown);
    }
}
