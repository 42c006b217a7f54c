/*
 * Drives FeatureGate in enforcing mode over a LicenseService in a temp home, writing license.json
 * only when a case supplies one. Checks what each licence state opens and what it writes to the
 * audit log.
 */
using Alneto.Core;

namespace Alneto.Tests;

/// <summary>
/// The gate as shipped: no licence key exists, so every test starts behind the signature check.
/// No key is ever made here.
/// </summary>
public class FeatureGateTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("alneto-l").FullName;
    private readonly AuditLog _audit;

    public FeatureGateTests() => _audit = new AuditLog(Path.Combine(_home, "audit.jsonl"));

    public void Dispose() => Directory.Delete(_home, true);

    private FeatureGate Gate(string? installed, string? publicKey)
    {
        if (installed is not null) File.WriteAllText(Path.Combine(_home, "license.json"), installed);
        return new FeatureGate(new LicenseService(_home, publicKey!, _audit), _audit, enforce: true);
    }

    /// <summary>
    /// Three cases: no file gives NoLicense; a file holding only a version is malformed; a
    /// well-formed file signed for another context gets the purpose message.
    /// </summary>
    [Theory]
    [InlineData(null, null, LicenseState.NoLicense, "none", "is a Pro feature")]
    [InlineData("{\"V\":1}", "", LicenseState.Invalid, "invalid", "Malformed signed file.")]
    [InlineData("{\"V\":1,\"Context\":\"ALNETO-update-v1\",\"Payload\":\"{}\",\"Signature\":\"AAAA\"}", "",
        LicenseState.Invalid, "invalid", "Signed for a different purpose.")]
    public void ProFeaturesStayLockedAndFreeOnesOpen(string? installed, string? key, LicenseState state,
        string auditState, string reason)
    {
        var gate = Gate(installed, key);
        Assert.Equal(state, gate.Status().State);

        foreach (var f in gate.Describe())
        {
            // A feature is available exactly when it needs no licence, and each locked one carries
            // the reason in its note.
            Assert.Equal(!f.RequiresLicense, f.Available);
            if (f.RequiresLicense) Assert.Contains(reason, f.Note);
        }

        var denied = gate.Check(Features.Ai);
        Assert.False(denied.Allowed);
        Assert.Contains(reason, denied.Message);
        Assert.Throws<FeatureLockedException>(() => gate.Require(Features.Reports));
        Assert.True(gate.Check("quarantine").Allowed);
        // Exactly two denials are audited with the state name, one for the Ai check and one for
        // the Reports require; Describe and the allowed quarantine check add none.
        Assert.Equal(2, _audit.ReadAll().Count(l => l.Contains("\"gate.denied\"") && l.Contains($"\"{auditState}\"")));
    }

    /// <summary>
    /// A feature name the gate does not know throws instead of being denied.
    /// </summary>
    [Fact]
    public void UnknownFeatureIsAnError() =>
        Assert.Throws<ArgumentException>(() => Gate(null, null).Check("everything"));
}
