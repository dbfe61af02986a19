using DrabeRel.Core.History;
using DrabeRel.Core.Localization;
using DrabeRel.Core.Reports;

namespace DrabeRel.Core.Tests;

public class ClientReportTests
{
    private static readonly Localizer English = new(new()
    {
        ["en-US"] = new()
        {
            ["report.title"] = "Report <b>",
            ["report.score_before"] = "Before",
            ["report.score_after"] = "After",
            ["report.score_now"] = "Now",
            ["report.done"] = "Done",
            ["report.done_empty"] = "Nothing was done",
            ["report.state"] = "State",
            ["report.footer"] = "Version {0}",
        },
    }, "en-US");

    private static ReportData Data(int? before, int? now, IReadOnlyList<OperationRecord>? operations = null, IReadOnlyList<ReportLine>? state = null) =>
        new(DateTimeOffset.Now, "PC <&> one", "1.0.0", before, now, operations ?? [], state ?? [],
            [new ReportGroup("Board", [("Maker <x>", "Model & co")])]);

    [Fact]
    public void Data_and_translations_are_escaped()
    {
        var html = ClientReport.Build(Data(null, 80), English);

        Assert.Contains("PC &lt;&amp;&gt; one", html);
        Assert.Contains("Report &lt;b&gt;", html);
        Assert.Contains("Maker &lt;x&gt;", html);
        Assert.Contains("Model &amp; co", html);
        Assert.DoesNotContain("PC <&>", html);
        Assert.Contains("Version 1.0.0", html);
    }

    [Fact]
    public void The_before_score_shows_only_when_it_differs_and_the_wording_follows()
    {
        var changed = ClientReport.Build(Data(60, 85), English);
        var same = ClientReport.Build(Data(85, 85), English);

        Assert.Contains("Before", changed);
        Assert.Contains("After", changed);
        Assert.DoesNotContain(">Now<", changed);
        Assert.DoesNotContain("Before", same);
        Assert.Contains(">Now<", same);
    }

    [Fact]
    public void No_operations_give_the_empty_line_and_errors_come_first()
    {
        var html = ClientReport.Build(Data(null, 50, state:
            [new ReportLine("ok", "Disk fine"), new ReportLine("warning", "Startup busy"), new ReportLine("error", "No antivirus")]), English);

        Assert.Contains("Nothing was done", html);
        Assert.True(html.IndexOf("No antivirus") < html.IndexOf("Startup busy"));
        Assert.True(html.IndexOf("Startup busy") < html.IndexOf("Disk fine"));

        var op = new OperationRecord(DateTimeOffset.Now, "clean.user-temp", "Temp files", "ok", "Freed 1 GB", 10, false);
        Assert.DoesNotContain("Nothing was done", ClientReport.Build(Data(null, 50, [op]), English));
    }
}
