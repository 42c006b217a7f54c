namespace Alneto.Core;

/// <summary>What VirusTotal knows about a web address. Mirrors <see cref="VtVerdict"/>'s wording and thresholds.</summary>
/// <param name="Found">VirusTotal had analysed this exact address before.</param>
public sealed record VtUrlVerdict(
    string Url,
    bool Found,
    int Malicious,
    int Suspicious,
    int Harmless,
    int Undetected,
    string Permalink)
{
    public int Engines => Malicious + Suspicious + Harmless + Undetected;

    /// <summary>More than three engines flagged it: a strong signal, as for files.</summary>
    public bool Dangerous => Malicious + Suspicious > 3;

    /// <summary>One honest sentence; counts are evidence, not a verdict.</summary>
    public string Summary()
    {
        if (!Found)
        {
            return "VirusTotal has never seen this address. That is neither good nor bad; new or rare addresses are often unknown.";
        }
        var flagged = Malicious + Suspicious;
        if (flagged == 0)
        {
            return $"0 of {Engines} engines flagged it. This lowers concern but does not prove the address is safe.";
        }
        if (flagged <= 3)
        {
            return $"{flagged} of {Engines} engines flagged it. A low count is often a false positive; be careful before entering anything there.";
        }
        return $"{flagged} of {Engines} engines flagged it. This is a strong signal; do not open it or enter anything there.";
    }
}
