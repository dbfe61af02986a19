# Optional Windows features from catalog/features.json: Status (ok = all enabled),
# Apply enables them, Revert disables them. Never restarts; the result says when one is needed.
param(
    [ValidateSet('Status', 'Apply', 'Revert')][string]$Mode = 'Status',
    [string]$Ids = ''
)
. "$PSScriptRoot/../common.ps1"
$ErrorActionPreference = 'Stop'

$features = @(Select-ById (Read-Catalog 'features.json' 'feature.catalog_failed').Features $Ids)
$admin = ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)

# 'on', 'off', or $null when the feature does not exist. DISM needs admin rights;
# without them the state is read from WMI instead.
function Get-FeatureState([string]$Name) {
    if ($admin) {
        try { $state = "$((Get-WindowsOptionalFeature -Online -FeatureName $Name).State)" } catch { return $null }
        if (-not $state) { return $null }
        if ($state -eq 'Enabled' -or $state -eq 'EnablePending') { return 'on' }
        return 'off'
    }
    $wmi = Get-CimInstance -ClassName Win32_OptionalFeature -Filter "Name='$Name'" -ErrorAction SilentlyContinue
    if (-not $wmi) { return $null }
    if ($wmi.InstallState -eq 1) { return 'on' }
    return 'off'
}

if ($Mode -eq 'Status') {
    foreach ($f in $features) {
        $on = 0; $off = 0; $missing = @()
        try {
            foreach ($n in $f.Names) {
                $state = Get-FeatureState $n
                if ($state -eq 'on') { $on++ } elseif ($state -eq 'off') { $off++ } else { $missing += $n }
            }
        } catch {
            Send-Check -Id $f.Id -Status error -Key 'feature.read_failed' -Arguments @($_.Exception.Message)
            continue
        }
        if ($missing.Count -gt 0) { Send-Check -Id $f.Id -Status error -Key 'feature.not_found' -Arguments @($missing -join ', ') }
        elseif ($off -eq 0) { Send-Check -Id $f.Id -Status ok -Key 'toggle.state_enabled' }
        elseif ($on -eq 0) { Send-Check -Id $f.Id -Status info -Key 'toggle.state_disabled' }
        else { Send-Check -Id $f.Id -Status warning -Key 'toggle.state_partial' }
    }
    Send-Result -Status ok -Key 'feature.status_done' -Arguments @("$($features.Count)")
    exit 0
}

$failed = 0; $restart = $false; $i = 0
foreach ($f in $features) {
    $i++
    Send-Progress -Key 'feature.progress' -Arguments @($f.Id) -Percent ([int](100 * ($i - 1) / $features.Count))
    try {
        $names = @($f.Names)
        if ($Mode -eq 'Apply') {
            $r = Enable-WindowsOptionalFeature -Online -FeatureName $names -All -NoRestart
        } else {
            $r = Disable-WindowsOptionalFeature -Online -FeatureName $names -NoRestart
        }
        if (@($r | Where-Object { $_.RestartNeeded }).Count -gt 0) {
            $restart = $true
            Send-Check -Id $f.Id -Status ok -Key 'feature.done_restart'
        } else {
            Send-Check -Id $f.Id -Status ok -Key 'feature.done'
        }
    } catch {
        $failed++
        Send-Check -Id $f.Id -Status error -Key 'feature.failed' -Arguments @($_.Exception.Message)
    }
}

Exit-IfFailed $failed $features.Count 'feature.result_failed'
if ($restart) {
    Send-Result -Status ok -Key 'feature.result_ok_restart' -Arguments @("$($features.Count)")
} else {
    Send-Result -Status ok -Key 'feature.result_ok' -Arguments @("$($features.Count)")
}
