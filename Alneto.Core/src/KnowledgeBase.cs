using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alneto.Core;

/// <summary>
/// The local search index. Text comes out of documents, is cut into overlapping pieces, each
/// piece is embedded once, and a question embeds the same way so that similarity means a
/// similar meaning. Words also count on their own, so a term that never appears in an ordinary
/// English sentence (an event id, a file name, a version number) is found even when the
/// embedding has no opinion about it.
/// The index is cached as one file. Pieces whose text has not changed are reused, so updating
/// again after adding a paper costs only that paper.
/// </summary>
public sealed class KnowledgeBase
{
    public string IndexPath { get; }
    public string KnowledgeFolder => _sources.KnowledgeFolder;
    private readonly IEmbedder _embedder;
    private readonly AuditLog _audit;
    private readonly KnowledgeSources _sources;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private KnowledgeIndexFile? _index;

    /// <summary>Each word in the question that appears in the piece adds this much to the
    /// similarity score.</summary>
    public const double BoostPerTerm = 0.06;

    /// <summary>Keyword matching can help the search along but cannot outvote the embedding.</summary>
    public const double MaxBoost = 0.18;

    private const int BatchSize = 16;

    public KnowledgeBase(string home, IEmbedder embedder, AuditLog audit, KnowledgeSources? sources = null)
    {
        _embedder = embedder;
        _audit = audit;
        _sources = sources ?? new KnowledgeSources(home);
        IndexPath = Path.Combine(home, "ai", "index.json");
    }

    /// <summary>How many files are indexed right now.</summary>
    public int FileCount => Load().Files.Count;

    /// <summary>How many pieces those files were cut into.</summary>
    public int ChunkCount => Load().Files.Sum(f => f.Chunks.Count);

    /// <summary>When the index was last written, or null when nothing has been indexed yet.</summary>
    public DateTimeOffset? LastUpdated
    {
        get
        {
            var index = Load();
            return index?.Files is { Count: > 0 } ? index.Updated : null;
        }
    }

    /// <summary>The sources that are currently indexed.</summary>
    public IReadOnlyList<string> Sources => Load().Files.Select(f => f.Source).ToList();

    /// <summary>
    /// Reads the knowledge folder, reuses anything unchanged from the last index, embeds the
    /// rest, and writes the new index. Single-flight: a second call while one is running waits.
    /// </summary>
    public async Task<IndexUpdate> UpdateAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var notes = new List<string>();
            IReadOnlyList<KnowledgeDocument> documents = await Task.Run(() => _sources.Collect(notes), ct).ConfigureAwait(false);

            var old = Load();
            // A different model means different numbers for the same text. Nothing old reuses.
            bool reusable = old.EmbedModel == _embedder.Name;
            var byName = reusable
                ? old.Files.ToDictionary(f => f.Source, StringComparer.Ordinal)
                : new Dictionary<string, IndexedFile>();

            var next = new KnowledgeIndexFile { EmbedModel = _embedder.Name };
            int indexed = 0, unchanged = 0;

            foreach (var document in documents)
            {
                ct.ThrowIfCancellationRequested();

                if (byName.TryGetValue(document.Source, out var previous) &&
                    previous.Fingerprint == document.Fingerprint)
                {
                    next.Files.Add(previous);
                    unchanged++;
                    continue;
                }

                progress?.Report($"Reading {document.Source}...");
                var pieces = TextChunker.Chunk(document.Text);
                var file = new IndexedFile { Source = document.Source, Fingerprint = document.Fingerprint };

                // Pieces that already exist in this file keep their vector even if the file
                // itself changed somewhere else.
                var known = new Dictionary<string, float[]>(StringComparer.Ordinal);
                if (previous != null)
                    foreach (var c in previous.Chunks)
                        known.TryAdd(c.Text, c.Vector);

                var todo = pieces.Select((p, i) => (p, i)).Where(x => !known.ContainsKey(x.p)).ToList();
                for (int i = 0; i < todo.Count; i += BatchSize)
                {
                    var batch = todo.Skip(i).Take(BatchSize).ToList();
                    // The file name and the piece are embedded together: a question that names a
                    // file in some other wording still finds its pieces.
                    var vectors = await _embedder.EmbedAsync(
                        batch.Select(x => $"{document.Source}\n{x.p}").ToList(), false, ct).ConfigureAwait(false);
                    for (int j = 0; j < batch.Count; j++)
                        known[batch[j].p] = Normalize(vectors[j]);
                }

                for (int i = 0; i < pieces.Count; i++)
                    file.Chunks.Add(new KnowledgeChunk { Part = i, Text = pieces[i], Vector = known[pieces[i]] });

                next.Files.Add(file);
                indexed++;
            }

