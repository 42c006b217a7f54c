namespace Alneto.Core;

/// <summary>
/// Ransomware test: a sliding window over file-system events. Either enough
/// files with extensions that ransomware families use, or enough different
/// files touched within the window, raises an alert. At most one alert per
/// minute, with High severity, because backup tools and installers can look
/// exactly like this.
/// </summary>
public sealed class RansomwareHeuristic
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".locked", ".encrypted", ".crypt", ".crypted", ".enc", ".lockbit",
        ".ryk", ".wncry", ".cerber", ".zepto", ".locky", ".crypto",
    };

    private readonly TimeSpan _window;
    private readonly int _threshold;
    private readonly List<(DateTime Time, string Path)> _events = [];
    private DateTime _lastAlert = DateTime.MinValue;

    public RansomwareHeuristic(TimeSpan? window = null, int threshold = 40)
    {
        _window = window ?? TimeSpan.FromSeconds(10);
        _threshold = threshold;
    }

    public BehaviorAlert? Feed(DateTime now, string path)
    {
        _events.Add((now, path));
        _events.RemoveAll(e => now - e.Time > _window);
        if (now - _lastAlert < TimeSpan.FromSeconds(60)) return null;

        var distinct = _events.Select(e => e.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        int odd = distinct.Count(p => Extensions.Contains(Path.GetExtension(p)));
        if (odd >= 5)
        {
            _lastAlert = now;
            return new(Severity.High, "Ransomware-style file extensions",
                $"{odd} files with extensions such as .locked/.encrypted appeared within {_window.TotalSeconds:0}s");
        }
        if (distinct.Count >= _threshold)
        {
            _lastAlert = now;
            return new(Severity.High, "Mass file modification",
                $"{distinct.Count} different files were created or changed within {_window.TotalSeconds:0}s (backups and installers can do this too)");
        }
        return null;
    }
}

/// <summary>
/// Wraps FileSystemWatcher on one folder and its subfolders and hands
/// created, changed and renamed files to the ransomware heuristic.
/// </summary>
public sealed class FileActivityWatcher : IDisposable
{
    private readonly FileSystemWatcher _fsw;
    private readonly RansomwareHeuristic _heuristic;
    private readonly Action<BehaviorAlert> _onAlert;
    private readonly object _lock = new();

    public FileActivityWatcher(string folder, RansomwareHeuristic heuristic, Action<BehaviorAlert> onAlert)
    {
        _heuristic = heuristic;
        _onAlert = onAlert;
        _fsw = new FileSystemWatcher(folder)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            InternalBufferSize = 64 * 1024,
        };
        _fsw.Created += (_, e) => Handle(e.FullPath);
        _fsw.Changed += (_, e) => Handle(e.FullPath);
        _fsw.Renamed += (_, e) => Handle(e.FullPath);
        _fsw.EnableRaisingEvents = true;
    }

    private void Handle(string path)
    {
        BehaviorAlert? a;
        lock (_lock) a = _heuristic.Feed(DateTime.UtcNow, path);
        if (a is not null) _onAlert(a);
    }

    public void Dispose() => _fsw.Dispose();
}
