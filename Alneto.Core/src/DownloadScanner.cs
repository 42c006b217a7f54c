using System.Text.Json;

namespace Alneto.Core;

/// <summary>What happened to one downloaded file: Defender's verdict and where it came from.</summary>
public sealed record DownloadEvent(DateTimeOffset Time, string Path, string? SourceUrl, DownloadVerdict Verdict, string Detail);

/// <summary>
/// Scans one downloaded file with Microsoft Defender (a custom scan of that file), then reads
/// Defender's detections for it. ALNETO deletes nothing: a file that is gone after the scan was
/// taken away by Defender itself.
/// </summary>
public sealed class DownloadScanner
{
    private readonly IShellRunner _shell;
    private readonly AuditLog _audit;

    public DownloadScanner(IShellRunner shell, AuditLog audit)
    {
        _shell = shell;
        _audit = audit;
    }

    public DownloadEvent Scan(string path)
    {
        path = Path.GetFullPath(path);
        var source = SourceUrl(path);
        if (!File.Exists(path))
            return Record(new(DateTimeOffset.UtcNow, path, source, DownloadVerdict.Skipped,
                "The file was gone before it could be scanned."));

        // Defender re-reports old threats without raising IsActive; only new or active ones count.
        var before = (ThreatsFor(path) ?? []).Where(t => !t.IsActive).Select(t => t.ThreatId).ToHashSet();
        var run = new DefenderService(_shell, _audit).StartScan(ScanKind.Custom, path);
        if (!run.Success)
            return Record(new(DateTimeOffset.UtcNow, path, source, DownloadVerdict.Failed,
                "Defender could not scan the file: " + FirstLine(run.StdErr)));

        var after = ThreatsFor(path);
        if (after == null)
            return Record(new(DateTimeOffset.UtcNow, path, source, DownloadVerdict.Failed,
                "Defender scanned the file, but its detections could not be read."));
        var names = after.Where(t => t.IsActive || !before.Contains(t.ThreatId))
            .Select(t => t.Name).Distinct().ToList();
        var e = names.Count == 0
            ? new DownloadEvent(DateTimeOffset.UtcNow, path, source, DownloadVerdict.Clean, "Defender found no threats.")
            : File.Exists(path)
                ? new DownloadEvent(DateTimeOffset.UtcNow, path, source, DownloadVerdict.Flagged,
                    $"Defender found {string.Join(", ", names)}. Do not open this file.")
                : new DownloadEvent(DateTimeOffset.UtcNow, path, source, DownloadVerdict.Removed,
                    $"Defender found {string.Join(", ", names)} and removed the file.");
        return Record(e);
    }

