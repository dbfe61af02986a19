/*
 * Drives ScriptRunner through a real pwsh process. Each test writes a probe script into a fresh
 * root beside a copy of the shipped common.ps1, so the probe's Send-Progress, Send-Check and
 * Send-Result calls go through the same helper the shipped scripts use. Collect gathers what the
 * runner reports through IProgress, so results can be checked after the run. The tests cover
 * splitting structured messages from plain output, the exit-code fallback when no result is sent,
 * a missing script, and cancelling one of two concurrent runs.
 */
using DrabeRel.Core.Scripting;

namespace DrabeRel.Core.Tests;

/// <summary>Records what a run reports, for the tests of the runner and the update download.</summary>
internal sealed class Collect<T> : IProgress<T>
{
    public List<T> Items { get; } = [];
    public void Report(T value)
    {
        // Reports can arrive from other threads, so adds are serialized on the list itself.
        lock (Items)
        {
            Items.Add(value);
        }
    }
}

/// <summary>ScriptRunner through real PowerShell, with probe scripts that use the shipped helper.</summary>
public class ScriptRunnerTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own root.
    /// </summary>
    private readonly string _root = TestPaths.NewTempFolder();

    private ScriptRunner NewRunner(string probe)
    {
        // The probe sits in test/ and dot-sources ../common.ps1, so the helper has to be at the
        // root.
        File.Copy(Path.Combine(TestPaths.Scripts, "common.ps1"), Path.Combine(_root, "common.ps1"));
        Directory.CreateDirectory(Path.Combine(_root, "test"));
        File.WriteAllText(Path.Combine(_root, "test", "probe.ps1"), probe);
        return new ScriptRunner(_root, TestPaths.PowerShell);
    }

    [Fact]
    public async Task Messages_args_and_raw_output_come_back_apart()
    {
        // The probe exits with 5 after Send-Result, and the expected Warning shows that a sent
        // result decides the status over the exit code.
        var runner = NewRunner("""
            param([string]$Name, [string]$Count)
            . "$PSScriptRoot/../common.ps1"
            Send-Progress -Key 'probe.step' -Arguments @($Name) -Percent 40
            Write-Output "plain line"
            [Console]::Error.WriteLine("problem line")
            Send-Check -Id 'c-1' -Status 'warning' -Key 'probe.check' -Arguments @($Count) -Text 'çà'
            Send-Check -Id 'c-2' -Status 'ok' -Key 'probe.fine'
            Send-Result -Status 'warning' -Key 'probe.done' -Arguments @($Name, $Count)
            exit 5
            """);
        var progress = new Collect<ScriptMessage>();
        var output = new Collect<string>();

        var result = await runner.RunAsync("test/probe.ps1",
            new Dictionary<string, string> { ["Name"] = "two words", ["Count"] = "7" }, progress, output);

        Assert.Equal(ScriptStatus.Warning, result.Status);
        Assert.Equal("probe.done", result.Key);
        Assert.Equal(["two words", "7"], result.Args);
        // Only progress messages reach the progress reporter, while checks end up in result.Checks
        // and the result message in the result itself.
        var message = Assert.Single(progress.Items);
        Assert.Equal(("progress", "probe.step", 40, "two words"), (message.Type, message.Key, message.Percent, message.Args.Single()));
        Assert.Equal(["c-1", "c-2"], result.Checks.Select(c => c.Id));
        Assert.Equal(("warning", "probe.check", "7", "çà"), (result.Checks[0].Status, result.Checks[0].Key, result.Checks[0].Args.Single(), result.Checks[0].Text));
        Assert.Empty(result.Checks[1].Args);
        // Lines from both stdout and stderr reach the output reporter, but lines starting with the
        // marker are kept out.
        Assert.Contains("plain line", output.Items);
        Assert.Contains("problem line", output.Items);
        Assert.DoesNotContain(output.Items, line => line.StartsWith(ScriptRunner.Marker));
        Assert.True(result.Duration > TimeSpan.Zero);
    }

    /// <summary>
    /// With no Send-Result, exit 0 gives script.done with no args and a non-zero exit gives
    /// script.exit_code with the code as its argument. An uncaught throw is expected to surface as
    /// exit code 1.
    /// </summary>
    [Theory]
    [InlineData("exit 0", ScriptStatus.Ok, "script.done", new string[0])]
    [InlineData("exit 3", ScriptStatus.Error, "script.exit_code", new[] { "3" })]
    [InlineData("throw 'boom'", ScriptStatus.Error, "script.exit_code", new[] { "1" })]
    public async Task Without_a_result_the_exit_code_decides(string body, ScriptStatus status, string key, string[] args)
    {
        var runner = NewRunner(". \"$PSScriptRoot/../common.ps1\"\n" + body);

        // Null args and no reporters are accepted.
        var result = await runner.RunAsync("test/probe.ps1", null);

        Assert.Equal((status, key), (result.Status, result.Key));
        Assert.Equal(args, result.Args);
    }

    [Fact]
    public async Task A_missing_script_is_an_error()
    {
        var runner = NewRunner("exit 0");

        var result = await runner.RunAsync("test/absent.ps1", null);

        Assert.Equal((ScriptStatus.Error, "script.not_found"), (result.Status, result.Key));
        // The relative path, as given, becomes the single argument.
        Assert.Equal("test/absent.ps1", result.Args.Single());
    }

    [Fact]
    public async Task Cancelling_kills_the_script_and_gives_cancelled()
    {
        var runner = NewRunner("""
            . "$PSScriptRoot/../common.ps1"
            Send-Progress -Key 'probe.waiting'
            Start-Sleep -Seconds 60
            Send-Result -Status 'ok' -Key 'probe.late'
            """);
        using var first = new CancellationTokenSource();
        using var second = new CancellationTokenSource();
        // Counts progress messages across both runs. Each probe sends one, so the second message
        // means both processes are running.
        var started = 0;
        var bothStarted = new TaskCompletionSource();
        var progress = new Progress<ScriptMessage>(_ =>
        {
            if (Interlocked.Increment(ref started) == 2)
            {
                bothStarted.TrySetResult();
            }
        });

        // Two runs on one runner at the same time, each with its own token.
        var firstRun = runner.RunAsync("test/probe.ps1", null, progress, null, first.Token);
        var secondRun = runner.RunAsync("test/probe.ps1", null, progress, null, second.Token);
        // Waits for both probes' first messages, with a timeout so a hang fails the test instead
        // of blocking it.
        await bothStarted.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.True(runner.IsRunning);
        first.Cancel();
        // The probe sleeps 60 seconds but the wait allows only 20, so finishing in time shows the
        // process was stopped rather than left to end.
        var result = await firstRun.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal((ScriptStatus.Cancelled, "script.cancelled"), (result.Status, result.Key));
        // IsRunning stays true while any run is live and turns false only after the last one ends.
        Assert.True(runner.IsRunning, "the second run is still under way");
        second.Cancel();
        await secondRun.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.False(runner.IsRunning);
    }
}
