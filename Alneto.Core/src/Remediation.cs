namespace Alneto.Core;

/// <summary>
/// One way a remediation can remove something: what kind of step it is, and the hive,
/// subkey, value name and path it acts on. Fields a given <see cref="Kind"/> does not use
/// are left empty.
/// </summary>
public sealed record RemediationAction(
    RemediationKind Kind,
    string Hive,
    string SubKey,
    string Name,
    string Path);

