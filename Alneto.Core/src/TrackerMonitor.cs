using System.Text.Json;

namespace Alneto.Core;

/// <summary>
/// Watches the Windows DNS cache for tracker contacts and keeps a privacy log.
/// </summary>
/// <remarks>
/// <para>
/// Deliberately <b>pull-based, not capture-based</b>: it reads the resolver cache through
/// PowerShell instead of capturing packets.
/// </para>
/// <para>
/// Privacy: the log holds domain names only, is bounded by <see cref="MaxEntries"/>, and is
/// removed by <see cref="Clear"/>.
/// </para>
/// </remarks>
public sealed class TrackerMonitor
{
    public const int MaxEntries = 5000;   // bounds the log
    private const string Script =
        "$c = @(Get-DnsClientCache -ErrorAction SilentlyContinue | Select-Object Entry,Data); " +
        "ConvertTo-Json -InputObject $c -Compress";
    private readonly IShellRunner _shell;
    private readonly AuditLog _audit;
    private readonly Func<ISet<string>> _adList;      // for Identify(category)
    private readonly string _logPath;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _lock = new object();
    private readonly Dictionary<string, TrackerSighting> _log =
        new Dictionary<string, TrackerSighting>(StringComparer.Ordinal);
    private HashSet<string> _present = new HashSet<string>(StringComparer.Ordinal);

    /// <param name="adList">Ad/marketing/analytics blocklist, or null for none.</param>
    public TrackerMonitor(IShellRunner shell, AuditLog audit, string logPath,
                          Func<ISet<string>>? adList = null, Func<DateTimeOffset>? clock = null)
    {
        _shell = shell; _audit = audit;
        _logPath = Path.GetFullPath(logPath);
        _adList = adList ?? (() => new HashSet<string>());
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        Load();
    }

    /// <summary>All logged sightings, most recent first.</summary>
    public IReadOnlyList<TrackerSighting> Sightings
    {
        get { lock (_lock) return _log.Values.OrderByDescending(s => s.LastSeen).ToList(); }
    }

    /// <summary>Reads the live Windows DNS cache once and records any tracker domains found.</summary>
    public IReadOnlyList<TrackerSighting> Poll()
    {
        var r = _shell.RunPowerShell(Script);
        if (!r.Success)
            throw new InvalidOperationException("Could not read the Windows DNS cache: " +
                (r.StdErr ?? "").Split('\n')[0].Trim());
        return Record(ParseCache(r.StdOut));
    }

    /// <summary>
    /// Records cache entries that identify as trackers. A domain counts as blocked when any of
    /// its cached answers is a sink address. A domain already present since the previous poll is
    /// recorded again only when its blocked state changes.
    /// </summary>
    public IReadOnlyList<TrackerSighting> Record(IReadOnlyList<(string Name, string Data)> cache)
    {
        var ad = _adList();
        var now = _clock();
        var resolved = cache
            .GroupBy(c => c.Name.Trim().TrimEnd('.').ToLowerInvariant())
            .ToDictionary(g => g.Key,
                          g => g.Any(x => IsSink(x.Data)));

        var recorded = new List<TrackerSighting>();
        lock (_lock)
        {
            var present = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (domain, blocked) in resolved)
            {
                var info = TrackerCatalog.Identify(domain, ad);
                if (info == null) continue;
                present.Add(domain);

                if (_present.Contains(domain) && _log.TryGetValue(domain, out var cur)
                    && cur.Blocked == blocked) continue;     // still there, no change

                var s = _log.TryGetValue(domain, out var prev)
                    ? prev with { LastSeen = now, Times = prev.Times + 1, Blocked = blocked }
                    : new TrackerSighting(domain, info.Company, info.Category, now, now, 1, blocked);

                if (prev != null || _log.Count < MaxEntries)
                {
                    _log[domain] = s;
                    recorded.Add(s);
                }
            }
            _present = present;
            if (recorded.Count > 0) Save();
        }
        return recorded;
    }

    /// <summary>
    /// Splits a <c>Get-DnsClientCache</c> JSON dump into <c>(Entry, Data)</c> pairs. A single
    /// object is accepted as well as an array; rows without an entry name are skipped.
    /// </summary>
    public static IReadOnlyList<(string Name, string Data)> ParseCache(string? json)
    {
        var rows = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(json)) return rows;

        try
        {
            using var doc = JsonDocument.Parse(json!);
            var items = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().ToList()
                : new List<JsonElement> { doc.RootElement };

            foreach (var el in items.Where(x => x.ValueKind == JsonValueKind.Object))
            {
                string entry = el.TryGetProperty("Entry", out var ce) && ce.ValueKind == JsonValueKind.String
                    ? ce.GetString() ?? "" : "";
                string data = el.TryGetProperty("Data", out var cd) && cd.ValueKind == JsonValueKind.String
                    ? cd.GetString() ?? "" : "";
                if (entry.Length > 0) rows.Add((entry, data));
            }
        }
        catch (JsonException) { /* leave empty */ }
        return rows;
    }

    private static bool IsSink(string data)
    {
        var d = data.Trim();
        return d == "0.0.0.0" || d == "::" || d == "127.0.0.1" || d == "::1";
    }

    public void Clear()
    {
        lock (_lock)
        {
            var n = _log.Count;
            _log.Clear(); _present.Clear();
            if (File.Exists(_logPath)) File.Delete(_logPath);
            _audit.Write("web.trackers.clear", "ok", new Dictionary<string, string> { ["entries"] = n.ToString() });
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_logPath)) return;
            var list = JsonSerializer.Deserialize<List<TrackerSighting>>(File.ReadAllText(_logPath)) ?? new();
            foreach (var s in list.Take(MaxEntries)) _log[s.Domain] = s;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A corrupt log resets to empty rather than failing; tracker hunting is advisory.
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            var tmp = _logPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_log.Values.OrderByDescending(s => s.LastSeen).ToList()));
            File.Move(tmp, _logPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
