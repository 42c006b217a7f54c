namespace Alneto.Core;

/// <summary>A removable drive: its root (such as E:\), volume label (may be empty) and size.</summary>
public sealed record RemovableDrive(string Root, string Label, long SizeBytes);

/// <summary>What one USB scan found.</summary>
public sealed record UsbScanResult(
    DateTimeOffset Time,
    RemovableDrive Drive,
    UsbVerdict Verdict,
    IReadOnlyList<string> Threats,
    IReadOnlyList<string> Warnings,
    string Message);
