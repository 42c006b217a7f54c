using System.Collections.Generic;
using System.Linq;

namespace Alneto.Core;

public sealed record FirewallProfile(string Name, bool? Enabled, string DefaultInbound, string DefaultOutbound);

public sealed record FirewallRuleInfo(string Name, string DisplayName, string Direction, bool Enabled, string Program);

public sealed record FirewallStatus(
    IReadOnlyList<FirewallProfile> Profiles, IReadOnlyList<FirewallRuleInfo> AlnetoRules, int InboundAllowRules, string? Error)
{
    /// <summary>True when there is at least one profile and every profile reports on.</summary>
    public bool AllOn => Profiles.Count > 0 && Profiles.All(p => p.Enabled == true);
}
