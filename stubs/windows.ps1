# Stand-in for Windows (not part of the product): the Windows cmdlets and programs that ALNETO's scripts call,
# defined as PowerShell functions over machine.json in the current folder (the stand-in PC). Their state is read
# from and written to that file, so a change reads back. Loaded by the stand-in powershell.exe before each script.

$script:PcFile = Join-Path (Get-Location).Path 'machine.json'

function Get-PC { Get-Content -Raw -LiteralPath $script:PcFile | ConvertFrom-Json -AsHashtable }
function Save-PC($pc) { $pc | ConvertTo-Json -Depth 20 | Set-Content -LiteralPath $script:PcFile -Encoding utf8 }
function Out-Obj { process { if ($null -ne $_) { [pscustomobject]$_ } } }

# ---------------- Defender ----------------

$script:Eicar = 'X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*'

function Get-MpComputerStatus { [CmdletBinding()] param() (Get-PC).defender.status | Out-Obj }
function Get-MpThreat { [CmdletBinding()] param() @((Get-PC).defender.threats) | Out-Obj }
function Get-MpThreatDetection { [CmdletBinding()] param() @((Get-PC).defender.detections) | Out-Obj }

# Records the EICAR test file at $path as an active severe detection, as Defender does.
function Add-Detection($pc, [string]$path) {
    $resource = "file:_$path"
    $threat = @($pc.defender.threats) | Where-Object { $_.ThreatID -eq 2147519003 } | Select-Object -First 1
    if (-not $threat) {
        $threat = [ordered]@{ ThreatID = 2147519003; ThreatName = 'Virus:DOS/EICAR_Test_File'; SeverityID = 5; IsActive = $true; Resources = @() }
        $pc.defender.threats = @($pc.defender.threats) + $threat
    }
    $threat.IsActive = $true
    if (@($threat.Resources) -notcontains $resource) { $threat.Resources = @($threat.Resources) + $resource }
    $pc.defender.detections = @($pc.defender.detections) + [ordered]@{
        ThreatID = 2147519003; Resources = @($resource); InitialDetectionTime = (Get-Date).ToString('o'); ActionSuccess = $true }
    if ($pc.defender.removeDetected) { Remove-Item -LiteralPath $path -Force }
}

