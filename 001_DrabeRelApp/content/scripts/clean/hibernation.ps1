# Turns hibernation off (deletes hiberfil.sys, also turns off Fast Startup) or back on.
param(
    [string]$Mode = 'Off'
)

. "$PSScriptRoot/../common.ps1"

$hiberfil = Join-Path $env:SystemDrive 'hiberfil.sys'

if ($Mode -eq 'On') {
    & powercfg.exe /hibernate on 2>&1 | ForEach-Object { [Console]::Out.WriteLine([string]$_) }
    if ($LASTEXITCODE -ne 0) {
        Send-Result -Status error -Key 'hibernate.failed' -Arguments @([string]$LASTEXITCODE)
        exit 1
    }
    Send-Result -Status ok -Key 'hibernate.on'
    exit 0
}

$size = 0
$file = Get-Item -LiteralPath $hiberfil -Force -ErrorAction SilentlyContinue
if ($file) { $size = $file.Length }

& powercfg.exe /hibernate off 2>&1 | ForEach-Object { [Console]::Out.WriteLine([string]$_) }
if ($LASTEXITCODE -ne 0) {
    Send-Result -Status error -Key 'hibernate.failed' -Arguments @([string]$LASTEXITCODE)
    exit 1
}
Send-Result -Status ok -Key 'hibernate.off' -Arguments @((Format-Size $size))
