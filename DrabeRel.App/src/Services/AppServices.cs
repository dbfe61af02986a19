using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DrabeRel.Core.Catalog;
using DrabeRel.Core.Content;
using DrabeRel.Core.History;
using DrabeRel.Core.Localization;
using DrabeRel.Core.Models;
using DrabeRel.Core.Scripting;
using DrabeRel.Core.Settings;

namespace DrabeRel.App.Services;

/// <summary>
/// Shared state of the app — populated on startup and stable while it runs:
/// paths, settings, catalogs, localizer, elevation, script runner and log.
/// </summary>
public static class AppServices
{
    /// <summary>App version (assembly version).</summary>
    public static Version Version { get; private set; } = new(0, 1, 0);

    /// <summary>Folder where the executable is — holds the optional content override.</summary>
    public static string ExeDirectory { get; private set; } = string.Empty;

    /// <summary>Per-user data folder (settings, logs).</summary>
    public static string DataDirectory { get; private set; } = string.Empty;

    /// <summary>Active content root: the override if present, otherwise the embedded copy.</summary>
    public static string ContentDirectory { get; private set; } = string.Empty;

    /// <summary>True when a local content folder was found but ignored.</summary>
    public static bool LocalContentIgnored { get; private set; }

    /// <summary>Path of the settings file.</summary>
    public static string SettingsPath { get; private set; } = string.Empty;

    /// <summary>Settings as of startup.</summary>
    public static AppSettings Settings { get; private set; } = new();

    public static AppCatalog Apps { get; private set; } = new();
    public static ActionCatalog Actions { get; private set; } = new();
    public static TweakCatalog Tweaks { get; private set; } = new();
    public static FeatureCatalog Features { get; private set; } = new();
    public static ToolsCatalog Tools { get; private set; } = new();
    public static AppxCatalog Appx { get; private set; } = new();

    /// <summary>
    /// Set at the end of Initialize; null until then, so anything that reads it before startup
    /// completes fails.
    /// </summary>
    public static ScriptRunner Runner { get; private set; } = null!;
    public static OperationLog Log { get; private set; } = null!;
    public static bool IsElevated { get; private set; }

    /// <summary>Loads content, settings, language and catalogs. Does not show UI — if anything fails the caller handles it.</summary>
    public static void Initialize()
    {
        // The same assembly supplies the version and the embedded content copy handed to
        // ContentProvider.Resolve.
        var assembly = typeof(AppServices).Assembly;

        // A missing assembly version falls back to the same 0.1.0 as the property default.
        Version = assembly.GetName().Version ?? new Version(0, 1, 0);
        ExeDirectory = AppContext.BaseDirectory;
        DataDirectory = ContentProvider.ResolveDataDirectory(ExeDirectory);
        // Created before the settings load so the settings file and the log always have a folder
        // to live in.
        Directory.CreateDirectory(DataDirectory);

        SettingsPath = Path.Combine(DataDirectory, "settings.json");
        Settings = AppSettings.Load(SettingsPath);
        IsElevated = Elevation.IsElevated();

        // The machine-wide folder is offered only to an elevated process; otherwise the resolver
        // is passed null.
        var machineFolder = IsElevated
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DrabeRel")
            : null;

        ContentDirectory = ContentProvider.Resolve(
            ExeDirectory, assembly, DataDirectory,
            Version.ToString(3), machineFolder, out var ignored);
        LocalContentIgnored = ignored;

        // A stored language wins over the OS culture; when none is stored, the UI culture decides.
        var lang = Settings.Language is null
            ? Localizer.DetectLanguage(CultureInfo.CurrentUICulture)
            : Localizer.Normalize(Settings.Language);
        Localizer.Current = Localizer.LoadFromDirectory(Path.Combine(ContentDirectory, "lang"), lang);

        var catalog = Path.Combine(ContentDirectory, "catalog");
        Apps = CatalogLoader.LoadApps(Path.Combine(catalog, "apps.json"));
        Actions = CatalogLoader.LoadActions(Path.Combine(catalog, "actions.json"));
        Tweaks = CatalogLoader.LoadTweaks(Path.Combine(catalog, "tweaks.json"));
        Features = CatalogLoader.LoadFeatures(Path.Combine(catalog, "features.json"));
        Tools = CatalogLoader.LoadTools(Path.Combine(catalog, "tools.json"));
        Appx = CatalogLoader.LoadAppx(Path.Combine(catalog, "appx.json"));

        var scripts = Path.Combine(ContentDirectory, "scripts");
        // All validators run before anything is thrown, so every catalog's errors are gathered
        // into one list.
        var errors = CatalogLoader.Validate(Apps, Actions, scripts)
            .Concat(CatalogLoader.ValidateTweaks(Tweaks, scripts))
            .Concat(CatalogLoader.ValidateFeatures(Features))
            .Concat(CatalogLoader.ValidateTools(Tools))
            .Concat(CatalogLoader.ValidateAppx(Appx))
            .ToList();
        if (errors.Count > 0)
        {
            // Only the first 10 errors go into the message, to keep it readable; Runner and Log
            // stay unset when this throws.
            throw new InvalidDataException("Catalog errors:\n" + string.Join("\n", errors.Take(10)));
        }

        Runner = new ScriptRunner(scripts, null);
        Log = new OperationLog(DataDirectory);
    }

    /// <summary>Persists a new language preference and reloads the dictionary.</summary>
    public static void SetLanguage(string language)
    {
        // Normalized before it is saved, so the file and the loaded dictionary use the same code.
        Settings.Language = Localizer.Normalize(language);
        Settings.Save(SettingsPath);
        Localizer.Current = Localizer.LoadFromDirectory(
            Path.Combine(ContentDirectory, "lang"), Settings.Language);
    }

    public static void SaveSettings() => Settings.Save(SettingsPath);
}
