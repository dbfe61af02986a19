namespace DrabeRel.Core.Models;

/// <summary>
/// One appx-removal entry. <c>StoreId</c> may be null.
/// </summary>
public sealed class AppxDef
{
    public string Id { get; set; } = string.Empty;
    public LocalizedText Title { get; set; } = new();
    public LocalizedText Description { get; set; } = new();
    public string Risk { get; set; } = "safe";
    public string? StoreId { get; set; }
    public List<string> Packages { get; set; } = new();
}

/// <summary>The appx catalog: named tweak presets plus the per-app entries.</summary>
public sealed class AppxCatalog
{
    public int SchemaVersion { get; set; } = 1;
    public List<TweakPreset> Presets { get; set; } = new();
    public List<AppxDef> Apps { get; set; } = new();
}
