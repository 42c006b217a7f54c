using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Alneto.Core;

/// <summary>
/// Scans a removable drive with Defender and checks for simple USB-worm tricks.
/// </summary>
public sealed class UsbScanner
{
    private readonly IShellRunner _shell;
    private readonly AuditLog _audit;
    private readonly IDriveLister _drives;
    private readonly Func<DateTimeOffset> _clock;

    public UsbScanner(IShellRunner shell, AuditLog audit, IDriveLister drives, Func<DateTimeOffset>? clock = null)
    {
        _shell = shell;
        _audit = audit;
        _drives = drives;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public IReadOnlyList<RemovableDrive> ListDrives() => _drives.List();

    /// <summary>
    /// Removable drives in <paramref name="now"/> that were not in <paramref name="before"/>.
    /// Used by the watcher to tell "usb stick came in" from "it was there all along".
    /// </summary>
    public static IReadOnlyList<RemovableDrive> NewDrives(IEnumerable<RemovableDrive> before, IEnumerable<RemovableDrive> now)
    {
        var seen = before.Select(d => d.Root).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return now.Where(d => !seen.Contains(d.Root)).ToList();
    }

    public UsbScanResult Scan(RemovableDrive drive)
    {
        if (!IsDriveRoot(drive.Root))
        {
            return Record(new UsbScanResult(_clock(), drive, UsbVerdict.Failed,
                Array.Empty<string>(), Array.Empty<string>(), "Not a drive letter ALNETO can scan."));
        }

        // Checked before the scan, while the drive's files are still as they were inserted.
        var warnings = CheckForTricks(drive.Root);

        // Threats already known for this drive. Defender re-reports old threats
        // without raising IsActive, so naming every non-active threat on the drive
        // would blame the user's stick for an old event the log already recorded.
        var before = ThreatsOn(drive.Root).Where(t => !t.IsActive).Select(Key).ToHashSet();

        // Quick/Full scans cover whole volumes, not a folder. A custom scan of the
        // drive root is what "scan this USB drive" means.
        var run = _shell.RunPowerShell("Start-MpScan -ScanType CustomScan -ScanPath " + PowerShellRunner.Quote(drive.Root));
        if (!run.Success)
        {
            return Record(new UsbScanResult(_clock(), drive, UsbVerdict.Failed,
                Array.Empty<string>(), warnings, "Defender could not scan the drive: " + FirstLineOr(run.StdErr, "unknown error")));
        }

        var threats = ThreatsOn(drive.Root)
            .Where(t => t.IsActive || !before.Contains(Key(t)))
            .Select(t => t.Name)
            .Distinct()
            .ToList();

        var summary = Describe(drive);
        var result = threats.Count > 0
            ? new UsbScanResult(_clock(), drive, UsbVerdict.Threats, threats, warnings,
                $"Defender found {threats.Count} threat(s) on {summary}: {string.Join(", ", threats)}. Do not open files from this drive. See the Threats tab.")
            : new UsbScanResult(_clock(), drive, UsbVerdict.Clean, threats, warnings,
                warnings.Count > 0
                    ? "Defender found no threats on " + summary + ", but ALNETO noticed something worth a look (see below)."
                    : "Defender found no threats on " + summary + ".");
        return Record(result);
    }

    /// <summary>
    /// Looks for an autorun.inf file in the drive root and for a shortcut with the same
    /// name as a hidden directory next to it.
    /// </summary>
    public static IReadOnlyList<string> CheckForTricks(string root)
    {
        var warnings = new List<string>();
        try
        {
            var dir = new DirectoryInfo(root);
            if (!dir.Exists)
            {
                return warnings;
            }

            if (File.Exists(Path.Combine(root, "autorun.inf")))
            {
                warnings.Add("The drive has an autorun.inf file. Modern Windows ignores it, but malware often leaves one. Do not run programs from this drive unless you trust it.");
            }

            var hiddenNames = dir.EnumerateDirectories()
                .Where(d => d.Attributes.HasFlag(FileAttributes.Hidden))
                .Select(d => d.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var lnk in dir.EnumerateFiles("*.lnk"))
            {
                var baseName = Path.GetFileNameWithoutExtension(lnk.Name);
                if (hiddenNames.Contains(baseName))
                {
                    warnings.Add($"'{lnk.Name}' is a shortcut with the same name as a hidden folder. This is a common USB-worm trick: open the drive in File Explorer with hidden items shown instead of clicking the shortcut.");
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A listing error returns the warnings found so far instead of failing the scan.
        }

        return warnings;
    }

    /// <summary>
    /// Threats whose resources point inside the drive (e.g. D:\). This is what ties a
    /// threat to this particular drive.
    /// </summary>
    private IReadOnlyList<ThreatInfo> ThreatsOn(string root)
    {
        try
        {
            return new DefenderService(_shell, _audit).GetThreats()
                .Where(t => DefenderService.FilePathsFromResources(t.Resources).Any(p => p.StartsWith(root, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException)
        {
            return Array.Empty<ThreatInfo>();
        }
    }

    private static string Key(ThreatInfo t) => t.ThreatId + "|" + string.Join("|", t.Resources);

    public static string Describe(RemovableDrive d) => string.IsNullOrWhiteSpace(d.Label)
        ? d.Root
        : $"{d.Label} ({d.Root.TrimEnd('\\')})";

    /// <summary>
    /// True only for a well-formed drive root such as "D:\". Never accepts a sub-path.
    /// </summary>
    public static bool IsDriveRoot(string root)
        => root.Length == 3 && char.IsAsciiLetter(root[0]) && root[1] == ':' && root[2] == '\\';

    private UsbScanResult Record(UsbScanResult r)
    {
        _audit.Write(
            "usb.scan",
            r.Verdict.ToString(),
            new Dictionary<string, string>
            {
                ["drive"] = r.Drive.Root,
                ["label"] = r.Drive.Label,
                ["threats"] = string.Join(", ", r.Threats),
                ["warnings"] = r.Warnings.Count.ToString(),
            });
        return r;
    }

    private static string FirstLineOr(string? s, string fallback)
    {
        var line = ChangeJournal.FirstLine(s);
        return line.Length > 0 ? line : fallback;
    }
}
