using System;
using System.IO;
using System.Linq;

namespace Alneto.Core;

/// <summary>
/// Finds ALNETO's verification keys: a <c>&lt;name&gt;-public.pem</c> file in a <c>keys</c> folder
/// beside the program or one level up, or the file an environment variable points at, for
/// testing or for another installation.
/// </summary>
public static class KeyStore
{
    /// <param name="name">"update" or "license".</param>
    public static string? LoadPublicKey(string name, Func<string, string?>? env = null, string? baseDir = null)
    {
        env ??= Environment.GetEnvironmentVariable;
        var dir = baseDir ?? AppContext.BaseDirectory;
        var file = name + "-public.pem";

        var explicitPath = env("ALNETO_" + name.ToUpperInvariant() + "_PUBKEY_FILE");
        var candidates = explicitPath is not null
            ? new[] { explicitPath }
            : new[] { Path.Combine(dir, "keys", file), Path.Combine(dir, "..", "keys", file) };

        var found = candidates.FirstOrDefault(File.Exists) ?? candidates[0];
        if (!File.Exists(found)) return null;
        var pem = File.ReadAllText(found);
        return pem.Contains("BEGIN PUBLIC KEY") ? pem : null;
    }
}