# Really reads the files under the scanned folders and records each that holds the EICAR test string. A removable
# drive's files are the folder named like its root ("E:\") in the PC folder. PowerShell on this OS reads "E:\" as a
# drive that does not exist, so a scan of a drive path reads that folder through .NET and records each detection under
# its drive path (E:\...), as Defender on Windows does.
function Start-MpScan {
    [CmdletBinding()] param([string]$ScanType = 'QuickScan', [string]$ScanPath)
    $pc = Get-PC
    if ($ScanType -eq 'CustomScan' -and $ScanPath -match '^[A-Za-z]:\\') {
        $drive = $ScanPath.Substring(0, 3)
        $folder = [System.IO.Path]::Combine((Get-Location).Path, $drive)
        $target = [System.IO.Path]::Combine($folder, $ScanPath.Substring(3).Replace('\', '/'))
        if (-not [System.IO.Directory]::Exists($folder)) { throw "The path '$ScanPath' does not exist." }
        $files = if ([System.IO.File]::Exists($target)) { @($target) } else { [System.IO.Directory]::EnumerateFiles($target, '*', 'AllDirectories') }
        foreach ($file in $files) {
            $text = [System.Text.Encoding]::Latin1.GetString([System.IO.File]::ReadAllBytes($file))
            if ($text.Contains($script:Eicar)) { Add-Detection $pc ($drive + $file.Substring($folder.Length).TrimStart('/').Replace('/', '\')) }
        }
        Save-PC $pc
        return
    }
    $roots = switch ($ScanType) {
        'CustomScan' { if (-not (Test-Path -LiteralPath $ScanPath)) { throw "The path '$ScanPath' does not exist." }; @($ScanPath) }
        'FullScan' { @((Get-Location).Path) }
        default { @($pc.defender.quickScanPaths | ForEach-Object { Join-Path (Get-Location).Path $_ }) }
    }
    foreach ($root in $roots) {
        $files = if (Test-Path -LiteralPath $root -PathType Leaf) { Get-Item -LiteralPath $root -Force }
                 else { Get-ChildItem -LiteralPath $root -File -Recurse -Force -ErrorAction SilentlyContinue }
        foreach ($f in $files) {
            if ($f.FullName -eq $script:PcFile) { continue }
            if (@($pc.defender.preferences.ExclusionPath) | Where-Object { $_ -and $f.FullName.StartsWith($_) }) { continue }
            $text = [System.Text.Encoding]::Latin1.GetString([System.IO.File]::ReadAllBytes($f.FullName))
            if ($text.Contains($script:Eicar)) { Add-Detection $pc $f.FullName }
        }
    }
    Save-PC $pc
}

function Start-MpWDOScan { [CmdletBinding()] param() Start-MpScan -ScanType FullScan }

# ---------------- Firewall ----------------

function Get-NetFirewallProfile {
    [CmdletBinding()] param([string[]]$Name)
    @((Get-PC).firewall.profiles) | Where-Object { -not $Name -or $Name -contains $_.Name } | Out-Obj
}

# ---------------- Scheduled tasks ----------------

function Get-ScheduledTask {
    [CmdletBinding()] param([string]$TaskName, [string]$TaskPath)
    @((Get-PC).tasks) | Where-Object { (-not $TaskName -or $_.TaskName -eq $TaskName) -and (-not $TaskPath -or $_.TaskPath -eq $TaskPath) } |
        ForEach-Object { $t = [pscustomobject]$_; $t.Actions = @($_.Actions | Out-Obj); $t }
}

# ---------------- Network and processes ----------------

function Get-NetTCPConnection {
    [CmdletBinding()] param([string]$State)
    @((Get-PC).connections) | Where-Object { -not $State -or $_.State -eq $State } | Out-Obj
}

# The stand-in PC's own processes, then this machine's real ones.
function Get-Process {
    [CmdletBinding()] param([int[]]$Id)
    $all = @(@((Get-PC).processes) | Out-Obj) + @(Microsoft.PowerShell.Management\Get-Process)
    $all | Where-Object { -not $Id -or $Id -contains $_.Id }
}

# ---------------- Protection controls: Defender preferences, shield events, firewall rules, task state ----------------
# What the ransomware shield, Defender's scan schedule, the firewall manager and the startup fixes change. An action
# that needs Administrator on Windows is allowed here.

# The parameters a caller gave, without the common ones (-ErrorAction ...).
function Get-Given($bound) { @($bound.Keys | Where-Object { $_ -notin [System.Management.Automation.Cmdlet]::CommonParameters }) }

# Controlled Folder Access modes by name, kept as the number Get-MpPreference reports.
$script:CfaModes = @{ Disabled = 0; Enabled = 1; AuditMode = 2; BlockDiskModificationOnly = 3; AuditDiskModificationOnly = 4 }

function Set-MpPreference {
    [CmdletBinding()] param([string]$EnableControlledFolderAccess, [int]$ScanParameters, [int]$ScanScheduleDay, [string]$ScanScheduleTime,
        [string]$EnableNetworkProtection, [string]$PUAProtection)
    $pc = Get-PC
    foreach ($k in Get-Given $PSBoundParameters) {
        $v = $PSBoundParameters[$k]
        if ($k -eq 'EnableControlledFolderAccess') {
            if (-not $script:CfaModes.ContainsKey($v)) { throw "Cannot convert value '$v' to a Controlled Folder Access mode." }
            $v = $script:CfaModes[$v]
        }
        elseif ($k -in 'EnableNetworkProtection', 'PUAProtection') {
            if (-not $script:MpModes.ContainsKey($v)) { throw "Cannot convert value '$v' to a $k mode." }
            $v = $script:MpModes[$v]
        }
        $pc.defender.preferences[$k] = $v
    }
    Save-PC $pc
}

# The event logs of the stand-in PC ("events": LogName, Id, TimeCreated, Message), newest first.
function Get-WinEvent {
    [CmdletBinding()] param([hashtable]$FilterHashtable, [int]$MaxEvents = [int]::MaxValue)
    $f = $FilterHashtable
    @((Get-PC).events) | Where-Object { $_ -and $_.LogName -eq $f.LogName -and (-not $f.Id -or @($f.Id) -contains $_.Id) } |
        ForEach-Object { [pscustomobject]@{ Id = $_.Id; LogName = $_.LogName; TimeCreated = [datetime]$_.TimeCreated; Message = $_.Message } } |
        Sort-Object TimeCreated -Descending | Select-Object -First $MaxEvents
}

# Firewall rules ("firewall.rules"): each filter given must match the rule's value as text.
function Get-NetFirewallRule {
    [CmdletBinding()] param([string]$Name, [string]$Group, [string]$Direction, [string]$Action, [string]$Enabled)
    $f = $PSBoundParameters; $keys = Get-Given $f
    @((Get-PC).firewall.rules) | Where-Object { $r = $_; $r -and -not @($keys | Where-Object { [string]$r[$_] -ne [string]$f[$_] }) } | Out-Obj
}

function Get-NetFirewallApplicationFilter {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)]$AssociatedNetFirewallRule)
    process { [pscustomobject]@{ Program = $AssociatedNetFirewallRule.Program } }
}

function New-NetFirewallRule {
    [CmdletBinding()] param([string]$Name, [string]$DisplayName, [string]$Group, [string]$Direction, [string]$Action,
        [string]$Program, [string]$Profile = 'Any', [string]$Enabled = 'True')
    $pc = Get-PC
    if (@($pc.firewall.rules) | Where-Object { $_ -and $_.Name -eq $Name }) { throw "Cannot create a file when that file already exists: rule '$Name'." }
    $rule = [ordered]@{ Name = $Name; DisplayName = $DisplayName; Group = $Group; Direction = $Direction; Action = $Action
        Program = $Program; Profile = $Profile; Enabled = $Enabled }
    $pc.firewall.rules = @(@($pc.firewall.rules | Where-Object { $_ }) + $rule)
    Save-PC $pc
    [pscustomobject]$rule
}

function Remove-NetFirewallRule {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)]$InputObject)
    process {
        $pc = Get-PC
        $pc.firewall.rules = @(@($pc.firewall.rules) | Where-Object { $_ -and $_.Name -ne $InputObject.Name })
        Save-PC $pc
    }
}