            int removed = old.Files.Count(f => !next.Files.Any(n => n.Source == f.Source));
            next.Updated = DateTimeOffset.UtcNow;
            Save(next);

            var result = new IndexUpdate(indexed, unchanged, removed,
                next.Files.Sum(f => f.Chunks.Count), notes);
            _audit.Write("ai.index.update", "ok", new()
            {
                ["embedder"] = _embedder.Name,
                ["files"] = next.Files.Count.ToString(CultureInfo.InvariantCulture),
                ["indexed"] = indexed.ToString(CultureInfo.InvariantCulture),
                ["removed"] = removed.ToString(CultureInfo.InvariantCulture),
                ["chunks"] = result.Chunks.ToString(CultureInfo.InvariantCulture)
            });
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>The most relevant pieces for a question, best first.</summary>
    public async Task<IReadOnlyList<SearchHit>> SearchAsync(string query, int k = 6, CancellationToken ct = default)
    {
        var index = Load();
        if (index.Files.Count == 0 || string.IsNullOrWhiteSpace(query))
            return [];

        if (index.EmbedModel != _embedder.Name)
            throw new InvalidOperationException(
                "The search index was made with a different embedding model. Update the index first.");

        var vectors = await _embedder.EmbedAsync([query], true, ct).ConfigureAwait(false);
        var q = Normalize(vectors[0]);
        var terms = KeyTerms(query);

        return index.Files
            .SelectMany(f => f.Chunks.Select(c => new SearchHit(
                f.Source, c.Part, c.Text, Dot(q, c.Vector) + KeywordBoost(terms, c.Text))))
            .OrderByDescending(h => h.Score)
            .Take(k)
            .ToList();
    }

    /// <summary>Removes every indexed file. The folder itself is not touched.</summary>
    public void Clear()
    {
        if (File.Exists(IndexPath)) File.Delete(IndexPath);
        _index = new KnowledgeIndexFile();
        _audit.Write("ai.index.clear", "ok");
    }

    private KnowledgeIndexFile Load()
    {
        if (_index != null) return _index;
        try
        {
            _index = File.Exists(IndexPath)
                ? JsonSerializer.Deserialize<KnowledgeIndexFile>(File.ReadAllText(IndexPath)) ?? new KnowledgeIndexFile()
                : new KnowledgeIndexFile();
        }
        catch (JsonException)
        {
            // A damaged cache is rebuilt rather than shown as an error.
            _index = new KnowledgeIndexFile();
        }
        return _index;
    }

    private void Save(KnowledgeIndexFile index)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(IndexPath)!);
        var temp = IndexPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(index));
        File.Move(temp, IndexPath, overwrite: true);
        _index = index;
    }

    /// <summary>The words worth matching on their own, including the parts of a dotted or
    /// camel-cased name. Short words (key, set, the) would match everything.</summary>
    public static IReadOnlyList<string> KeyTerms(string query)
    {
        var raw = Regex.Matches(query, @"[A-Za-z][A-Za-z0-9_.\-]{3,}").Select(m => m.Value.Trim('.', '-', '_')).ToList();
        var parts = raw.SelectMany(w => Regex.Split(w, @"[._\-]|(?<=[a-z])(?=[A-Z])")).ToList();
        return raw.Concat(parts).Where(w => w.Length >= 5).Select(w => w.ToLowerInvariant()).Distinct().ToList();
    }

    public static double KeywordBoost(IReadOnlyList<string> terms, string text)
    {
        if (terms.Count == 0) return 0;
        int matched = terms.Count(t => text.Contains(t, StringComparison.OrdinalIgnoreCase));
        return Math.Min(MaxBoost, matched * BoostPerTerm);
    }

    public static float[] Normalize(float[] v)
    {
        double sum = 0;
        foreach (var x in v) sum += x * x;
        if (sum <= 0) return v;
        float norm = (float)Math.Sqrt(sum);
        return v.Select(x => x / norm).ToArray();
    }

    private static double Dot(float[] a, float[] b)
    {
        if (a.Length != b.Length) return 0;
        double sum = 0;
        for (int i = 0; i < a.Length; i++) sum += a[i] * b[i];
        return sum;
    }
}
