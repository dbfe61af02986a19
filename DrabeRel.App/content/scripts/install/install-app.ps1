# Installs one app from the first source that works: winget, then Chocolatey, then a verified
# direct download. Called by InstallPage.BuildRequest; every source is optional.
param(
    [string]$Name = '',
    [string]$Winget = '',
    [string]$WingetSource = '',
    [string]$Choco = '',
    [string]$Url = '',
    [string]$Sha256 = '',
    [string]$SilentArgs = ''
)
. "$PSScriptRoot/../common.ps1"

$done = $false       # an install succeeded
$doneKey = 'install.done'
$doneSource = ''
$tried = $false      # at least one source was available
$mismatch = $false   # the direct download failed its SHA-256 check

# 1. winget
if ($Winget -and (Get-Command winget -ErrorAction SilentlyContinue)) {
    $tried = $true
    $source = 'winget'
    if ($WingetSource) { $source = $WingetSource }
    $label = 'winget'
    if ($source -eq 'msstore') { $label = 'Microsoft Store' }
    Send-Progress -Key 'install.trying' -Arguments @($Name, $label)
    & winget install --id $Winget -e --source $source --accept-package-agreements --accept-source-agreements --silent --disable-interactivity | Write-Raw
    $code = $LASTEXITCODE
    # 0x8A150109: installed, a restart finishes it.
    if ($code -eq 0 -or $code -eq -1978334967) {
        $done = $true; $doneSource = $label
    }
    # 0x8A15002B no applicable update, 0x8A150061 / 0x8A15010D already installed.
    elseif (@(-1978335189, -1978335135, -1978334963) -contains $code) {
        $done = $true; $doneSource = $label; $doneKey = 'install.already_installed'
    }
    else {
        Send-Progress -Key 'install.source_failed' -Arguments @($Name, $label, ('0x{0:X8}' -f $code))
    }
}

# 2. Chocolatey
if (-not $done -and $Choco -and (Get-Command choco -ErrorAction SilentlyContinue)) {
    $tried = $true
    Send-Progress -Key 'install.trying' -Arguments @($Name, 'Chocolatey')
    & choco install $Choco -y --no-progress | Write-Raw
    $code = $LASTEXITCODE
    if (@(0, 1641, 3010) -contains $code) {
        $done = $true; $doneSource = 'Chocolatey'
    }
    else {
        Send-Progress -Key 'install.source_failed' -Arguments @($Name, 'Chocolatey', "$code")
    }
}

# 3. Direct download (https only), run only when its SHA-256 matches.
if (-not $done -and $Url) {
    $tried = $true
    if ($Url -notmatch '^https://') {
        Send-Progress -Key 'install.not_https' -Arguments @($Name)
    }
    else {
        $file = $null
        try {
            $uri = [Uri]$Url
            $ext = [IO.Path]::GetExtension($uri.AbsolutePath)
            if (-not $ext) { $ext = '.exe' }
            $file = Join-Path $env:TEMP ('drabe-' + [guid]::NewGuid().ToString('N') + $ext)
            Send-Progress -Key 'install.downloading' -Arguments @($Name, $uri.Host)
            [Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12
            $ProgressPreference = 'SilentlyContinue'
            Invoke-WebRequest -Uri $Url -OutFile $file -UseBasicParsing -ErrorAction Stop
            $hash = (Get-FileHash -LiteralPath $file -Algorithm SHA256).Hash
            # -ne compares case-insensitively.
            if (-not $Sha256 -or $hash -ne $Sha256.Trim()) {
                $mismatch = $true
                [Console]::Out.WriteLine("SHA256 expected: $Sha256")
                [Console]::Out.WriteLine("SHA256 actual:   $hash")
            }
            else {
                Send-Progress -Key 'install.running_installer' -Arguments @($Name)
                if ($ext -eq '.msi') {
                    $p = Start-Process -FilePath 'msiexec.exe' -ArgumentList ("/i `"$file`" " + $SilentArgs) -PassThru
                }
                elseif ($SilentArgs) {
                    $p = Start-Process -FilePath $file -ArgumentList $SilentArgs -PassThru
                }
                else {
                    $p = Start-Process -FilePath $file -PassThru
                }
                $null = $p.Handle   # keeps ExitCode readable after the process ends
                $p.WaitForExit()
                if (@(0, 1641, 3010) -contains $p.ExitCode) {
                    $done = $true; $doneSource = $uri.Host
                }
                else {
                    Send-Progress -Key 'install.source_failed' -Arguments @($Name, $uri.Host, "$($p.ExitCode)")
                }
            }
        }
        catch {
            Send-Progress -Key 'install.direct_failed' -Arguments @($Name, $_.Exception.Message)
        }
        finally {
            if ($file) { Remove-Item -LiteralPath $file -Force -ErrorAction SilentlyContinue }
        }
    }
}

if ($done) { Send-Result -Status ok -Key $doneKey -Arguments @($Name, $doneSource) }
elseif ($mismatch) { Send-Result -Status error -Key 'install.hash_mismatch' -Arguments @($Name) }
elseif ($tried) { Send-Result -Status error -Key 'install.all_failed' -Arguments @($Name) }
else { Send-Result -Status error -Key 'install.no_source' -Arguments @($Name) }
