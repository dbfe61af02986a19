# Tweaks from catalog/tweaks.json: Status reads each tweak's state, Apply sets its targets,
# Revert puts back the original values (or runs its UndoScript).
param(
    [ValidateSet('Status', 'Apply', 'Revert')][string]$Mode = 'Status',
    [string]$Ids = ''
)
. "$PSScriptRoot/../common.ps1"
$ErrorActionPreference = 'Stop'

$tweaks = @(Select-ById (Read-Catalog 'tweaks.json' 'tweak.catalog_failed').Tweaks $Ids)

function Get-RegValue($Path, $Name) {
    try { return (Get-Item -LiteralPath $Path -ErrorAction Stop).GetValue($Name) } catch { return $null }
}

function Set-RegValue($Path, $Name, $Type, $Value) {
    if (-not (Test-Path -LiteralPath $Path)) { New-Item -Path $Path -Force | Out-Null }
    New-ItemProperty -LiteralPath $Path -Name $Name -PropertyType $Type -Value $Value -Force | Out-Null
}

function Remove-RegValue($Path, $Name) {
    if ($null -ne (Get-RegValue $Path $Name)) { Remove-ItemProperty -LiteralPath $Path -Name $Name }
}

function Get-TaskItem($Item) {
    $path = [string]$Item.Path
    if (-not $path.EndsWith('\')) { $path += '\' }
    return Get-ScheduledTask -TaskPath $path -TaskName $Item.Name -ErrorAction SilentlyContinue
}

function Set-TaskState($Item, $State) {
    $task = Get-TaskItem $Item
    if (-not $task -or -not $State) { return }   # missing task: nothing to switch
    if ($State -eq 'Disabled') { $task | Disable-ScheduledTask | Out-Null } else { $task | Enable-ScheduledTask | Out-Null }
}

function Set-ServiceType($Name, $Type) {
    if (-not $Type -or -not (Get-Service -Name $Name -ErrorAction SilentlyContinue)) { return }   # missing service
    Set-Service -Name $Name -StartupType $Type
}

# Runs a script (path relative to the scripts folder) in its own process; throws when it fails.
function Invoke-TweakScript($Relative) {
    $ErrorActionPreference = 'Continue'
    $path = Join-Path (Split-Path $PSScriptRoot) $Relative
    if (-not (Test-Path -LiteralPath $path)) { throw "Script not found: $Relative" }
    $out = @(& powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -File $path 2>&1)
    if ($LASTEXITCODE -ne 0) { throw ('{0} exited with {1}: {2}' -f $Relative, $LASTEXITCODE, ($out | Select-Object -Last 1)) }
}

# ok = every readable target met, info = none, warning = some, error = nothing readable.
function Get-TweakStatus($t) {
    $total = 0; $met = 0
    foreach ($r in $t.Registry) {
        $total++
        $current = Get-RegValue $r.Path $r.Name
        if ($r.Type -eq 'Delete') {
            if ($null -eq $current) { $met++ }
        } elseif ($null -ne $current -and "$current" -eq "$($r.Value)") { $met++ }
    }
    foreach ($s in $t.Services) {
        $service = Get-Service -Name $s.Name -ErrorAction SilentlyContinue
        if (-not $service) { continue }
        $total++
        if ("$($service.StartType)" -eq $s.StartupType) { $met++ }
    }
    foreach ($k in $t.ScheduledTasks) {
        $task = Get-TaskItem $k
        if (-not $task) { continue }
        $total++
        $state = 'Enabled'
        if ("$($task.State)" -eq 'Disabled') { $state = 'Disabled' }
        if ($state -eq $k.State) { $met++ }
    }
    if ($total -eq 0) {
        if ($t.Registry -or $t.Services -or $t.ScheduledTasks) { return 'error' }
        return 'info'   # script-only tweak: its state cannot be read
    }
    if ($met -eq $total) { return 'ok' }
    if ($met -eq 0) { return 'info' }
    return 'warning'
}

function Invoke-Apply($t) {
    foreach ($r in $t.Registry) {
        if ($r.Type -eq 'Delete') { Remove-RegValue $r.Path $r.Name } else { Set-RegValue $r.Path $r.Name $r.Type $r.Value }
    }
    foreach ($s in $t.Services) { Set-ServiceType $s.Name $s.StartupType }
    foreach ($k in $t.ScheduledTasks) { Set-TaskState $k $k.State }
    if ($t.Script) { Invoke-TweakScript $t.Script }
}

function Invoke-Revert($t) {
    if ($t.UndoScript) { Invoke-TweakScript $t.UndoScript; return }
    foreach ($r in $t.Registry) {
        if ($null -eq $r.OriginalValue) { Remove-RegValue $r.Path $r.Name; continue }
        $type = $r.Type
        if ($type -eq 'Delete') {
            # The catalog only says the value was deleted: guess its type from the original value.
            $type = 'DWord'
            if ($r.OriginalValue -is [string]) { $type = 'String' }
        }
        Set-RegValue $r.Path $r.Name $type $r.OriginalValue
    }
    foreach ($s in $t.Services) { Set-ServiceType $s.Name $s.OriginalType }
    foreach ($k in $t.ScheduledTasks) { Set-TaskState $k $k.OriginalState }
}

if ($Mode -eq 'Status') {
    foreach ($t in $tweaks) {
        $status = 'error'
        try { $status = Get-TweakStatus $t } catch { }
        $key = @{ ok = 'toggle.state_applied'; info = 'toggle.state_not_applied'; warning = 'toggle.state_partial'; error = 'toggle.state_unavailable' }[$status]
        Send-Check -Id $t.Id -Status $status -Key $key
    }
    Send-Result -Status ok -Key 'tweak.status_done' -Arguments @("$($tweaks.Count)")
    exit 0
}

$failed = 0; $restart = $null; $i = 0
foreach ($t in $tweaks) {
    $i++
    Send-Progress -Key 'tweak.progress' -Arguments @($t.Id) -Percent ([int](100 * ($i - 1) / $tweaks.Count))
    try {
        if ($Mode -eq 'Apply') { Invoke-Apply $t } else { Invoke-Revert $t }
        if ($t.NeedsRestart) {
            # "logoff" asks to sign out again; anything else is a restart, which also wins overall.
            $kind = 'restart'
            if ($t.NeedsRestart -eq 'logoff') { $kind = 'logoff' }
            if ($restart -ne 'restart') { $restart = $kind }
            Send-Check -Id $t.Id -Status ok -Key "tweak.done_$kind"
        } else {
            Send-Check -Id $t.Id -Status ok -Key 'tweak.done'
        }
    } catch {
        $failed++
        Send-Check -Id $t.Id -Status error -Key 'tweak.failed' -Arguments @($_.Exception.Message)
    }
}

Exit-IfFailed $failed $tweaks.Count 'tweak.result_failed'
if ($restart) {
    Send-Result -Status ok -Key "tweak.result_ok_$restart" -Arguments @("$($tweaks.Count)")
} else {
    Send-Result -Status ok -Key 'tweak.result_ok' -Arguments @("$($tweaks.Count)")
}
