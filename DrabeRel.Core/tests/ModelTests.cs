/*
 * Pins small rules of the catalog models: how an action's args merge with a variant, how
 * LocalizedText picks a language, when a tweak needs admin rights, and when an app entry has an
 * install source.
 */
using DrabeRel.Core.Models;

namespace DrabeRel.Core.Tests;

public class ModelTests
{
    [Fact]
    public void A_variant_wins_over_the_action_args_without_changing_them()
    {
        var action = new ActionDef { Args = new() { ["Mode"] = "quick", ["Path"] = "C:" } };
        var preview = new ActionVariant { Args = new() { ["mode"] = "full", ["WhatIf"] = "1" } };

        // Keys are matched without regard to case, so Mode and mode collapse into one key and the
        // result has three. The variant's value full wins, while the action's spelling Mode is
        // kept.
        var merged = action.ArgsFor(preview);

        Assert.Equal(3, merged.Count);
        Assert.Equal("full", merged["MODE"]);
        Assert.Contains("Mode", merged.Keys);
        // The merge leaves the action's own Args unchanged.
        Assert.Equal("quick", action.Args["Mode"]);
        Assert.Equal(2, action.Args.Count);
        // A null variant gives the action's args alone.
        Assert.Equal("quick", action.ArgsFor(null)["mode"]);
    }

    [Fact]
    public void Localized_text_falls_back_to_english_then_the_first_text()
    {
        var both = new LocalizedText { ["en-US"] = "Clean", ["pt-PT"] = " " };
        var other = new LocalizedText { ["fr-FR"] = "", ["de-DE"] = "Reinigen" };

        // The pt-PT text is only whitespace, so English is used, and the requested language is
        // matched without regard to case.
        Assert.Equal("Clean", both.Get("PT-pt"));
        // With no en-US entry, the empty fr-FR text is passed over for Reinigen.
        Assert.Equal("Reinigen", other.Get("pt-PT"));
        Assert.Equal(string.Empty, new LocalizedText().Get("en-US"));
    }

    [Fact]
    public void Tweaks_need_admin_beyond_the_current_user_hive()
    {
        // Only a registry path in the current-user hive, matched without regard to case, avoids
        // admin. A path with no hive prefix needs admin, and so does any service, any scheduled
        // task or an explicit RequiresAdmin.
        Assert.False(new TweakDef { Registry = [new RegistryItem { Path = @"hkcu:\Software\X" }] }.NeedsAdmin);
        Assert.True(new TweakDef { Registry = [new RegistryItem { Path = @"HKLM:\Software\X" }] }.NeedsAdmin);
        Assert.True(new TweakDef { Registry = [new RegistryItem { Path = @"Software\X" }] }.NeedsAdmin);
        Assert.True(new TweakDef { Services = [new ServiceItem { Name = "DiagTrack" }] }.NeedsAdmin);
        Assert.True(new TweakDef { ScheduledTasks = [new ScheduledTaskItem { Name = "T" }] }.NeedsAdmin);
        Assert.True(new TweakDef { RequiresAdmin = true }.NeedsAdmin);
    }

    [Fact]
    public void An_app_has_a_source_when_any_one_is_set()
    {
        // Whitespace and empty strings do not count as a source.
        Assert.False(new AppEntry { Winget = " ", Script = "" }.HasSource);
        Assert.True(new AppEntry { Choco = "7zip" }.HasSource);
        Assert.True(new AppEntry { Direct = new DirectDownload() }.HasSource);
        Assert.True(new AppEntry { Script = "install/x.ps1" }.HasSource);
    }
}
