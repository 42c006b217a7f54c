using Alneto.Core;

namespace Alneto.Tests;

public class RiskScorerTests
{
    private static RiskResult Score(IReadOnlyList<ThreatInfo>? threats = null, SecurityPosture? posture = null) =>
        RiskScorer.Score(new RiskInputs(threats ?? [], [], [], [], posture));

    [Fact]
    public void NothingFoundIsLow() => Assert.Equal(RiskBand.Low, Score().Band);
}
