using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alneto.Core;

/// <summary>
/// ECDSA P-256 signing and verification. Each signature is bound to a context (updates or
/// licences), so a file signed for one purpose is refused for the other.
/// </summary>
public static class Signing
{
    public const string UpdateContext = "ALNETO-update-v1";
    public const string LicenseContext = "ALNETO-license-v1";
    private sealed record Envelope(int V, string Context, string Payload, string Signature);

    public static (string PrivatePem, string PublicPem) GenerateKeyPair()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem());
    }

    private static byte[] Message(string context, string payload) => Encoding.UTF8.GetBytes(context + "\n" + payload);

    public static string Sign(string payload, string privateKeyPem, string context)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        var sig = key.SignData(Message(context, payload), HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new Envelope(1, context, payload, Convert.ToBase64String(sig)),
            new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Fails closed on everything: a wrong key, a tampered payload, a swapped context and a
    /// malformed file all return false with nothing thrown at the caller.
    /// </summary>
    public static bool TryVerify(string envelopeJson, string publicKeyPem, string expectedContext,
        out string payload, out string error)
    {
        payload = "";
        try
        {
            var env = JsonSerializer.Deserialize<Envelope>(envelopeJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (env is null || env.V != 1 || env.Payload is null || env.Signature is null) { error = "Malformed signed file."; return false; }
            if (env.Context != expectedContext) { error = "Signed for a different purpose."; return false; }

            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            if (!key.VerifyData(Message(expectedContext, env.Payload), Convert.FromBase64String(env.Signature), HashAlgorithmName.SHA256))
            { error = "Signature does not match."; return false; }

            payload = env.Payload; error = "";
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or ArgumentException)
        {
            error = "Signed file could not be checked: " + ex.GetType().Name;
            return false;
        }
    }
}
