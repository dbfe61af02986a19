using DrabeRel.Core.Catalog;
using DrabeRel.Core.Models;

namespace DrabeRel.Core.Tests;

public class CatalogLoaderTests
{
    private readonly string _scripts = TestPaths.NewTempFolder();

    public CatalogLoaderTests()
    {
        Directory.CreateDirectory(Path.Combine(_scripts, "clean"));
        File.WriteAllText(Path.Combine(_scripts, "clean", "temp.ps1"), "exit 0");
    }

    [Fact]
    public void Loading_matches_names_without_case_and_throws_for_a_missing_or_broken_file()
    {
        var file = Path.Combine(_scripts, "tools.json");
        File.WriteAllText(file, """{ "PANELS": [ { "id": "task", "TARGET": "taskmgr.exe", "quick": true } ] }""");
        var panel = Assert.Single(CatalogLoader.LoadTools(file).Panels);
        Assert.Equal(("task", "taskmgr.exe", true), (panel.Id, panel.Target, panel.Quick));

        File.WriteAllText(file, """{ "panels": [ """);
        Assert.ThrowsAny<Exception>(() => CatalogLoader.LoadTools(file));
        Assert.ThrowsAny<IOException>(() => CatalogLoader.LoadActions(Path.Combine(_scripts, "absent.json")));
    }

    [Fact]
    public void Apps_and_actions_break_their_rules()
    {
        var apps = new AppCatalog
        {
            Categories = [new AppCategory { Id = "web" }],
            Apps =
            [
                new AppEntry { Id = "ok", Category = "web", Winget = "A.B" },
                new AppEntry { Id = "ok", Category = "web", Choco = "b" },
                new AppEntry { Id = "nocat", Category = "games", Winget = "C.D" },
                new AppEntry { Id = "nosource", Category = "web", Winget = "  " },
                new AppEntry { Id = "noscript", Category = "web", Script = "install/absent.ps1" },
            ],
        };
        var actions = new ActionCatalog
        {
            Actions =
            [
                new ActionDef { Id = "clean.temp", Section = "clean", Script = "clean/temp.ps1" },
                new ActionDef { Id = "bad.section", Section = "games", Script = "clean/temp.ps1" },
                new ActionDef { Id = "bad.risk", Section = "repair", Risk = "wild", Script = "clean/temp.ps1" },
                new ActionDef { Id = "outside", Section = "repair", Script = "../outside.ps1" },
            ],
        };
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(_scripts)!, "outside.ps1"), "exit 0");

        var errors = CatalogLoader.Validate(apps, actions, _scripts).ToList();

        Assert.Equal(7, errors.Count);
        Assert.Contains(errors, e => e.Contains("app ok") && e.Contains("duplicate"));
        Assert.Contains(errors, e => e.Contains("nocat") && e.Contains("games"));
        Assert.Contains(errors, e => e.Contains("nosource") && e.Contains("source"));
        Assert.Contains(errors, e => e.Contains("noscript") && e.Contains("install/absent.ps1"));
        Assert.Contains(errors, e => e.Contains("bad.section") && e.Contains("section"));
        Assert.Contains(errors, e => e.Contains("bad.risk") && e.Contains("wild"));
        Assert.DoesNotContain(errors, e => e.Contains("clean.temp"));
        Assert.Contains(errors, e => e.Contains("outside"));
    }

    [Fact]
    public void Tweaks_break_their_rules()
    {
        var tweaks = new TweakCatalog
        {
            Categories = [new TweakCategory { Id = "privacy" }],
            Presets = [new TweakPreset { Id = "basic", Ids = ["good", "ghost"] }],
            Tweaks =
            [
                new TweakDef { Id = "good", Category = "privacy", Script = "clean/temp.ps1", UndoScript = "clean/temp.ps1",
                    Registry = [new RegistryItem { Path = @"HKCU:\X", Name = "A", Type = "Delete" }] },
                new TweakDef { Id = "nocat", Category = "looks" },
                new TweakDef { Id = "risky", Category = "privacy", Risk = "extreme" },
                new TweakDef { Id = "undo", Category = "privacy", UndoScript = "debloat/absent.ps1" },
                new TweakDef { Id = "regtype", Category = "privacy", Registry = [new RegistryItem { Path = @"HKLM:\X", Name = "B", Type = "Binary" }] },
            ],
        };

        var errors = CatalogLoader.ValidateTweaks(tweaks, _scripts).ToList();

        Assert.Equal(5, errors.Count);
        Assert.Contains(errors, e => e.Contains("nocat") && e.Contains("looks"));
        Assert.Contains(errors, e => e.Contains("risky") && e.Contains("extreme"));
        Assert.Contains(errors, e => e.Contains("undo") && e.Contains("debloat/absent.ps1"));
        Assert.Contains(errors, e => e.Contains("regtype") && e.Contains("Binary"));
        Assert.Contains(errors, e => e.Contains("basic") && e.Contains("ghost"));
    }

    [Fact]
    public void Features_tools_and_appx_break_their_rules()
    {
        var features = new FeatureCatalog
        {
            Features =
            [
                new FeatureDef { Id = "sandbox", Names = ["Containers-DisposableClientVM"] },
                new FeatureDef { Id = "sandbox", Names = ["X"], Risk = "odd" },
                new FeatureDef { Id = "empty" },
            ],
        };
        var tools = new ToolsCatalog
        {
            Panels =
            [
                new PanelDef { Id = "task", Target = "taskmgr.exe", Glyph = "E9F5" },
                new PanelDef { Id = "update", Uri = "ms-settings:windowsupdate" },
                new PanelDef { Id = "nowhere" },
                new PanelDef { Id = "glyph", Target = "cmd.exe", Glyph = "XYZ" },
            ],
        };
        var appx = new AppxCatalog
        {
            Presets = [new TweakPreset { Id = "clean", Ids = ["news", "ghost"] }],
            Apps = [new AppxDef { Id = "news" }, new AppxDef { Id = "news", Risk = "bold" }],
        };

        var featureErrors = CatalogLoader.ValidateFeatures(features).ToList();
        var toolErrors = CatalogLoader.ValidateTools(tools).ToList();
        var appxErrors = CatalogLoader.ValidateAppx(appx).ToList();

        Assert.Equal(3, featureErrors.Count);
        Assert.Contains(featureErrors, e => e.Contains("sandbox") && e.Contains("duplicate"));
        Assert.Contains(featureErrors, e => e.Contains("odd"));
        Assert.Contains(featureErrors, e => e.Contains("empty") && e.Contains("names"));
        Assert.Equal(2, toolErrors.Count);
        Assert.Contains(toolErrors, e => e.Contains("nowhere"));
        Assert.Contains(toolErrors, e => e.Contains("XYZ"));
        Assert.Equal(3, appxErrors.Count);
        Assert.Contains(appxErrors, e => e.Contains("news") && e.Contains("duplicate"));
        Assert.Contains(appxErrors, e => e.Contains("bold"));
        Assert.Contains(appxErrors, e => e.Contains("ghost"));
    }
}
