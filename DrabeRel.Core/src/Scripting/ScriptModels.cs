namespace DrabeRel.Core.Scripting;

/// <summary>One finding a script reports; Status is "ok", "info", "warning" or "error".</summary>
public sealed class CheckItem
{
    public string Id { get; set; } = string.Empty;
    public string Status { get; set; } = "info";
    public string Key { get; set; } = string.Empty;
    public List<string> Args { get; set; } = [];
    public string? Text { get; set; }
}

public enum ScriptStatus
{
    Ok,
    Info,
    Warning,
    Error,
    Cancelled,
}

/// <summary>A message a script sends while it runs (progress, check or result).</summary>
public sealed class ScriptMessage
{
    public string Type { get; set; } = string.Empty;
    public string? Key { get; set; }
    public List<string> Args { get; set; } = [];
    public string? Text { get; set; }
    public int? Percent { get; set; }
}

/// <summary>The outcome of one script run: its result message, the checks it sent and how long it took.</summary>
public sealed class ScriptResult
{
    public ScriptStatus Status { get; set; }
    public string Key { get; set; } = string.Empty;
    public IReadOnlyList<string> Args { get; set; } = [];
    public string? Text { get; set; }
    public IReadOnlyList<CheckItem> Checks { get; set; } = [];
    public TimeSpan Duration { get; set; }
}

/// <summary>The 0-100 health score shown on the dashboard and in diagnosis runs.</summary>
public static class HealthScore
{
    public const int ErrorPenalty = 15;
    public const int WarningPenalty = 5;

    public static int Compute(IEnumerable<CheckItem> checks)
        => Math.Max(0, 100
            - ErrorPenalty * checks.Count(c => c.Status == "error")
            - WarningPenalty * checks.Count(c => c.Status == "warning"));
}
