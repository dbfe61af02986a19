using DrabeRel.Core.History;

namespace DrabeRel.Core.Reports;

/// <summary>Everything the client report shows, gathered at the end of a session.</summary>
public sealed record ReportData(
    DateTimeOffset Generated,
    string Computer,
    string AppVersion,
    int? ScoreBefore,
    int? ScoreNow,
    IReadOnlyList<OperationRecord> Operations,
    IReadOnlyList<ReportLine> State,
    IReadOnlyList<ReportGroup> Hardware);
