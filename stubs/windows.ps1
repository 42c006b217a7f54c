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

# Really reads the files under the scanned folders and records each that holds the EICAR test string.
function Start-MpScan {
    [CmdletBinding()] param([string]$ScanType = 'QuickScan', [string]$ScanPath)
    $pc = Get-PC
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

# ---------------- Web protection: network and PUA protection, SmartScreen's registry values, DNS cache ----------------
# Defender's preferences live in defender.preferences (numbers, as Get-MpPreference reports them); HKLM:/HKCU: item
# properties in the "registry" object (keys "HKLM\sub\key", as the stand-in registry keeps them); the resolver cache
# in dnsCache (Entry, Data, Type).

$script:MpModes = @{ Disabled = 0; Enabled = 1; AuditMode = 2 }

function Get-MpPreference { [CmdletBinding()] param() [pscustomobject](Get-PC).defender.preferences }

function Set-MpPreference {
    [CmdletBinding()] param([string]$EnableNetworkProtection, [string]$PUAProtection)
    $pc = Get-PC
    foreach ($k in @($PSBoundParameters.Keys | Where-Object { $_ -in 'EnableNetworkProtection', 'PUAProtection' })) {
        $v = $PSBoundParameters[$k]
        if (-not $script:MpModes.ContainsKey($v)) { throw "Cannot convert value '$v' to a $k mode." }
        $pc.defender.preferences[$k] = $script:MpModes[$v]
    }
    Save-PC $pc
}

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
