# Hardware spec for the Hardware page and the client report, or a battery report.
# -Mode Spec (default): one check per row, id <group>-<n> (groups os, cpu, gpu, ram, disk, board, battery),
#   Args[0] = row title, Key + further args = detail. The first board row's title is the computer maker + model.
# -Mode Report: writes a powercfg battery report (.html in the temp folder), result Args[0] = its path.
param([string]$Mode = 'Spec')
. "$PSScriptRoot/../common.ps1"

if ($Mode -eq 'Report') {
    try {
        $path = Join-Path ([IO.Path]::GetTempPath()) ('battery-report-' + (Get-Date -Format 'yyyyMMdd-HHmmss') + '.html')
        & powercfg.exe /batteryreport /output "$path" | Out-Null
        if ($LASTEXITCODE -eq 0 -and (Test-Path -LiteralPath $path)) {
            Send-Result -Status 'ok' -Key 'hw.report_done' -Arguments @($path)
        } else {
            Send-Result -Status 'error' -Key 'hw.report_failed' -Arguments @("powercfg exit code $LASTEXITCODE")
        }
    } catch {
        Send-Result -Status 'error' -Key 'hw.report_failed' -Arguments @($_.Exception.Message)
    }
    return
}

# Battery full charge capacity below this share of its design capacity is a warning.
$WornBelow = 60

$script:rows = 0
$counts = @{}
$failed = @()
function Add-Row([string]$Group, [string]$Status, [string]$Key, [string[]]$Arguments) {
    $counts[$Group] = 1 + [int]$counts[$Group]
    $script:rows++
    Send-Check -Id "$Group-$($counts[$Group])" -Status $Status -Key $Key -Arguments $Arguments
}
function Format-GB($Bytes) { return ('{0:N0} GB' -f ($Bytes / 1GB)) }

try {
    $os = Get-CimInstance -ClassName Win32_OperatingSystem -ErrorAction Stop
    Add-Row 'os' 'ok' 'hw.os_detail' @($os.Caption, $os.Version, $os.OSArchitecture)
} catch { $failed += 'os' }

try {
    foreach ($cpu in Get-CimInstance -ClassName Win32_Processor -ErrorAction Stop) {
        Add-Row 'cpu' 'ok' 'hw.cpu_detail' @("$($cpu.Name)".Trim(), $cpu.NumberOfCores, $cpu.NumberOfLogicalProcessors, $cpu.MaxClockSpeed)
    }
} catch { $failed += 'cpu' }

try {
    foreach ($gpu in Get-CimInstance -ClassName Win32_VideoController -ErrorAction Stop) {
        Add-Row 'gpu' 'ok' 'hw.gpu_detail' @($gpu.Name, $gpu.DriverVersion)
    }
} catch { $failed += 'gpu' }

try {
    $modules = @(Get-CimInstance -ClassName Win32_PhysicalMemory -ErrorAction Stop)
    $bytes = ($modules | Measure-Object -Property Capacity -Sum).Sum
    if (-not $bytes) { $bytes = (Get-CimInstance -ClassName Win32_ComputerSystem -ErrorAction Stop).TotalPhysicalMemory }
    $speed = ($modules | Measure-Object -Property Speed -Maximum).Maximum
    Add-Row 'ram' 'ok' 'hw.ram_detail' @((Format-GB $bytes), $modules.Count, $speed)
} catch { $failed += 'ram' }

try {
    foreach ($disk in Get-PhysicalDisk -ErrorAction Stop | Sort-Object { [int]$_.DeviceId }) {
        Add-Row 'disk' 'ok' 'hw.disk_detail' @($disk.FriendlyName, (Format-GB $disk.Size), "$($disk.MediaType)", "$($disk.BusType)")
    }
} catch { $failed += 'disk' }

# First board row: computer maker + model (the client report shows it after the computer name).
try {
    $cs = Get-CimInstance -ClassName Win32_ComputerSystem -ErrorAction Stop
    $board = Get-CimInstance -ClassName Win32_BaseBoard -ErrorAction SilentlyContinue | Select-Object -First 1
    $bios = Get-CimInstance -ClassName Win32_BIOS -ErrorAction SilentlyContinue | Select-Object -First 1
    Add-Row 'board' 'ok' 'hw.board_detail' @("$($cs.Manufacturer) $($cs.Model)".Trim(), "$($board.Manufacturer) $($board.Product)".Trim(), "$($bios.SMBIOSBIOSVersion)")
} catch { $failed += 'board' }

# Batteries: wear from root/wmi capacities when readable; no battery, no rows.
try {
    $batteries = @(Get-CimInstance -ClassName Win32_Battery -ErrorAction Stop)
    $static = @()
    $full = @()
    if ($batteries.Count -gt 0) {
        try { $static = @(Get-CimInstance -Namespace 'root/wmi' -ClassName BatteryStaticData -ErrorAction Stop) } catch { }
        try { $full = @(Get-CimInstance -Namespace 'root/wmi' -ClassName BatteryFullChargedCapacity -ErrorAction Stop) } catch { }
    }
    for ($i = 0; $i -lt $batteries.Count; $i++) {
        $b = $batteries[$i]
        $design = 0
        $now = 0
        if ($i -lt $static.Count) {
            $design = [double]$static[$i].DesignedCapacity
            $match = $full | Where-Object { $_.InstanceName -eq $static[$i].InstanceName } | Select-Object -First 1
            if ($match) { $now = [double]$match.FullChargedCapacity }
        }
        if ($design -gt 0 -and $now -gt 0) {
            $pct = [math]::Round($now * 100 / $design)
            if ($pct -lt $WornBelow) {
                Add-Row 'battery' 'warning' 'hw.battery_worn' @($b.Name, $pct, $now, $design, $b.EstimatedChargeRemaining)
            } else {
                Add-Row 'battery' 'ok' 'hw.battery_detail' @($b.Name, $pct, $now, $design, $b.EstimatedChargeRemaining)
            }
        } else {
            Add-Row 'battery' 'ok' 'hw.battery_basic' @($b.Name, $b.EstimatedChargeRemaining)
        }
    }
} catch { $failed += 'battery' }

if ($script:rows -eq 0) {
    Send-Result -Status 'error' -Key 'hw.read_failed'
} elseif ($failed.Count -gt 0) {
    Send-Result -Status 'warning' -Key 'hw.partial' -Arguments @($script:rows, ($failed -join ', '))
} else {
    Send-Result -Status 'ok' -Key 'hw.done' -Arguments @($script:rows)
}
