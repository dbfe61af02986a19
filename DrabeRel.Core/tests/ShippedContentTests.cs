/*
 * Checks the content the app ships, in the form the app's build embeds it. One test loads the
 * built app assembly into its own load context, extracts its embedded content and compares it file
 * by file with the content folder in the repository, then loads and validates every catalog. The
 * other test scans the app and core C# sources, the shipped scripts and the XAML for strings
 * shaped like translation keys. It adds keys composed at run time and requires each key to be in
 * both language files.
 */
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.RegularExpressions;
using DrabeRel.Core.Catalog;
using DrabeRel.Core.Content;

namespace DrabeRel.Core.Tests;

/// <summary>The content under DrabeRel.App/content, as the App embeds, extracts and reads it.</summary>
public class ShippedContentTests
{
    /// <summary>
    /// Picks the newest DrabeRel.dll under the app's bin folder, so the app has to be built first,
    /// and First throws if there is none.
    /// </summary>
    private static string AppAssemblyPath()
    {
        var bin = Path.Combine(TestPaths.AppSource, "bin");
        return Directory.GetFiles(bin, "DrabeRel.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
    }

    [Fact]
    public void The_start_extracts_the_embedded_content_and_its_catalogs_load_and_validate()
    {
        // A separate collectible load context keeps the app assembly apart from the test's default
        // context.
        var app = new AssemblyLoadContext("app", isCollectible: true).LoadFromAssemblyPath(AppAssemblyPath());
        var target = TestPaths.NewTempFolder();

        ContentProvider.Extract(app, target);

        var shipped = Directory.GetFiles(TestPaths.Content, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(TestPaths.Content, f)).Order().ToList();
        // Both sides are compared as sorted relative paths, so the order of enumeration does not
        // matter.
        Assert.Equal(shipped, Directory.GetFiles(target, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(target, f)).Order());
        // Files have to be equal byte for byte, so extraction may not change line endings or
        // encoding.
        Assert.All(shipped, f => Assert.Equal(File.ReadAllBytes(Path.Combine(TestPaths.Content, f)), File.ReadAllBytes(Path.Combine(target, f))));

        var catalog = Path.Combine(target, "catalog");
        var scripts = Path.Combine(target, "scripts");
        var apps = CatalogLoader.LoadApps(Path.Combine(catalog, "apps.json"));
        var actions = CatalogLoader.LoadActions(Path.Combine(catalog, "actions.json"));
        // Validation errors from every catalog are gathered into one sequence, so a single
        // assertion reports them all.
        var errors = CatalogLoader.Validate(apps, actions, scripts)
            .Concat(CatalogLoader.ValidateTweaks(CatalogLoader.LoadTweaks(Path.Combine(catalog, "tweaks.json")), scripts))
            .Concat(CatalogLoader.ValidateFeatures(CatalogLoader.LoadFeatures(Path.Combine(catalog, "features.json"))))
            .Concat(CatalogLoader.ValidateTools(CatalogLoader.LoadTools(Path.Combine(catalog, "tools.json"))))
            .Concat(CatalogLoader.ValidateAppx(CatalogLoader.LoadAppx(Path.Combine(catalog, "appx.json"))));
        Assert.Empty(errors);
        // These action ids have to exist in the shipped actions catalog.
        Assert.All(new[] { "repair.restore-point", "clean.user-temp", "clean.windows-temp" }, id => Assert.Contains(actions.Actions, a => a.Id == id));
    }

    /// <summary>History ids that look like keys but are never translated.</summary>
    private static readonly string[] OperationIds = ["dashboard.scan", "tools.dns", "tweaks.apply"];

    /// <summary>
    /// Strings ending in these extensions have the shape of a key (name.ext) but are file names, so
    /// they are dropped.
    /// </summary>
    private static readonly Regex FileName = new(@"\.(json|jsonl|dll|exe|ini|sys|ps1)$");

    /// <summary>Key-shaped literals in the given files, comment lines left out.</summary>
    private static IEnumerable<string> KeyLiterals(string folder, string pattern, string quote) =>
        TestPaths.SourceFiles(folder, pattern)
            .SelectMany(File.ReadLines)
            .Where(line => !line.TrimStart().StartsWith("//") && !line.TrimStart().StartsWith('#'))
            .SelectMany(line => Regex.Matches(line, quote + @"([a-z][a-z0-9]*\.[a-z0-9_.]*[a-z0-9])" + quote).Select(m => m.Groups[1].Value))
            .Where(key => !FileName.IsMatch(key) && !OperationIds.Contains(key));

    [Fact]
    public void Every_key_the_code_and_the_scripts_use_is_in_both_language_files()
    {
        // Example of the key pattern: script.not_found matches, since it starts with a lowercase
        // letter, has a dot, and ends on a letter or digit, while a. does not. C# uses double
        // quotes, scripts use single quotes, and XAML keys come from {loc:Tr key}.
        var used = KeyLiterals(TestPaths.AppSource, "*.cs", "\"")
            .Concat(KeyLiterals(Path.Combine(TestPaths.Root, "DrabeRel.Core", "src"), "*.cs", "\""))
            .Concat(KeyLiterals(TestPaths.Scripts, "*.ps1", "'"))
            .Concat(TestPaths.SourceFiles(TestPaths.AppSource, "*.xaml")
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\{loc:Tr ([\w.]+)\}").Select(m => m.Groups[1].Value)))
            .ToHashSet();
        // Keys built at run time.
        foreach (var page in new[] { "clean", "diagnose", "repair", "tweaks", "debloat", "features", "startup" })
        {
            // Page section keys are composed from the page name, so the literal scan cannot find
            // them.
            used.UnionWith([$"section.{page}.title", $"section.{page}.subtitle"]);
        }
        used.UnionWith(new[] { "ok", "info", "warning", "error", "cancelled" }.Select(s => "status." + s));
        used.UnionWith(new[] { "safe", "caution", "advanced" }.Select(r => "risk." + r));
        used.UnionWith(new[] { "os", "cpu", "gpu", "ram", "disk", "board", "battery" }.Select(g => "hw.group_" + g));
        var tweaks = CatalogLoader.LoadTweaks(Path.Combine(TestPaths.Content, "catalog", "tweaks.json"));
        // Restart keys come from each tweak's NeedsRestart value in the shipped catalog.
        used.UnionWith(tweaks.Tweaks.Where(t => t.NeedsRestart is not null).Select(t => "tweak.restart_" + t.NeedsRestart));
        // Known keys have to be present, so an empty or broken scan cannot pass by finding
        // nothing.
        Assert.Contains("script.not_found", used);
        Assert.Contains("health.av_on", used);

        foreach (var language in new[] { "en-US", "pt-PT" })
        {
            var table = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(TestPaths.Content, "lang", language + ".json")))!;
            // Missing keys are listed as "language: key" and sorted, so one failure shows every
            // gap.
            Assert.Empty(used.Where(key => !table.ContainsKey(key)).Select(key => $"{language}: {key}").Order());
        }
    }
}
