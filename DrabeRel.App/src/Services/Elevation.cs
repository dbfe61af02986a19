using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Windows;

namespace DrabeRel.App.Services;

/// <summary>Administrator check and relaunch. Some operations need it, and elevating must not lose navigation or the apps already selected.</summary>
public static class Elevation
{
    /// <summary>True when the current process has administrator rights.</summary>
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Relaunches elevated with the context carried on the command line
    /// (<c>--page</c>, <c>--select</c>, <c>--preset</c>) and exits the current process.
    /// Returns false if the user cancels the UAC prompt — the current window stays open.
    /// </summary>
    public static bool RestartElevated(
        string? page = null,
        IEnumerable<string>? selectedApps = null,
        string? preset = null)
    {
        var exe = Environment.ProcessPath;
        // ProcessPath can be null; this returns false just as a declined prompt does, and the
        // window stays open.
        if (exe is null)
        {
            return false;
        }

        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            Verb = "runas",
        };

        if (page is not null)
        {
            start.ArgumentList.Add("--page");
            start.ArgumentList.Add(page);
        }

        var selected = selectedApps?.ToList();
        // An empty selection adds no --select, so the new process does not get an empty value to
        // parse.
        if (selected is { Count: > 0 })
        {
            start.ArgumentList.Add("--select");
            // Joined by commas, so app ids that contain a comma would be split apart by
            // StartupOptions.Parse.
            start.ArgumentList.Add(string.Join(",", selected));
        }

        if (preset is not null)
        {
            start.ArgumentList.Add("--preset");
            start.ArgumentList.Add(preset);
        }

        try
        {
            Process.Start(start);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED — declined the UAC prompt.
            return false;
        }

        // Shutdown runs only once Process.Start has returned, so a cancelled prompt leaves this
        // instance running.
        Application.Current.Shutdown();
        return true;
    }
}
