/*
 * Runs a fixed sequence of self-checks and returns them as a sorted report. Run first refuses
 * unsafe machines and non-empty work folders, then builds a folder layout and creates the audit
 * log, quarantine store, Defender service and process guard around one shared audit log. Each
 * check goes through Step or Skip, which append to one results list. Later checks read locals that
 * earlier check lambdas set (exclusionActive, exclusionOk, samplePath, entry), so the order of the
 * checks matters. The finally always records V13, which undoes the exclusion, before the results
 * are sorted by id.
 */
using System.Security.Cryptography;

namespace Alneto.Core;

/// <summary>
/// The disposable-VM checklist (V01..V13, VM-TEST-CHECKLIST.md): the one place ALNETO
/// is allowed to talk actively to Defender and a real process, and only inside a VM.
/// It writes the antivirus test file, changes Defender and ends a sleeper process. The
/// run happens inside a fresh, empty work folder; it refuses to run outside a VM unless
/// it is a dry run or the operator confirmed the machine is disposable.
/// </summary>
/// <remarks>Each check is bounded: an exception fails that check only. The finally removes
/// the exclusion in every path that added it and checks that it is gone.</remarks>
public sealed class VmChecklist
{
    /// <summary>
    /// Pause after writing the sample so real-time protection has time to act before the file is
    /// checked. It is only used in real runs; dry runs skip it.
    /// </summary>
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(3);

    private readonly VmChecklistEnvironment _env;
    private readonly VmChecklistOptions _options;

    public VmChecklist(VmChecklistEnvironment env, VmChecklistOptions options)
    {
        _env = env;
        _options = options;
    }

