using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DrabeRel.Core.Tests;

/// <summary>The App's resource dictionaries, read as XML since WPF does not load here.</summary>
public class AppResourceTests
{
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    private static HashSet<string> KeysIn(string dictionary) =>
        XDocument.Load(Path.Combine(TestPaths.AppSource, "Themes", dictionary)).Root!.Elements()
            .Select(e => (string?)e.Attribute(Xaml + "Key")).OfType<string>().ToHashSet();

    private static IEnumerable<string> Matches(string pattern, string text) =>
        Regex.Matches(text, pattern).Select(m => m.Groups[1].Value);

    [Fact]
    public void Every_key_the_views_look_up_is_in_the_app_dictionaries()
    {
        var app = XDocument.Load(Path.Combine(TestPaths.AppSource, "App.xaml"));
        var merged = app.Descendants().Where(e => e.Name.LocalName == "ResourceDictionary" && e.Attribute("Source") is not null)
            .Select(e => (string)e.Attribute("Source")!).ToList();
        Assert.Equal("/DrabeRel;component/Themes/Light.xaml", merged[0]);
        var defined = merged.SelectMany(source => KeysIn(Path.GetFileName(source))).ToHashSet();

        var used = new HashSet<string>();
        foreach (var file in TestPaths.SourceFiles(TestPaths.AppSource, "*.xaml"))
        {
            used.UnionWith(Matches(@"\{(?:Static|Dynamic)Resource (\w+)\}", File.ReadAllText(file)));
        }
        foreach (var file in TestPaths.SourceFiles(TestPaths.AppSource, "*.cs"))
        {
            // TryFindResource lookups (the gauge's optional brushes) may be absent.
            var code = string.Join("\n", File.ReadLines(file).Where(line => !line.Contains("TryFindResource")));
            used.UnionWith(Matches(@"(?:Ui\.Style|FindResource)\(""(\w+)""\)", code));
            used.UnionWith(Matches(@"SetResourceReference\([^,]+,\s*""(\w+)""\)", code));
            used.UnionWith(Matches(@"""(\w+Brush)""", code));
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
