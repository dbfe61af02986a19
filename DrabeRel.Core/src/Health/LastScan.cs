using DrabeRel.Core.Scripting;

namespace DrabeRel.Core.Health;

/// <summary>One health score over time.</summary>
public sealed record ScoreEntry(DateTimeOffset Time, int Score);

/// <summary>
/// The last health overview, kept in memory and saved as a JSON file.
/// </summary>
public sealed class LastScan
{
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public List<CheckItem> Checks { get; set; } = new();
    public DateTimeOffset Time { get; set; }
    public int? PendingUpdates { get; set; }
    public bool UpdatesFailed { get; set; }
    public int? StartupEnabled { get; set; }

    /// <summary>Recent scores (at most 20).</summary>
    public List<ScoreEntry> ScoreHistory { get; set; } = new();

    /// <summary>The current score, recomputed from the checks.</summary>
    public int Score => HealthScore.Compute(Checks);

    /// <summary>Records the current score with the given time, trimming the history.</summary>
    public void RecordScore(DateTimeOffset time)
    {
        // The score is computed from Checks at the moment of the call, not cached.
        ScoreHistory.Add(new ScoreEntry(time, Score));
        if (ScoreHistory.Count > 20)
        {
            // Drops the oldest entries so only the latest 20 remain, e.g. 21 entries lose the
            // first one.
            ScoreHistory.RemoveRange(0, ScoreHistory.Count - 20);
        }
    }

    /// <summary>First score recorded on the given local day, or null when there is none.</summary>
    public int? FirstScoreOn(DateTime day)
        => ScoreHistory
            .Where(s => s.Time.LocalDateTime.Date == day.Date)
            .OrderBy(s => s.Time)
            .Select(s => (int?)s.Score)
            .FirstOrDefault();

    /// <summary>Finds a check by id, or null.</summary>
    public CheckItem? Check(string id) => Checks.FirstOrDefault(c => c.Id == id);

    /// <summary>Loads from a JSON file; returns null when it is missing or unreadable.</summary>
    public static LastScan? Load(string file)
    {
        try
        {
            // A missing file gives null; an IO error other than bad JSON still throws.
            return File.Exists(file)
                ? System.Text.Json.JsonSerializer.Deserialize<LastScan>(File.ReadAllText(file), Options)
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Saves to a JSON file, creating the folder if needed.</summary>
    public void Save(string file)
    {
        // The path must include a directory part, since the result of GetDirectoryName is used as
        // not null.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(this, Options));
    }
}
