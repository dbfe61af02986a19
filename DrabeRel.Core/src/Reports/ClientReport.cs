/*
 * Builds one self-contained HTML string from ReportData. A fixed head with inline stylesheet and
 * SVG comes first, then the score boxes, the operations table, the final-state table, the hardware
 * groups and a footer. Text from the data and the localizer goes through HtmlEscape, and dates and
 * times are formatted in the localizer's language. The state and hardware sections are left out
 * when their lists are empty, while the operations section shows a placeholder line instead.
 */
using System.Globalization;
using System.Net;
using System.Text;
using DrabeRel.Core.Localization;

namespace DrabeRel.Core.Reports;

/// <summary>
/// Self-contained, offline HTML report for the end of an optimization session: health score,
/// what was done (ok/error), and the resulting state. Stylesheet and SVG inline, no external
/// resources or scripts.
/// </summary>
public static class ClientReport
{
    public static string Build(ReportData data, Localizer localizer)
    {
        // GetCultureInfo throws for a name it does not recognize, so an unknown language makes
        // Build fail before any HTML is produced.
        var culture = CultureInfo.GetCultureInfo(localizer.Language);
        var sb = new StringBuilder();
        // The $$ raw string keeps the stylesheet's single braces literal; only double braces are
        // interpolation holes.
        sb.Append($$"""
<!doctype html>
<html lang="{{HtmlEscape(localizer.Language)}}">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>{{HtmlEscape(localizer.Translate("report.title"))}} · {{HtmlEscape(data.Computer)}}</title>
<style>
  :root { --ink:#121821; --muted:#5b6472; --line:#e1e5eb; --soft:#f3f5f8; --accent:#0e9f8a; --ok:#15803d; --warn:#b45309; --err:#c81e1e; }
  * { box-sizing:border-box; }
  body { margin:0; background:#fff; color:var(--ink); font:14px/1.5 "Segoe UI", system-ui, sans-serif; }
  main { max-width:860px; margin:0 auto; padding:40px 32px; }
  header { display:flex; align-items:center; gap:14px; border-bottom:1px solid var(--line); padding-bottom:20px; }
  header .brand { font-size:24px; font-weight:700; } header .brand b { color:var(--accent); }
  header .meta { margin-left:auto; text-align:right; color:var(--muted); font-size:13px; }
  h1 { font-size:22px; margin:28px 0 4px; } h2 { font-size:16px; margin:32px 0 10px; }
  .scores { display:flex; gap:16px; margin-top:16px; }
  .score { flex:1; background:var(--soft); border-radius:14px; padding:18px 20px; }
  .score .label { color:var(--muted); font-size:13px; } .score .value { font-size:36px; font-weight:700; }
  .score .value small { font-size:16px; color:var(--muted); font-weight:400; } .score.now .value { color:var(--accent); }
  table { width:100%; border-collapse:collapse; } th, td { text-align:left; padding:8px 10px; border-bottom:1px solid var(--line); vertical-align:top; }
  th { color:var(--muted); font-weight:600; font-size:12px; text-transform:uppercase; letter-spacing:.04em; }
  .dot { display:inline-block; width:9px; height:9px; border-radius:50%; margin-right:8px; background:var(--muted); }
  .ok .dot { background:var(--ok); } .warning .dot { background:var(--warn); } .error .dot { background:var(--err); }
  .hw { display:grid; grid-template-columns:1fr 1fr; gap:12px; }
  .hw section { background:var(--soft); border-radius:12px; padding:14px 16px; }
  .hw h3 { margin:0 0 6px; font-size:13px; color:var(--muted); font-weight:600; }
  .hw p { margin:0 0 6px; } .hw p span { display:block; color:var(--muted); font-size:13px; }
  .empty { color:var(--muted); }
  footer { margin-top:40px; padding-top:16px; border-top:1px solid var(--line); color:var(--muted); font-size:12px; }
  @media print { main { padding:0; } .score, .hw section { break-inside:avoid; } }
</style>
</head>
<body><main>
<header>
  <svg width="40" height="40" viewBox="0 0 24 24" fill="none" stroke="#0e9f8a" stroke-width="1.8" stroke-linecap="round" stroke-linejoin="round" aria-hidden="true">
    <path d="M12 2.6 19.4 5.5v5.9c0 4.7-3.1 8.4-7.4 10-4.3-1.6-7.4-5.3-7.4-10V5.5Z"/><path d="m8.9 12.1 2.2 2.2 4.2-4.4"/>
  </svg>
  <div class="brand"><b>Beltara</b> My Windows</div>
  <div class="meta">{{HtmlEscape(data.Computer)}}<br>{{HtmlEscape(data.Generated.LocalDateTime.ToString("f", culture))}}</div>
</header>
<h1>{{HtmlEscape(localizer.Translate("report.title"))}}</h1>
""");

        // Score: show the previous one when it differs from the current one, then the current one.
        sb.Append("<div class=\"scores\">");
        // Before 62 and now 81 gives two boxes, "before" 62 and "after" 81. Equal scores of 81
        // give only the "now" box. Before 62 with no current score still shows the "before" box,
        // because null differs from 62.
        if (data.ScoreBefore is { } before && data.ScoreNow != before)
        {
            sb.Append($"""<div class="score"><div class="label">{HtmlEscape(localizer.Translate("report.score_before"))}</div><div class="value">{before}<small> / 100</small></div></div>""");
        }
        if (data.ScoreNow is { } now)
        {
            // The label is "after" only when a previous score exists and differs from the current
            // one; otherwise it is "now".
            sb.Append($"""<div class="score now"><div class="label">{HtmlEscape(localizer.Translate(data.ScoreBefore is { } b && b != now ? "report.score_after" : "report.score_now"))}</div><div class="value">{now}<small> / 100</small></div></div>""");
        }
        sb.Append("</div>");

        // Operations
        sb.Append($"<h2>{HtmlEscape(localizer.Translate("report.done"))}</h2>");
        // An empty list still gets its heading, followed by the translated placeholder text.
        if (data.Operations.Count == 0)
        {
            sb.Append($"<p class=\"empty\">{HtmlEscape(localizer.Translate("report.done_empty"))}</p>");
        }
        else
        {
            sb.Append($"<table><tr><th>{HtmlEscape(localizer.Translate("report.col_time"))}</th><th>{HtmlEscape(localizer.Translate("report.col_operation"))}</th><th>{HtmlEscape(localizer.Translate("report.col_result"))}</th></tr>");
            // Rows are sorted by time ascending, and OrderBy is stable, so operations with equal
            // times keep their input order.
            foreach (var op in data.Operations.OrderBy(o => o.Time))
            {
                // The row class from StatusClass selects the CSS rule that colors the dot, and "t"
                // is the culture's short time pattern applied to local time.
                sb.Append($"<tr class=\"{StatusClass(op.Status)}\"><td>{HtmlEscape(op.Time.LocalDateTime.ToString("t", culture))}</td>");
                sb.Append($"<td><span class=\"dot\"></span>{HtmlEscape(op.Title)}</td><td>{HtmlEscape(op.Summary)}</td></tr>");
            }
            sb.Append("</table>");
        }

        // Final PC state, errors first
        if (data.State.Count > 0)
        {
            sb.Append($"<h2>{HtmlEscape(localizer.Translate("report.state"))}</h2><table>");
            // Errors sort first, then warnings, then the rest, keeping input order within each
            // group. The sort key is matched case-sensitively, while StatusClass lowercases first.
            foreach (var line in data.State.OrderBy(l => l.Status switch { "error" => 0, "warning" => 1, _ => 2 }))
            {
                sb.Append($"<tr class=\"{StatusClass(line.Status)}\"><td><span class=\"dot\"></span>{HtmlEscape(line.Text)}</td></tr>");
            }
            sb.Append("</table>");
        }

        // Hardware
        if (data.Hardware.Count > 0)
        {
            sb.Append($"<h2>{HtmlEscape(localizer.Translate("report.hardware"))}</h2><div class=\"hw\">");
            foreach (var group in data.Hardware)
            {
                sb.Append($"<section><h3>{HtmlEscape(group.Name)}</h3>");
                // Each key is a line of text, and its value sits in a span that the stylesheet
                // displays as a muted block beneath it.
                foreach (var (key, value) in group.Items)
                {
                    sb.Append($"<p>{HtmlEscape(key)}<span>{HtmlEscape(value)}</span></p>");
                }
                sb.Append("</section>");
            }
            sb.Append("</div>");
        }

        // AppVersion is passed to the footer translation as its argument.
        sb.Append($"<footer>{HtmlEscape(localizer.Translate("report.footer", data.AppVersion))}</footer></main></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Lowercasing lets "OK" or "Error" map to the same classes. Any other status becomes "info",
    /// which has no color rule, so its dot keeps the muted default.
    /// </summary>
    private static string StatusClass(string status) => status.ToLowerInvariant() switch
    {
        "ok" => "ok",
        "warning" => "warning",
        "error" => "error",
        _ => "info",
    };

    /// <summary>
    /// HtmlEncode escapes angle brackets, ampersands and quotes, so the result is safe both in
    /// element text and inside the quoted lang attribute.
    /// </summary>
    internal static string HtmlEscape(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
