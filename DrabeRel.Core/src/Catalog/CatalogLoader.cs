using System.Globalization;
using System.Text.Json;
using DrabeRel.Core.Models;

namespace DrabeRel.Core.Catalog;

/// <summary>
/// Reads the JSON catalogs and checks them against the rules the models state. A missing or
/// broken file throws; validation returns readable error strings instead.
/// </summary>
public static class CatalogLoader
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private static readonly string[] RegistryTypes = ["DWord", "QWord", "String", "Delete"];

    public static AppCatalog LoadApps(string path) => Load<AppCatalog>(path);
    public static ActionCatalog LoadActions(string path) => Load<ActionCatalog>(path);
    public static TweakCatalog LoadTweaks(string path) => Load<TweakCatalog>(path);
    public static FeatureCatalog LoadFeatures(string path) => Load<FeatureCatalog>(path);
    public static ToolsCatalog LoadTools(string path) => Load<ToolsCatalog>(path);
    public static AppxCatalog LoadAppx(string path) => Load<AppxCatalog>(path);

    private static T Load<T>(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options)
                ?? throw new InvalidDataException($"{Path.GetFileName(path)}: empty catalog");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)}: {ex.Message}", ex);
        }
    }

    /// <summary>Apps and actions: ids, categories, sources, sections, risks and script files.</summary>
    public static IEnumerable<string> Validate(AppCatalog apps, ActionCatalog actions, string scriptsRoot)
    {
        var errors = Duplicates("app", apps.Apps.Select(a => a.Id)).ToList();
        var categories = apps.Categories.Select(c => c.Id).ToHashSet();
        foreach (var app in apps.Apps)
        {
            if (!categories.Contains(app.Category))
                errors.Add($"app {app.Id}: unknown category '{app.Category}'");
            if (!app.HasSource)
                errors.Add($"app {app.Id}: no install source");
            errors.AddRange(MissingScript($"app {app.Id}", app.Script, scriptsRoot));
        }

        errors.AddRange(Duplicates("action", actions.Actions.Select(a => a.Id)));
        foreach (var action in actions.Actions)
        {
            if (!ActionDef.Sections.Contains(action.Section))
                errors.Add($"action {action.Id}: unknown section '{action.Section}'");
            errors.AddRange(BadRisk($"action {action.Id}", action.Risk));
            errors.AddRange(MissingScript($"action {action.Id}", action.Script, scriptsRoot, required: true));
        }
        return errors;
    }

    /// <summary>Tweaks: ids, categories, risks, scripts, preset ids and registry item types.</summary>
    public static IEnumerable<string> ValidateTweaks(TweakCatalog tweaks, string scriptsRoot)
    {
        var errors = Duplicates("tweak", tweaks.Tweaks.Select(t => t.Id)).ToList();
        var categories = tweaks.Categories.Select(c => c.Id).ToHashSet();
        foreach (var tweak in tweaks.Tweaks)
        {
            if (!categories.Contains(tweak.Category))
                errors.Add($"tweak {tweak.Id}: unknown category '{tweak.Category}'");
            errors.AddRange(BadRisk($"tweak {tweak.Id}", tweak.Risk));
            errors.AddRange(MissingScript($"tweak {tweak.Id}", tweak.Script, scriptsRoot));
            errors.AddRange(MissingScript($"tweak {tweak.Id}", tweak.UndoScript, scriptsRoot));
            errors.AddRange(tweak.Registry.Where(r => !RegistryTypes.Contains(r.Type))
                .Select(r => $"tweak {tweak.Id}: registry type '{r.Type}' is not one of {string.Join(", ", RegistryTypes)}"));
        }
        errors.AddRange(UnknownPresetIds("tweak", tweaks.Presets, tweaks.Tweaks.Select(t => t.Id)));
        return errors;
    }

    /// <summary>Features: ids, risks and at least one feature name each.</summary>
    public static IEnumerable<string> ValidateFeatures(FeatureCatalog features)
    {
        var errors = Duplicates("feature", features.Features.Select(f => f.Id)).ToList();
        foreach (var feature in features.Features)
        {
            errors.AddRange(BadRisk($"feature {feature.Id}", feature.Risk));
            if (feature.Names.Count == 0)
                errors.Add($"feature {feature.Id}: no feature names");
        }
        return errors;
    }

    /// <summary>Panels: ids, a Target or Uri each, and a hex Glyph.</summary>
    public static IEnumerable<string> ValidateTools(ToolsCatalog tools)
    {
        var errors = Duplicates("panel", tools.Panels.Select(p => p.Id)).ToList();
        foreach (var panel in tools.Panels)
        {
            if (string.IsNullOrWhiteSpace(panel.Target) && string.IsNullOrWhiteSpace(panel.Uri))
                errors.Add($"panel {panel.Id}: neither target nor uri");
            if (panel.Glyph is not null && !int.TryParse(panel.Glyph, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _))
                errors.Add($"panel {panel.Id}: glyph '{panel.Glyph}' is not hex");
        }
        return errors;
    }

    /// <summary>Appx: ids, risks and preset ids.</summary>
    public static IEnumerable<string> ValidateAppx(AppxCatalog appx)
    {
        var errors = Duplicates("appx app", appx.Apps.Select(a => a.Id)).ToList();
        foreach (var app in appx.Apps)
        {
            errors.AddRange(BadRisk($"appx app {app.Id}", app.Risk));
        }
        errors.AddRange(UnknownPresetIds("appx app", appx.Presets, appx.Apps.Select(a => a.Id)));
        return errors;
    }

    private static IEnumerable<string> Duplicates(string kind, IEnumerable<string> ids)
        => ids.GroupBy(id => id).Where(g => g.Count() > 1).Select(g => $"{kind} {g.Key}: duplicate id");

    private static IEnumerable<string> BadRisk(string owner, string risk)
    {
        if (!ActionDef.RiskLevels.Contains(risk))
            yield return $"{owner}: unknown risk '{risk}'";
    }

    private static IEnumerable<string> MissingScript(string owner, string? script, string scriptsRoot, bool required = false)
    {
        if (string.IsNullOrWhiteSpace(script))
        {
            if (required)
                yield return $"{owner}: no script";
            yield break;
        }
        var root = Path.GetFullPath(scriptsRoot) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, script));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            yield return $"{owner}: script '{script}' is not a file under the scripts folder";
    }

    private static IEnumerable<string> UnknownPresetIds(string kind, IEnumerable<TweakPreset> presets, IEnumerable<string> ids)
    {
        var known = ids.ToHashSet();
        return presets.SelectMany(p => p.Ids.Where(id => !known.Contains(id))
            .Select(id => $"preset {p.Id}: unknown {kind} '{id}'"));
    }
}