function Set-NetFirewallProfile {
    [CmdletBinding()] param([string[]]$Profile, [string]$Enabled)
    $pc = Get-PC
    foreach ($p in @($pc.firewall.profiles)) { if ($Profile -contains $p.Name) { $p.Enabled = $Enabled -eq 'True' } }
    Save-PC $pc
}

# A task's State ("Ready" or "Disabled").
function Set-TaskState([string]$TaskPath, [string]$TaskName, [string]$State) {
    $pc = Get-PC
    $t = @($pc.tasks) | Where-Object { $_.TaskPath -eq $TaskPath -and $_.TaskName -eq $TaskName } | Select-Object -First 1
    if (-not $t) { throw "No MSFT_ScheduledTask objects found with property 'TaskName' equal to '$TaskName'." }
    $t.State = $State
    Save-PC $pc
    [pscustomobject]$t
}
function Disable-ScheduledTask { [CmdletBinding()] param([string]$TaskName, [string]$TaskPath = '\') Set-TaskState $TaskPath $TaskName 'Disabled' }
function Enable-ScheduledTask { [CmdletBinding()] param([string]$TaskName, [string]$TaskPath = '\') Set-TaskState $TaskPath $TaskName 'Ready' }

# ---------------- Behaviour watch, apps and the VM checklist ----------------

# CIM classes by name; a section that stands in for another class adds its own entry here.
$script:CimClasses = @{
    # This machine's real processes (parent from /proc), after the stand-in PC's own.
    Win32_Process = {
        @((Get-PC).processes) | Where-Object { $_ } | ForEach-Object {
            [pscustomobject]@{ ProcessId = $_.Id; ParentProcessId = [int]$_.ParentId; Name = $_.ProcessName + '.exe'
                ExecutablePath = $_.Path; CommandLine = $_.CommandLine; CreationDate = $null } }
        foreach ($p in Microsoft.PowerShell.Management\Get-Process) {
            $parent = 0
            try { $parent = [int](([IO.File]::ReadAllText("/proc/$($p.Id)/stat") -replace '^.*\) ', '').Split(' ')[1]) } catch { }
            [pscustomobject]@{ ProcessId = $p.Id; ParentProcessId = $parent; Name = $p.ProcessName; ExecutablePath = $p.Path
                CommandLine = $p.CommandLine; CreationDate = $p.StartTime }
        }
    }
    # The stand-in PC's maker and model.
    Win32_ComputerSystem = { [pscustomobject](Get-PC).computer }
}

function Get-CimInstance {
    [CmdletBinding()] param([Parameter(Position = 0)][Alias('ClassName')][string]$Class)
    if (-not $script:CimClasses.ContainsKey($Class)) { throw "Invalid class '$Class'" }
    & $script:CimClasses[$Class]
}

# winget's upgrade table for machine.json's apps whose available version is newer than the installed one,
# drawn in winget's fixed-width columns after its spinner.
function winget.exe {
    if ($args[0] -ne 'upgrade') { "Unrecognized command: '$($args[0])'"; $global:LASTEXITCODE = 1; return }
    $rows = @(@((Get-PC).apps) | Where-Object { $_ -and [version]$_.Version -lt [version]$_.Available })
    if ($rows.Count -eq 0) { 'No available upgrade found.'; return }
    $cols = 'Name', 'Id', 'Version', 'Available', 'Source'
    $width = @{}; foreach ($c in $cols) { $width[$c] = (@($c) + @($rows | ForEach-Object { [string]$_[$c] }) | Measure-Object Length -Maximum).Maximum + 1 }
    $line = { param($values) -join ($cols | ForEach-Object { ([string]$values[$_]).PadRight($width[$_]) }) }
    $head = @{}; foreach ($c in $cols) { $head[$c] = $c }
    "   -`r   \`r" + (& $line $head).TrimEnd()
    '-' * ($width.Values | Measure-Object -Sum).Sum
    foreach ($r in $rows) { (& $line $r).TrimEnd() }
    "$($rows.Count) upgrades available."
}

# Defender's preferences (exclusions), read back as Get-MpPreference shows them.
function Get-MpPreference { [CmdletBinding()] param() [pscustomobject](Get-PC).defender.preferences }

# Add-/Remove-MpPreference add to or take from the list preferences they are given (the same lists the
# protection controls use, so either section's definition serves both).
function Edit-MpList($bound, [bool]$add) {
    $pc = Get-PC; $p = $pc.defender.preferences
    foreach ($k in @($bound.Keys | Where-Object { $_ -notin [System.Management.Automation.Cmdlet]::CommonParameters })) {
        $old = @($p[$k] | Where-Object { $_ })
        $p[$k] = @(if ($add) { $old + @($bound[$k] | Where-Object { $old -notcontains $_ }) } else { $old | Where-Object { $bound[$k] -notcontains $_ } })
    }
    Save-PC $pc
}
function Add-MpPreference {
    [CmdletBinding()] param([string[]]$ExclusionPath, [string[]]$ControlledFolderAccessProtectedFolders, [string[]]$ControlledFolderAccessAllowedApplications)
    Edit-MpList $PSBoundParameters $true
}
function Remove-MpPreference {
    [CmdletBinding()] param([string[]]$ExclusionPath, [string[]]$ControlledFolderAccessProtectedFolders, [string[]]$ControlledFolderAccessAllowedApplications)
    Edit-MpList $PSBoundParameters $false
}

# ---------------- Web protection: network and PUA protection, SmartScreen's registry values, DNS cache ----------------
# Network and PUA protection are defender.preferences numbers (set by name through Set-MpPreference above); HKLM:/HKCU: item
# properties in the "registry" object (keys "HKLM\sub\key", as the stand-in registry keeps them); the resolver cache
# in dnsCache (Entry, Data, Type).

$script:MpModes = @{ Disabled = 0; Enabled = 1; AuditMode = 2 }

# The registry key of an HKLM:\ or HKCU:\ path in machine.json (its existing spelling), or $null.
function Find-RegKey($pc, [string]$path) {
    $name = $path -replace '^(HKLM|HKCU):\\?', '$1\'
    @($pc.registry.Keys) | Where-Object { $_ -eq $name } | Select-Object -First 1
}

function Get-ItemProperty {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$Path, [string]$LiteralPath, [Parameter(Position = 1)][string[]]$Name)
    $p = if ($LiteralPath) { $LiteralPath } else { $Path }
    if ($p -notmatch '^HK(LM|CU):') { return Microsoft.PowerShell.Management\Get-ItemProperty @PSBoundParameters }
    $pc = Get-PC
    $key = Find-RegKey $pc $p
    if (-not $key) { Write-Error "Cannot find path '$p' because it does not exist."; return }
    $out = [ordered]@{}
    foreach ($v in $pc.registry[$key].Keys) {
        if ($Name -and $Name -notcontains $v) { continue }
        $d = $pc.registry[$key][$v]
        $out[$v] = if ($d -is [System.Collections.IDictionary]) { if ($d.kind -in 'DWord', 'QWord') { [long]$d.data } else { $d.data } } else { $d }
    }
    if ($Name -and $out.Count -eq 0) { Write-Error "Property $Name does not exist at path $p."; return }
    [pscustomobject]$out
}

function Set-ItemProperty {
    [CmdletBinding()] param([string]$Path, [string]$LiteralPath, [string]$Name, $Value, [string]$Type = 'String')
    $p = if ($LiteralPath) { $LiteralPath } else { $Path }
    $pc = Get-PC
    $key = Find-RegKey $pc $p
    if (-not $key) { throw "Cannot find path '$p' because it does not exist." }
    $pc.registry[$key][$Name] = if ($Type -eq 'String') { [string]$Value } else { [ordered]@{ kind = $Type; data = [string]$Value } }
    Save-PC $pc
}

function Remove-ItemProperty {
    [CmdletBinding()] param([string]$Path, [string]$LiteralPath, [string]$Name)
    $p = if ($LiteralPath) { $LiteralPath } else { $Path }
    $pc = Get-PC
    $key = Find-RegKey $pc $p
    if (-not $key -or -not $pc.registry[$key].Contains($Name)) { throw "Property $Name does not exist at path $p." }
    $pc.registry[$key].Remove($Name)
    Save-PC $pc
}

function Get-DnsClientCache { [CmdletBinding()] param() @((Get-PC).dnsCache) | Out-Obj }

function Clear-DnsClientCache { [CmdletBinding()] param() $pc = Get-PC; $pc.dnsCache = @(); Save-PC $pc }

# ---------------- Wi-Fi and network profiles ----------------

# netsh's report of the PC's wireless interfaces ("wifi.interfaces"), in netsh's own layout.
function netsh.exe {
    if ("$args" -ne 'wlan show interfaces') { Write-Error "netsh.exe $args is not available on the stand-in PC"; return }
    $interfaces = @((Get-PC).wifi.interfaces)
    ''
    "There $(if ($interfaces.Count -eq 1) { 'is 1 interface' } else { "are $($interfaces.Count) interfaces" }) on the system:"
    foreach ($i in $interfaces) {
        ''
        $keys = if ($i.State -eq 'connected') { $i.Keys } else { @($i.Keys) | Where-Object { $_ -in 'Name', 'Description', 'GUID', 'Physical address', 'State' } }
        foreach ($k in $keys) { '    {0,-23}: {1}' -f $k, $i[$k] }
    }
    ''
    '    Hosted network status  : Not available'
}

function Get-NetConnectionProfile {
    [CmdletBinding()] param([string]$InterfaceAlias)
    @((Get-PC).networkProfiles) | Where-Object { -not $InterfaceAlias -or $_.InterfaceAlias -like $InterfaceAlias } | Out-Obj
}

# ---------------- Services ----------------

function Get-Service {
    [CmdletBinding()] param([string[]]$Name)
    $found = @((Get-PC).services) | Where-Object { -not $Name -or $Name -contains $_.Name }
    if ($Name -and -not $found) { Write-Error "Cannot find any service with service name '$Name'."; return }
    $found | Out-Obj
}

# ---------------- File permissions ----------------

# icacls.exe FILE /inheritance:r /grant:r ACCOUNT:F ...: only the listed accounts keep access. On this OS that is the
# file's owner (Administrators, SYSTEM and the user are the owner here), so the file becomes owner read/write only.
function icacls.exe {
    $path, $rest = $args
    if (-not [System.IO.File]::Exists($path)) { Write-Error "${path}: The system cannot find the file specified."; $global:LASTEXITCODE = 2; return }
    if ($rest -contains '/inheritance:r' -and $rest -contains '/grant:r') { [System.IO.File]::SetUnixFileMode($path, 'UserRead, UserWrite') }
    "processed file: $path"
    'Successfully processed 1 files; Failed processing 0 files'
    $global:LASTEXITCODE = 0
}
