/*
 * Covers the append-only operation log and the saved scan state. OperationLog is filled with
 * Append calls and a hand-written broken line, then read back newest first. LastScan is checked
 * for its computed score, its capped score history, its per-day lookup and its file round trip,
 * where a missing or unparseable file loads as null.
 */
using DrabeRel.Core.Health;
using DrabeRel.Core.History;
using DrabeRel.Core.Scripting;

namespace DrabeRel.Core.Tests;

public class HistoryAndScanTests
{
    /// <summary>
    /// The minute also appears in the summary, so the order of read records can be checked through
    /// their summaries.
    /// </summary>
    private static OperationRecord Record(int minute) =>
        new(new DateTimeOffset(2026, 12, 1, 10, minute, 0, TimeSpan.Zero), "clean.user-temp", "Temp", "ok", "done " + minute, 1200, false);

    [Fact]
    public void The_log_reads_newest_first_up_to_max_and_skips_torn_lines()
    {
        var log = new OperationLog(Path.Combine(TestPaths.NewTempFolder(), "data"));
        Assert.Empty(log.ReadRecent());

        log.Append(Record(1));
        // Writes a truncated JSON line and an empty line between records 1 and 3, and ReadRecent
        // has to skip both.
        File.AppendAllText(log.FilePath, "{\"time\":\"2026-12-01T10:02:00+00:00\",\"actio\n\n");
        log.Append(Record(3));
        log.Append(Record(4));

        // Newest first with the torn line left out: 4, 3, 1, and a max of 2 keeps only the newest
        // two.
        Assert.Equal(["done 4", "done 3", "done 1"], log.ReadRecent().Select(r => r.Summary));
        Assert.Equal(["done 4", "done 3"], log.ReadRecent(2).Select(r => r.Summary));
        // The record read back equals the one appended, so every field round trips.
        Assert.Equal(Record(1), log.ReadRecent().Last());
    }

    private static CheckItem Check(string id, string status) => new() { Id = id, Status = status, Key = "k", Args = ["a"] };

    [Fact]
    public void The_scan_scores_its_checks_and_keeps_the_latest_20_scores()
    {
        var scan = new LastScan { Checks = [Check("av", "error"), Check("disk-c", "warning")] };
        // One error and one warning: 100 - 15 - 5 = 80.
        Assert.Equal(80, scan.Score);

        var start = new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);
        // 21 entries at minutes 0 to 20 plus one at minute 30 make 22, and keeping the latest 20
        // drops minutes 0 and 1, so the oldest left is minute 2.
        for (var i = 0; i < 21; i++)
        {
            scan.RecordScore(start.AddMinutes(i));
        }
        // Removing the error leaves a single warning, so the last entry scores 95.
        scan.Checks.RemoveAt(0);
        scan.RecordScore(start.AddMinutes(30));

        Assert.Equal(20, scan.ScoreHistory.Count);
        Assert.Equal(start.AddMinutes(2), scan.ScoreHistory[0].Time);
        Assert.Equal(95, scan.ScoreHistory[^1].Score);
    }

    [Fact]
    public void First_score_on_a_day_is_the_earliest_that_day()
    {
        var day = new DateTime(2026, 12, 2, 12, 0, 0, DateTimeKind.Local);
        var scan = new LastScan
        {
            ScoreHistory =
            [
                new ScoreEntry(new DateTimeOffset(day.AddDays(-1)), 10),
                new ScoreEntry(new DateTimeOffset(day.AddHours(3)), 90),
                new ScoreEntry(new DateTimeOffset(day.AddHours(-2)), 60),
            ],
        };

        // Of the entries on that local day, the earliest one (two hours before noon, score 60)
        // wins over the later 90, and the previous day's 10 is ignored.
        Assert.Equal(60, scan.FirstScoreOn(day));
        // A day with no entry gives null.
        Assert.Null(scan.FirstScoreOn(day.AddDays(5)));
    }

    [Fact]
    public void The_scan_file_round_trips_and_a_missing_or_broken_one_reads_as_null()
    {
        var file = Path.Combine(TestPaths.NewTempFolder(), "sub", "last-scan.json");
        Assert.Null(LastScan.Load(file));

        var scan = new LastScan { Checks = [Check("startup", "warning")], Time = DateTimeOffset.Now, PendingUpdates = 3, StartupEnabled = 12 };
        scan.RecordScore(scan.Time);
        scan.Save(file);
        var read = LastScan.Load(file)!;

        Assert.Equal(("startup", "warning", "a"), (read.Checks[0].Id, read.Checks[0].Status, read.Checks[0].Args[0]));
        Assert.Equal((3, 12, 95), (read.PendingUpdates, read.StartupEnabled, read.ScoreHistory.Single().Score));

        // JSON cut off inside an array reads as null, the same as a missing file.
        File.WriteAllText(file, "{\"checks\": [");
        Assert.Null(LastScan.Load(file));
    }
}
