/*
 * Drives the alneto command line through a Cli machine to check four jobs end to end. Pro-only
 * commands must refuse and leave the machine file untouched. The apps command must list pending
 * winget upgrades. Update check and download must accept only a manifest signed with the
 * configured key and a package whose SHA-256 matches. The VM checklist must run, dry-run or refuse
 * depending on whether the machine looks virtual. Most tests read pc.Machine after a run, so they
 * check what the command changed as well as what it printed. A local HTTPS server serves the
 * update files, and its certificate file is passed to each run through SSL_CERT_FILE.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alneto.Core;

namespace Alneto.Tests;

/// <summary>Behaviour watch and report (Pro), app updates, ALNETO updates and the VM checklist, run through alneto.</summary>
public class WatchUpdateVmJobTests
{
    [Theory]
    [InlineData("watch", "--seconds", "2")]
    [InlineData("scan", "--watch", "5")]
    [InlineData("report")]
    public void ProJobsAnswerWithTheGatesMessageAndChangeNothing(params string[] args)
    {
        using var pc = new Cli();
        // Snapshot taken before the run, so the final comparison proves a refused Pro command
        // wrote nothing to the machine file.
        var before = File.ReadAllText(pc.MachineFile);
        var r = pc.Run(args);
        Assert.Equal(1, r.Code);
        Assert.Contains("is a Pro feature", r.Err);
        Assert.Equal("", r.Out);
        Assert.Equal(before, File.ReadAllText(pc.MachineFile));
        // A refused report must not create a reports folder in the home directory either.
        Assert.False(Directory.Exists(Path.Combine(pc.Home, "reports")));
    }

    [Fact]
    public void AppsListsUpgradableAppsBrowserFirst()
    {
        using var pc = new Cli();
        var r = pc.Run("apps");
        Assert.Equal(0, r.Code);
        // Output is trimmed and split on '\n', so the summary is the first line and the update-all
        // hint the last; the browser entry sitting right after the summary, with its exact upgrade
        // command on the next line, shows it is sorted first.
        var lines = r.Out.Trim().Split('\n');
        Assert.Equal("3 app(s) have updates (1 security-sensitive).", lines[0]);
        Assert.Equal("! Google Chrome: 120.0.6099.130 -> 131.0.6778.86", lines[1]);
        Assert.Contains("winget upgrade --id Google.Chrome --exact", lines[2]);
        Assert.Contains("  Microsoft Visual Studio Code: 1.85.0 -> 1.95.3", r.Out);
        Assert.DoesNotContain("Firefox", r.Out); // installed version is the available one
        Assert.Equal("Update everything: winget upgrade --all", lines[^1]);
    }

    [Fact]
    public void UpdateCheckVerifiesTheSignatureAndDownloadStagesOnlyAMatchingPackage()
    {
        using var pc = new Cli();
        // With no ALNETO_UPDATE_PUBKEY_FILE set, the check refuses for lack of a verification key.
        Assert.Contains("No update verification key", pc.Run("update", "check", "https://127.0.0.1:1/m.json").Err);

        // A fresh key pair for each run; only the public half reaches alneto through the
        // environment, while the private half signs the manifests below.
        var (priv, pub) = Signing.GenerateKeyPair();
        var www = Directory.CreateDirectory(Path.Combine(pc.Folder, "www")).FullName;
        // Random bytes make the package content, and so its SHA-256, differ on every run.
        var package = RandomNumberGenerator.GetBytes(5000);
        File.WriteAllBytes(Path.Combine(www, "alneto.zip"), package);
        File.WriteAllText(Path.Combine(pc.Folder, "update-public.pem"), pub);
        pc.Env["ALNETO_UPDATE_PUBKEY_FILE"] = Path.Combine(pc.Folder, "update-public.pem");

        using var server = new HttpsStandIn(www);
        var url = server.Url;
        pc.Env["SSL_CERT_FILE"] = server.CertFile;
        // Writes a signed manifest naming the served zip, its length and the given hash; key
        // defaults to the matching private key, so passing any other key yields a signature that
        // will not verify.
        void Manifest(string name, string sha, string? key = null) => File.WriteAllText(Path.Combine(www, name),
            Signing.Sign(JsonSerializer.Serialize(new UpdateManifest(UpdateChecker.ProductId, "99.1.0", DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow.AddDays(7), url + "/alneto.zip", sha, package.Length, "Fixes.")), key ?? priv, Signing.UpdateContext));
        // good.json carries the right signature and the real hex digest.
        Manifest("good.json", Convert.ToHexString(SHA256.HashData(package)));
        // forged.json carries the real hash but is signed by an unrelated key.
        Manifest("forged.json", Convert.ToHexString(SHA256.HashData(package)), Signing.GenerateKeyPair().PrivatePem);
        // otherhash.json is correctly signed but names a fixed 64-character all-'A' hash.
        Manifest("otherhash.json", new string('A', 64));

        var check = pc.Run("update", "check", url + "/good.json");
        Assert.Equal(0, check.Code);
        Assert.Contains("ALNETO 99.1.0 is available", check.Out);
        var forged = pc.Run("update", "check", url + "/forged.json");
        // The forged manifest must fail with exit code 1 and exactly this one-line error.
        Assert.Equal((1, "Update manifest rejected: Signature does not match."), (forged.Code, forged.Err.Trim()));

        var staging = Path.Combine(pc.Folder, "staged");
        // A hash mismatch must fail and stage no file; EnumerateFiles would throw if the staging
        // folder were missing, so the folder is expected to exist afterwards.
        var refused = pc.Run("update", "download", url + "/otherhash.json", staging);
        Assert.Equal(1, refused.Code);
        Assert.Contains("SHA-256 does not match", refused.Err);
        Assert.Empty(Directory.EnumerateFiles(staging));
        Assert.Equal(0, pc.Run("update", "download", url + "/good.json", staging).Code);
        // A matching download is saved under a name built from the manifest version and must equal
        // the served bytes exactly.
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(staging, "alneto-security-99.1.0.zip")));
    }

    /// <summary>
    /// Defender exclusion paths from the machine state; a missing node along the path ends in a
    /// NullReferenceException rather than an empty result.
    /// </summary>
    private static JsonArray Exclusions(Cli pc) => pc.Machine["defender"]!["preferences"]!["ExclusionPath"]!.AsArray();

    [Fact]
    public void VmTestDryRunPassesOrSkipsEveryCheckAndTouchesNoDefenderSetting()
    {
        using var pc = new Cli();
        var r = pc.Run("vmtest", "--dry-run", "--work", Path.Combine(pc.Folder, "vm"));
        Assert.Equal(0, r.Code);
        // Collects check IDs only from lines starting [PASS] or [SKIPPED]; comparing them in order
        // to V01..V13 requires each check to appear once, in sequence, and none to fail.
        var ids = System.Text.RegularExpressions.Regex.Matches(r.Out, @"^\[(PASS|SKIPPED)\] (V\d\d) ", System.Text.RegularExpressions.RegexOptions.Multiline)
            .Select(m => m.Groups[2].Value);
        Assert.Equal(Enumerable.Range(1, 13).Select(i => $"V{i:00}"), ids);
        Assert.Contains("[PASS] V11", r.Out);
        // A dry run must add no exclusion and record no threat.
        Assert.Empty(Exclusions(pc));
        Assert.Empty(pc.Machine["defender"]!["threats"]!.AsArray());
    }

    [Fact]
    public void VmTestOnTheStandInVmRunsDefenderAndQuarantineChecks()
    {
        using var pc = new Cli();
        var work = Path.Combine(pc.Folder, "vm");
        var r = pc.Run("vmtest", "--work", work);
        Assert.True(r.Code == 0, r.Out + r.Err);
        // V10 is left out of this list, so the test does not require it to pass.
        foreach (var id in new[] { "V01", "V02", "V03", "V04", "V05", "V06", "V07", "V08", "V09", "V11", "V12", "V13" })
            Assert.Contains($"[PASS] {id} ", r.Out);
        Assert.Contains("Defender reported Virus:DOS/EICAR_Test_File", r.Out);
        // Exactly one threat must be recorded, and its resource must be the detect sample under
        // the work folder, prefixed with file:_.
        var threat = pc.Machine["defender"]!["threats"]!.AsArray().Single()!;
        Assert.Equal("file:_" + Path.Combine(work, "detect", "detect-sample.bin"), threat["Resources"]![0]!.ToString());
        Assert.Empty(Exclusions(pc)); // V13 removed the exclusion V03 added
    }

    [Fact]
    public void VmTestRefusesOutsideAVmUnlessTheMachineNameIsTyped()
    {
        using var pc = new Cli();
        // A non-virtual maker and model make this machine look physical.
        pc.Edit(m => m["computer"] = new JsonObject { ["Manufacturer"] = "Dell Inc.", ["Model"] = "OptiPlex 7090" });
        // The wrong name typed at the prompt makes the run refuse before it creates the work
        // folder.
        var r = pc.Answer("not-this-one\n", "vmtest", "--work", Path.Combine(pc.Folder, "vm"));
        Assert.Equal(1, r.Code);
        Assert.Contains("type its name", r.Out);
        Assert.Contains("Refusing to run: this computer does not look like a virtual machine (manufacturer \"Dell Inc.\"", r.Out);
        Assert.False(Directory.Exists(Path.Combine(pc.Folder, "vm")));
    }

    /// <summary>
    /// Returns the given JSON as standard output with exit code 0 for any script.
    /// </summary>
    private sealed class Shell(string json) : IShellRunner
    {
        public CommandResult RunPowerShell(string script) => new(0, json, "");
    }

    /// <summary>
    /// With the maker held the same, only the model decides the result in these two rows.
    /// </summary>
    [Theory]
    [InlineData("Microsoft Corporation", "Virtual Machine", true)]
    [InlineData("Microsoft Corporation", "Surface Laptop 5", false)]
    public void VmIsDetectedFromTheMakerOrModel(string maker, string model, bool vm) =>
        Assert.Equal(vm, new VmChecklistEnvironment(new Shell(JsonSerializer.Serialize(new { Manufacturer = maker, Model = model })), new SystemProcessApi())
            .DetectVm().IsVirtualMachine);
}
