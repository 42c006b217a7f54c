using System.Security.Cryptography;
using System.Text;

namespace Alneto.Core;

/// <summary>One text the assistant can answer from, with a fingerprint that changes whenever the text does.</summary>
public sealed record KnowledgeDocument(string Source, string Fingerprint, string Text);

/// <summary>
/// Gathers what the local assistant reads: the built-in guide, the audit log, saved reports,
/// change records and the documents the user put in the knowledge folder.
/// </summary>
public sealed class KnowledgeSources(string home)
{
    /// <summary>Text files the knowledge folder takes (the dashboard's file filter).</summary>
    public static readonly IReadOnlySet<string> DocumentExtensions =
        new SortedSet<string>([".md", ".txt", ".log", ".csv", ".json", ".jsonl", ".html", ".htm", ".xml"]);

    /// <summary>Larger files are skipped (the audit log keeps its newest part).</summary>
    public const int MaxFileBytes = 5 * 1024 * 1024;

    public string KnowledgeFolder { get; } = Path.Combine(home, "knowledge");

    /// <summary>Every document, in a stable order. Files that cannot be read are noted and skipped.</summary>
    public IReadOnlyList<KnowledgeDocument> Collect(List<string> notes)
    {
        var docs = new List<KnowledgeDocument> { Doc(AlnetoGuide.Source, AlnetoGuide.Text) };

        var audit = Path.Combine(home, "audit.jsonl");
        if (Read(audit, notes, tail: true) is { } log) docs.Add(Doc("audit.jsonl", log));

        foreach (var report in Files(Path.Combine(home, "reports"), "*.md", SearchOption.TopDirectoryOnly))
            if (Read(report, notes) is { } text) docs.Add(Doc("reports/" + Path.GetFileName(report), text));

        var changes = new StringBuilder();
        foreach (var record in Files(Path.Combine(home, "changes"), "*.json", SearchOption.AllDirectories))
            if (Read(record, notes) is { } text) changes.AppendLine(text.Trim());
        if (changes.Length > 0) docs.Add(Doc("change records", changes.ToString()));

        foreach (var file in Files(KnowledgeFolder, "*", SearchOption.AllDirectories))
        {
            if (!DocumentExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
            if (Read(file, notes) is { } text)
                docs.Add(Doc("knowledge/" + Path.GetRelativePath(KnowledgeFolder, file).Replace('\\', '/'), text));
        }
        return docs;
    }

    private static KnowledgeDocument Doc(string source, string text) =>
        new(source, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))), text);

    private static IEnumerable<string> Files(string folder, string pattern, SearchOption option) =>
        Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, pattern, option).Order(StringComparer.Ordinal)
            : [];

    private static string? Read(string path, List<string> notes, bool tail = false)
    {
        if (!File.Exists(path)) return null;
        try
        {
            // The audit log may be open for appending; read it anyway.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > MaxFileBytes)
            {
                if (!tail)
                {
                    notes.Add($"Skipped {Path.GetFileName(path)}: larger than 5 MB.");
                    return null;
                }
                stream.Seek(-MaxFileBytes, SeekOrigin.End);
                notes.Add($"Only the newest 5 MB of {Path.GetFileName(path)} were read.");
            }
            var text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            notes.Add($"Could not read {Path.GetFileName(path)}: {e.Message}");
            return null;
        }
    }
}

/// <summary>Cuts text into overlapping pieces along its lines, so a log entry stays whole where it fits.</summary>
public static class TextChunker
{
    public const int MaxChars = 1200;
    public const int OverlapChars = 300;

    public static IReadOnlyList<string> Chunk(string text)
    {
        var pieces = new List<string>();
        var current = new List<string>();
        int size = 0;
        foreach (var line in Units(text))
        {
            if (size + line.Length + 1 > MaxChars && current.Count > 0)
            {
                pieces.Add(string.Join("\n", current));
                // The tail of this piece starts the next one.
                var keep = new List<string>();
                int kept = 0;
                for (int i = current.Count - 1; i > 0 && kept + current[i].Length + 1 <= OverlapChars; i--)
                {
                    keep.Insert(0, current[i]);
                    kept += current[i].Length + 1;
                }
                current = keep;
                size = kept;
            }
            current.Add(line);
            size += line.Length + 1;
        }
        if (current.Count > 0) pieces.Add(string.Join("\n", current));
        return pieces;
    }

    // Non-blank lines, long ones cut (at a space where there is one) so that each fits in the overlap.
    private static IEnumerable<string> Units(string text)
    {
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            const int limit = OverlapChars - 1;
            while (line.Length > limit)
            {
                int cut = line.LastIndexOf(' ', limit);
                if (cut < limit / 2) cut = limit;
                yield return line[..cut].TrimEnd();
                line = line[cut..].TrimStart();
            }
            if (line.Trim().Length > 0) yield return line;
        }
    }
}

/// <summary>The cached search index (ai/index.json).</summary>
public sealed class KnowledgeIndexFile
{
    public string? EmbedModel { get; set; }
    public DateTimeOffset Updated { get; set; }
    public List<IndexedFile> Files { get; set; } = [];
}

/// <summary>One indexed document and its pieces.</summary>
public sealed class IndexedFile
{
    public string Source { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public List<KnowledgeChunk> Chunks { get; set; } = [];
}

/// <summary>One piece of a document and its embedding.</summary>
public sealed class KnowledgeChunk
{
    public int Part { get; set; }
    public string Text { get; set; } = "";
    public float[] Vector { get; set; } = [];
}

/// <summary>What an index update did.</summary>
public sealed record IndexUpdate(int Indexed, int Unchanged, int Removed, int Chunks, IReadOnlyList<string> Notes);

/// <summary>A piece found for a question, with its similarity score.</summary>
public sealed record SearchHit(string Source, int Part, string Text, double Score);
