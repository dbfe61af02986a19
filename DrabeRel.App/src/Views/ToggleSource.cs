using DrabeRel.Core.Models;
using DrabeRel.Core.Scripting;

namespace DrabeRel.App.Views;

/// <summary>
/// One item of a generic toggle page (Tweaks / Debloat / Features / Startup):
/// many bundled toggles -> checklist -> declarative script run.
/// </summary>
public sealed record ToggleItem(
    string Id, string Title, string Description, string Risk, string? Category, bool NeedsAdmin, string? Note, bool CanRevert = true);

/// <summary>
/// Describes one toggle page; the page turns Items, Presets and Categories into a checklist run
/// through the declarative Script.
/// </summary>
public sealed class ToggleSource
{
    /// <summary>Page id the items come from (e.g. "tweaks").</summary>
    public required string Page { get; init; }

    /// <summary>Bundled script the page runs (e.g. "debloat/apply-tweak.ps1").</summary>
    public required string Script { get; init; }

    public IReadOnlyList<ToggleItem> Items { get; init; } = [];

    /// <summary>Declarative modes per direction.</summary>
    public string OnMode { get; init; } = "Apply";
    /// <summary>
    /// Mode names used for the checked and unchecked directions when the script runs.
    /// </summary>
    public string OffMode { get; init; } = "Revert";

    /// <summary>Offer a restore point before applying.</summary>
    public bool OfferRestorePoint { get; init; }

    /// <summary>Localisation keys for the action buttons and banner states.</summary>
    public string OnLabelKey { get; init; } = "toggle.apply";
    /// <summary>
    /// Keys are looked up for translation, so each must exist in the language files.
    /// </summary>
    public string OffLabelKey { get; init; } = "toggle.revert";
    public string StateOnKey { get; init; } = "toggle.state_applied";
    public string StateOffKey { get; init; } = "toggle.state_not_applied";

    /// <summary>Ready-made states the page shows as quick buttons (e.g. Gaming).</summary>
    public IReadOnlyList<TweakPreset> Presets { get; init; } = [];

    /// <summary>(Key, label) category tabs.</summary>
    public IReadOnlyList<(string Key, string Label)> Categories { get; init; } = [];

    /// <summary>Optional mapping from a script check to a toggle item.</summary>
    public Func<CheckItem, ToggleItem>? ItemFromCheck { get; init; }
}
