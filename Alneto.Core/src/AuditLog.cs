using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alneto.Core;

/// <summary>
/// The result of checking an audit log: whether the chain holds, how many entries were counted,
/// and where and why it first broke.
/// </summary>
public sealed record AuditVerification(
    bool Ok,
    int Total,
    int Chained,
    int Legacy,
    int? FirstBadLine,
    string? BadReason,
    string? HeadHash);

/// <summary>
/// Append-only record of everything ALNETO changed and everything it refused to change.
///
/// Append-only is not enough by itself: anything running as SYSTEM could still edit the file to
/// hide its own tracks. So each entry records the hash of the entry before it, and the first
/// line starts from a fixed genesis value. Changing, removing or reordering any entry breaks
/// every hash after it, and <see cref="Verify"/> finds where. It needs no key.
///
/// What it does NOT give: something running as SYSTEM could still rewrite the whole file and
/// recompute every hash, and nothing here could tell. Proving the log has not been replaced needs
/// the hash published somewhere SYSTEM cannot reach, or timestamped by a third party.
/// </summary>
public sealed class AuditLog
{
    public const string Genesis = "0000000000000000000000000000000000000000000000000000000000000000";

    // Each line is a JSON object with "prev" and "hash" appended last. JSON escapes quotes inside
    // any detail value, so the tail cannot be faked by the content.
    private static readonly Regex Tail =
        new(@"^(?<body>.*),""prev"":""(?<prev>[0-9a-f]{64})"",""hash"":""(?<hash>[0-9a-f]{64})""\}$",
            RegexOptions.Compiled | RegexOptions.Singleline);

    private readonly string _path;
    private static readonly object Gate = new();

    public AuditLog(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    }

    public void Write(string action, string outcome, Dictionary<string, string>? details = null)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["time"] = DateTimeOffset.UtcNow.ToString("o"),
            ["user"] = Environment.UserName,
            ["action"] = action,
            ["outcome"] = outcome,
            ["details"] = details ?? new Dictionary<string, string>(),
        });
        lock (Gate)
        {
            // FileShare.None together with the retry in OpenExclusive is what makes the chain
            // trustworthy: no other process can append between reading the last hash and writing
            // this line, and a transient lock (an editor, backup or scanner that grabbed the file)
            // is waited out instead of failing the write.
            using var fs = OpenExclusive();

            // Chain from the last non-empty line. A line without chain fields (a legacy entry)
            // is chained by hashing it from the genesis value.
            var prev = Genesis;
            using (var r = new StreamReader(fs, Encoding.UTF8, false, 4096, leaveOpen: true))
            {
                string? line = null, l;
                while ((l = r.ReadLine()) != null) if (l.Length > 0) line = l;
                if (line != null)
                {
                    var m = Tail.Match(line);
                    prev = m.Success ? m.Groups["hash"].Value : HashOf(Genesis, line);
                }
            }
            string hash = HashOf(prev, body);
            string entry = body[..^1] + $",\"prev\":\"{prev}\",\"hash\":\"{hash}\"}}" + Environment.NewLine;

            fs.Seek(0, SeekOrigin.End);
            var bytes = new UTF8Encoding(false).GetBytes(entry);
            fs.Write(bytes, 0, bytes.Length);
            // Write() alone only hands the bytes to the OS; a power loss right after could leave a
            // truncated last line, after which no later entry would ever verify again.
            fs.Flush(true);
        }
    }

    // A file held by someone else is waited out, up to ~10s, before the error is let through.
    private FileStream OpenExclusive()
    {
        for (int tries = 0; ; tries++)
        {
            try
            {
                return new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (tries < 500) { Thread.Sleep(20); }
        }
    }

    private static string HashOf(string prev, string body) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(prev + "\n" + body))).ToLowerInvariant();

    public IReadOnlyList<string> ReadAll()
    {
        if (!File.Exists(_path)) return Array.Empty<string>();
        return File.ReadAllLines(_path);
    }

    /// <summary>Checks the chain. Leading legacy entries (no hash) are counted and skipped.</summary>
    public AuditVerification Verify()
    {
        var lines = ReadAll().Where(l => l.Length > 0).ToList();
        string prev = Genesis;
        int hashed = 0, legacy = 0;
        string? head = null;
        // Once a hashed entry is seen, an entry without chain fields after it is not "old"
        // anymore; it breaks the chain.
        for (int i = 0; i < lines.Count; i++)
        {
            var m = Tail.Match(lines[i]);
            if (!m.Success)
            {
                // A leading run of lines with no hash is the legacy log from before chaining,
                // and is counted, not faked back into the chain.
                if (hashed > 0) return new AuditVerification(false, lines.Count, hashed, legacy, i + 1, "entry is missing its chain fields", head);
                legacy++; continue;
            }
            // If the file opens with legacy entries, the first hashed entry's own "prev" is
            // taken as the start of the chain; everything after it is recomputed.
            if (hashed == 0 && legacy > 0)
                prev = m.Groups["prev"].Value;

            if (m.Groups["prev"].Value != prev)
                return new AuditVerification(false, lines.Count, hashed, legacy, i + 1, "previous-hash link does not match (an entry was changed, removed or reordered)", head);
            var body = m.Groups["body"].Value + "}";
            if (HashOf(m.Groups["prev"].Value, body) != m.Groups["hash"].Value)
                return new AuditVerification(false, lines.Count, hashed, legacy, i + 1, "entry content does not match its hash", head);
            prev = m.Groups["hash"].Value;
            // The good case carries the head hash too, so a caller can check it against a copy.
            head = prev;
            hashed++;
        }
        return new AuditVerification(true, lines.Count, hashed, legacy, null, null, head);
    }
}
