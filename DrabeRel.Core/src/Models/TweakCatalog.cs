using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrabeRel.Core.Models;

/// <summary>
/// Declarative tweak catalog: each entry is a PowerShell script (relative to the content's
/// scripts/ folder) with optional parameter combos. The engine runs the file with the resolved
/// parameters; presets group tweaks.
/// </summary>
public sealed class TweakCatalog
{
    public int SchemaVersion { get; set; } = 1;
    public List<TweakCategory> Categories { get; set; } = [];
    public List<TweakPreset> Presets { get; set; } = [];
    public List<TweakDef> Tweaks { get; set; } = [];
}

public sealed class TweakCategory
{
    public string Id { get; set; } = string.Empty;
    public LocalizedText Name { get; set; } = [];
}

public sealed class TweakPreset
{
    public string Id { get; set; } = string.Empty;
    public LocalizedText Name { get; set; } = [];
    public LocalizedText Description { get; set; } = [];
    /// <summary>
    /// Ids are tweak ids that the preset applies together.
    /// </summary>
    public List<string> Ids { get; set; } = [];
}

public sealed class TweakDef
{
    public string Id { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Same risk scale as the action catalog.
    /// </summary>
    public string Risk { get; set; } = "safe";
    public LocalizedText Title { get; set; } = [];
    public LocalizedText Description { get; set; } = [];

    /// <summary>Script path relative to the scripts folder, run by debloat/apply-tweak.ps1.</summary>
    public string? Script { get; set; }

    /// <summary>Undo script; when set, rollback runs it (with original params) instead of a generic reverse.</summary>
    public string? UndoScript { get; set; }

    /// <summary>
    /// Nullable; when null the tweak does not call for a restart.
    /// </summary>
    public string? NeedsRestart { get; set; }

    public bool RequiresAdmin { get; set; }

    /// <summary>
    /// Declarative changes applied in addition to, or instead of, Script. Each item carries its
    /// original value or state so the change can be reversed.
    /// </summary>
    public List<RegistryItem> Registry { get; set; } = [];

    public List<ServiceItem> Services { get; set; } = [];
    public List<ScheduledTaskItem> ScheduledTasks { get; set; } = [];

    /// <summary>
    /// Excluded from JSON and derived on each read. Admin is needed whenever a tweak touches a
    /// service, a scheduled task or any registry hive other than HKCU. A path without a hive prefix
    /// therefore also counts as needing admin.
    /// </summary>
    [JsonIgnore]
    public bool NeedsAdmin => RequiresAdmin || Services.Count > 0 || ScheduledTasks.Count > 0
        || Registry.Any(r => !r.Path.StartsWith("HKCU:", StringComparison.OrdinalIgnoreCase));
}

public sealed class RegistryItem
{
    /// <summary>Registry path in PowerShell format ("HKLM:\..." or "HKCU:\...").</summary>
    public string Path { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>"DWord", "QWord", "String" or "Delete".</summary>
    public string Type { get; set; } = "DWord";

    /// <summary>
    /// Raw JSON, so the value keeps whatever type the catalog gives it and Type decides how it is
    /// written. With Type "Delete" the value is removed instead. OriginalValue is what rollback
    /// restores.
    /// </summary>
    public JsonElement Value { get; set; }
    public JsonElement OriginalValue { get; set; }
}

public sealed class ServiceItem
{
    public string Name { get; set; } = string.Empty;
    public string StartupType { get; set; } = string.Empty;
    /// <summary>
    /// The startup type to put back on rollback; OriginalState plays the same role for tasks.
    /// </summary>
    public string OriginalType { get; set; } = string.Empty;
}

public sealed class ScheduledTaskItem
{
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string OriginalState { get; set; } = string.Empty;
}
