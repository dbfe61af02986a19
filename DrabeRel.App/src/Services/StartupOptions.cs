/*
 * Reads the page, preset and app selection from the command line; each recognised flag takes the
 * argument after it as its value.
 */
using System;
using System.Collections.Generic;

namespace DrabeRel.App.Services;

/// <summary>Context carried on the command line after an elevated relaunch.</summary>
public sealed class StartupOptions
{
    public string? Page { get; private set; }

    public string? Preset { get; set; }

    public List<string> SelectedApps { get; } = new();

    /// <summary>Reads <c>--page</c>, <c>--preset</c> and <c>--select</c> (comma separated); other arguments are skipped.</summary>
    public static StartupOptions Parse(string[] args)
    {
        var options = new StartupOptions();
        // The loop stops one short of the end, so a flag in last position with no value is
        // skipped, and ++i below jumps past each value so it is never read as a flag.
        for (var i = 0; i < args.Length - 1; i++)
        {
            switch (args[i])
            {
                case "--page":
                    options.Page = args[++i];
                    break;
                case "--preset":
                    options.Preset = args[++i];
                    break;
                case "--select":
                    // Repeated --select flags add up: "a, b,,c" gives a, b and c.
                    options.SelectedApps.AddRange(
                        args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    break;
            }
        }

        return options;
    }
}