    /// <summary>The page the file was downloaded from, out of its Zone.Identifier stream
    /// (<c>HostUrl</c>, else <c>ReferrerUrl</c>); null when the browser left none.</summary>
    public static string? SourceUrl(string path)
    {
        try
        {
            var lines = File.ReadAllLines(path + ":Zone.Identifier");
            return Value(lines, "HostUrl=") ?? Value(lines, "ReferrerUrl=");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    private static string? Value(string[] lines, string key) =>
        lines.Select(l => l.Trim()).Where(l => l.StartsWith(key, StringComparison.OrdinalIgnoreCase))
            .Select(l => l[key.Length..]).FirstOrDefault(v => v.Length > 0);

    /// <summary>Defender's threats that name this file; null when they could not be read.</summary>
    private IReadOnlyList<ThreatInfo>? ThreatsFor(string path)
    {
        try
        {
            return new DefenderService(_shell, _audit).GetThreats()
                .Where(t => DefenderService.FilePathsFromResources(t.Resources)
                    .Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }
        catch (Exception e) when (e is InvalidOperationException or JsonException)
        {
            return null;
        }
    }

    private DownloadEvent Record(DownloadEvent e)
    {
        _audit.Write("web.downloads.scan", e.Verdict.ToString(), new()
        {
            ["path"] = e.Path,
            ["source"] = e.SourceUrl ?? "",
            ["detail"] = e.Detail
        });
        return e;
    }

    private static string FirstLine(string? s)
    {
        var line = ChangeJournal.FirstLine(s);
        return line.Length > 0 ? line : "unknown error";
    }
}

/// <summary>
/// Watches a folder (the Downloads folder) by polling and hands each new or replaced file to the
/// <see cref="DownloadScanner"/> once its size and time have stopped changing for <c>settle</c>,
/// so a half-written file is not scored. Files already there when watching starts are left alone.
/// </summary>
public sealed class DownloadWatcher : IDisposable
{
    private readonly string _folder;
    private readonly DownloadScanner _scanner;
    private readonly Action<DownloadEvent> _onEvent;
    private readonly TimeSpan _settle;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _loop;

    // Per file: its last seen stamp, when that stamp was first seen, and whether it was judged.
    private readonly Dictionary<string, (string Stamp, DateTime Since, bool Done)> _files =
        new(StringComparer.OrdinalIgnoreCase);

    public DownloadWatcher(string folder, DownloadScanner scanner, Action<DownloadEvent> onEvent, TimeSpan settle)
    {
        if (string.IsNullOrWhiteSpace(folder))
            throw new ArgumentException("No folder to watch.", nameof(folder));
        _folder = Path.GetFullPath(folder);
        if (!Directory.Exists(_folder))
            throw new DirectoryNotFoundException("The folder to watch does not exist: " + _folder);
        _scanner = scanner;
        _onEvent = onEvent;
        _settle = settle;
        foreach (var (path, stamp) in List())
            _files[path] = (stamp, DateTime.UtcNow, true);
        var tick = TimeSpan.FromMilliseconds(Math.Clamp(settle.TotalMilliseconds / 4, 50, 2000));
        _loop = Task.Run(() => Loop(tick, _cts.Token));
    }

    private void Loop(TimeSpan tick, CancellationToken ct)
    {
        while (!ct.WaitHandle.WaitOne(tick))
        {
            var now = DateTime.UtcNow;
            var seen = List();
            foreach (var (path, stamp) in seen)
            {
                if (!_files.TryGetValue(path, out var f) || f.Stamp != stamp)
                    _files[path] = (stamp, now, false);
                else if (!f.Done && now - f.Since >= _settle && !ct.IsCancellationRequested)
                {
                    _files[path] = f with { Done = true };
                    try
                    {
                        _onEvent(_scanner.Scan(path));
                    }
                    catch (Exception e) when (e is InvalidOperationException or IOException)
                    {
                        // One failed scan must not end the watch; it is reported as unscanned.
                        _onEvent(new DownloadEvent(DateTimeOffset.UtcNow, path, null, DownloadVerdict.Failed,
                            "Defender could not scan the file: " + ChangeJournal.FirstLine(e.Message)));
                    }
                }
            }
            foreach (var gone in _files.Keys.Except(seen.Select(s => s.Path)).ToList())
                _files.Remove(gone);
        }
    }

    /// <summary>The files in the folder with a size-and-time stamp. Browsers' part files and the
    /// Zone.Identifier streams are not downloads.</summary>
    private List<(string Path, string Stamp)> List()
    {
        var list = new List<(string, string)>();
        try
        {
            foreach (var fi in new DirectoryInfo(_folder).EnumerateFiles())
                if (!fi.Name.Contains(':') && !PartialExtensions.Contains(fi.Extension))
                    list.Add((fi.FullName, fi.Length + "|" + fi.LastWriteTimeUtc.Ticks));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A listing error is retried on the next tick.
        }
        return list;
    }

    private static readonly HashSet<string> PartialExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".crdownload", ".part", ".partial", ".download", ".tmp" };

    public void Dispose()
    {
        _cts.Cancel();
        try
        {
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
            // An error ending the loop is not a failure when disposing.
        }
        _cts.Dispose();
    }
}
