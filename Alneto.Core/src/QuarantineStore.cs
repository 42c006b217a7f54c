/*
 * Moves suspect files into a quarantine folder and back again, keeping a JSON metadata file beside
 * each moved file. Quarantine checks the path and asks for consent. It then hashes the file,
 * writes the metadata and moves the file in under a new 32-hex-digit id. Restore reads that
 * metadata and hashes the stored file again. It moves the file out only if the two hashes match,
 * the target is free and the user agrees. Every path built from an id goes through CheckId, and
 * refusals are audited as well as successes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alneto.Core;

/// <summary>
/// Serialized as the .qmeta.json content; Sha256 is uppercase hex from ComputeSha256, and
/// QuarantinedAt is in UTC.
/// </summary>
public sealed record QuarantineEntry(
    string Id,
    string OriginalPath,
    string Sha256,
    long SizeBytes,
    DateTimeOffset QuarantinedAt,
    string? Reason);

public sealed class QuarantineStore
{
    private readonly string _root;
    private readonly AuditLog _audit;
    private readonly string _protectedRoot;

    public QuarantineStore(string root, AuditLog audit, string? protectedRoot = null)
    {
        _root = Path.GetFullPath(root);
        _audit = audit;
        // With no protectedRoot given, files under the Windows folder are refused; an empty folder
        // path disables that check in Quarantine.
        _protectedRoot = protectedRoot
                         ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Created up front so the metadata write and List's enumeration find the folder.
        Directory.CreateDirectory(_root);
    }

    /// <summary>
    /// Matches the lowercase 32-hex-digit form that Guid.ToString("N") produces.
    /// </summary>
    private static readonly Regex IdPattern = new("^[0-9a-f]{32}$");

    // Only ids produced by Quarantine()'s own generator are accepted, so nothing that
    // reaches this layer can traverse out of the quarantine root when combined below.
    private static string CheckId(string id)
    {
        if (id == null || !IdPattern.IsMatch(id))
            throw new ArgumentException("Not a valid quarantine id.", nameof(id));
        return id;
    }

    private string DataPath(string id) => Path.Combine(_root, CheckId(id) + ".qdat");
    private string MetaPath(string id) => Path.Combine(_root, CheckId(id) + ".qmeta.json");

    public QuarantineEntry Quarantine(string filePath, IConfirmer confirmer, string? reason = null)
    {
        var full = Path.GetFullPath(filePath);
        if (!File.Exists(full)) throw new FileNotFoundException("File not found.", full);
        // Refusing files already in the store keeps a stored file from being quarantined a second
        // time under a new id.
        if (IsUnder(full, _root))
            throw new InvalidOperationException("File is already inside the quarantine folder.");
        if (!string.IsNullOrEmpty(_protectedRoot) && IsUnder(full, _protectedRoot))
        {
            _audit.Write("quarantine", "blocked-protected-path",
                new Dictionary<string, string?> { ["path"] = full });
            throw new InvalidOperationException(
                $"Refusing to quarantine a file inside the Windows directory ({full}). Use Defender's own remediation for system files.");
        }

        if (!confirmer.Confirm($"Quarantine '{full}'? It will be moved (not deleted) and can be restored."))
        {
            _audit.Write("quarantine", "declined",
                new Dictionary<string, string?> { ["path"] = full });
            throw new OperationCanceledException("Quarantine declined by user.");
        }

        // Hash before the move so a later restore can verify the bytes are unchanged.
        var hashBefore = ComputeSha256(full);

        // The "N" format gives 32 lowercase hex digits, which passes CheckId when MetaPath and
        // DataPath are built.
        var id = Guid.NewGuid().ToString("N");
        var size = new FileInfo(full).Length;
        var entry = new QuarantineEntry(id, full, hashBefore, size, DateTimeOffset.UtcNow, reason);

        // Metadata is written before the move and removed again if the move fails.
        File.WriteAllText(MetaPath(id), JsonSerializer.Serialize(entry));
        try
        {
            File.Move(full, DataPath(id));
        }
        catch
        {
            // Rolls back the metadata so List does not show an entry whose data never arrived; the
            // original exception is then rethrown.
            File.Delete(MetaPath(id));
            _audit.Write("quarantine", "failed",
                new Dictionary<string, string?> { ["path"] = full });
            throw;
        }

        _audit.Write("quarantine", "ok", new Dictionary<string, string?>
        {
            ["id"] = id, ["path"] = full, ["sha256"] = hashBefore, ["reason"] = reason,
        });
        return entry;
    }

    public IReadOnlyList<QuarantineEntry> List()
    {
        var result = new List<QuarantineEntry>();
        foreach (var meta in Directory.EnumerateFiles(_root, "*.qmeta.json"))
        {
            // Entries that deserialize to null are skipped, but a malformed file makes the whole
            // listing throw.
            var entry = JsonSerializer.Deserialize<QuarantineEntry>(File.ReadAllText(meta));
            if (entry is not null) result.Add(entry);
        }
        // Oldest entries come first.
        return result.OrderBy(e => e.QuarantinedAt).ToList();
    }

    public string Restore(string id, IConfirmer confirmer, string? alternatePath = null)
    {
        var metaFile = MetaPath(id);
        if (!File.Exists(metaFile)) throw new KeyNotFoundException($"No quarantine entry '{id}'.");
        var entry = JsonSerializer.Deserialize<QuarantineEntry>(File.ReadAllText(metaFile))!;

        var dataFile = DataPath(id);
        if (!File.Exists(dataFile)) throw new FileNotFoundException("Quarantined data is missing.", dataFile);

        // Integrity gate: never let a tampered or substituted blob be written back to disk.
        var actualHash = ComputeSha256(dataFile);
        // The comparison ignores case, so a hash stored in either hex case matches ComputeSha256's
        // uppercase output.
        if (!string.Equals(actualHash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            _audit.Write("restore", "integrity-failure",
                new Dictionary<string, string?> { ["id"] = id });
            throw new InvalidDataException("Quarantined file hash no longer matches; refusing to restore.");
        }

        var target = Path.GetFullPath(alternatePath ?? entry.OriginalPath);
        // An existing file at the target is left alone rather than replaced.
        if (File.Exists(target))
            throw new IOException($"Target already exists: {target}");

        if (!confirmer.Confirm($"Restore '{target}'? This puts a file flagged as suspicious back on disk."))
        {
            _audit.Write("restore", "declined",
                new Dictionary<string, string?> { ["id"] = id, ["target"] = target });
            throw new OperationCanceledException("Restore declined by user.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Move(dataFile, target);
        // The metadata file is kept, renamed with a .restored suffix. The name no longer matches
        // List's *.qmeta.json pattern or MetaPath, so the entry disappears and the id cannot be
        // restored again.
        File.Move(metaFile, metaFile + ".restored");

        _audit.Write("restore", "ok", new Dictionary<string, string?>
        {
            ["id"] = id, ["target"] = target, ["sha256"] = entry.Sha256,
        });
        return target;
    }

    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// The trailing separator stops a sibling such as C:\Windows2 from counting as under
    /// C:\Windows. The path is expected to be full already.
    /// </summary>
    private static bool IsUnder(string path, string root)
    {
        var rootWithSep = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
                          + Path.DirectorySeparatorChar;
        return path.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase);
    }
}
