# Startup entries: Status lists them (ok = enabled, info = disabled); Enable and Disable switch
# them the way Windows' Startup settings do (StartupApproved values, task state, app task state).
param(
    [ValidateSet('Status', 'Enable', 'Disable')][string]$Mode = 'Status',
    [string]$Ids = ''
)
. "$PSScriptRoot/../common.ps1"
$ErrorActionPreference = 'Stop'

$approvedBase = 'Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved'
$appsBase = 'Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData'
$entries = New-Object System.Collections.ArrayList

# Ids go back through -Ids "a,b", so they carry no commas.
function Add-Entry($Location, $IdName, $Key, $Name, $Command, $Enabled, $Data) {
    $id = "$Location|$IdName".Replace(',', '_').Trim()
    [void]$entries.Add([pscustomobject]@{ Id = $id; Key = $Key; Name = "$Name"; Command = "$Command"; Enabled = $Enabled; Data = $Data })
}

# 12 bytes: 0x02 (enabled) or 0x03 (disabled), then at offset 4 the FILETIME of the change.
function Set-Approved($Path, $Name, [bool]$On) {
    $bytes = New-Object byte[] 12
    if ($On) { $bytes[0] = 2 } else {
        $bytes[0] = 3
        [BitConverter]::GetBytes([DateTime]::UtcNow.ToFileTimeUtc()).CopyTo($bytes, 4)
    }
    if (-not (Test-Path -LiteralPath $Path)) { New-Item -Path $Path -Force | Out-Null }
    New-ItemProperty -LiteralPath $Path -Name $Name -PropertyType Binary -Value $bytes -Force | Out-Null
}

# Run keys.
$runs = @(
    @('hkcu-run', 'startup.item_user', 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run', "HKCU:\$approvedBase\Run"),
    @('hkcu-run32', 'startup.item_user', 'HKCU:\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run', "HKCU:\$approvedBase\Run32"),
    @('hklm-run', 'startup.item_all_users', 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Run', "HKLM:\$approvedBase\Run"),
    @('hklm-run32', 'startup.item_all_users', 'HKLM:\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run', "HKLM:\$approvedBase\Run32")
)
foreach ($r in $runs) {
    try { $key = Get-Item -LiteralPath $r[2] } catch { continue }
    foreach ($name in $key.GetValueNames()) {
        if (-not $name) { continue }
        Add-Entry $r[0] $name $r[1] $name $key.GetValue($name) (Test-Approved $r[3] $name) @{ Approved = $r[3]; Value = $name }
    }
}

# Startup folders.
$folders = @(
    @('user-folder', 'startup.item_user', [Environment]::GetFolderPath('Startup'), "HKCU:\$approvedBase\StartupFolder"),
    @('common-folder', 'startup.item_all_users', [Environment]::GetFolderPath('CommonStartup'), "HKLM:\$approvedBase\StartupFolder")
)
foreach ($f in $folders) {
    if (-not $f[2] -or -not (Test-Path -LiteralPath $f[2])) { continue }
    foreach ($file in Get-ChildItem -LiteralPath $f[2] -File -ErrorAction SilentlyContinue) {
        if ($file.Name -eq 'desktop.ini') { continue }
        Add-Entry $f[0] $file.Name $f[1] $file.Name $file.FullName (Test-Approved $f[3] $file.Name) @{ Approved = $f[3]; Value = $file.Name }
    }
}

# Packaged apps' startup tasks: State 2 or 4 = enabled, 1 = disabled by the user.
try {
    $apps = [Microsoft.Win32.Registry]::CurrentUser.OpenSubKey($appsBase)
    if ($apps) {
        foreach ($package in $apps.GetSubKeyNames()) {
            $packageKey = $apps.OpenSubKey($package)
            if (-not $packageKey) { continue }
            foreach ($task in $packageKey.GetSubKeyNames()) {
                $taskKey = $packageKey.OpenSubKey($task)
                $state = $null
                if ($taskKey) { $state = $taskKey.GetValue('State') }
                if ($null -eq $state) { continue }
                $path = "HKCU:\$appsBase\$package\$task"
                Add-Entry 'app' "$package!$task" 'startup.item_app' ($package -split '_')[0] "$package!$task" ($state -eq 2 -or $state -eq 4) @{ Path = $path }
            }
        }
    }
} catch { }

# Scheduled tasks started at logon, outside Microsoft's own folder.
try {
    foreach ($t in Get-ScheduledTask) {
        if ($t.TaskPath -like '\Microsoft\*') { continue }
        if (-not ($t.Triggers | Where-Object { $_.CimClass.CimClassName -eq 'MSFT_TaskLogonTrigger' })) { continue }
        $command = ($t.Actions | ForEach-Object { "$($_.Execute) $($_.Arguments)".Trim() }) -join '; '
        Add-Entry 'task' "$($t.TaskPath)$($t.TaskName)" 'startup.item_task' $t.TaskName $command ("$($t.State)" -ne 'Disabled') @{ Task = $t }
    }
} catch { }

$selected = @(Select-ById $entries $Ids)

if ($Mode -eq 'Status') {
    foreach ($e in $selected) {
        $status = 'info'
        if ($e.Enabled) { $status = 'ok' }
        Send-Check -Id $e.Id -Status $status -Key $e.Key -Arguments @($e.Name) -Text $e.Command
    }
    Send-Result -Status ok -Key 'startup.status_done' -Arguments @("$($selected.Count)")
    exit 0
}

$on = $Mode -eq 'Enable'
$failed = 0
foreach ($e in $selected) {
    try {
        if ($e.Key -eq 'startup.item_task') {
            if ($on) { $e.Data.Task | Enable-ScheduledTask | Out-Null } else { $e.Data.Task | Disable-ScheduledTask | Out-Null }
        } elseif ($e.Key -eq 'startup.item_app') {
            $state = 1
            if ($on) { $state = 2 }
            Set-ItemProperty -LiteralPath $e.Data.Path -Name 'State' -Value $state
        } else {
            Set-Approved $e.Data.Approved $e.Data.Value $on
        }
        $doneKey = 'startup.disabled'
        if ($on) { $doneKey = 'startup.enabled' }
        Send-Check -Id $e.Id -Status ok -Key $doneKey
    } catch {
        $failed++
        Send-Check -Id $e.Id -Status error -Key 'startup.failed' -Arguments @($_.Exception.Message)
    }
}

Exit-IfFailed $failed $selected.Count 'startup.result_failed'
Send-Result -Status ok -Key 'startup.result_ok' -Arguments @("$($selected.Count)")
