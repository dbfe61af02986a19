using System.Diagnostics;
using System.IO;
using System.Net.Http;
using DrabeRel.Core.Updates;

namespace DrabeRel.App.Services;

/// <summary>Checks for a new release and installs it (app self-update).</summary>
public static class UpdateService
{
    /// <summary>Latest update, or null when up to date / unreachable.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            using var http = NewClient(TimeSpan.FromSeconds(8));
            return await UpdateChecker.CheckAsync(http, AppServices.Version);
        }
        catch { return null; /* offline or unconfigured — stay silent */ }
    }

    /// <summary>Self-update needs a non-elevated build running from a standalone exe.</summary>
    public static bool CanSelfUpdate =>
        !AppServices.IsElevated && Environment.ProcessPath is { } p
        && p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        && string.IsNullOrEmpty(typeof(UpdateService).Assembly.Location); // single-file bundle

    private const string OldSuffix = ".old";
    private const string PartialSuffix = ".update";

    /// <summary>Deletes the .old exe left behind by the previous self-update.</summary>
    public static Task CleanUpAsync() => Task.Run(() =>
    {
        // Only builds that could have self-updated leave these leftovers.
        if (!CanSelfUpdate)
            return;
        // Each leftover gets up to 15 tries, 400 ms apart, while the previous process may still
        // hold the file.
        foreach (var leftover in new[] { Environment.ProcessPath + OldSuffix, Environment.ProcessPath + PartialSuffix })
            for (int attempt = 0; attempt < 15 && File.Exists(leftover); attempt++)
                try { File.Delete(leftover); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { Thread.Sleep(400); }
    });

    /// <summary>Downloads the release, swaps the exe and relaunches.</summary>
    public static async Task InstallAsync(UpdateInfo update, IProgress<double> progress, CancellationToken cancellationToken)
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("No process path.");
        var partial = exe + PartialSuffix;
        var old = exe + OldSuffix;

        // No client timeout; only the cancellation token stops the download.
        using (var http = NewClient(Timeout.InfiniteTimeSpan))
            await UpdateDownloader.DownloadAsync(http, update, partial, progress, cancellationToken);

        // Verify that the download really is the version we asked for.
        var version = FileVersionInfo.GetVersionInfo(partial).ProductVersion;
        // A file that is unreadable or reports another version is deleted and never swapped in.
        if (!UpdateChecker.TryParseVersion(version, out var parsed) || parsed != update.Version)
        {
            File.Delete(partial);
            throw new InvalidDataException($"Downloaded file is version {version}, expected {update.Version.ToString(3)}.");
        }

        TryDelete(old);
        // The running exe can be renamed but not overwritten, so it is moved aside before the new
        // file takes its name.
        Retry(() => File.Move(exe, old));
        try
        {
            // Move instead of copy: no stale .update file left behind after the relaunch.
            Retry(() => File.Move(partial, exe));
            // The new process is started before this one exits; the leftover .old file is removed
            // on its next start.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
        }
        catch
        {
            // On failure the new exe and partial are removed and the old exe is moved back, then
            // the error is rethrown.
            TryDelete(exe); // remove a half-written file so the rename-back succeeds
            TryDelete(partial);
            File.Move(old, exe);
            throw;
        }
    }

    /// <summary>
    /// Redirects are not followed, so a redirecting response is left to the caller.
    /// </summary>
    private static HttpClient NewClient(TimeSpan timeout) =>
        new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = timeout };

    /// <summary>Retries a file operation a few times.</summary>
    private static void Retry(Action action)
    {
        // Up to six attempts with delays of 250, 500, 750, 1000 and 1250 ms; the sixth failure
        // propagates.
        for (var attempt = 1; ; attempt++)
            try { action(); return; }
            catch (IOException) when (attempt < 6) { Thread.Sleep(250 * attempt); }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
