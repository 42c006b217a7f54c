using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Alneto.Core;

/// <summary>
/// Reads and changes Windows Firewall, narrowly.
///
/// ALNETO shows all three profiles and the programs ALNETO has already
/// blocked. It makes exactly two kinds of change, both asked for,
/// journalled and undoable:
///
///  - turning the firewall on for one profile; and
///  - two rules (inbound and outbound) that block one program, named
///    after the journal id, in a group called "ALNETO Security".
///
/// It never removes a rule it did not create and never adds a rule
/// that allows a connection. Rule names and groups are fixed in code
/// and only ever passed through PowerShellRunner.Quote.
/// </summary>
public sealed class FirewallManager : IUndoHandler
{
    /// <summary>Feature id used by the journal and installer.</summary>
    public const string FeatureId = "firewall";

    /// <summary>The group ALNETO puts its own rules in.</summary>
    public const string Group = "ALNETO Security";

    /// <summary>The three profiles, as Windows names them.</summary>
    private static readonly string[] ProfileNames = { "Domain", "Private", "Public" };

    /// <summary>The only rule names ALNETO will ever remove: the block
    /// rules it added itself ("ALNETO-" + a journal id + -in or -out).</summary>
    private static readonly System.Text.RegularExpressions.Regex RuleName =
        new("^ALNETO-[0-9a-f]{32}-(in|out)$", System.Text.RegularExpressions.RegexOptions.Compiled);

    private readonly IShellRunner _shell;
    private readonly AuditLog _audit;
    private readonly ChangeJournal _journal;

    /// <summary>Identifies this handler to the journal.</summary>
    public string Feature => FeatureId;

    /// <summary>New manager.</summary>
    public FirewallManager(IShellRunner shell, AuditLog audit, ChangeJournal journal)
    {
        _shell = shell;
        _audit = audit;
        _journal = journal;
        _journal.Register(this);
    }

    /// <summary>Plain words for a profile Windows knows only by name.</summary>
    public static string Explain(string profile) => profile switch
    {
        "Domain" => "work networks managed by an organisation",
        "Private" => "home and other trusted networks",
        "Public" => "cafes, airports, hotels and other untrusted networks",
        _ => profile,
    };

    /// <summary>Read the firewall state. Never changes anything.</summary>
    public FirewallStatus Status()
    {
        CommandResult r = _shell.RunPowerShell(
            "$o = [ordered]@{ profiles = @(Get-NetFirewallProfile -ErrorAction Stop | " +
            "ForEach-Object { [ordered]@{ name = [string]$_.Name; enabled = [string]$_.Enabled; " +
            "inbound = [string]$_.DefaultInboundAction; outbound = [string]$_.DefaultOutboundAction } }); " +
            "rules = @(Get-NetFirewallRule -Group " + PowerShellRunner.Quote(Group) + " -ErrorAction SilentlyContinue | " +
            "ForEach-Object { [ordered]@{ name = [string]$_.Name; display = [string]$_.DisplayName; " +
            "direction = [string]$_.Direction; enabled = [string]$_.Enabled; " +
            "program = [string](($_ | Get-NetFirewallApplicationFilter).Program) } }); " +
            "allow = @(Get-NetFirewallRule -Direction Inbound -Action Allow -Enabled True -ErrorAction SilentlyContinue).Count }; " +
            "$o | ConvertTo-Json -Compress -Depth 4");
        if (!r.Success)
        {
            return new FirewallStatus(Array.Empty<FirewallProfile>(), Array.Empty<FirewallRuleInfo>(), 0,
                "Could not read the firewall: " + ChangeJournal.FirstLine(r.StdErr));
        }
        return ParseStatus(r.StdOut);
    }

