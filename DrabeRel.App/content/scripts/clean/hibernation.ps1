# Turns hibernation off (deletes hiberfil.sys, also turns off Fast Startup) or back on.
param(
    [string]$Mode = 'Off'
)

. "$PSScriptRoot/../common.ps1"

$hiberfil = Join-Path $env:SystemDrive 'hiberfil.sys'

$on = $Mode -eq 'On'
$size = 0
if (-not $on) {
    $file = Get-Item -LiteralPath $hiberfil -Force -ErrorAction SilentlyContinue
    if ($file) { $size = $file.Length }
}

& powercfg.exe /hibernate $(if ($on) { 'on' } else { 'off' }) 2>&1 | Write-Raw
if ($LASTEXITCODE -ne 0) {
    Send-Result -Status error -Key 'hibernate.failed' -Arguments @([string]$LASTEXITCODE)
    exit 1
}
if ($on) { Send-Result -Status ok -Key 'hibernate.on' }
else { Send-Result -Status ok -Key 'hibernate.off' -Arguments @((Format-Size $size)) }
