# Mode List: one check per connected adapter with its current DNS servers.
# Mode Set: applies a provider's DNS servers (or DHCP for Automatic) to one adapter or all.
param(
    [ValidateSet('List', 'Set')]
    [string]$Mode = 'List',
    [ValidateSet('Automatic', 'Cloudflare', 'Google', 'Quad9', 'AdGuard')]
    [string]$Provider = 'Automatic',
    [string]$Adapter = 'All'
)
. "$PSScriptRoot/../common.ps1"

$servers = @{
    Cloudflare = @('1.1.1.1', '1.0.0.1', '2606:4700:4700::1111', '2606:4700:4700::1001')
    Google     = @('8.8.8.8', '8.8.4.4', '2001:4860:4860::8888', '2001:4860:4860::8844')
    Quad9      = @('9.9.9.9', '149.112.112.112', '2620:fe::fe', '2620:fe::9')
    AdGuard    = @('94.140.14.14', '94.140.15.15', '2a10:50c0::ad1:ff', '2a10:50c0::ad2:ff')
}

# Current IPv4 and IPv6 DNS servers of an adapter, joined with ", ".
function Get-Servers([int]$Index) {
    $list = Get-DnsClientServerAddress -InterfaceIndex $Index -ErrorAction SilentlyContinue | ForEach-Object { $_.ServerAddresses }
    return (@($list) -join ', ')
}

try {
    $adapters = @(Get-NetAdapter | Where-Object { $_.Status -eq 'Up' })
}
catch {
    Send-Result -Status error -Key 'error.unexpected' -Arguments @($_.Exception.Message)
    exit 1
}

if ($Mode -eq 'List') {
    foreach ($a in $adapters) {
        Send-Check -Id "$($a.InterfaceIndex)" -Status info -Key 'dns.adapter' -Arguments @($a.Name) -Text (Get-Servers $a.InterfaceIndex)
    }
    if ($adapters.Count -eq 0) { Send-Result -Status warning -Key 'dns.no_adapter' }
    else { Send-Result -Status ok -Key 'dns.listed' -Arguments @("$($adapters.Count)") }
    exit 0
}

# Mode Set
if ($Adapter -ne 'All') {
    $adapters = @($adapters | Where-Object { "$($_.InterfaceIndex)" -eq $Adapter })
}
if ($adapters.Count -eq 0) {
    Send-Result -Status error -Key 'dns.no_adapter'
    exit 1
}

$failed = 0
foreach ($a in $adapters) {
    try {
        if ($Provider -eq 'Automatic') {
            Set-DnsClientServerAddress -InterfaceIndex $a.InterfaceIndex -ResetServerAddresses -ErrorAction Stop
            Send-Check -Id "$($a.InterfaceIndex)" -Status ok -Key 'dns.adapter_reset' -Arguments @($a.Name) -Text (Get-Servers $a.InterfaceIndex)
        }
        else {
            try {
                Set-DnsClientServerAddress -InterfaceIndex $a.InterfaceIndex -ServerAddresses $servers[$Provider] -ErrorAction Stop
            }
            catch {
                # An adapter without IPv6 may refuse the IPv6 servers: set the IPv4 ones alone.
                Set-DnsClientServerAddress -InterfaceIndex $a.InterfaceIndex -ServerAddresses ($servers[$Provider] | Where-Object { $_ -notmatch ':' }) -ErrorAction Stop
            }
            Send-Check -Id "$($a.InterfaceIndex)" -Status ok -Key 'dns.adapter_set' -Arguments @($a.Name, $Provider) -Text (Get-Servers $a.InterfaceIndex)
        }
    }
    catch {
        $failed++
        Send-Check -Id "$($a.InterfaceIndex)" -Status error -Key 'dns.adapter_failed' -Arguments @($a.Name, $_.Exception.Message)
    }
}

try { Clear-DnsClientCache } catch { }

$count = "$($adapters.Count)"
if ($Provider -eq 'Automatic') {
    if ($failed -eq 0) { Send-Result -Status ok -Key 'dns.reset_done' -Arguments @($count) }
    else { Send-Result -Status error -Key 'dns.reset_failed' -Arguments @("$failed", $count) }
}
else {
    if ($failed -eq 0) { Send-Result -Status ok -Key 'dns.set_done' -Arguments @($Provider, $count) }
    else { Send-Result -Status error -Key 'dns.set_failed' -Arguments @($Provider, "$failed", $count) }
}
