# Store apps from catalog/appx.json: Status (ok = none of the app's packages installed),
# Apply removes them, Revert reinstalls from the Microsoft Store through winget.
param(
    [ValidateSet('Status', 'Apply', 'Revert')][string]$Mode = 'Status',
    [string]$Ids = ''
)
. "$PSScriptRoot/../common.ps1"
$ErrorActionPreference = 'Stop'

$apps = @(Select-ById (Read-Catalog 'appx.json' 'appx.catalog_failed').Apps $Ids)
$admin = ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)

if ($Mode -eq 'Status') {
    foreach ($a in $apps) {
        try {
            # Read for the current user, which works without admin rights.
            $packages = @($a.Packages | Where-Object { $_ })
            $installed = @($packages | Where-Object { Get-AppxPackage -Name $_ }).Count
            if ($installed -eq 0) { Send-Check -Id $a.Id -Status ok -Key 'toggle.state_not_installed' }
            elseif ($installed -eq $packages.Count) { Send-Check -Id $a.Id -Status info -Key 'toggle.state_installed' }
            else { Send-Check -Id $a.Id -Status warning -Key 'toggle.state_partial' }
        } catch {
            Send-Check -Id $a.Id -Status error -Key 'appx.read_failed' -Arguments @($_.Exception.Message)
        }
    }
    Send-Result -Status ok -Key 'appx.status_done' -Arguments @("$($apps.Count)")
    exit 0
}

$failed = 0; $skipped = 0; $i = 0; $provisioned = $null
foreach ($a in $apps) {
    $i++
    Send-Progress -Key 'appx.progress' -Arguments @($a.Id) -Percent ([int](100 * ($i - 1) / $apps.Count))
    try {
        if ($Mode -eq 'Apply') {
            # Empty names are skipped: an empty -Name would match every package.
            foreach ($p in @($a.Packages | Where-Object { $_ })) {
                if ($admin) {
                    # Every user, plus the provisioned copy that new users would get.
                    Get-AppxPackage -AllUsers -Name $p | Remove-AppxPackage -AllUsers
                    if ($null -eq $provisioned) { $provisioned = @(Get-AppxProvisionedPackage -Online) }
                    $provisioned | Where-Object { $_.DisplayName -like $p } | Remove-AppxProvisionedPackage -Online | Out-Null
                } else {
                    # Without admin rights only the current user's copy can be removed.
                    Get-AppxPackage -Name $p | Remove-AppxPackage
                }
            }
            Send-Check -Id $a.Id -Status ok -Key 'appx.removed'
        } elseif (-not $a.StoreId) {
            $skipped++
            Send-Check -Id $a.Id -Status warning -Key 'appx.no_store_id'
        } else {
            & winget install --id $a.StoreId --source msstore --accept-package-agreements --accept-source-agreements --silent | Out-Null
            # -1978335189 (0x8A15002B): already installed, no upgrade to apply.
            if ($LASTEXITCODE -eq 0 -or $LASTEXITCODE -eq -1978335189) {
                Send-Check -Id $a.Id -Status ok -Key 'appx.reinstalled'
            } else {
                $failed++
                Send-Check -Id $a.Id -Status error -Key 'appx.winget_failed' -Arguments @("$LASTEXITCODE")
            }
        }
    } catch {
        $failed++
        Send-Check -Id $a.Id -Status error -Key 'appx.failed' -Arguments @($_.Exception.Message)
    }
}

Exit-IfFailed $failed $apps.Count 'appx.result_failed'
if ($skipped -gt 0) {
    Send-Result -Status warning -Key 'appx.result_skipped' -Arguments @("$skipped", "$($apps.Count)")
} else {
    Send-Result -Status ok -Key 'appx.result_ok' -Arguments @("$($apps.Count)")
}
