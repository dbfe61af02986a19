# Creates a System Restore point on the system drive, turning System Restore on first if needed.
# Windows creates at most one restore point per 24 hours unless the
# SystemRestorePointCreationFrequency value says otherwise; that case is reported, not forced.
param(
    [string]$Description = 'DrabeRel'
)

. "$PSScriptRoot/../common.ps1"

function Get-LastSequence {
    $last = Get-ComputerRestorePoint -ErrorAction SilentlyContinue | Sort-Object SequenceNumber | Select-Object -Last 1
    if ($last) { return [int64]$last.SequenceNumber }
    return [int64]-1
}

Send-Progress -Key 'repair.restorepoint_creating'

$drive = $env:SystemDrive + '\'
try {
    Enable-ComputerRestore -Drive $drive -ErrorAction Stop
}
catch {
    Send-Result -Status error -Key 'restore.enable_failed' -Arguments @($drive, $_.Exception.Message)
    exit 1
}

$before = Get-LastSequence
$warnings = $null
try {
    Checkpoint-Computer -Description $Description -RestorePointType MODIFY_SETTINGS -ErrorAction Stop -WarningAction SilentlyContinue -WarningVariable warnings
}
catch {
    Send-Result -Status error -Key 'restore.failed' -Arguments @($_.Exception.Message)
    exit 1
}

if ((Get-LastSequence) -gt $before) {
    Send-Result -Status ok -Key 'restore.created' -Arguments @($Description)
}
elseif ($warnings) {
    # Usually: one was already created in the last 24 hours.
    Send-Result -Status info -Key 'restore.skipped' -Arguments @([string]$warnings[0].Message)
}
else {
    Send-Result -Status error -Key 'restore.not_created'
    exit 1
}
