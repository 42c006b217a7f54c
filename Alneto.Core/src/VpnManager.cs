using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alneto.Core;

/// <summary>
/// Manages the saved WireGuard VPN servers and the tunnel service, driving the
/// official WireGuard app's command line through PowerShell. Every change is
/// confirmed by the user and written to the audit log.
/// </summary>
public sealed class VpnManager
{
    public const string TunnelName = "AlnetoVPN";
    public const string ServiceName = "WireGuardTunnel$AlnetoVPN";

    /// <summary>
    /// The VPN uses the free, official WireGuard app. This is the message shown
    /// when that app isn't present yet.
    /// </summary>
    public const string InstallHelp =
        "The VPN uses the free, official WireGuard app. Download it from " +
        "https://www.wireguard.com/install/ (Windows installer), install it, then come back here.";

    private readonly IShellRunner _shell;
    private readonly IWireGuardLocator _wg;
    private readonly AuditLog _audit;
    private readonly string _dir;
    private readonly ILatencyProbe _probe;

    public VpnManager(IShellRunner shell, IWireGuardLocator wg, AuditLog audit, string alnetoHome, ILatencyProbe? probe = null)
    {
        _shell = shell;
        _wg = wg;
        _audit = audit;
        _dir = System.IO.Path.Combine(alnetoHome, "vpn");
        _probe = probe ?? new IcmpLatencyProbe();
    }

    public string ConfigPath => System.IO.Path.Combine(_dir, "AlnetoVPN.conf");

    /// The WireGuard app is installed.
    public bool WireGuardInstalled => _wg.WireGuardExe != null;

    public bool HasConfig => System.IO.File.Exists(ConfigPath);

    /// <summary>
    /// Re-reads the imported config, never throwing on a file that cannot be read;
    /// null when there is none or it is unreadable.
    /// </summary>
    public WireGuardConfig? LoadConfig()
    {
        if (!HasConfig) return null;
        try { return WireGuardConfigParser.Parse(System.IO.File.ReadAllText(ConfigPath)).Config; }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { return null; }
    }

    /// <summary>Where every imported server is kept, one .conf each, named after the server.</summary>
    public string ServersDir => System.IO.Path.Combine(_dir, "servers");

    /// <summary>The server whose config is live in AlnetoVPN.conf right now (null if none yet).</summary>
    private string ActiveFile => System.IO.Path.Combine(_dir, "active.txt");

    /// <summary>A safe file-ready name for a server (anything unsafe becomes a dash).</summary>
    public static string ServerNameFor(string fileName)
    {
        string name = System.IO.Path.GetFileName(fileName);
        if (name.EndsWith(".conf", System.StringComparison.OrdinalIgnoreCase)) name = name[..^5];
        string safe = SafeName.Replace(name, "-").Trim('-', '.');
        if (safe.Length > 60) safe = safe.Substring(0, 60);
        return safe.Length == 0 ? "server" : safe;
    }

    /// <summary>The name of the server that is currently connected (or would connect next), or null.</summary>
    public string? ActiveServerName
    {
        get
        {
            try { return System.IO.File.Exists(ActiveFile) ? System.IO.File.ReadAllText(ActiveFile).Trim() is { Length: > 0 } s ? s : null : null; }
            catch (System.IO.IOException) { return null; }
        }
    }

    /// <summary>
    /// Every saved VPN server, in name order. An imported old single config is
    /// adopted into this list the first time it is read, so upgrading to several
    /// servers never asks the user to re-import what they already had.
    /// </summary>
    public IReadOnlyList<VpnServer> ListServers()
    {
        AdoptOldSingleConfig();
        if (!System.IO.Directory.Exists(ServersDir)) return System.Array.Empty<VpnServer>();
        string? active = ActiveServerName;
        var items = new List<VpnServer>();
        foreach (string file in System.Linq.Enumerable.OrderBy(System.IO.Directory.GetFiles(ServersDir, "*.conf"), f => f, System.StringComparer.OrdinalIgnoreCase))
        {
            WireGuardConfig? c = null;
            try { c = WireGuardConfigParser.Parse(System.IO.File.ReadAllText(file)).Config; }
            catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { }
            if (c == null) continue;
            string name = System.IO.Path.GetFileNameWithoutExtension(file);
            items.Add(new VpnServer(name, c.Endpoints, EndpointHost(c), string.Equals(name, active, System.StringComparison.OrdinalIgnoreCase)));
        }
        return items;
    }

