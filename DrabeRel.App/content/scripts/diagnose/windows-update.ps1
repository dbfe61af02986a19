# Counts pending software updates through the Windows Update Agent.
# Result: ok with Args[0] = count (wu.pending / wu.none), or error with the exception message.
param()
. "$PSScriptRoot/../common.ps1"

Send-Progress -Key 'wu.searching'
try {
    $session = New-Object -ComObject Microsoft.Update.Session
    $searcher = $session.CreateUpdateSearcher()
    $found = $searcher.Search("IsInstalled=0 and Type='Software' and IsHidden=0")
    $count = [int]$found.Updates.Count
    if ($count -gt 0) {
        Send-Result -Status 'ok' -Key 'wu.pending' -Arguments @($count)
    } else {
        Send-Result -Status 'ok' -Key 'wu.none' -Arguments @($count)
    }
} catch {
    Send-Result -Status 'error' -Key 'wu.failed' -Arguments @($_.Exception.Message)
}
