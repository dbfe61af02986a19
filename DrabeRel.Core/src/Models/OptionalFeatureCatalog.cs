/*
 * Models a catalog of Windows optional features: a schema version plus entries carrying an id, a
 * risk level defaulting to "safe", localized title and description, and feature names.
 */
namespace DrabeRel.Core.Models;

public sealed class FeatureCatalog
{
    public int SchemaVersion { get; set; } = 1;
    public List<FeatureDef> Features { get; set; } = [];
}

public sealed class FeatureDef
{
    public string Id { get; set; } = string.Empty;
    public string Risk { get; set; } = "safe";
    public LocalizedText Title { get; set; } = [];
    public LocalizedText Description { get; set; } = [];

    /// <summary>Windows optional feature names installed/removed via Enable/Disable-WindowsOptionalFeature.</summary>
    public List<string> Names { get; set; } = [];
}
