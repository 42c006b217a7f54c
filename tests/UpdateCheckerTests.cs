using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Alneto.Core;

namespace Alneto.Tests;

public class UpdateCheckerTests
{
    private static readonly (string Private, string Public) Key = Signing.GenerateKeyPair();
    private static readonly byte[] Package = "PK fake package"u8.ToArray();

    private sealed class Serve(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }

    private static string Manifest(string version = "9.0.0", string product = UpdateChecker.ProductId, int validDays = 30,
        string? key = null, string context = Signing.UpdateContext) =>
        Signing.Sign(JsonSerializer.Serialize(new UpdateManifest(product, version, DateTimeOffset.UtcNow,
            DateTimeOffset.UtcNow.AddDays(validDays), "https://updates.test/p.zip",
            Convert.ToHexString(SHA256.HashData(Package)), Package.Length, "notes")), key ?? Key.Private, context);

    private static UpdateChecker Checker(byte[]? body = null) =>
        new(new HttpClient(new Serve(body ?? Package)), Key.Public, new Version(1, 0, 0),
            new AuditLog(Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.jsonl")));

    [Fact]
    public void ANewerSignedVersionIsOfferedAndTheSameVersionIsNot()
    {
        Assert.Equal(new Version(9, 0, 0), Checker().ValidateManifest(Manifest())?.Version);
        Assert.Null(Checker().ValidateManifest(Manifest(version: "1.0.0")));
    }

    [Theory]
    [InlineData("key", "Signature does not match")]
    [InlineData("context", "Signed for a different purpose")]
    [InlineData("product", "not for this product")]
    [InlineData("expired", "expired")]
    [InlineData("tampered", "Signature does not match")]
    public void ABadManifestIsRefused(string fault, string message)
    {
        var json = fault switch
        {
            "key" => Manifest(key: Signing.GenerateKeyPair().PrivatePem),
            "context" => Manifest(context: Signing.LicenseContext),
            "product" => Manifest(product: "other-product"),
            "expired" => Manifest(validDays: -1),
            _ => Manifest().Replace("9.0.0", "9.9.9"),
        };
        var e = Assert.Throws<InvalidDataException>(() => Checker().ValidateManifest(json));
        Assert.Contains(message, e.Message);
    }

    [Fact]
    public void SigningBindsTheContext()
    {
        var signed = Signing.Sign("payload", Key.Private, Signing.LicenseContext);
        Assert.True(Signing.TryVerify(signed, Key.Public, Signing.LicenseContext, out var payload, out _));
        Assert.Equal("payload", payload);
        // Relabelling the envelope does not help: the context is inside what was signed.
        var relabelled = signed.Replace(Signing.LicenseContext, Signing.UpdateContext);
        Assert.False(Signing.TryVerify(relabelled, Key.Public, Signing.UpdateContext, out _, out var error));
        Assert.Equal("Signature does not match.", error);
    }

    [Theory]
    [InlineData("same", null)]
    [InlineData("changed", "SHA-256 does not match")]
    [InlineData("longer", "larger than the signed size")]
    [InlineData("shorter", "size does not match")]
    public async Task DownloadStagesOnlyAPackageWithTheSignedHashAndSize(string body, string? refusal)
    {
        byte[] bytes = body switch
        {
            "changed" => [.. Package[..^1], (byte)'X'],
            "longer" => [.. Package, 0],
            "shorter" => Package[..^1],
            _ => Package,
        };
        var dir = Directory.CreateTempSubdirectory().FullName;
        var checker = Checker(bytes);
        var offer = checker.ValidateManifest(Manifest())!;
        if (refusal == null)
        {
            var staged = await checker.DownloadAsync(offer, dir);
            Assert.Equal(Package, File.ReadAllBytes(staged));
            return;
        }
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => checker.DownloadAsync(offer, dir));
        Assert.Contains(refusal, e.Message);
        Assert.Empty(Directory.EnumerateFiles(dir));
    }
}
