# Lists (Mode List) or installs (Mode Upgrade) the updates winget has for installed apps.
param(
    [ValidateSet('List', 'Upgrade')]
    [string]$Mode = 'List'
)
. "$PSScriptRoot/../common.ps1"

if (-not (Get-Command winget -ErrorAction SilentlyContinue)) {
    Send-Result -Status error -Key 'upgrade.no_winget'
    exit 1
}

if ($Mode -eq 'List') {
    Send-Progress -Key 'upgrade.checking'
    & winget upgrade --accept-source-agreements | Write-Raw
    Send-Result -Status ok -Key 'upgrade.listed'
}
else {
    Send-Progress -Key 'upgrade.running'
    & winget upgrade --all --silent --accept-package-agreements --accept-source-agreements --disable-interactivity | Write-Raw
    $code = $LASTEXITCODE
    if ($code -eq 0) { Send-Result -Status ok -Key 'upgrade.done' }
    # 0x8A15002B: nothing to upgrade.
    elseif ($code -eq -1978335189) { Send-Result -Status ok -Key 'upgrade.up_to_date' }
    else { Send-Result -Status error -Key 'upgrade.failed' -Arguments @('0x{0:X8}' -f $code) }
}
