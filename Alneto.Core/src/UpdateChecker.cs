using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alneto.Core;

/// <summary>The signed update manifest served by the hosting origin.</summary>
public sealed record UpdateManifest(
    string Product,
    string Version,
    DateTimeOffset ReleasedAt,
    DateTimeOffset ValidUntil,
    string PackageUrl,
    string Sha256,
    long SizeBytes,
    string Notes);

/// <summary>A verified, newer release.</summary>
public sealed record UpdateOffer(UpdateManifest Manifest, Version Version);

/// <summary>
/// Checks for and stages Alneto releases.
/// </summary>
/// <remarks>
/// <para>
/// <b>The trust anchor is the key, not the website.</b> The manifest is verified against the
/// configured public key, so the signature is what makes an update trustworthy.
/// </para>
/// <para>
/// <b>Verification gates installation.</b> The download lands in a staging folder with its SHA-256
/// recorded; nothing here executes it, so a network that swaps the file can at worst waste the
/// transfer, never run code.
/// </para>
/// </remarks>
public sealed class UpdateChecker
{
    public const string ProductId = "alneto-security";

    /// <summary>Upper bound on any network read, so a hostile origin cannot exhaust memory.</summary>
    public const long MaxManifestBytes = 64 * 1024;
    public const long MaxPackageBytes = 300L * 1024 * 1024;

    private static readonly Regex HexSha = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

    private readonly System.Net.Http.HttpClient _http;
    private readonly string _publicKeyPem;
    private readonly Version _current;
    private readonly AuditLog _audit;
    private readonly Func<DateTimeOffset> _clock;

    public UpdateChecker(
        System.Net.Http.HttpClient http,
        string publicKeyPem,
        Version current,
        AuditLog audit,
        Func<DateTimeOffset>? clock = null)
    {
        _http = http;
        _publicKeyPem = publicKeyPem;
        _current = current;
        _audit = audit;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Fetches, verifies and judges the manifest. Returns null when already current.</summary>
    public async Task<UpdateOffer?> CheckAsync(Uri manifestUrl, CancellationToken ct = default)
    {
        RequireHttps(manifestUrl);
        var envelopeJson = await ReadLimitedStringAsync(manifestUrl, MaxManifestBytes, ct).ConfigureAwait(false);
        var offered = ValidateManifest(envelopeJson);
        _audit.Write("update.check", offered == null ? "up-to-date" : "available",
            new Dictionary<string, string> { ["current"] = _current.ToString(), ["offered"] = offered?.Version.ToString() });
        return offered;
    }

    /// <summary>
    /// Verifies a manifest envelope and judges it. Pure (no I/O) so it is testable with a fixture.
    /// Returns null when the offered version is not newer than <see cref="_current"/>.
    /// </summary>
    public UpdateOffer? ValidateManifest(string envelopeJson)
    {
        if (!Signing.TryVerify(envelopeJson, _publicKeyPem, "ALNETO-update-v1", out var payloadJson, out var reason))
        {
            _audit.Write("update.check", "rejected-signature", new Dictionary<string, string> { ["reason"] = reason });
            throw new InvalidDataException($"Update manifest rejected: {reason}");
        }

        UpdateManifest? m;
        try { m = JsonSerializer.Deserialize<UpdateManifest>(payloadJson); }
        catch (JsonException) { m = null; }

        if (m is null || m.Product != ProductId
            || !Version.TryParse(m.Version, out var offeredVersion)
            || !HexSha.IsMatch(m.Sha256 ?? "")
            || m.SizeBytes <= 0 || m.SizeBytes > MaxPackageBytes
            || !Uri.TryCreate(m.PackageUrl, UriKind.Absolute, out var pkgUri)
            || pkgUri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Update manifest is malformed or not for this product.");

        if (m.ValidUntil < _clock())
        {
            _audit.Write("update.check", "rejected-expired", new Dictionary<string, string> { ["validUntil"] = m.ValidUntil.ToString("o") });
            throw new InvalidDataException("Update manifest has expired; refusing to trust it.");
        }

        return offeredVersion > _current ? new UpdateOffer(m, offeredVersion) : null;
    }

    /// <summary>
    /// Downloads the offered package and verifies its SHA-256 against the signed manifest.
    /// Refuses to overwrite an existing staged file (a second, different file would silently
    /// replace one a caller already trusted). Returns the staged path.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateOffer offer, string stagingDir, CancellationToken ct = default)
    {
        var pkgUri = new Uri(offer.Manifest.PackageUrl);
        RequireHttps(pkgUri);

        Directory.CreateDirectory(stagingDir);
        var fileName = $"alneto-security-{offer.Version}.zip";
        var finalPath = Path.Combine(stagingDir, fileName);
        var partial = finalPath + ".partial";
        if (File.Exists(finalPath))
            throw new IOException($"{finalPath} already exists; remove it first.");

        long total = 0;
        string actual;
        try
        {
            using (var resp = await _http.GetAsync(pkgUri, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Download failed: HTTP {(int)resp.StatusCode}.");

                using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using (var dst = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                    {
                        total += n;
                        if (total > offer.Manifest.SizeBytes)
                            throw new InvalidDataException("Package is larger than the signed size; aborted.");
                        sha.AppendData(buf, 0, n);
                        await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    }
                }
                actual = Convert.ToHexString(sha.GetHashAndReset());
            }

            if (total != offer.Manifest.SizeBytes)
                throw new InvalidDataException("Package size does not match the signed manifest.");
            if (!string.Equals(actual, offer.Manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Package SHA-256 does not match the signed manifest.");
        }
        catch
        {
            try { File.Delete(partial); } catch (IOException) { }
            _audit.Write("update.download", "rejected", new Dictionary<string, string> { ["version"] = offer.Version.ToString() });
            throw;
        }

        File.Move(partial, finalPath);
        _audit.Write("update.download", "verified",
            new Dictionary<string, string> { ["version"] = offer.Version.ToString(), ["sha256"] = actual, ["file"] = finalPath });
        return finalPath;
    }

    private static void RequireHttps(Uri u)
    {
        if (u.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("Updates are only fetched over HTTPS.");
    }

    private async Task<string> ReadLimitedStringAsync(Uri url, long max, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Could not fetch the update manifest: HTTP {(int)resp.StatusCode}.");

        await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[8192];
        int n;
        while ((n = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            if (ms.Length + n > max) throw new InvalidDataException("Update manifest is unexpectedly large.");
            ms.Write(buf, 0, n);
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }
}
