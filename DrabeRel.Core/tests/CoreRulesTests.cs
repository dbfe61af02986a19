/*
 * Pins two core rules: how HealthScore turns check statuses into a score from 0 to 100, and how
 * AppSettings loads, saves and falls back to defaults.
 */
using DrabeRel.Core.Scripting;
using DrabeRel.Core.Settings;

namespace DrabeRel.Core.Tests;

public class CoreRulesTests
{
    private static CheckItem Check(string status) => new() { Status = status };

    [Fact]
    public void Health_score_takes_15_per_error_and_5_per_warning_and_stops_at_zero()
    {
        Assert.Equal(100, HealthScore.Compute([Check("ok"), Check("info")]));
        // One error and two warnings: 100 - 15 - 5 - 5 = 75, while ok and info cost nothing.
        Assert.Equal(75, HealthScore.Compute([Check("error"), Check("warning"), Check("warning"), Check("ok")]));
        // Seven errors would give 100 - 105 = -5, which the score holds at 0.
        Assert.Equal(0, HealthScore.Compute(Enumerable.Range(0, 7).Select(_ => Check("error"))));
    }

    [Fact]
    public void Settings_fall_back_to_defaults_and_read_back_what_was_saved()
    {
        var folder = TestPaths.NewTempFolder();
        var file = Path.Combine(folder, "nested", "settings.json");

        // Neither the file nor its nested folder exists yet, so Load returns defaults, and the
        // Save below has to create the folder.
        var missing = AppSettings.Load(file);
        Assert.Equal(("system", null, false), (missing.Theme, missing.Language, missing.ShowAdvanced));

        new AppSettings { Theme = "dark", Language = "pt-PT", ShowAdvanced = true }.Save(file);
        var saved = AppSettings.Load(file);
        Assert.Equal(("dark", "pt-PT", true), (saved.Theme, saved.Language, saved.ShowAdvanced));
        // Saved JSON is indented, so a new line is followed by two spaces.
        Assert.Contains(Environment.NewLine + "  ", File.ReadAllText(file));

        // Unparseable content also loads as defaults instead of throwing.
        File.WriteAllText(file, "{ not json");
        Assert.Equal("system", AppSettings.Load(file).Theme);
    }
}
