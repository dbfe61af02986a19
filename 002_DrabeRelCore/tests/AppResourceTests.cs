using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DrabeRel.Core.Tests;

/// <summary>The App's resource dictionaries, read as XML since WPF does not load here.</summary>
public class AppResourceTests
{
    private static readonly string AppSource = Path.Combine(TestPaths.Root, "001_DrabeRelApp", "src");
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    private static HashSet<string> KeysIn(string dictionary) =>
        XDocument.Load(Path.Combine(AppSource, "Themes", dictionary)).Root!.Elements()
            .Select(e => (string?)e.Attribute(Xaml + "Key")).OfType<string>().ToHashSet();

    private static IEnumerable<string> Matches(string folder, string pattern, string text) =>
        Regex.Matches(text, pattern).Select(m => m.Groups[1].Value);

    [Fact]
    public void Every_key_the_views_look_up_is_in_the_app_dictionaries()
    {
        var app = XDocument.Load(Path.Combine(AppSource, "App.xaml"));
        var merged = app.Descendants().Where(e => e.Name.LocalName == "ResourceDictionary" && e.Attribute("Source") is not null)
            .Select(e => (string)e.Attribute("Source")!).ToList();
        Assert.Equal("/DrabeRel;component/Themes/Light.xaml", merged[0]);
        var defined = merged.SelectMany(source => KeysIn(Path.GetFileName(source))).ToHashSet();

        var used = new HashSet<string>();
        foreach (var file in Directory.EnumerateFiles(AppSource, "*.xaml", SearchOption.AllDirectories))
        {
            used.UnionWith(Matches(file, @"\{(?:Static|Dynamic)Resource (\w+)\}", File.ReadAllText(file)));
        }
        foreach (var file in Directory.EnumerateFiles(AppSource, "*.cs", SearchOption.AllDirectories).Where(f => !f.Contains("obj")))
        {
            // TryFindResource lookups (the gauge's optional brushes) may be absent.
            var code = string.Join("\n", File.ReadLines(file).Where(line => !line.Contains("TryFindResource")));
            used.UnionWith(Matches(file, @"(?:Ui\.Style|FindResource)\(""(\w+)""\)", code));
            used.UnionWith(Matches(file, @"SetResourceReference\([^,]+,\s*""(\w+)""\)", code));
            used.UnionWith(Matches(file, @"""(\w+Brush)""", code));
        }

        Assert.Contains("ShieldGeometry", used);
        Assert.Empty(used.Except(defined).Order());
    }

    [Fact]
    public void Both_themes_define_the_same_brushes()
    {
        var light = KeysIn("Light.xaml");

        Assert.Contains("TextBrush", light);
        Assert.Equal(light.Order(), KeysIn("Dark.xaml").Order());
    }
}
