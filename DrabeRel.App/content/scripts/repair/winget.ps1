# Repairs winget: re-registers the App Installer package for the current user, then resets and
# updates the winget sources (the reset needs administrator rights).
param()

. "$PSScriptRoot/../common.ps1"

$failed = 0

Send-Progress -Key 'repair.winget_reregistering' -Percent 10
try {
    Add-AppxPackage -RegisterByFamilyName -MainPackage 'Microsoft.DesktopAppInstaller_8wekyb3d8bbwe' -ErrorAction Stop
    Send-Check -Id 'appinstaller' -Status ok -Key 'repair.winget_reregistered'
}
catch {
    $failed++
    Send-Check -Id 'appinstaller' -Status error -Key 'repair.winget_reregister_failed' -Arguments @($_.Exception.Message)
}

$winget = Get-Command winget.exe -ErrorAction SilentlyContinue
if (-not $winget) {
    # Fresh registrations put the alias here; the current PATH may not have it yet.
    $alias = Join-Path $env:LOCALAPPDATA 'Microsoft\WindowsApps\winget.exe'
    if (Test-Path -LiteralPath $alias) { $winget = Get-Command $alias -ErrorAction SilentlyContinue }
}
if (-not $winget) {
    Send-Check -Id 'winget' -Status error -Key 'repair.winget_not_found'
    Send-Result -Status error -Key 'repair.winget_not_found'
    exit 1
}
$exe = $winget.Source

Send-Progress -Key 'repair.winget_resetting' -Percent 40
& $exe source reset --force 2>&1 | Write-Raw
if ($LASTEXITCODE -eq 0) {
    Send-Check -Id 'sources-reset' -Status ok -Key 'repair.winget_sources_reset'
}
else {
    $failed++
    Send-Check -Id 'sources-reset' -Status error -Key 'repair.winget_step_failed' -Arguments @('source reset', [string]$LASTEXITCODE)
}

Send-Progress -Key 'repair.winget_updating' -Percent 70
& $exe source update 2>&1 | Write-Raw
if ($LASTEXITCODE -eq 0) {
    Send-Check -Id 'sources-update' -Status ok -Key 'repair.winget_sources_updated'
}
else {
    $failed++
    Send-Check -Id 'sources-update' -Status error -Key 'repair.winget_step_failed' -Arguments @('source update', [string]$LASTEXITCODE)
}

$version = (& $exe --version 2>$null | Out-String).Trim()
if ($failed -eq 0) {
    Send-Result -Status ok -Key 'repair.winget_repaired' -Arguments @($version)
}
else {
    Send-Result -Status warning -Key 'repair.winget_partial' -Arguments @([string]$failed)
}