    /// <summary>
    /// If there is an old single AlnetoVPN.conf and no saved servers yet, keep that
    /// one too, named after its own endpoint, so existing users lose nothing.
    /// </summary>
    private void AdoptOldSingleConfig()
    {
        if (!HasConfig || ActiveServerName != null) return;
        WireGuardConfig? c = LoadConfig();
        if (c == null) return;
        string name = ServerNameFor(c.Peers[0].Endpoint?.Split(':')[0] ?? "server");
        System.IO.Directory.CreateDirectory(ServersDir);
        string dest = System.IO.Path.Combine(ServersDir, name + ".conf");
        if (!System.IO.File.Exists(dest))
        {
            System.IO.File.WriteAllText(dest, c.RawText, new System.Text.UTF8Encoding(false));
            Lockdown(dest);
        }
        System.IO.File.WriteAllText(ActiveFile, name);
    }

    /// The host (name or address) of a config's first endpoint, without its port.
    private static string? EndpointHost(WireGuardConfig c)
    {
        string? e = c.Peers.Select(p => p.Endpoint).FirstOrDefault(e => e != null);
        if (e == null) return null;
        int colon = e.LastIndexOf(':');
        return e.Substring(0, colon).Trim('[', ']');
    }

    /// <summary>A specific server's config, read from its saved file.</summary>
    private WireGuardConfig? LoadServer(string name)
    {
        string file = System.IO.Path.Combine(ServersDir, ServerNameFor(name) + ".conf");
        if (!System.IO.File.Exists(file)) return null;
        try { return WireGuardConfigParser.Parse(System.IO.File.ReadAllText(file)).Config; }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Validates and adds a server to the saved list — connecting to it is a
    /// separate, already-confirmed step, so importing is safe to leave sitting
    /// while another server's VPN is on. The first server imported is the one you
    /// connect to; more can be added later and switched between.
    /// </summary>
    public VpnResult Import(string sourceFile, IConfirmer confirmer)
    {
        var src = new System.IO.FileInfo(sourceFile);
        if (!src.Exists) return new VpnResult(false, "File not found: " + sourceFile);
        if (src.Length > 64 * 1024) return new VpnResult(false, "That file is too large to be a WireGuard config.");
        VpnParseResult parsed = WireGuardConfigParser.Parse(System.IO.File.ReadAllText(sourceFile));
        if (!parsed.Ok)
        {
            _audit.Write("vpn.import", "rejected", new System.Collections.Generic.Dictionary<string, string>
            {
                ["file"] = src.Name,
                ["errors"] = string.Join(" | ", parsed.Errors),
            });
            return new VpnResult(false, "This is not a config ALNETO can use:\n  " + string.Join("\n  ", parsed.Errors));
        }
        WireGuardConfig imported = parsed.Config!;
        AdoptOldSingleConfig();
        string name = ServerNameFor(src.Name);
        string dest = System.IO.Path.Combine(ServersDir, name + ".conf");
        bool takeOver = ActiveServerName == null;
        string replaces = System.IO.File.Exists(dest) ? $"\n\nThis replaces the server already saved as '{name}'." : "";
        if (!confirmer.Confirm($"Add this VPN server?\n\nName: {name}\nServer: {imported.Endpoints}\nAll traffic through VPN: {(imported.RoutesAllTraffic ? "yes" : "no, only some addresses")}\nDNS: {(imported.Dns.Count > 0 ? string.Join(", ", imported.Dns) : "not set (your normal DNS is used)")}{replaces}"))
        {
            _audit.Write("vpn.import", "declined", new System.Collections.Generic.Dictionary<string, string> { ["endpoint"] = imported.Endpoints });
            return new VpnResult(false, "Not imported.");
        }
        System.IO.Directory.CreateDirectory(ServersDir);
        System.IO.File.WriteAllText(dest, imported.RawText, new System.Text.UTF8Encoding(false));
        string acl = Lockdown(dest);
        if (takeOver || string.Equals(name, ActiveServerName, System.StringComparison.OrdinalIgnoreCase)) MakeActive(name, imported);
        _audit.Write("vpn.import", "applied", new System.Collections.Generic.Dictionary<string, string>
        {
            ["name"] = name,
            ["endpoint"] = imported.Endpoints,
            ["fullTunnel"] = imported.RoutesAllTraffic.ToString(),
            ["killSwitch"] = imported.KillSwitchOn.ToString(),
            ["acl"] = acl,
        });
        return new VpnResult(true, takeOver
            ? $"Imported '{name}' ({imported.Endpoints}). Press Connect to start the VPN."
            : $"Added '{name}' ({imported.Endpoints}) to your servers. Use 'Connect to fastest' or pick it from the list.");
    }

    /// Makes a saved server the live one, the single place AlnetoVPN.conf is written.
    private void MakeActive(string name, WireGuardConfig server)
    {
        // Carry the kill-switch choice across servers, exactly where it is able to be carried.
        string text = server.RawText;
        WireGuardConfig? current = LoadConfig();
        if (current != null && current.KillSwitchOn != server.KillSwitchOn && server.Peers.Count == 1 && VpnRouting.CoversAllIpv4(server.Peers[0].AllowedIps))
        {
            text = VpnRouting.SetKillSwitch(server, current.KillSwitchOn);
        }
        System.IO.Directory.CreateDirectory(_dir);
        System.IO.File.WriteAllText(ConfigPath, text, new System.Text.UTF8Encoding(false));
        Lockdown(ConfigPath);
        System.IO.File.WriteAllText(ActiveFile, name);
    }

    /// <summary>Forgets a saved server. The one in use cannot be forgotten — switch to another first.</summary>
    public VpnResult RemoveServer(string name, IConfirmer confirmer)
    {
        name = ServerNameFor(name);
        string file = System.IO.Path.Combine(ServersDir, name + ".conf");
        if (!System.IO.File.Exists(file)) return new VpnResult(false, "No saved server called '" + name + "'.");
        if (string.Equals(name, ActiveServerName, System.StringComparison.OrdinalIgnoreCase))
        {
            return new VpnResult(false, $"'{name}' is the server in use. Switch to another server first.");
        }
        if (!confirmer.Confirm($"Remove the saved VPN server '{name}' from ALNETO?\n\nYou can import its file again later."))
        {
            _audit.Write("vpn.server.remove", "declined", new System.Collections.Generic.Dictionary<string, string> { ["name"] = name });
            return new VpnResult(false, "Not removed.");
        }
        System.IO.File.Delete(file);
        _audit.Write("vpn.server.remove", "applied", new System.Collections.Generic.Dictionary<string, string> { ["name"] = name });
        return new VpnResult(true, $"Removed '{name}'.");
    }

    private static readonly System.Text.RegularExpressions.Regex SafeName = new(@"[^A-Za-z0-9_\-#.]+", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>The result of the most recent speed test (servers that answered first, then lower ping, then fewer losses).</summary>
    public IReadOnlyList<VpnSpeedResult> LastSpeedTest { get; private set; } = System.Array.Empty<VpnSpeedResult>();

    /// <summary>
    /// Pings every saved server once per try, for speed of response. Used to
    /// decide which one to connect to first. Only ever reports how long each
    /// server took to answer.
    /// </summary>
    public IReadOnlyList<VpnSpeedResult> TestServers(int tries = 4)
    {
        IReadOnlyList<VpnServer> servers = ListServers();
        var results = servers.AsParallel().AsOrdered()
            .WithDegreeOfParallelism(System.Math.Max(1, System.Math.Min(8, servers.Count)))
            .Select(s =>
            {
                if (s.Host == null) return new VpnSpeedResult(s, null, tries, tries);
                var pings = new List<long>();
                for (int i = 0; i < tries; i++)
                {
                    long? ms = _probe.PingMs(s.Host);
                    if (ms != null) pings.Add(ms.Value);
                }
                pings.Sort();
                return new VpnSpeedResult(s, pings.Count == 0 ? null : pings[pings.Count / 2], tries - pings.Count, tries);
            })
            .ToList()
            .OrderBy(r => r.Ms == null ? 1 : 0).ThenBy(r => r.Ms ?? long.MaxValue).ThenBy(r => r.Lost)
            .ToList();
        LastSpeedTest = results;
        _audit.Write("vpn.speedtest", "ok", new System.Collections.Generic.Dictionary<string, string>
        {
            ["servers"] = results.Count.ToString(),
            ["results"] = string.Join(", ", System.Linq.Enumerable.Select(results, r => r.Server.Name + "=" + (r.Ms == null ? "no answer" : r.Ms + "ms"))),
            // Was a VPN up while this ran?
            ["throughVpn"] = IsServiceInstalled().ToString(),
        });
        return results;
    }

    /// <summary>
    /// Picks the saved server that answers fastest and connects to it.
    /// </summary>
    public VpnResult ConnectFastest(IConfirmer confirmer)
    {
        if (!WireGuardInstalled) return new VpnResult(false, InstallHelp);
        IReadOnlyList<VpnSpeedResult> results = TestServers();
        if (results.Count == 0) return new VpnResult(false, "Import at least one VPN server first.");
        VpnSpeedResult? best = results.FirstOrDefault(r => r.Ms != null);
        if (best == null) return new VpnResult(false, "None of your servers answered the speed test. Check your internet connection, or connect to a server directly.");
        string table = string.Join("\n", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(results, 6), r => "  " + r.Server.Name + ": " + (r.Ms == null ? "no answer" : r.Ms + " ms")));
        return SwitchTo(best.Server.Name, confirmer, $"Fastest server: {best.Server.Name} ({best.Server.Endpoint}), {best.Ms} ms.\n\n{table}\n\n");
    }

    /// <summary>Connects to one saved server by name.</summary>
    public VpnResult ConnectTo(string name, IConfirmer confirmer)
    {
        return SwitchTo(ServerNameFor(name), confirmer, "");
    }

    private VpnResult SwitchTo(string name, IConfirmer confirmer, string intro)
    {
        if (!WireGuardInstalled) return new VpnResult(false, InstallHelp);
        WireGuardConfig? server = LoadServer(name);
        if (server == null) return new VpnResult(false, "No saved server called '" + name + "'.");
        bool alreadyOn = IsServiceInstalled();
        bool isActive = string.Equals(name, ActiveServerName, System.StringComparison.OrdinalIgnoreCase);
        if (alreadyOn && isActive) return new VpnResult(true, "Already connected to " + name + ".");
        string change = !alreadyOn
            ? $"Connect to the VPN through {name} ({server.Endpoints})? Your internet traffic will go through that server."
            : $"Switch the VPN from {ActiveServerName ?? "the current server"} to {name}? The connection drops for a few seconds while it changes over.";
        if (!confirmer.Confirm(intro + change))
        {
            _audit.Write("vpn.connect", "declined", new System.Collections.Generic.Dictionary<string, string> { ["name"] = name, ["endpoint"] = server.Endpoints });
            return new VpnResult(false, "Not connected.");
        }
        if (alreadyOn)
        {
            // One VPN at a time: take the current one down first, or the new one
            // simply could not be installed.
            CommandResult stop = _shell.RunPowerShell($"& {PowerShellRunner.Quote(_wg.WireGuardExe!)} /uninstalltunnelservice {PowerShellRunner.Quote(TunnelName)}; exit $LASTEXITCODE");
            if (!stop.Success || IsServiceInstalled())
            {
                _audit.Write("vpn.connect", "failed", new System.Collections.Generic.Dictionary<string, string> { ["name"] = name, ["error"] = "could not stop the current tunnel: " + Trim(stop.StdErr) });
                return new VpnResult(false, "Could not switch servers: the current VPN connection did not stop. This needs ALNETO to run as Administrator. " + Trim(stop.StdErr));
            }
        }
        MakeActive(name, server);
        return StartTunnel(name, server.Endpoints);
    }

    /// Connects using the config already in place.
    public VpnResult Connect(IConfirmer confirmer)
    {
        if (!WireGuardInstalled) return new VpnResult(false, InstallHelp);
        WireGuardConfig? cfg = LoadConfig();
        if (cfg == null) return new VpnResult(false, "Import a WireGuard config first.");
        if (IsServiceInstalled()) return new VpnResult(true, "The VPN is already on.");
        string kill = cfg.KillSwitchOn
            ? "\n\nKill switch is ON: while the VPN is on, anything that tries to skip it is blocked."
            : "";
        if (!confirmer.Confirm($"Connect to the VPN ({cfg.Endpoints})? Your internet traffic will go through that server." + kill))
        {
            _audit.Write("vpn.connect", "declined", new System.Collections.Generic.Dictionary<string, string> { ["endpoint"] = cfg.Endpoints });
            return new VpnResult(false, "Not connected.");
        }
        return StartTunnel(ActiveServerName, cfg.Endpoints);
    }

    private VpnResult StartTunnel(string? name, string endpoints)
    {
        bool killOn = LoadConfig()?.KillSwitchOn ?? false;
        CommandResult r = _shell.RunPowerShell($"& {PowerShellRunner.Quote(_wg.WireGuardExe!)} /installtunnelservice {PowerShellRunner.Quote(ConfigPath)}; exit $LASTEXITCODE");
        bool up = r.Success && IsServiceInstalled();
        _audit.Write("vpn.connect", up ? "applied" : "failed", new System.Collections.Generic.Dictionary<string, string>
        {
            ["name"] = name,
            ["endpoint"] = endpoints,
            ["killSwitch"] = killOn.ToString(),
            ["error"] = up ? null : Trim(r.StdErr),
        });
        if (!up) return new VpnResult(false, "Could not start the VPN. This needs ALNETO to run as Administrator. " + Trim(r.StdErr));
        return new VpnResult(true, "VPN starting" + (name == null ? "" : " through " + name) + ". Status will show Connected once the server answers.");
    }

    /// Tears the tunnel service down.
    public VpnResult Disconnect(IConfirmer confirmer)
    {
        if (!WireGuardInstalled) return new VpnResult(false, InstallHelp);
        if (!IsServiceInstalled()) return new VpnResult(true, "The VPN is already off.");
        if (!confirmer.Confirm("Disconnect the VPN? Your traffic will go straight to the internet again."))
        {
            _audit.Write("vpn.disconnect", "declined");
            return new VpnResult(false, "Still connected.");
        }
        CommandResult r = _shell.RunPowerShell($"& {PowerShellRunner.Quote(_wg.WireGuardExe!)} /uninstalltunnelservice {PowerShellRunner.Quote(TunnelName)}; exit $LASTEXITCODE");
        bool down = r.Success && !IsServiceInstalled();
        _audit.Write("vpn.disconnect", down ? "applied" : "failed", new System.Collections.Generic.Dictionary<string, string> { ["error"] = down ? null : Trim(r.StdErr) });
        if (!down) return new VpnResult(false, "Could not stop the VPN. This needs ALNETO to run as Administrator. " + Trim(r.StdErr));
        return new VpnResult(true, "VPN disconnected.");
    }

    /// <summary>
    /// Flips the VPN kill switch inside the imported WireGuard config (the file in
    /// <see cref="ConfigPath"/>), only while the tunnel is down. Takes effect on the
    /// next connect. The rewrite goes through <see cref="VpnRouting.SetKillSwitch"/>
    /// and is re-parsed before it is written, so a malformed result is never saved.
    /// </summary>
    public VpnResult SetKillSwitch(bool on, IConfirmer confirmer)
    {
        WireGuardConfig? cfg = LoadConfig();
        if (cfg == null) return new VpnResult(false, "Import a WireGuard config first.");
        if (IsServiceInstalled()) return new VpnResult(false, "Disconnect the VPN before changing the kill switch.");
        if (cfg.KillSwitchOn == on) return new VpnResult(true, "The kill switch is already " + (on ? "on" : "off") + ".");
        string updated;
        try { updated = VpnRouting.SetKillSwitch(cfg, on); }
        catch (System.InvalidOperationException e) { return new VpnResult(false, e.Message); }
        string change = on
            ? "Turn the kill switch ON? While the VPN is on, any connection that would skip the VPN is blocked. If the VPN server stops answering, your internet stops until you disconnect."
            : "Turn the kill switch OFF? If the VPN drops, apps may connect without it.";
        if (!confirmer.Confirm(change))
        {
            _audit.Write("vpn.killswitch", "declined", new System.Collections.Generic.Dictionary<string, string> { ["on"] = on.ToString() });
            return new VpnResult(false, "Kill switch unchanged.");
        }
        // Parse before writing, so a rewrite that does not come out as intended
        // never replaces the config.
        VpnParseResult check = WireGuardConfigParser.Parse(updated);
        if (!check.Ok || check.Config!.KillSwitchOn != on)
        {
            _audit.Write("vpn.killswitch", "failed", new System.Collections.Generic.Dictionary<string, string> { ["on"] = on.ToString() });
            return new VpnResult(false, "ALNETO could not update this config safely; nothing was changed.");
        }
        System.IO.File.WriteAllText(ConfigPath, updated, new System.Text.UTF8Encoding(false));
        _audit.Write("vpn.killswitch", "applied", new System.Collections.Generic.Dictionary<string, string> { ["on"] = on.ToString() });
        return new VpnResult(true, "Kill switch " + (on ? "on" : "off") + ". It takes effect the next time you connect.");
    }

    /// Live status. Degrades to Error/NotInstalled rather than failing.
    public VpnStatus GetStatus()
    {
        WireGuardConfig? cfg = LoadConfig();
        bool kill = cfg?.KillSwitchOn ?? false;
        string? endpoint = cfg?.Endpoints;
        if (!WireGuardInstalled)
        {
            return new VpnStatus(VpnState.NotInstalled, null, endpoint, null, 0, 0, kill, "WireGuard is not installed.");
        }
        if (cfg == null)
        {
            return new VpnStatus(VpnState.NoTunnel, null, null, null, 0, 0, false, "No VPN config imported yet.");
        }

        string wgExe = _wg.WgExe == null ? "$null" : PowerShellRunner.Quote(_wg.WgExe);
        string script =
            $"$s = Get-Service -Name {PowerShellRunner.Quote(ServiceName)} -ErrorAction SilentlyContinue; " +
            $"$o = [ordered]@{{ service = $null; handshakes = ''; transfer = '' }}; " +
            $"if ($s) {{ $o.service = [string]$s.Status; " +
            $"  if ({wgExe} -and $s.Status -eq 'Running') {{ $o.handshakes = (& {wgExe} show {PowerShellRunner.Quote(TunnelName)} latest-handshakes) -join \"`n\"; " +
            $"    $o.transfer = (& {wgExe} show {PowerShellRunner.Quote(TunnelName)} transfer) -join \"`n\" }} }}; " +
            "$o | ConvertTo-Json -Compress";
        CommandResult r = _shell.RunPowerShell(script);
        if (!r.Success) return new VpnStatus(VpnState.Error, TunnelName, endpoint, null, 0, 0, kill, "Could not read VPN status. " + Trim(r.StdErr));
        return ParseStatus(r.StdOut, endpoint, kill, System.DateTimeOffset.UtcNow);
    }

    /// <summary>Pure parser for the one-line JSON GetStatus asks PowerShell to emit.</summary>
    public static VpnStatus ParseStatus(string json, string? endpoint, bool killSwitch, System.DateTimeOffset now)
    {
        using JsonDocument doc = JsonDocument.Parse(json.Trim());
        JsonElement root = doc.RootElement;
        string? service = root.TryGetProperty("service", out JsonElement s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
        if (service == null) return new VpnStatus(VpnState.Disconnected, TunnelName, endpoint, null, 0, 0, killSwitch, "Disconnected.");
        if (service == "StartPending") return new VpnStatus(VpnState.Connecting, TunnelName, endpoint, null, 0, 0, killSwitch, "Connecting...");
        if (service != "Running") return new VpnStatus(VpnState.Error, TunnelName, endpoint, null, 0, 0, killSwitch, "The VPN service is " + service + ".");

        long latestHandshake = 0, rx = 0, tx = 0;
        string handshakes = root.GetProperty("handshakes").GetString() ?? "";
        foreach (string line in handshakes.Split('\n', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = line.Split('\t');
            if (f.Length >= 2 && long.TryParse(f[1].Trim(), out long hs)) latestHandshake = System.Math.Max(latestHandshake, hs);
        }
        string transfer = root.GetProperty("transfer").GetString() ?? "";
        foreach (string line in transfer.Split('\n', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = line.Split('\t');
            if (f.Length >= 3 && long.TryParse(f[1].Trim(), out long r) && long.TryParse(f[2].Trim(), out long t))
            {
                rx += r; tx += t;
            }
        }
        System.DateTimeOffset? last = latestHandshake > 0 ? System.DateTimeOffset.FromUnixTimeSeconds(latestHandshake) : null;
        bool live = last != null && now - last.Value <= System.TimeSpan.FromMinutes(3);
        if (!live)
        {
            return new VpnStatus(VpnState.Connecting, TunnelName, endpoint, last, rx, tx, killSwitch,
                last == null ? "Waiting for the VPN server to answer..." : "The VPN server has stopped answering.");
        }
        return new VpnStatus(VpnState.Connected, TunnelName, endpoint, last, rx, tx, killSwitch, "Connected.");
    }

    private bool IsServiceInstalled()
    {
        CommandResult r = _shell.RunPowerShell(
            "if (Get-Service -Name " + PowerShellRunner.Quote(ServiceName) + " -ErrorAction SilentlyContinue) { 'yes' } else { 'no' }");
        return r.Success && r.StdOut.Trim() == "yes";
    }

    /// <summary>
    /// Restricts a VPN config file to Administrators, SYSTEM and the current user,
    /// so no other account can rewrite it between checks.
    /// </summary>
    private string Lockdown(string path)
    {
        CommandResult r = _shell.RunPowerShell(
            "$me = '*' + [System.Security.Principal.WindowsIdentity]::GetCurrent().User.Value + ':F'; " +
            "& icacls.exe " + PowerShellRunner.Quote(path) + " /inheritance:r " +
            "/grant:r '*S-1-5-32-544:F' '*S-1-5-18:F' $me | Out-Null; exit $LASTEXITCODE");
        return r.Success ? "restricted" : "not restricted: " + Trim(r.StdErr);
    }

    private static string Trim(string s) => s.Length > 300 ? s.Substring(0, 300) : s.Trim();
}
