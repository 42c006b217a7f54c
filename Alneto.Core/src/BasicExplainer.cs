/*
 * Builds a plain-language summary of a Defender threat from its severity id, active flag and
 * affected items, ending with a note that nothing changes without confirmation.
 */
namespace Alneto.Core;

public sealed class BasicExplainer : IFindingExplainer
{
    public string Explain(ThreatInfo t)
    {
        string risk;

		// Only ids 1, 2, 4 and 5 get a word; every other id reads as unknown.
		switch (t.SeverityId)
        {
            case 1:
				risk = "low";
				break;
				
            case 2:
				risk = "moderate";
				break;

            case 4:
				risk = "high";
				break;
				
            case 5:
				risk = "severe";
				break;
				
            default:
				risk = "unknown";
				break;
        }

		string status = t.IsActive ? "currently active on this system" : "not currently active";
        return $"{t.Name}: Defender rates this {risk} severity and it is {status}. " +
            $"Affected items: {(t.Resources.Count == 0 ? "none listed" : string.Join("; ", t.Resources))}. " +
            "Review the items, then choose whether to quarantine them. Nothing is changed without your confirmation.";
    }
}
