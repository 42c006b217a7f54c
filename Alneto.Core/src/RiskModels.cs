namespace Alneto.Core;

/// <summary>One named slice of the risk partition.</summary>
public sealed record RiskContribution(string Source, int Points, string Detail);

/// <summary>The classifier's score and how it was reached.</summary>
public sealed record RiskResult(
    int Score,
    RiskBand Band,
    IReadOnlyList<RiskContribution> Contributions,
    IReadOnlyList<string> Unknown);
