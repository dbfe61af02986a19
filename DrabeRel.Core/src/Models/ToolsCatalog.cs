namespace DrabeRel.Core.Models;

/// <summary>
/// One Tools-section entry. <c>Target</c> says where it points; <c>Uri</c> and <c>Args</c>
/// are optional.
/// </summary>
public sealed class PanelDef
{
    public string Id { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public LocalizedText Title { get; set; } = new();
    public string? Uri { get; set; }
    public string? Args { get; set; }
    public bool Quick { get; set; }
    public string? Glyph { get; set; }
    public string? Feature { get; set; }
}

/// <summary>The Tools catalog: the panels offered in the Tools section.</summary>
public sealed class ToolsCatalog
{
    public int SchemaVersion { get; set; } = 1;
    public List<PanelDef> Panels { get; set; } = new();
}
