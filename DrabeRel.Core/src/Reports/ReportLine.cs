namespace DrabeRel.Core.Reports;

/// <summary>One line of the report's final state: a check status ("ok", "warning", "error"...) and its text.</summary>
public sealed record ReportLine(string Status, string Text);

/// <summary>A hardware group of the report: its name and (title, detail) rows.</summary>
public sealed record ReportGroup(string Name, IReadOnlyList<(string Key, string Value)> Items);
