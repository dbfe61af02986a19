namespace DrabeRel.Core.Models;

/// <summary>
/// Declarative action catalog: each entry is a PowerShell script (relative to the content's
/// scripts/ folder) with optional parameter combos. The engine runs the file with the resolved args.
/// </summary>
public sealed class ActionCatalog
{
    public int SchemaVersion { get; set; } = 1;
    public List<ActionDef> Actions { get; set; } = [];
}

public sealed class ActionDef
{
    public string Id { get; set; } = string.Empty;
    public string Section { get; set; } = string.Empty;
    public LocalizedText Title { get; set; } = [];
    public LocalizedText Description { get; set; } = [];

    /// <summary>Script path relative to the scripts folder (e.g. "clean/temp.ps1").</summary>
    public string Script { get; set; } = string.Empty;

    public Dictionary<string, string> Args { get; set; } = [];
    public string Risk { get; set; } = "safe";
    public LocalizedText? Duration { get; set; }
    public LocalizedText? RunLabel { get; set; }
    public bool RequiresAdmin { get; set; }
    public bool Confirm { get; set; }
    public bool SuggestRestorePoint { get; set; }
    public ActionVariant? Preview { get; set; }
    public ActionVariant? Revert { get; set; }

    /// <summary>Args for a variant: the action's own args overridden by the variant's.</summary>
    public Dictionary<string, string> ArgsFor(ActionVariant? variant)
    {
        // Copies the action's args into a new case-insensitive dictionary, so merging never
        // changes Args. A variant key that differs only in case replaces the base key instead of
        // adding a duplicate parameter. This constructor throws if Args itself holds two keys that
        // differ only in case.
        var merged = new Dictionary<string, string>(Args, StringComparer.OrdinalIgnoreCase);
        if (variant is not null)
        {
            foreach (var (k, v) in variant.Args)
            {
                // The variant wins on conflict. Example: Args {Mode=quick}, Preview {mode=full,
                // WhatIf=1} gives {Mode=full, WhatIf=1}, keeping the key spelled as in Args.
                merged[k] = v;
            }
        }

        return merged;
    }

    /// <summary>
    /// Allowed values for Section; Risk is checked against RiskLevels, ordered from least to most
    /// risky.
    /// </summary>
    public static readonly string[] Sections = ["clean", "diagnose", "repair", "debloat"];

    public static readonly string[] RiskLevels = ["safe", "caution", "advanced"];
}

public sealed class ActionVariant
{
    public LocalizedText Label { get; set; } = [];
    public Dictionary<string, string> Args { get; set; } = [];
    public bool Confirm { get; set; }
}
