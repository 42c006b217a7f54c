using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alneto.Core;

/// <summary>
/// License = a signed payload.
///
/// The payload is an immutable record by design: licenses are signed artifacts
/// that describe a fixed entitlement snapshot, and nothing should be able to
/// silently mutate one after it was checked.
/// </summary>
public sealed record LicensePayload(
    string Product,
    string LicenseId,
    string Customer,
    string Plan,
    string[] Features,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt);

public sealed record LicenseStatus(
    LicenseState State,
    LicensePayload? License,
    string Message,
    /// <summary>True when the clock was moved backwards past the high-water mark and was clamped.</summary>
    bool ClockMovedBack)
{
    public bool IsActive => State is LicenseState.Valid or LicenseState.ExpiredInGrace;
}

/// <summary>Verifies and manages the local license, with clock-rollback handling.</summary>
public sealed class LicenseService
{
    public const string ProductId = "alneto-security";
    public static readonly TimeSpan Grace = TimeSpan.FromDays(14);

    private readonly string _home;
    private readonly string _publicKeyPem;
    private readonly Func<DateTimeOffset> _clock;
    private readonly AuditLog _audit;

    public LicenseService(string home, string publicKeyPem, AuditLog audit, Func<DateTimeOffset>? clock = null)
    {
        _home = home; _publicKeyPem = publicKeyPem; _audit = audit; _clock = clock ?? (() => DateTimeOffset.UtcNow);
        Directory.CreateDirectory(home);
    }

    private string LicensePath => Path.Combine(_home, "license.json");
    private string LastSeenPath => Path.Combine(_home, "license-lastseen.txt");

    /// <summary>Evaluate the installed license at startup (advances the high-water mark).</summary>
    public LicenseStatus Evaluate()
    {
        if (!File.Exists(LicensePath)) return new LicenseStatus(LicenseState.NoLicense, null, "No license installed.", false);
        return Check(File.ReadAllText(LicensePath), true);
    }

    /// <summary>
    /// Verifies a license envelope. The high-water mark is only advanced when
    /// <paramref name="advanceClock"/> is set, which the local-boot Evaluate()
    /// above does; Install() does not, so a single crafted license cannot
    /// ratchet the clock forward through this public entry point.
    /// </summary>
    public LicenseStatus Check(string envelopeJson, bool advanceClock = false)
    {
        if (_publicKeyPem == null)
            return new LicenseStatus(LicenseState.Invalid, null, "No license public key is configured, so licenses cannot be verified.", false);

        var v = Signing.TryVerify(envelopeJson, _publicKeyPem, "ALNETO-license-v1", out var payloadJson, out var err);
        if (!v) return new LicenseStatus(LicenseState.Invalid, null, "License rejected: " + err, false);

        LicensePayload? lic;
        try { lic = JsonSerializer.Deserialize<LicensePayload>(payloadJson!); }
        catch (JsonException) { lic = null; }
        if (lic is null || lic.Product != ProductId || string.IsNullOrWhiteSpace(lic.LicenseId) || lic.Features is null)
            return new LicenseStatus(LicenseState.Invalid, null, "License is malformed or not for this product.", false);

        // Clock sanity.
        var now = _clock();
        var back = false;
        if (advanceClock)
        {
            var last = ReadLastSeen();
            if (last is { } ls && now < ls - TimeSpan.FromDays(1)) { back = true; now = ls; }
            else if (last is null || now > last.Value) WriteLastSeen(now);
        }

        if (now <= lic.ExpiresAt)
            return new LicenseStatus(LicenseState.Valid, lic, $"Valid until {lic.ExpiresAt:yyyy-MM-dd} ({lic.Plan}).", back);
        if (now <= lic.ExpiresAt + Grace)
            return new LicenseStatus(LicenseState.ExpiredInGrace, lic, $"Expired {lic.ExpiresAt:yyyy-MM-dd}; in the {Grace.TotalDays:0}-day grace period. Renew soon.", back);
        return new LicenseStatus(LicenseState.Expired, lic, $"Expired on {lic.ExpiresAt:yyyy-MM-dd}.", back);
    }

    public LicenseStatus Install(string path)
    {
        var text = File.ReadAllText(path);
        var status = Check(text);
        if (status.State is LicenseState.Invalid or LicenseState.Expired)
        {
            _audit.Write("license.install", "rejected", new() { ["reason"] = status.Message });
            throw new InvalidDataException(status.Message);
        }
        File.WriteAllText(LicensePath, text);
        _audit.Write("license.install", "ok", new()
        {
            ["licenseId"] = status.License!.LicenseId,
            ["plan"] = status.License.Plan,
            ["expires"] = status.License.ExpiresAt.ToString("o"),
        });
        return status;
    }

    /// <summary>Gate for features (e.g. "scheduler"), checked against the installed license.</summary>
    public bool HasFeature(string feature)
    {
        var s = Evaluate();
        return s.IsActive && s.License!.Features.Contains(feature, StringComparer.OrdinalIgnoreCase);
    }

    private DateTimeOffset? ReadLastSeen()
    {
        if (!File.Exists(LastSeenPath)) return null;
        return DateTimeOffset.TryParse(File.ReadAllText(LastSeenPath), null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : null;
    }

    private void WriteLastSeen(DateTimeOffset t) => File.WriteAllText(LastSeenPath, t.ToString("o"));
}
