namespace Alneto.Core;

/// <summary>One suspicious behaviour: the rule that fired, and the process it is about (Pid 0 when none).</summary>
public sealed record BehaviorAlert(Severity Severity, string Rule, string Description, int Pid = 0, string? ProcessName = null);
