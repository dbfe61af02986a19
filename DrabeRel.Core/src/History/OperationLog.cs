using System.Text;
using System.Text.Json;

namespace DrabeRel.Core.History;

/// <summary>One operation as recorded by the history log.</summary>
public sealed record OperationRecord(
    DateTimeOffset Time,
    string ActionId,
    string Title,
    string Status,
    string Summary,
    long DurationMs,
    bool Elevated);

/// <summary>
/// The history of operations the app ran, as a JSON-lines file in the data directory.
/// Single writer, in-process lock; reads take the same lock and skip any torn or corrupt
/// line, so a stale file never breaks the panel.
/// </summary>
public sealed class OperationLog
{
    /// <summary>
    /// camelCase on write and case-insensitive on read, so lines written under other casing still
    /// load.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly object _lock = new();

    /// <summary>Creates the log rooted at <paramref name="dataDirectory"/> (created if missing).</summary>
    public OperationLog(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        FilePath = Path.Combine(dataDirectory, "history.jsonl");
    }

    /// <summary>Full path of the log file (<c>history.jsonl</c> inside the data directory).</summary>
    public string FilePath { get; }

    /// <summary>Append one record as a single JSON line.</summary>
    public void Append(OperationRecord record)
    {
        // Serialising outside the lock keeps the locked section down to the file append.
        var line = JsonSerializer.Serialize(record, Options);
        lock (_lock)
        {
            // No BOM, so every line, including the first, parses on its own as JSON.
            File.AppendAllText(FilePath, line + Environment.NewLine, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
    }

    /// <summary>
    /// The most recent records, newest first, at most <paramref name="max"/>. Corrupt or
    /// torn lines are skipped rather than failing the whole read.
    /// </summary>
    public IReadOnlyList<OperationRecord> ReadRecent(int max = 500)
    {
        if (!File.Exists(FilePath))
        {
            return Array.Empty<OperationRecord>();
        }

        string[] lines;
        lock (_lock)
        {
            // The lock only orders this read against Append in this process; another process
            // writing the file is not held off.
            lines = File.ReadAllLines(FilePath, Encoding.UTF8);
        }

        var records = new List<OperationRecord>();
        // Walks from the end so the newest lines come first and reading stops once max records are
        // kept; max 0 or less gives an empty list.
        for (var i = lines.Length - 1; i >= 0 && records.Count < max; i--)
        {
            if (string.IsNullOrWhiteSpace(lines[i]))
            {
                continue;
            }

            try
            {
                var record = JsonSerializer.Deserialize<OperationRecord>(lines[i], Options);
                if (record is not null)
                {
                    records.Add(record);
                }
            }
            catch (JsonException)
            {
                // torn or corrupt line: tolerated, skipped
            }
        }

        return records;
    }
}
