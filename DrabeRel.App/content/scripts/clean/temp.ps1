# Cleans a temp folder: the user's (%TEMP%) or Windows' (%windir%\Temp).
# -Mode Preview only counts and sizes what would be removed; -Mode Clean deletes what it can
# and skips files in use.
param(
    [string]$Target = 'User',
    [string]$Mode = 'Clean'
)

. "$PSScriptRoot/../common.ps1"

if ($Target -eq 'Windows') { $folder = Join-Path $env:windir 'Temp' } else { $folder = $env:TEMP }

if (-not $folder -or -not (Test-Path -LiteralPath $folder)) {
    Send-Result -Status error -Key 'clean.folder_missing' -Arguments @([string]$folder)
    exit 1
}

Send-Progress -Key 'clean.scanning' -Arguments @($folder)
$files = @(Get-ChildItem -LiteralPath $folder -Recurse -Force -File -ErrorAction SilentlyContinue)
$total = 0
foreach ($file in $files) { $total += $file.Length }

if ($files.Count -eq 0) {
    Send-Result -Status ok -Key 'clean.nothing' -Arguments @($folder)
    exit 0
}

if ($Mode -eq 'Preview') {
    Send-Result -Status info -Key 'clean.preview' -Arguments @([string]$files.Count, (Format-Size $total), $folder)
    exit 0
}

$removed = 0
$skipped = 0
$freed = 0
$index = 0
foreach ($file in $files) {
    $index++
    if ($index % 200 -eq 0) {
        Send-Progress -Key 'clean.removing' -Arguments @([string]$index, [string]$files.Count) -Percent ([int]($index * 100 / $files.Count))
    }
    try {
        $size = $file.Length
        Remove-Item -LiteralPath $file.FullName -Force -ErrorAction Stop
        $removed++
        $freed += $size
    }
    catch {
        # In use or access denied: leave it.
        $skipped++
    }
}

# Empty folders left behind, deepest first; ones still in use stay.
$dirs = @(Get-ChildItem -LiteralPath $folder -Recurse -Force -Directory -ErrorAction SilentlyContinue |
    Sort-Object { $_.FullName.Length } -Descending)
foreach ($dir in $dirs) {
    try {
        if (-not (Get-ChildItem -LiteralPath $dir.FullName -Force -ErrorAction Stop | Select-Object -First 1)) {
            Remove-Item -LiteralPath $dir.FullName -Force -ErrorAction Stop
        }
    }
    catch { }
}

Send-Result -Status ok -Key 'clean.done' -Arguments @((Format-Size $freed), [string]$removed, [string]$skipped)
