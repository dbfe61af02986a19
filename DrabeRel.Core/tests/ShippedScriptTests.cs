/*
 * Parses every shipped .ps1 with PowerShell's own parser in a single pwsh process and fails on any
 * parse error. The file list goes in on standard input, which $input reads line by line. Each
 * error comes back as one line with the file, the line number and the message.
 */
using System.Diagnostics;

namespace DrabeRel.Core.Tests;

/// <summary>The scripts under content/scripts, checked with PowerShell's own parser.</summary>
public class ShippedScriptTests
{
    [Fact]
    public void Every_shipped_script_parses()
    {
        var scripts = Directory.GetFiles(TestPaths.Scripts, "*.ps1", SearchOption.AllDirectories);
        // Guards against a wrong or empty scripts folder passing with nothing to parse.
        Assert.Contains(scripts, s => s.EndsWith("system-health.ps1"));
        var start = new ProcessStartInfo(TestPaths.PowerShell) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-Command",
            "foreach ($f in $input) { $e = $null; [void][System.Management.Automation.Language.Parser]::ParseFile($f, [ref]$null, [ref]$e); foreach ($x in $e) { \"$f($($x.Extent.StartLineNumber)): $($x.Message)\" } }" })
        {
            start.ArgumentList.Add(arg);
        }
        start.RedirectStandardInput = true;

        using var pwsh = Process.Start(start)!;
        pwsh.StandardInput.Write(string.Join("\n", scripts));
        // Closing standard input ends $input, which lets pwsh finish.
        pwsh.StandardInput.Close();
        var errors = pwsh.StandardOutput.ReadToEnd() + pwsh.StandardError.ReadToEnd();
        pwsh.WaitForExit();

        Assert.Equal(0, pwsh.ExitCode);
        // Any output at all counts as a failure, since pwsh prints only errors.
        Assert.Equal(string.Empty, errors.Trim());
    }
}
