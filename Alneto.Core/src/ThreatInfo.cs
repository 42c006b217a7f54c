/*
 * Holds one threat's id, name, severity id, active flag and resources.
 */
namespace Alneto.Core;

public sealed record ThreatInfo(
    long ThreatId,
    string Name,
    int SeverityId,
    bool IsActive,
    IReadOnlyList<string> Resources);
