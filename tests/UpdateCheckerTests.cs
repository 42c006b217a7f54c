/*
 * Tests UpdateChecker against manifests signed in the test with a key pair made once for the
 * class. ValidateManifest checks the signing context, the product, the expiry and whether the
 * version is newer, and returns the offer or null. DownloadAsync then fetches the package through
 * a fake HTTP handler and stages it only when its size and SHA-256 match the signed manifest. The
 * checker's installed version is 1.0.0.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Alneto.Core;

namespace Alneto.Tests;

public class UpdateCheckerTests
{
    /// <summary>
    /// Static, so it is generated once and shared by every test; Checker trusts Key.Public.
    /// </summary>
    private static readonly (string Private, string Public) Key = Signing.GenerateKeyPair();
    private static readonly byte[] Package = "PK fake package"u8.ToArray();

    /// <summary>
    /// Signs a manifest that is valid from now for validDays days and carries Package's SHA-256 hex
    /// and length. Its context is UpdateContext. The defaults give a manifest that passes
    /// validation.
    /// </summary>
    private static string Manifest(string version = "9.0.0", string product = UpdateChecker.ProductId, int validDays = 30) =>
        Signing.Sign(JsonSerializer.Serialize(new UpdateManifest(product, version, DateTimeOffset.UtcNow,
            DateTimeOffset.UtcNow.AddDays(validDays), "https://updates.test/p.zip",
            Convert.ToHexString(SHA256.HashData(Package)), Package.Length, "notes")), Key.Private, Signing.UpdateContext);

    /// <summary>
    /// Each request gets a 200 answer whose body is the given bytes, or Package. Each checker
    /// writes its audit log to a new temporary folder.
    /// </summary>
    private static UpdateChecker Checker(byte[]? body = null) =>
        new(new HttpClient(new FakeHttp(_ => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body ?? Package) })),
            Key.Public, new Version(1, 0, 0), new AuditLog(Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.jsonl")));

    [Fact]
    public void ANewerSignedVersionIsOfferedAndTheSameVersionIsNot()
    {
        Assert.Equal(new Version(9, 0, 0), Checker().ValidateManifest(Manifest())?.Version);
        // Version 1.0.0 equals the installed version, so no offer is made and the result is null,
        // not an exception.
        Assert.Null(Checker().ValidateManifest(Manifest(version: "1.0.0")));
    }

    [Theory]
    [InlineData("context", "Signed for a different purpose")]
    [InlineData("product", "not for this product")]
    [InlineData("expired", "expired")]
    public void ABadManifestIsRefused(string fault, string message)
    {
        // Each case breaks one check: the context label is swapped in the signed text, the product
        // id differs, or validDays of -1 puts the expiry a day in the past.
        var json = fault switch
        {
            "context" => Manifest().Replace(Signing.UpdateContext, Signing.LicenseContext),
            "product" => Manifest(product: "other-product"),
            _ => Manifest(validDays: -1),
        };
        var e = Assert.Throws<InvalidDataException>(() => Checker().ValidateManifest(json));
        Assert.Contains(message, e.Message);
    }

    [Fact]
    public void SigningBindsTheContext()
    {
        // Relabelling the envelope does not help: the context is inside what was signed.
        var relabelled = Manifest().Replace(Signing.UpdateContext, Signing.LicenseContext);
        // Even when verified with the relabelled context, the signature does not match, and the
        // error does not mention the context.
        Assert.False(Signing.TryVerify(relabelled, Key.Public, Signing.LicenseContext, out _, out var error));
        Assert.Equal("Signature does not match.", error);
    }

    [Theory]
    [InlineData("same", null)]
    [InlineData("longer", "larger than the signed size")]
    [InlineData("shorter", "size does not match")]
    public async Task DownloadStagesOnlyAPackageWithTheSignedHashAndSize(string body, string? refusal)
    {
        // "longer" adds one zero byte and "shorter" drops the last byte, while the manifest keeps
        // Package's hash and size.
        byte[] bytes = body switch
        {
            "longer" => [.. Package, 0],
            "shorter" => Package[..^1],
            _ => Package,
        };
        var dir = Directory.CreateTempSubdirectory().FullName;
        var checker = Checker(bytes);
        // The offer comes from the unchanged manifest, so the served body is the only thing that
        // differs between cases.
        var offer = checker.ValidateManifest(Manifest())!;
        if (refusal == null)
        {
            var staged = await checker.DownloadAsync(offer, dir);
            Assert.Equal(Package, File.ReadAllBytes(staged));
            return;
        }
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => checker.DownloadAsync(offer, dir));
        // A body longer than the signed size and one shorter than it are refused with different
        // messages.
        Assert.Contains(refusal, e.Message);
        // A refused download leaves no file in the staging folder, not even a partial one.
        Assert.Empty(Directory.EnumerateFiles(dir));
    }
}