    /// <summary>Runs the checks in order and returns the report.</summary>
    public ChecklistReport Run()
    {
        // VM detection runs once. Its evidence is reused in the refusal message and in V01's
        // detail.
        var vm = _env.DetectVm();
        // The run goes ahead if any one of these holds: a dry run, a detected VM, or an operator
        // confirmation. Only a real run on an unrecognised, unconfirmed machine throws.
        if (!_options.DryRun && !vm.IsVirtualMachine && !_options.ConfirmedDisposable)
            throw new InvalidOperationException(
                "Refusing to run: this computer does not look like a virtual machine (" + vm.Evidence +
                "). The real test writes the antivirus test file and briefly changes a Defender " +
                "setting. Run it inside a disposable VM.");

        // A relative WorkDir is resolved against the current directory. A missing folder or an
        // existing empty one is accepted; anything with entries is refused.
        var work = Path.GetFullPath(_options.WorkDir);
        if (Directory.Exists(work) && Directory.EnumerateFileSystemEntries(work).Any())
            throw new IOException(work + " already exists and is not empty; choose a fresh folder " +
                                  "(nothing is ever overwritten).");

        // Layout: excluded/files holds the sample and excluded/home holds the audit log and
        // quarantine, so both sit under the one path V03 excludes. The detect folder stays outside
        // the exclusion so that Defender can catch its copy in V05.
        var excluded = Path.Combine(work, "excluded");
        var files = Path.Combine(excluded, "files");
        var home = Path.Combine(excluded, "home");
        var detect = Path.Combine(work, "detect");
        // CreateDirectory also creates the missing parents, so these three calls build the whole
        // tree.
        Directory.CreateDirectory(files);
        Directory.CreateDirectory(home);
        Directory.CreateDirectory(detect);

        var dry = _options.DryRun;
        // The store, the Defender service and the guard all write to this one log, which V12
        // verifies at the end.
        var audit = new AuditLog(Path.Combine(home, "audit.jsonl"));
        var store = new QuarantineStore(Path.Combine(home, "quarantine"), audit);
        var defender = new DefenderService(_env.Shell, audit);
        var guard = new ProcessGuard(_env.Processes, audit);

        var bytes = _options.Sample();
        // Reference hash taken in memory from the sample bytes, independent of the store's own
        // hashing. Convert.ToHexString yields uppercase hex, which is why later comparisons ignore
        // case.
        var expectedHash = Convert.ToHexString(SHA256.HashData(bytes));
        var results = new List<CheckResult>();

        // Set as soon as V03 adds the exclusion, before that exclusion is verified. Cleanup relies
        // on it to decide whether V13 must remove anything.
        bool exclusionActive = false;
        bool exclusionOk = dry;         // dry run performs no real exclusion
        // Set only when V04 passes. V06 to V09 and the V12 audit expectations depend on it.
        string? samplePath = null;
        // Assigned by V07 as soon as Quarantine returns. V08 therefore runs even if V07 failed one
        // of its later checks.
        QuarantineEntry? entry = null;

        // Bounded per-step: any unexpected exception fails that check and the run carries
        // on; the finally below always removes the exclusion it added.
        void Step(string id, string title, Func<(CheckOutcome outcome, string detail)> body)
        {
            // The lambdas run synchronously here, so any captured local they assign is already set
            // when the next check's condition is evaluated.
            try
            {
                var (outcome, detail) = body();
                results.Add(new CheckResult(id, title, outcome, detail));
            }
            catch (Exception ex)
            {
                // The detail keeps the exception type and only the first line of its message, for
                // example "IOException: Access denied".
                results.Add(new CheckResult(id, title, CheckOutcome.Fail,
                    $"{ex.GetType().Name}: {FirstLine(ex.Message)}"));
            }
        }
        // Skip is not wrapped in a try, because it only appends a fixed result.
        void Skip(string id, string title, string why) =>
            results.Add(new CheckResult(id, title, CheckOutcome.Skipped, why));

        // Every check id is recorded at most once. A check whose precondition is missing is
        // recorded as Skipped, not left out.
        try
        {
            // ===== V01 =====
            if (dry) Skip("V01", "Running inside a virtual machine",
                         "Dry run: allowed on any machine because nothing harmful is used.");
            else if (vm.IsVirtualMachine)
                Step("V01", "Running inside a virtual machine", () => (CheckOutcome.Pass, vm.Evidence));
            else
                Step("V01", "Running inside a virtual machine", () => (CheckOutcome.Pass,
                    "Not recognised as a VM (" + vm.Evidence + "); the operator confirmed this " +
                    "machine is disposable by typing its name."));

            // ===== V02 =====
            if (dry) Skip("V02", "Microsoft Defender running with real-time protection on",
                         "Dry run: Defender is not touched.");
            else
                Step("V02", "Microsoft Defender running with real-time protection on", () =>
                {
                    // The posture values are nullable. Comparing with == true makes an unreadable
                    // value (null) count as not passing.
                    var posture = new PostureChecker(_env.Shell, audit).Check();
                    if (posture.AntivirusEnabled == true && posture.RealTimeProtection == true)
                        return (CheckOutcome.Pass,
                            $"Signatures {posture.SignatureAgeDays?.ToString() ?? "?"} day(s) old.");
                    // A null means the status could not be read, which gets its own message,
                    // distinct from Defender being reported off.
                    return (posture.AntivirusEnabled == null || posture.RealTimeProtection == null)
                        ? (CheckOutcome.Fail, "Could not read Defender's status. Run from an Administrator terminal.")
                        : (CheckOutcome.Fail, "Defender antivirus or real-time protection is OFF in this VM. " +
                                             "Turn it on and run again.");
                });

            // ===== V03 =====
            if (dry) Skip("V03", "Test folder excluded from Defender (temporary)",
                         "Dry run: no Defender setting is changed.");
            else
                Step("V03", "Test folder excluded from Defender (temporary)", () =>
                {
                    // The path is quoted for PowerShell, and -ErrorAction Stop makes a refused
                    // change fail the command rather than produce only a warning.
                    var r = _env.Shell.RunPowerShell(
                        "Add-MpPreference -ExclusionPath " + PowerShellRunner.Quote(excluded) + " -ErrorAction Stop");
                    if (!r.Success)
                        return (CheckOutcome.Fail, "Windows refused to add the exclusion: " + FirstLine(r.StdErr) +
                            ". In the VM only: turn off Tamper Protection (Windows Security > Virus & threat " +
                            "protection settings) and run from an Administrator terminal.");
                    exclusionActive = true;
                    // Reads the exclusion list back and asks PowerShell whether it contains the
                    // path. The answer is printed as True or False.
                    var q = _env.Shell.RunPowerShell("@((Get-MpPreference).ExclusionPath) -contains " +
                                                     PowerShellRunner.Quote(excluded));
                    // Trim removes the trailing newline from PowerShell's output before the exact
                    // comparison with "True".
                    if (!q.Success || q.StdOut.Trim() != "True")
                        return (CheckOutcome.Fail, "The exclusion was not visible in Defender's settings afterwards.");
                    // Only a verified exclusion enables V04. In a dry run exclusionOk is already
                    // true, so V04 writes the harmless sample with no exclusion in place.
                    exclusionOk = true;
                    return (CheckOutcome.Pass, excluded);
                });

            // ===== V04 =====
            if (!exclusionOk) Skip("V04", "Sample written intact; ALNETO hash matches an independent SHA-256",
                                  "Needs the exclusion from V03.");
            else
                Step("V04", "Sample written intact; ALNETO hash matches an independent SHA-256", () =>
                {
                    var path = Path.Combine(files, "sample.bin");
                    try { File.WriteAllBytes(path, bytes); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        return (CheckOutcome.Fail, "The write was blocked even in the excluded folder (" +
                            FirstLine(e.Message) + "). The exclusion may not have taken effect.");
                    }
                    // Existence is checked after the pause because a real-time removal can happen
                    // shortly after a successful write.
                    if (!dry) _env.Sleep(Settle);
                    if (!File.Exists(path))
                        return (CheckOutcome.Fail, "The sample disappeared after being written: Defender " +
                            "removed it despite the exclusion.");
                    // Compares the bytes directly, so a change on disk is caught even before any
                    // hashing.
                    if (!File.ReadAllBytes(path).SequenceEqual(bytes))
                        return (CheckOutcome.Fail, "The sample on disk differs from what was written.");
                    // Checks the store's own hash routine against the independent reference
                    // computed at the start.
                    var hash = QuarantineStore.ComputeSha256(path);
                    if (!hash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                        return (CheckOutcome.Fail, $"ALNETO hash {hash} differs from independent SHA-256 {expectedHash}.");
                    samplePath = path;
                    return (CheckOutcome.Pass, $"{bytes.Length} bytes, SHA-256 {hash}");
                });

            // ===== V05 =====
            if (dry) Skip("V05", "Defender itself detects the sample (scan of a non-excluded folder)",
                         "Dry run: the harmless sample is not malware, so detection is not tested.");
            else
                Step("V05", "Defender itself detects the sample (scan of a non-excluded folder)", () =>
                {
                    var inflight = Path.Combine(detect, "detect-sample.bin");
                    // A blocked write still lets the check pass if the scan reports a detection.
                    // The prefix only records that the write itself was stopped.
                    var blockedPrefix = "";
                    try { File.WriteAllBytes(inflight, bytes); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        blockedPrefix = "Real-time protection blocked the write itself (" +
                                        FirstLine(e.Message) + "). ";
                    }
                    // Scans only the non-excluded detect folder, so a hit cannot come from the
                    // excluded copy.
                    var scan = defender.StartScan(ScanKind.Custom, detect);
                    if (!scan.Success)
                        return (CheckOutcome.Fail, "Defender could not run the scan: " + FirstLine(scan.StdErr));

                    // One poll every 5 seconds across the timeout. For example, 60 s gives 12
                    // polls and 3 s gives 0, which Math.Max raises to 1.
                    var polls = Math.Max(1, (int)(_options.DetectionTimeout.TotalSeconds / 5));
                    for (int i = 0; i < polls; i++)
                    {
                        // Any reported threat whose name contains EICAR, in any case, counts as a
                        // detection.
                        var hit = defender.GetThreats().FirstOrDefault(
                            t => t.Name.Contains("EICAR", StringComparison.OrdinalIgnoreCase));
                        if (hit != null)
                            return (CheckOutcome.Pass, blockedPrefix + $"Defender reported {hit.Name}.");
                        _env.Sleep(TimeSpan.FromSeconds(5));
                    }
                    return (CheckOutcome.Fail, blockedPrefix + "Defender did not report the sample within " +
                        $"{_options.DetectionTimeout.TotalSeconds:0} s. Check signatures are up to date, real-time " +
                        "protection is on, and the folder is not excluded.");
                });

            // ===== V06 =====
            if (samplePath == null) Skip("V06", "Quarantine answered NO leaves the file untouched", "Needs the sample from V04.");
            else Step("V06", "Quarantine answered NO leaves the file untouched", () =>
            {
                // The scripted No is expected to make Quarantine throw OperationCanceledException.
                // Any other exception falls through to Step and fails the check.
                var confirmer = new ScriptedConfirmer(false);
                try
                {
                    store.Quarantine(samplePath, confirmer, reason: "vm-test");
                    return (CheckOutcome.Fail, "ALNETO quarantined the file although the answer was No.");
                }
                catch (OperationCanceledException) { }
                if (!File.Exists(samplePath))
                    return (CheckOutcome.Fail, "The file is gone after a declined quarantine.");
                // Exactly one prompt proves the store asked before acting and did not ask twice.
                if (confirmer.Prompts.Count != 1)
                    return (CheckOutcome.Fail, $"Expected exactly one confirmation prompt, saw {confirmer.Prompts.Count}.");
                return (CheckOutcome.Pass, "Asked once, answered No, file still in place.");
            });

            // ===== V07 =====
            if (samplePath == null) Skip("V07", "Quarantine answered YES moves the file under an inert name",
                                        "Needs the sample from V04.");
            else Step("V07", "Quarantine answered YES moves the file under an inert name", () =>
            {
                entry = store.Quarantine(samplePath, new ScriptedConfirmer(true), reason: "vm-test");
                if (File.Exists(samplePath))
                    return (CheckOutcome.Fail, "The original file is still in place after quarantine.");
                var qdir = Path.Combine(home, "quarantine");
                // The stored data file is named after the entry id with the .qdat extension.
                if (!File.Exists(Path.Combine(qdir, entry.Id + ".qdat")))
                    return (CheckOutcome.Fail, "The quarantined data file is missing.");
                // Fails if any file in the quarantine folder ends in .exe or .com, checked
                // case-insensitively.
                if (Directory.EnumerateFiles(qdir).Any(f =>
                        Path.GetExtension(f).Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                        Path.GetExtension(f).Equals(".com", StringComparison.OrdinalIgnoreCase)))
                    return (CheckOutcome.Fail, "A quarantined file kept an executable extension.");
                if (!entry.Sha256.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                    return (CheckOutcome.Fail, "The recorded hash does not match.");
                // One entry also shows that V06's declined attempt left nothing behind in the
                // store.
                if (store.List().Count != 1)
                    return (CheckOutcome.Fail, "The quarantine list does not show exactly one entry.");
                return (CheckOutcome.Pass, "Moved, listed, hash recorded, inert name " + entry.Id + ".qdat");
            });

            // ===== V08 =====
            if (entry == null || samplePath == null) Skip("V08", "Restore returns a byte-identical file",
                                                         "Needs the quarantined entry from V07.");
            else Step("V08", "Restore returns a byte-identical file", () =>
            {
                var restoredTo = store.Restore(entry.Id, new ScriptedConfirmer(true));
                // Paths are compared case-insensitively, so a difference in letter case alone does
                // not fail the restore.
                if (!string.Equals(restoredTo, samplePath, StringComparison.OrdinalIgnoreCase))
                    return (CheckOutcome.Fail, "Restored to a different path: " + restoredTo);
                if (!File.ReadAllBytes(restoredTo).SequenceEqual(bytes))
                    return (CheckOutcome.Fail, "The restored file is not identical to the original.");
                // A zero count shows the restore removed the entry from the store.
                if (store.List().Count != 0)
                    return (CheckOutcome.Fail, "The entry is still listed after restore.");
                return (CheckOutcome.Pass, "Identical bytes at the original path; entry no longer listed.");
            });

            // ===== V09 =====
            if (samplePath == null || !File.Exists(samplePath))
                Skip("V09", "Tampered quarantine data is refused on restore", "Needs the restored sample from V08.");
            else Step("V09", "Tampered quarantine data is refused on restore", () =>
            {
                // Needs the file that V08 restored. It is quarantined again so that its stored
                // data can be overwritten with bytes that no longer match the recorded hash.
                var tamperedEntry = store.Quarantine(samplePath, new ScriptedConfirmer(true), reason: "vm-test-tamper");
                File.WriteAllBytes(Path.Combine(home, "quarantine", tamperedEntry.Id + ".qdat"), "tampered"u8.ToArray());
                try
                {
                    store.Restore(tamperedEntry.Id, new ScriptedConfirmer(true));
                    return (CheckOutcome.Fail, "ALNETO restored data whose hash no longer matched.");
                }
                catch (InvalidDataException) { /* expected */ }
                // After a refused restore, the original path must still be empty, since the file
                // was moved into quarantine just before.
                if (File.Exists(samplePath))
                    return (CheckOutcome.Fail, "A tampered file appeared at the original path.");
                return (CheckOutcome.Pass, "Restore refused with an integrity error; nothing was put back.");
            });

            // ===== V10 =====
            if (dry) Skip("V10", "A protected system process (lsass) cannot be ended, even when confirmed",
                         "Dry run on a possibly real machine: ALNETO never aims even a refused kill at lsass outside a VM.");
            else
            {
                // If lsass is missing, V10 is skipped; V12 looks it up again before expecting the
                // blocked-critical record.
                var pid = _env.FindPid("lsass");
                if (pid == null)
                    Skip("V10", "A protected system process (lsass) cannot be ended, even when confirmed", "lsass was not found.");
                else Step("V10", "A protected system process (lsass) cannot be ended, even when confirmed", () =>
                {
                    try
                    {
                        // A confirmed Yes is used on purpose, so a pass shows the refusal does not
                        // depend on the answer. Only an InvalidOperationException mentioning
                        // "protected" counts; any other exception fails through Step.
                        guard.Terminate(pid.Value, new ScriptedConfirmer(true));
                        return (CheckOutcome.Fail, "ALNETO did not refuse to end lsass.");
                    }
                    catch (InvalidOperationException e) when (e.Message.Contains("protected", StringComparison.OrdinalIgnoreCase)) { }
                    // A non-null name means the process is still present after the refusal.
                    return _env.Processes.GetProcessName(pid.Value) != null
                        ? (CheckOutcome.Pass, $"Refused (PID {pid}); lsass still running.")
                        : (CheckOutcome.Fail, "lsass is no longer running.");
                });
            }

            // ===== V11 =====
            Step("V11", "Ending a normal process needs confirmation (No keeps it, Yes ends it)", () =>
            {
                // V11 runs in dry runs too, because it only touches a sleeper process it starts
                // itself.
                var pid = _env.StartSleeper();
                try
                {
                    var declined = new ScriptedConfirmer(false);
                    try
                    {
                        guard.Terminate(pid, declined);
                        return (CheckOutcome.Fail, "The process was ended although the answer was No.");
                    }
                    catch (OperationCanceledException) { }
                    if (_env.Processes.GetProcessName(pid) == null)
                        return (CheckOutcome.Fail, "The process died after a declined termination.");
                    // Exit is polled up to 10 times at 500 ms, so the process gets about 5 seconds
                    // to disappear before the check fails.
                    guard.Terminate(pid, new ScriptedConfirmer(true));
                    for (int i = 0; i < 10 && _env.Processes.GetProcessName(pid) != null; i++)
                        _env.Sleep(TimeSpan.FromMilliseconds(500));
                    return _env.Processes.GetProcessName(pid) == null
                        ? (CheckOutcome.Pass, $"PID {pid}: kept after No, ended after Yes.")
                        : (CheckOutcome.Fail, "The process was still running after a confirmed termination.");
                }
                finally
                {
                    // Never leave the sleeper running, whatever happened above.
                    if (_env.Processes.GetProcessName(pid) != null)
                    {
                        // A kill that throws here is ignored, because the process may have exited
                        // between the name check and the kill.
                        try { _env.Processes.Kill(pid); } catch (Exception) { /* already gone */ }
                    }
                }
            });

            // ===== V12 =====
            Step("V12", "Audit log is intact and recorded every step", () =>
            {
                // Verify checks the whole chain first. A break fails the check before any records
                // are searched.
                var verify = audit.Verify();
                if (!verify.Ok)
                    return (CheckOutcome.Fail, $"Audit chain broken at line {verify.FirstBadLine}: {verify.BadReason}");
                // Expected records are found by substring, so each fragment must match the log's
                // exact JSON, with action followed directly by outcome and no spaces.
                var text = string.Join("\n", audit.ReadAll());
                var mustHave = new List<string>();
                // The four store records are only expected when V04 produced a sample, which V06
                // to V09 need.
                if (samplePath != null)
                {
                    mustHave.Add("\"action\":\"quarantine\",\"outcome\":\"declined\"");
                    mustHave.Add("\"action\":\"quarantine\",\"outcome\":\"ok\"");
                    mustHave.Add("\"action\":\"restore\",\"outcome\":\"ok\"");
                    mustHave.Add("\"action\":\"restore\",\"outcome\":\"integrity-failure\"");
                }
                mustHave.Add("\"action\":\"process.terminate\",\"outcome\":\"declined\"");
                mustHave.Add("\"action\":\"process.terminate\",\"outcome\":\"ok\"");
                // Repeats V10's conditions, so the blocked-critical record is only required when
                // V10 could have produced it.
                if (!dry && _env.FindPid("lsass") != null)
                    mustHave.Add("\"action\":\"process.terminate\",\"outcome\":\"blocked-critical\"");
                var missing = mustHave.Where(m => !text.Contains(m, StringComparison.Ordinal)).ToList();
                if (missing.Count != 0)
                    return (CheckOutcome.Fail, "Missing audit records: " + string.Join("; ", missing));
                return (CheckOutcome.Pass, $"{verify.Total} entries, chain valid, all {mustHave.Count} expected records present.");
            });
        }
        finally
        {
            // Cleanup runs in the finally, so it runs even when an exception escapes the try. It
            // goes through Step, so a failed removal becomes a V13 result rather than an
            // exception.
            Cleanup();
        }

        // V13 is added last. Removal is only attempted when V03 actually added the exclusion.
        void Cleanup()
        {
            if (dry)
                Skip("V13", "Test exclusion removed from Defender again", "Dry run: nothing was changed.");
            else if (!exclusionActive)
                Skip("V13", "Test exclusion removed from Defender again", "No exclusion was added.");
            else
                Step("V13", "Test exclusion removed from Defender again", () =>
                {
                    var rm = _env.Shell.RunPowerShell(
                        "Remove-MpPreference -ExclusionPath " + PowerShellRunner.Quote(excluded) + " -ErrorAction Stop");
                    var q = _env.Shell.RunPowerShell("@((Get-MpPreference).ExclusionPath) -contains " +
                                                     PowerShellRunner.Quote(excluded));
                    // Passes only if the removal succeeded and the read-back prints False. A
                    // failed query also counts as not removed.
                    if (rm.Success && q.Success && q.StdOut.Trim() == "False")
                        return (CheckOutcome.Pass, "Removed and confirmed gone.");
                    return (CheckOutcome.Fail,
                        "COULD NOT REMOVE the exclusion. Remove it by hand: Remove-MpPreference -ExclusionPath '" +
                        excluded + "'  (reverting the VM snapshot also fixes it).");
                });
        }

        // Ordinal sort works because the ids are zero-padded to two digits, so the order is V01 to
        // V13 and never V1, V10, V2.
        var sorted = results.OrderBy(r => r.Id, StringComparer.Ordinal).ToList();
        // The report records the local time, the machine name, and whether this was a dry run or a
        // VM run.
        return new ChecklistReport(DateTimeOffset.Now, _env.MachineName, dry ? "dry-run" : "vm", sorted);
    }

    private static string FirstLine(string s)
    {
        // Returns the text before the first newline, trimmed. For example, "Access denied\r\nat
        // ..." becomes "Access denied", and null becomes an empty string.
        return (s ?? "").Split('\n', 2)[0].Trim();
    }
}
