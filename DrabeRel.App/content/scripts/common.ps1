# Shared by every script (dot-source it: . "$PSScriptRoot/../common.ps1").
# Writes the messages that DrabeRel's ScriptRunner reads from standard output: one line each,
# "##drabe:" followed by one JSON object. Anything else a script prints is shown as raw output.
# Windows PowerShell 5.1-compatible.

try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false } catch { }

function Send-Message([hashtable]$Message) {
    [Console]::Out.WriteLine('##drabe:' + (ConvertTo-Json -InputObject $Message -Compress -Depth 4))
    [Console]::Out.Flush()
}

function New-Message([string]$Type, [string]$Key, [string[]]$Arguments, [string]$Text) {
    if ($null -eq $Arguments) { $Arguments = @() }
    $message = @{ type = $Type; key = $Key; args = @($Arguments) }
    if ($Text) { $message.text = $Text }
    return $message
}

# Progress: a key with its args, and a percent from 0 to 100 when known.
function Send-Progress([string]$Key, [string[]]$Arguments = @(), [int]$Percent = -1, [string]$Text) {
    $message = New-Message 'progress' $Key $Arguments $Text
    if ($Percent -ge 0) { $message.percent = $Percent }
    Send-Message $message
}

# One finding; Status is ok, info, warning or error.
function Send-Check([string]$Id, [string]$Status, [string]$Key, [string[]]$Arguments = @(), [string]$Text) {
    $message = New-Message 'check' $Key $Arguments $Text
    $message.id = $Id
    $message.status = $Status
    Send-Message $message
}

# The outcome; Status is ok, info, warning or error. Send it once, last.
function Send-Result([string]$Status, [string]$Key, [string[]]$Arguments = @(), [string]$Text) {
    $message = New-Message 'result' $Key $Arguments $Text
    $message.status = $Status
    Send-Message $message
}

# Prints a tool's output (piped in) as raw lines, leaving out spinner and progress-bar lines.
function Write-Raw {
    process {
        $line = "$_" -split "`r" | Where-Object { $_.Trim() } | Select-Object -Last 1
        if ($line -and $line.Trim() -notmatch '^[-\\|/]$' -and $line -notmatch '[\u2580-\u259F]') {
            [Console]::Out.WriteLine($line.TrimEnd())
        }
    }
}

# A catalog under content/catalog; when it can't be read, sends an error result with FailKey and exits.
function Read-Catalog([string]$File, [string]$FailKey) {
    try {
        return Get-Content -LiteralPath "$PSScriptRoot/../catalog/$File" -Raw -Encoding UTF8 -ErrorAction Stop | ConvertFrom-Json
    } catch {
        Send-Result -Status error -Key $FailKey -Arguments @($_.Exception.Message)
        exit 1
    }
}

# The items whose Id is in -Ids "a,b"; every item when it is empty.
function Select-ById($Items, [string]$Ids) {
    $want = @($Ids -split ',' | ForEach-Object { $_.Trim() } | Where-Object { $_ })
    return @($Items | Where-Object { $_ -and ($want.Count -eq 0 -or $want -contains $_.Id) })
}

# A Run key value or Startup folder file is disabled when its StartupApproved value's first byte
# is odd (0x03, as Windows' own Startup settings write it), enabled otherwise.
function Test-Approved([string]$Path, [string]$Name) {
    $value = $null
    try { $value = (Get-Item -LiteralPath $Path -ErrorAction Stop).GetValue($Name) } catch { }
    return -not ($value -is [byte[]] -and $value.Length -gt 0 -and ($value[0] % 2) -eq 1)
}

# When any of Total items failed: sends an error result with Key and the args "failed", "total",
# and exits.
function Exit-IfFailed([int]$Failed, [int]$Total, [string]$Key) {
    if ($Failed -gt 0) {
        Send-Result -Status error -Key $Key -Arguments @("$Failed", "$Total")
        exit 1
    }
}

# A size in bytes as "12 B", "1.5 KB", "3.2 GB"...
function Format-Size([double]$Bytes) {
    $units = @('B', 'KB', 'MB', 'GB', 'TB')
    $i = 0
    while ($Bytes -ge 1024 -and $i -lt $units.Count - 1) { $Bytes = $Bytes / 1024; $i++ }
    if ($i -eq 0) { return ('{0:0} {1}' -f $Bytes, $units[$i]) }
    return ('{0:0.0} {1}' -f $Bytes, $units[$i])
}