    /// <summary>Parse Windows' answer; a bad answer is a readable error, never a crash.</summary>
    public static FirewallStatus ParseStatus(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json.Trim());
            JsonElement root = doc.RootElement;
            var profiles = Items(root, "profiles").Select(p => new FirewallProfile(
                Str(p, "name"),
                Str(p, "enabled") switch { "True" => true, "False" => false, _ => null },
                Str(p, "inbound"), Str(p, "outbound"))).ToList();
            var rules = Items(root, "rules").Select(p => new FirewallRuleInfo(
                Str(p, "name"), Str(p, "display"), Str(p, "direction"),
                Str(p, "enabled") == "True", Str(p, "program"))).ToList();
            int allow = root.TryGetProperty("allow", out JsonElement a) && a.TryGetInt32(out int n) ? n : 0;
            return new FirewallStatus(profiles, rules, allow, null);
        }
        catch (JsonException)
        {
            return new FirewallStatus(Array.Empty<FirewallProfile>(), Array.Empty<FirewallRuleInfo>(), 0,
                "Windows gave an answer ALNETO could not read.");
        }
    }

    private static IEnumerable<JsonElement> Items(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement v)) return Array.Empty<JsonElement>();
        if (v.ValueKind == JsonValueKind.Object) return new[] { v };
        return v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).ToList()
            : Array.Empty<JsonElement>();
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Turn the Windows Firewall on for one profile, with an explicit
    /// yes, a journal entry, and only that profile: this app never
    /// flips Domain, Private and Public together. Turning a protection
    /// on does not weaken anything, but it does change traffic, so it
    /// still asks and still journals.
    /// </summary>
    public JournalRecord EnableProfile(string profile, IConfirmer confirmer)
    {
        string name = ProfileNames.FirstOrDefault(p => p.Equals(profile, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Profile must be Domain, Private or Public.");
        FirewallStatus before = Status();
        FirewallProfile? current = before.Profiles.FirstOrDefault(p => p.Name == name);
        if (current is null)
            throw new InvalidOperationException(before.Error ?? $"ALNETO could not read the {name} firewall profile.");
        if (current.Enabled == true)
            throw new InvalidOperationException($"The {name} firewall is already on.");
        if (current.Enabled is null)
            throw new InvalidOperationException($"ALNETO could not tell whether the {name} firewall is on, so it will not change it.");
        bool ok = confirmer.Confirm(
            $"Turn ON Windows Firewall for {name} networks ({Explain(name)})?\n\n" +
            "This blocks unexpected incoming connections. Programs you already allowed keep working.\n\n" +
            "You can undo this from the Changes tab.");
        if (!ok)
        {
            _audit.Write("firewall.profile", "declined", new() { ["profile"] = name });
            throw new OperationCanceledException("Change declined; nothing was modified.");
        }
        return _journal.Apply(FeatureId, "Firewall: turn on " + name + " profile", "profile:" + name,
            original: "False", applied: "True",
            apply: () => Run("Set-NetFirewallProfile -Profile " + name + " -Enabled True -ErrorAction Stop"),
            verify: () =>
            {
                FirewallProfile? after = Status().Profiles.FirstOrDefault(p => p.Name == name);
                return after?.Enabled is true;
            });
    }

    /// <summary>
    /// Add two block rules (inbound and outbound) for exactly one
    /// program, named from the journal id, in ALNETO's own group. The
    /// program must be an .exe that exists on this PC and must not sit
    /// in the Windows folder. Undo removes both rules by that id (see
    /// Undo); it never removes a rule it did not create.
    /// </summary>
    public JournalRecord BlockProgram(string exe, IConfirmer confirmer)
    {
        string full = System.IO.Path.GetFullPath(exe);
        if (!System.IO.File.Exists(full) || !full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose a program (.exe) that exists on this PC.");
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (win.Length > 0 && full.StartsWith(win + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("ALNETO will not block Windows' own programs: that could cut off "
                + "updates, sign-in or the network itself.");
        if (Status().AlnetoRules.Any(r => r.Program.Equals(full, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("ALNETO already blocks that program.");
        string file = System.IO.Path.GetFileName(full);
        bool ok = confirmer.Confirm(
            $"Block {file} from the internet and your network?\n\n{full}\n\n" +
            $"ALNETO adds two Windows Firewall rules (incoming and outgoing) in a group called \"{Group}\". " +
            "The program itself is not changed. You can undo this from the Changes tab.");
        if (!ok)
        {
            _audit.Write("firewall.block", "declined", new() { ["program"] = full });
            throw new OperationCanceledException("Change declined; nothing was modified.");
        }
        string id = Guid.NewGuid().ToString("N");
        string display = PowerShellRunner.Quote("ALNETO block: " + file);
        return _journal.Apply(FeatureId, "Firewall: block " + file, "block:" + full, original: null, applied: id,
            apply: () =>
            {
                foreach (var (dir, direction) in new[] { ("out", "Outbound"), ("in", "Inbound") })
                {
                    Run("New-NetFirewallRule -Name " + PowerShellRunner.Quote("ALNETO-" + id + "-" + dir) +
                        $" -DisplayName {display} -Group {PowerShellRunner.Quote(Group)} " +
                        $"-Direction {direction} -Action Block -Program {PowerShellRunner.Quote(full)} " +
                        "-Profile Any -Enabled True -ErrorAction Stop | Out-Null");
                }
            },
            verify: () => Status().AlnetoRules.Count(r => r.Name.StartsWith("ALNETO-" + id, StringComparison.Ordinal)) == 2);
    }

    /// <summary>
    /// Undoes one firewall change. Turning a profile off for undo only
    /// touches that profile and only when it is still on; removing a
    /// block only removes ALNETO's two named rules. A profile that was
    /// turned off elsewhere is reported and not changed.
    /// </summary>
    public void Undo(JournalRecord rec, IConfirmer confirmer)
    {
        if (rec.Target.StartsWith("profile:", StringComparison.Ordinal))
        {
            string name = rec.Target["profile:".Length..];
            if (!ProfileNames.Contains(name)) throw new InvalidOperationException("Unknown firewall profile in the record.");
            FirewallProfile? current = Status().Profiles.FirstOrDefault(p => p.Name == name);
            if (current?.Enabled != true)
                throw new InvalidOperationException($"The {name} firewall has been changed since (it is already off). Nothing to undo.");
            if (!confirmer.Confirm(
                $"Undo: turn Windows Firewall for {name} networks back OFF, as it was before?\n\n" +
                $"Your PC will accept unexpected incoming connections on {Explain(name)}. " +
                "ALNETO recommends keeping it on."))
                throw new OperationCanceledException("Undo declined; nothing was modified.");
            Run("Set-NetFirewallProfile -Profile " + name + " -Enabled False -ErrorAction Stop");
            return;
        }
        if (rec.Target.StartsWith("block:", StringComparison.Ordinal))
        {
            string id = rec.Applied ?? "";
            string[] names = { "ALNETO-" + id + "-out", "ALNETO-" + id + "-in" };
            if (!names.All(RuleName.IsMatch)) throw new InvalidOperationException("The change record does not name ALNETO's own rules.");
            if (!confirmer.Confirm($"Undo: remove ALNETO's block on {System.IO.Path.GetFileName(rec.Target["block:".Length..])}?\n\n" +
                                   "Only the two rules ALNETO added are removed; the program can use the network again."))
                throw new OperationCanceledException("Undo declined; nothing was modified.");
            foreach (string rule in names)
                Run($"Get-NetFirewallRule -Name {PowerShellRunner.Quote(rule)} -ErrorAction SilentlyContinue | " +
                    $"Where-Object {{ $_.Group -eq {PowerShellRunner.Quote(Group)} }} | Remove-NetFirewallRule -ErrorAction Stop");
            if (Status().AlnetoRules.Any(r => names.Contains(r.Name)))
                throw new InvalidOperationException("The block rules are still there after the undo.");
            return;
        }
        throw new InvalidOperationException("Unknown firewall change in the record.");
    }

    private void Run(string script)
    {
        CommandResult r = _shell.RunPowerShell(script);
        if (!r.Success) throw new InvalidOperationException("Windows refused the change: " +
            ChangeJournal.FirstLine(r.StdErr) + " (Administrator rights are needed.)");
    }
}

/// <summary>Result of checking an email address for known breaches.</summary>
public sealed record EmailLeakResult(bool Found, IReadOnlyList<Breach> Breaches);

/// <summary>Result of checking a password against known leaks.</summary>
public sealed record PasswordLeakResult(bool Found, long TimesSeen);

/// <summary>One breach: the site, its title, its date and the kinds of data exposed.</summary>
public sealed record Breach(string Name, string Title, string Date, IReadOnlyList<string> DataClasses);
