using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alneto.Core;

/// <summary>
/// The file-hash blocklist: SHA-256s of known-malicious files. Deliberately hash-only: matching
/// a byte-for-byte copy is certain, where "this file is 80% similar to malware" invites false
/// positives on lookalikes, and "extension X in folder Y" invites them on ordinary apps.
/// </summary>
public sealed class HashBlocklist
{
    private readonly HashSet<string> _hashes;

    public HashBlocklist(IEnumerable<string> lines)
    {
        _hashes = lines.Select(l => l.Split('#')[0].Trim())
                       .Where(l => l.Length == 64)
                       .Select(l => l.ToUpperInvariant())
                       .ToHashSet();
    }

    public static HashBlocklist FromFile(string path) => new(File.ReadAllLines(path));

    public int Count => _hashes.Count;
    public bool IsKnownBad(string sha256Hex) => _hashes.Contains(sha256Hex.ToUpperInvariant());
    public bool IsKnownBadFile(string path) => IsKnownBad(QuarantineStore.ComputeSha256(path));
}
