# Quick health check for the dashboard: antivirus, drive space, disk health, startup programs, winget.
# Checks: av, disk-<letter>, pd-<n>, startup (Args[0] = enabled count), winget.
param()
. "$PSScriptRoot/../common.ps1"

# More enabled startup entries than this gives a warning.
$StartupLimit = 10

$script:errors = 0
$script:warnings = 0
function Add-Check([string]$Id, [string]$Status, [string]$Key, [string[]]$Arguments = @()) {
    if ($Status -eq 'error') { $script:errors++ }
    if ($Status -eq 'warning') { $script:warnings++ }
    Send-Check -Id $Id -Status $Status -Key $Key -Arguments $Arguments
}

# Antivirus: a product is on when bit 0x1000 of productState is set.
Send-Progress -Key 'health.step_av' -Percent 0
try {
    $products = @(Get-CimInstance -Namespace 'root/SecurityCenter2' -ClassName AntiVirusProduct -ErrorAction Stop)
    $on = @($products | Where-Object { ([int]$_.productState -band 0x1000) -ne 0 })
    if ($on.Count -gt 0) {
        Add-Check 'av' 'ok' 'health.av_on' @((@($on | ForEach-Object { $_.displayName } | Select-Object -Unique)) -join ', ')
    } else {
        Add-Check 'av' 'error' 'health.av_off'
    }
} catch {
    Add-Check 'av' 'info' 'diag.av_unknown'
}

# Fixed volumes: below 10 % free is an error, below 20 % a warning.
Send-Progress -Key 'health.step_disks' -Percent 20
try {
    foreach ($v in Get-CimInstance -ClassName Win32_LogicalDisk -Filter 'DriveType=3' -ErrorAction Stop) {
        if (-not $v.Size) { continue }
        $pct = [math]::Floor($v.FreeSpace * 100 / $v.Size)
        $status = 'ok'
        if ($pct -lt 20) { $status = 'warning' }
        if ($pct -lt 10) { $status = 'error' }
        $id = 'disk-' + $v.DeviceID.TrimEnd(':').ToLower()
        Add-Check $id $status 'health.disk' @($v.DeviceID, $pct, ('{0:N1}' -f ($v.FreeSpace / 1GB)), ('{0:N1}' -f ($v.Size / 1GB)))
    }
} catch {
    Add-Check 'disk' 'info' 'health.read_failed' @('Win32_LogicalDisk', $_.Exception.Message)
}

# Physical disks by their health status.
Send-Progress -Key 'health.step_pd' -Percent 40
try {
    foreach ($d in Get-PhysicalDisk -ErrorAction Stop | Sort-Object { [int]$_.DeviceId }) {
        $health = "$($d.HealthStatus)"
        switch ($health) {
            'Healthy' { $status = 'ok'; $key = 'health.pd_ok' }
            'Warning' { $status = 'warning'; $key = 'health.pd_warning' }
            'Unhealthy' { $status = 'error'; $key = 'health.pd_error' }
            default { $status = 'info'; $key = 'health.pd_unknown' }
        }
        Add-Check "pd-$($d.DeviceId)" $status $key @($d.FriendlyName, $health)
    }
} catch {
    Add-Check 'pd' 'info' 'health.read_failed' @('Get-PhysicalDisk', $_.Exception.Message)
}

# Startup entries: Run keys and Startup folders, less those disabled in StartupApproved.
Send-Progress -Key 'health.step_startup' -Percent 60
try {
    $approvedBase = 'Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved'
    $sources = @(
        @('HKCU:\Software\Microsoft\Windows\CurrentVersion\Run', "HKCU:\$approvedBase\Run"),
        @('HKCU:\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run', "HKCU:\$approvedBase\Run32"),
        @('HKLM:\Software\Microsoft\Windows\CurrentVersion\Run', "HKLM:\$approvedBase\Run"),
        @('HKLM:\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run', "HKLM:\$approvedBase\Run32")
    )
    $enabled = 0
    foreach ($s in $sources) {
        try {
            foreach ($name in (Get-Item -Path $s[0] -ErrorAction Stop).GetValueNames()) {
                if ($name -and (Test-Approved $s[1] $name)) { $enabled++ }
            }
        } catch { }
    }
    $folders = @(
        @([Environment]::GetFolderPath('Startup'), "HKCU:\$approvedBase\StartupFolder"),
        @([Environment]::GetFolderPath('CommonStartup'), "HKLM:\$approvedBase\StartupFolder")
    )
    foreach ($f in $folders) {
        if (-not $f[0] -or -not (Test-Path -LiteralPath $f[0])) { continue }
        foreach ($file in Get-ChildItem -LiteralPath $f[0] -File -ErrorAction SilentlyContinue) {
            if ($file.Name -ne 'desktop.ini' -and (Test-Approved $f[1] $file.Name)) { $enabled++ }
        }
    }
    if ($enabled -gt $StartupLimit) {
        Add-Check 'startup' 'warning' 'health.startup_many' @($enabled, $StartupLimit)
    } else {
        Add-Check 'startup' 'ok' 'health.startup' @($enabled)
    }
} catch {
    Add-Check 'startup' 'info' 'health.read_failed' @('startup', $_.Exception.Message)
}

# winget: missing or failing is a warning.
Send-Progress -Key 'health.step_winget' -Percent 80
try {
    if (-not (Get-Command winget -ErrorAction SilentlyContinue)) {
        Add-Check 'winget' 'warning' 'health.winget_missing'
    } else {
        $version = "$(& winget --version 2>$null)".Trim()
        if ($LASTEXITCODE -eq 0 -and $version) {
            Add-Check 'winget' 'ok' 'health.winget_ok' @($version)
        } else {
            Add-Check 'winget' 'warning' 'health.winget_failed' @("$LASTEXITCODE")
        }
    }
} catch {
    Add-Check 'winget' 'warning' 'health.winget_failed' @($_.Exception.Message)
}

# Overall: the worst status seen.
if ($script:errors -gt 0) {
    Send-Result -Status 'error' -Key 'health.summary_issues' -Arguments @($script:errors, $script:warnings)
} elseif ($script:warnings -gt 0) {
    Send-Result -Status 'warning' -Key 'health.summary_issues' -Arguments @($script:errors, $script:warnings)
} else {
    Send-Result -Status 'ok' -Key 'health.summary_ok'
}
