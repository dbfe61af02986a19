/*
 * Shows the PC's health score from the last saved scan on an animated gauge, along with four
 * status cards, a list of issues with per-issue fix buttons, and the five newest log entries. A
 * scan runs the health and tweak-status scripts, merges their checks with a derived privacy check,
 * saves the result to last-scan.json and redraws. A Windows Update check runs alongside it in the
 * background. The check's state lives in static fields, so it outlives the page and is merged into
 * whichever scan exists when it finishes. The scan is written to the operations log only after
 * both have completed: whichever finishes last calls LogScan, and s_pendingLog makes sure that
 * happens once. One-click fix can create a restore point, applies missing privacy tweaks and
 * cleans temp folders, then rescans. The report handler builds an HTML file from the scan, a fresh
 * hardware inventory and today's operations.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using DrabeRel.App.Services;
using DrabeRel.Core.History;
using DrabeRel.Core.Health;
using DrabeRel.Core.Localization;
using DrabeRel.Core.Reports;
using Microsoft.Win32;
using DrabeRel.Core.Scripting;

namespace DrabeRel.App.Views;

/// <summary>
/// The dashboard: the PC's health in plain language, the last saved scan and
/// the operations history.
/// </summary>
public partial class DashboardPage : UserControl
{
    /// <summary>
    /// Script paths are handed to AppServices.Runner as they stand.
    /// </summary>
    private const string HealthScript = "diagnose/system-health.ps1";
    private const string UpdatesScript = "diagnose/windows-update.ps1";
    /// <summary>
    /// The path is rebuilt from AppServices.DataDirectory on every access.
    /// </summary>
    private static string ScanFile => Path.Combine(AppServices.DataDirectory, "last-scan.json");

    /// <summary>
    /// Static so every dashboard instance shares one scan. s_loaded is set even when the file
    /// yields null, so the disk is read at most once per process.
    /// </summary>
    private static LastScan? s_scan;
    private static bool s_loaded;
    /// <summary>
    /// True from the start of CheckUpdatesAsync until its script returns. ScanAsync checks it so it
    /// does not start a second update check.
    /// </summary>
    private static bool s_updatesRunning;
    /// <summary>
    /// Cleared to null when a check starts and set when it ends. ScanAsync applies it only when no
    /// check is running, so a scan never picks up a stale result.
    /// </summary>
    private static ScriptResult? s_updatesResult;
    /// <summary>
    /// Stopwatch of a finished scan that has not been logged yet. LogScan clears it, which limits
    /// each scan to one log entry.
    /// </summary>
    private static Stopwatch? s_pendingLog;
    /// <summary>
    /// Redraw callback of the newest dashboard, invoked when the background update check ends.
    /// </summary>
    private static Action? s_onUpdatesDone;

    /// <summary>
    /// Takes a page id and an optional argument, for example ("tweaks", "basic").
    /// </summary>
    private readonly Action<string, string?> _navigate;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True during a scan and during one-click fix. It stops the gauge from overwriting the
    /// percentage text, hides Fix all and blocks reports.
    /// </summary>
    private bool _scanning;

    public DashboardPage(Action<string, string?> navigate, string? intent = null)
    {
        InitializeComponent();
        _navigate = navigate;
        // During an animation the score text follows the gauge value, rounded, e.g. 71.6 shows
        // "72". While busy, Step owns the text instead.
        Gauge.ValueChanged += value =>
        {
            if (!_scanning)
            {
                ScoreText.Text = ((int)Math.Round(value)).ToString();
            }
        };
        if (!s_loaded)
        {
            s_scan = LastScan.Load(ScanFile);
            s_loaded = true;
        }
        // The callback redraws this page through its Dispatcher, because CheckUpdatesAsync invokes
        // it from wherever its await resumes.
        Action onUpdatesDone = () => Dispatcher.Invoke(() => { Render(animate: true); BuildRecent(); });
        s_onUpdatesDone = onUpdatesDone;
        // A newer dashboard sets its callback before this page unloads, so only this page's own
        // callback is cleared.
        Unloaded += (_, _) => Interlocked.CompareExchange(ref s_onUpdatesDone, null, onUpdatesDone);

        foreach (var panel in AppServices.Tools.Panels.Where(p => p.Quick))
        {
            QuickWrap.Children.Add(PanelLauncher.QuickTile(panel, navigate));
        }
        Render(animate: true);
        BuildRecent();
        // FixAllAsync passes this same intent to RunPanel.EnsureAdmin, so a dashboard opened with
        // it starts the one-click fix once the page has loaded.
        if (intent == FixAllIntent)
        {
            Loaded += async (_, _) => await FixAllAsync();
        }
    }

    private const string FixAllIntent = "fix-all";

    /// <summary>
    /// Redraws the scan button, gauge, headline, subtitle, cards and issues from s_scan. With
    /// animate, the gauge animates and the score text follows it through ValueChanged; without it,
    /// both are set at once.
    /// </summary>
    private void Render(bool animate)
    {
        ScanLabel.Text = L.T(_scanning ? "dash.scan_cancel" : "dash.scan");
        AutomationProperties.SetName(ScanButton, ScanLabel.Text);
        ScoreText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var scan = s_scan;
        if (scan is null)
        {
            Gauge.Value = 0;
            ScoreText.Text = "?";
            ScoreText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            SetHeadline(L.T("dash.no_scan"), "TextBrush");
            SubText.Text = L.T("dash.no_scan_detail");
        }
        else
        {
            var score = scan.Score;
            if (animate)
            {
                Gauge.AnimateTo(score);
            }
            else
            {
                Gauge.Value = score;
                ScoreText.Text = score.ToString();
            }
            // Bands: 85 and up is great, 60 to 84 needs attention, and below 60 has problems. For
            // example, a score of 72 gives dash.state_attention in WarnBrush. LogScan uses the
            // same bands for the log status.
            var (key, brush) = score >= 85 ? ("dash.state_great", "AccentBrush")
                : score >= 60 ? ("dash.state_attention", "WarnBrush") : ("dash.state_problems", "ErrBrush");
            SetHeadline(L.T(key), brush);
            // While the background update check runs, the subtitle says so, for example "3 min ago ·
            // Checking updates…".
            var checking = s_updatesRunning ? " · " + L.T("dash.updates_checking") : string.Empty;
            SubText.Text = L.T("dash.last_scan", Ago(scan.Time)) + checking;
        }
        ScoreMax.Visibility = scan is null ? Visibility.Collapsed : Visibility.Visible;
        BuildCards(scan);
        BuildIssues(scan);
    }

    /// <summary>
    /// A resource reference, not a fixed brush, so the headline colour follows theme resource
    /// changes.
    /// </summary>
    private void SetHeadline(string text, string brush)
    {
        Headline.Text = text;
        Headline.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }

    // --- Cards -------------------------------------------------------------

    private void BuildCards(LastScan? scan)
    {
        // All four cards are rebuilt on every Render, so the disk values are re-read each time.
        Cards.Children.Clear();

        // Antivirus protection (as read at the last scan).
        var av = scan?.Check("av");
        // A null status (no scan, or no "av" check) falls through to the dash; with "ok", the
        // first argument becomes the detail line, or an empty string if there are none.
        var (avValue, avBrush, avDetail) = av?.Status switch
        {
            "ok" => (L.T("dash.protection_on"), "TextBrush", av.Args.FirstOrDefault() ?? string.Empty),
            "error" => (L.T("dash.protection_off"), "ErrBrush", L.T("dash.protection_off_detail")),
            "info" => (L.T("dash.unknown"), "TextMutedBrush", L.T("diag.av_unknown")),
            _ => ("—", "TextMutedBrush", L.T("dash.needs_scan")),
        };
        Cards.Children.Add(StatCard(ShieldIcon(), L.T("dash.protection"), avValue, avBrush, avDetail,
            () => _navigate("diagnose", null)));

        // Free space on the system drive, read live.
        var diskValue = "—";
        var diskBrush = "TextBrush";
        var diskDetail = string.Empty;
        // Read at render time rather than from the scan. freePct is integer percent, e.g. 45 GB
        // free of 500 GB is 9, which gives ErrBrush. Only IOException is caught, and it leaves the
        // dash.
        try
        {
            var systemDrive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            var freePct = systemDrive.TotalSize > 0 ? systemDrive.AvailableFreeSpace * 100 / systemDrive.TotalSize : 0;
            diskValue = L.T("dash.disk_free", Ui.FormatBytes(systemDrive.AvailableFreeSpace));
            diskDetail = L.T("dash.disk_detail", Ui.FormatBytes(systemDrive.TotalSize), freePct);
            diskBrush = freePct < 10 ? "ErrBrush" : freePct < 20 ? "WarnBrush" : "TextBrush";
        }
        catch (IOException)
        {
        }
        Cards.Children.Add(StatCard(GlyphIcon("\uEDA2"), L.T("dash.disk"), diskValue, diskBrush, diskDetail,
            () => _navigate("clean", null)));

        // The tuple is (pending count, failed, checking), and the cases are tried in order, so a
        // failed check wins over everything. With no count, the card says "checking" only while a
        // check runs and a scan exists; otherwise it asks for a scan. Zero means none; any other
        // count, e.g. 3, falls to the last case in WarnBrush.
        var (updValue, updBrush, updDetail) = (scan?.PendingUpdates, scan?.UpdatesFailed ?? false, s_updatesRunning && scan is not null) switch
        {
            (null, false, true) => (L.T("dash.updates_checking"), "TextMutedBrush", L.T("dash.updates_checking_detail")),
            (null, false, false) => ("—", "TextMutedBrush", L.T("dash.needs_scan")),
            (_, true, _) => (L.T("dash.unknown"), "TextMutedBrush", L.T("dash.updates_failed")),
            (0, false, _) => (L.T("dash.updates_none"), "TextBrush", L.T("dash.updates_none_detail")),
            _ => (L.T("dash.updates_pending", scan!.PendingUpdates!), "WarnBrush", L.T("dash.updates_pending_detail")),
        };
        Cards.Children.Add(StatCard(GlyphIcon("\uE895"), L.T("dash.updates"), updValue, updBrush, updDetail,
            () => _navigate("diagnose", null)));

        // The value shows the saved enabled-startup count. It is drawn in WarnBrush only when the
        // scan's "startup" check has status "warning".
        var startup = scan?.StartupEnabled;
        Cards.Children.Add(StatCard(GlyphIcon("\uE7E8"), L.T("dash.startup"),
            startup is null ? "—" : L.T("dash.startup_count", startup),
            scan?.Check("startup")?.Status == "warning" ? "WarnBrush" : startup is null ? "TextMutedBrush" : "TextBrush",
            startup is null ? L.T("dash.needs_scan") : L.T("dash.startup_detail"),
            () => _navigate("startup", null)));
    }

    /// <summary>
    /// The whole card is one button: icon and label on top, the value in the given brush resource
    /// key, then a single trimmed detail line.
    /// </summary>
    private Button StatCard(FrameworkElement icon, string label, string value, string valueBrush, string detail, Action onClick)
    {
        var top = new StackPanel { Orientation = Orientation.Horizontal };
        top.Children.Add(icon);
        top.Children.Add(new TextBlock
        {
            Text = label, FontSize = 15, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextMutedBrush"),
        });
        var valueText = new TextBlock
        {
            Text = value, FontFamily = (FontFamily)FindResource("DisplayFont"), FontSize = 24,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis,
        };
        valueText.SetResourceReference(TextBlock.ForegroundProperty, valueBrush);

        var content = new StackPanel();
        content.Children.Add(top);
        content.Children.Add(valueText);
        content.Children.Add(new TextBlock { Text = detail, Style = Ui.Style("Muted"), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap });

        var button = new Button { Style = Ui.Style("StatCard"), Content = content, Margin = new Thickness(6) };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Shield, drawn from the ShieldGeometry resource.</summary>
    private static FrameworkElement ShieldIcon()
    {
        var icon = new System.Windows.Shapes.Path
        {
            Data = (Geometry)Application.Current.FindResource("ShieldGeometry"),
            StrokeThickness = 1.9, Width = 22, Height = 22, Stretch = Stretch.Uniform,
            StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        };
        icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "AccentBrush");
        return icon;
    }

    /// <summary>
    /// The glyph is drawn in the IconFont resource, tinted with AccentBrush.
    /// </summary>
    private static FrameworkElement GlyphIcon(string glyph)
    {
        var icon = new TextBlock
        {
            Text = glyph, FontFamily = (FontFamily)Application.Current.FindResource("IconFont"),
            FontSize = 20, VerticalAlignment = VerticalAlignment.Center,
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        return icon;
    }

    // --- Issues to fix + one-click fix -------------------------------------

    private void BuildIssues(LastScan? scan)
    {
        // Errors are listed before warnings. OrderBy is stable, so checks keep the scan's order
        // within each group. With no scan, the whole section is hidden.
        IssuesPanel.Children.Clear();
        if (scan is null)
        {
            IssuesTitle.Visibility = Visibility.Collapsed;
            ScoreCriteria.Visibility = Visibility.Collapsed;
            return;
        }
        var issues = scan.Checks.Where(c => c.Status is "error" or "warning").OrderBy(c => c.Status == "error" ? 0 : 1).ToList();
        IssuesTitle.Visibility = Visibility.Visible;
        IssuesTitle.Text = L.T(issues.Count == 0 ? "dash.issues_none" : "dash.issues_title");
        FixAllButton.Content = L.T("dash.fix_all");
        // Fix all appears only when AutoFixes finds work and no scan or fix is running.
        FixAllButton.Visibility = AutoFixes(scan).Count > 0 && !_scanning ? Visibility.Visible : Visibility.Collapsed;
        ScoreCriteria.Visibility = Visibility.Visible;
        ScoreCriteria.Text = L.T("diag.score_criteria", HealthScore.ErrorPenalty, HealthScore.WarningPenalty);

        foreach (var check in issues)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var status = Ui.StatusRow(check.Status, L.Msg(check.Key, check.Args, check.Text));
            status.VerticalAlignment = VerticalAlignment.Center;
            status.Margin = new Thickness(0, 0, 16, 0);
            row.Children.Add(status);

            // A check gets a button only when FixFor maps its id; otherwise the row shows just its
            // status text.
            var fix = FixFor(check);
            if (fix is { } available)
            {
                var button = new Button { Content = available.Label, Style = Ui.Style("GhostButton"), MinWidth = 120, VerticalAlignment = VerticalAlignment.Center };
                button.Click += (_, _) => available.Action();
                Grid.SetColumn(button, 1);
                row.Children.Add(button);
            }
            IssuesPanel.Children.Add(new Border { Style = Ui.Style("Card"), Padding = new Thickness(18, 14, 14, 14), Margin = new Thickness(0, 0, 0, 8), Child = row });
        }
    }

    /// <summary>
    /// Exact ids are matched first, then the "disk-" and "pd-" prefixes. Any other id returns null,
    /// so its row has no button.
    /// </summary>
    private (string Label, Action Action)? FixFor(CheckItem check) => check.Id switch
    {
        "startup" => (L.T("dash.fix_startup"), () => _navigate("startup", null)),
        "privacy" => (L.T("dash.fix_privacy"), () => _navigate("tweaks", "basic")),
        "winget" => (L.T("dash.fix_repair"), () => _navigate("repair", null)),
        "updates" => (L.T("dash.fix_open"), () => OpenWindows("ms-settings:windowsupdate")),
        "av" => (L.T("dash.fix_open"), () => OpenWindows("windowsdefender:")),
        _ when check.Id.StartsWith("disk-") => (L.T("dash.fix_clean"), () => _navigate("clean", null)),
        _ when check.Id.StartsWith("pd-") => (L.T("dash.fix_details"), () => _navigate("diagnose", null)),
        _ => null,
    };

    /// <summary>
    /// Shell execution hands the URI to its registered handler. If none opens it, the
    /// Win32Exception is swallowed and nothing happens.
    /// </summary>
    private static void OpenWindows(string uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
        }
    }

    // --- Recent activity ---------------------------------------------------

    private void BuildRecent()
    {
        // Shows the five most recent log records, each with its local time in the short "g"
        // format, its title and its summary.
        RecentList.Children.Clear();
        var records = AppServices.Log.ReadRecent(5);
        if (records.Count == 0)
        {
            RecentList.Children.Add(new TextBlock { Text = L.T("dash.no_recent"), Style = Ui.Style("Muted") });
            return;
        }
        foreach (var record in records)
        {
            RecentList.Children.Add(Ui.StatusRow(record.Status,
                $"{record.Time.LocalDateTime:g} · {record.Title} — {record.Summary}"));
        }
    }

    /// <summary>
    /// Each unit is truncated, never rounded: 59 seconds reads as now, 90 minutes as 1 hour, and 47
    /// hours as 1 day.
    /// </summary>
    private static string Ago(DateTimeOffset time)
    {
        var span = DateTimeOffset.Now - time;
        if (span.TotalMinutes < 1) return L.T("time.now");
        if (span.TotalHours < 1) return L.T("time.minutes", (int)span.TotalMinutes);
        if (span.TotalDays < 1) return L.T("time.hours", (int)span.TotalHours);
        return L.T("time.days", (int)span.TotalDays);
    }

    /// <summary>
    /// The same button starts a scan or, during one, cancels its token. Cancellation only takes
    /// effect through the runner and the check after both scripts.
    /// </summary>
    private async void OnScan(object sender, RoutedEventArgs e)
    {
        if (_scanning)
        {
            _cts?.Cancel();
            return;
        }
        await ScanAsync();
    }

    // ---- The scan ----------------------------------------------------------

    private async Task ScanAsync()
    {
        _scanning = true;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var sw = Stopwatch.StartNew();

        // Passing null removes any running gauge animation, so its value can be set directly
        // again.
        Gauge.BeginAnimation(ScoreGauge.ValueProperty, null);
        Gauge.IsScanning = true;
        ScoreMax.Visibility = Visibility.Collapsed;
        SetHeadline(L.T("dash.scanning"), "TextBrush");
        ScanLabel.Text = L.T("dash.scan_cancel");
        AutomationProperties.SetName(ScanButton, ScanLabel.Text);
        ScoreText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        // The update check is fire-and-forget. If it finishes after this scan, CheckUpdatesAsync
        // merges it and logs the scan.
        if (!s_updatesRunning)
        {
            _ = CheckUpdatesAsync();
        }

        LastScan? scan = null;
        try
        {
            Step(10, "dash.step_system");
            // RunQuietAsync never throws: failures, including cancellation exceptions, come back
            // as Error results, so this sequence always reaches the token check.
            var health = await RunQuietAsync(HealthScript, new Dictionary<string, string>(), token);
            Step(70, "dash.step_privacy");
            var tweaks = await RunQuietAsync("debloat/apply-tweak.ps1", new Dictionary<string, string> { ["Mode"] = "Status" }, token);
            // A cancelled scan builds nothing. s_scan keeps the previous result, which the finally
            // block redraws.
            if (!token.IsCancellationRequested)
            {
                var checks = health.Checks.ToList();
                // The startup check's first argument carries the enabled count as text. If it does
                // not parse as a number, StartupEnabled becomes null.
                var enabled = checks.FirstOrDefault(c => c.Id == "startup")?.Args.FirstOrDefault();

                // Privacy settings of the "basic" preset still to apply.
                if (tweaks.Status != ScriptStatus.Error)
                {
                    var privacy = AppServices.Tweaks.Presets.FirstOrDefault(p => p.Id == "basic")?.Ids
                        ?? new List<string>();
                    var pending = tweaks.Checks.Count(c => privacy.Contains(c.Id) && c.Status is "info" or "warning");
                    checks.Add(new CheckItem { Id = "privacy", Status = pending > 0 ? "warning" : "ok", Key = pending > 0 ? "dash.privacy_pending" : "dash.privacy_ok", Args = new List<string> { pending.ToString() } });
                }

                scan = new LastScan
                {
                    Time = DateTimeOffset.Now,
                    Checks = checks,
                    StartupEnabled = int.TryParse(enabled, out var count) ? count : null,
                    ScoreHistory = s_scan?.ScoreHistory ?? new(),
                };

                // If the Windows Update check has already finished, its result is applied at once.
                if (!s_updatesRunning && s_updatesResult is not null)
                {
                    ApplyUpdates(scan, s_updatesResult);
                }

                // Saved before the finally block redraws, so the gauge animates to the new score.
                s_scan = scan;
                s_scan.Save(ScanFile);
            }
        }
        finally
        {
            _scanning = false;
            Gauge.IsScanning = false;
            // The gauge starts again from zero and animates to the current score.
            Gauge.Value = 0;
            Render(animate: true);
        }

        // Only completed scans are logged. The stopwatch keeps running, so the logged duration
        // includes any wait for the update check.
        if (scan is not null)
        {
            s_pendingLog = sw;
            if (!s_updatesRunning)
            {
                LogScan();
            }
            BuildRecent();
        }
    }

    /// <summary>
    /// Appends the "dashboard.scan" operation to the log with the last scan's
    /// score, and records that score in the score history.
    /// </summary>
    private static void LogScan()
    {
        // Returns when no scan is waiting, which is the case when CheckUpdatesAsync ends with no
        // scan finished or one already logged. The score is read after any update merge, then
        // recorded in the history and saved before logging.
        if (s_pendingLog is null || s_scan is null)
        {
            return;
        }
        var score = s_scan.Score;
        s_scan.RecordScore(DateTimeOffset.Now);
        s_scan.Save(ScanFile);
        AppServices.Log.Append(new OperationRecord(
            DateTimeOffset.Now, "dashboard.scan", L.T("dash.scan"),
            score >= 85 ? "ok" : score >= 60 ? "warning" : "error",
            L.T("dash.scan_result", score), s_pendingLog.ElapsedMilliseconds, AppServices.IsElevated));
        s_pendingLog = null;
    }

    // ---- One-click fix ----------------------------------------------------

    /// <summary>The fixes for the last scan's issues (label + action).</summary>
    private static List<(string Label, string Action)> AutoFixes(LastScan? scan)
    {
        var fixes = new List<(string, string)>();
        if (scan is null)
        {
            return fixes;
        }
        if (scan.Check("privacy")?.Status == "warning")
        {
            fixes.Add((L.T("dash.fix_all_privacy"), "privacy"));
        }
        if (scan.Checks.Any(c => c.Id.StartsWith("disk-") && c.Status is "warning" or "error"))
        {
            fixes.Add((L.T("dash.fix_all_clean"), "clean"));
        }
        return fixes;
    }

    private async void OnFixAll(object sender, RoutedEventArgs e) => await FixAllAsync();

    /// <summary>
    /// Steps run in order: the busy guard, elevation, confirmation of the listed fixes, and the
    /// restore-point question (Yes creates one, No skips it, Cancel stops). Then come privacy,
    /// cleaning, and a rescan.
    /// </summary>
    private async Task FixAllAsync()
    {
        var fixes = AutoFixes(s_scan);
        if (_scanning || fixes.Count == 0)
        {
            return;
        }
        var title = L.T("dash.fix_all");
        // A false result ends the fix here without changing the page.
        if (!RunPanel.EnsureAdmin(true, title, "dashboard", FixAllIntent))
        {
            return;
        }
        if (MessageBox.Show(L.T("dash.fix_all_confirm", string.Join("\n", fixes.Select(f => "• " + f.Label))),
                title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        var restore = MessageBox.Show(L.T("restore.ask"), title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (restore == MessageBoxResult.Cancel)
        {
            return;
        }

        // One overall progress (0-100 %) in place of the gauge.
        _scanning = true;
        FixAllButton.Visibility = Visibility.Collapsed;
        Gauge.BeginAnimation(ScoreGauge.ValueProperty, null);
        Gauge.IsScanning = true;
        ScoreMax.Visibility = Visibility.Collapsed;
        SetHeadline(L.T("dash.fixing"), "TextBrush");
        try
        {
            if (restore == MessageBoxResult.Yes)
            {
                var restorePoint = AppServices.Actions.Actions.FirstOrDefault(a => a.Id == "repair.restore-point");
                if (restorePoint is not null)
                {
                    Step(5, "repair.restorepoint_creating");
                    var created = await RunLoggedAsync(restorePoint.Script, restorePoint.ArgsFor(null), restorePoint.Id, L.Get(restorePoint.Title));
                    // If the restore point fails and the user declines to continue, the method
                    // returns; the finally block still redraws, but no rescan follows.
                    if (created.Status == ScriptStatus.Error && MessageBox.Show(L.T("restore.failed_continue"), title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }
            }

            if (fixes.Any(f => f.Action == "privacy"))
            {
                Step(30, "dash.fix_all_privacy");
                var basic = AppServices.Tweaks.Presets.FirstOrDefault(p => p.Id == "basic")?.Ids ?? new List<string>();
                // Tweak status is read again rather than taken from the scan, and this read cannot
                // be cancelled. Only tweaks still at info or warning are applied, passed as
                // comma-separated ids such as "a,b".
                var result = await RunQuietAsync("debloat/apply-tweak.ps1", new Dictionary<string, string> { ["Mode"] = "Status" }, CancellationToken.None);
                var missing = result.Checks.Where(c => basic.Contains(c.Id) && c.Status is "info" or "warning").Select(c => c.Id).ToList();
                if (missing.Count > 0)
                {
                    await RunLoggedAsync("debloat/apply-tweak.ps1", new Dictionary<string, string> { ["Mode"] = "Apply", ["Ids"] = string.Join(",", missing) }, "tweaks.apply", L.T("toggle.preset", L.T("dash.basic")));
                }
            }
            if (fixes.Any(f => f.Action == "clean"))
            {
                Step(60, "dash.fix_all_clean");
                // Both temp cleanups run one after the other, each logged. An id missing from
                // AppServices.Actions is skipped.
                foreach (var id in new[] { "clean.user-temp", "clean.windows-temp" })
                {
                    var action = AppServices.Actions.Actions.FirstOrDefault(a => a.Id == id);
                    if (action is not null)
                    {
                        await RunLoggedAsync(action.Script, action.ArgsFor(null), action.Id, L.Get(action.Title));
                    }
                }
            }
        }
        finally
        {
            _scanning = false;
            Gauge.IsScanning = false;
            // Redrawn here so an early return does not leave the headline on "fixing" with the
            // score and buttons hidden.
            Render(animate: true);
        }
        // Reached only when nothing returned early. The rescan refreshes the score and issues and
        // logs a new scan.
        await ScanAsync();
    }

    // ---- Script helpers ---------------------------------------------------

    private static async Task<ScriptResult> RunLoggedAsync(string script, Dictionary<string, string> args, string historyId, string title)
    {
        var result = await RunQuietAsync(script, args, CancellationToken.None);
        AppServices.Log.Append(new OperationRecord(DateTimeOffset.Now, historyId, title,
            Ui.StatusName(result.Status), L.Msg(result.Key, result.Args, result.Text), (long)result.Duration.TotalMilliseconds, AppServices.IsElevated));
        return result;
    }

    /// <summary>Runs a script without writing anything to the operations log.</summary>
    private static async Task<ScriptResult> RunQuietAsync(string script, Dictionary<string, string> args, CancellationToken token)
    {
        try
        {
            return await AppServices.Runner.RunAsync(script, args, null, null, token);
        }
        catch (Exception ex)
        {
            return new ScriptResult { Status = ScriptStatus.Error, Key = "error.unexpected", Args = new[] { ex.Message } };
        }
    }

    // ---- Client report ----------------------------------------------------

    private async void OnReport(object sender, RoutedEventArgs e)
    {
        if (_scanning)
        {
            return;
        }
        var scan = s_scan;
        if (scan is null)
        {
            MessageBox.Show(L.T("report.need_scan"), L.T("report.button"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = L.T("report.save_title"),
            Filter = "HTML (*.html)|*.html",
            FileName = $"DrabeRel - {Environment.MachineName} - {DateTime.Now:yyyy-MM-dd}.html",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The button is disabled while the report is generated, and its previous label is restored
        // in finally.
        var label = ReportButton.Content;
        ReportButton.IsEnabled = false;
        ReportButton.Content = L.T("report.generating");
        try
        {
            // The last scan does not keep hardware details: the
            // inventories are read again on demand.
            var inventories = await RunQuietAsync("diagnose/hardware.ps1", new Dictionary<string, string>(), CancellationToken.None);
            // The machine line appends the first argument of the first check whose id starts with
            // "board", when that argument is non-blank.
            var info = inventories.Checks.FirstOrDefault(c => c.Id.StartsWith("board"));
            var machine = string.IsNullOrWhiteSpace(info?.Args.FirstOrDefault())
                ? Environment.MachineName
                : Environment.MachineName + " · " + info!.Args.FirstOrDefault();

            var today = DateTime.Now.Date;
            // Today's entries among the 500 most recent records, excluding dashboard scans.
            var operations = AppServices.Log.ReadRecent(500)
                .Where(r => r.Time.LocalDateTime.Date == today && r.ActionId != "dashboard.scan")
                .ToList();
            // Info lines are left out; only ok, warning and error checks are listed.
            var issues = scan.Checks
                .Where(c => c.Status is "ok" or "warning" or "error")
                .Select(c => new ReportLine(c.Status, L.Msg(c.Key, c.Args, c.Text)))
                .ToList();
            // Checks are grouped by the id text before the first '-', so "board-x" lands in the
            // group titled by key hw.group_board. Each line pairs the first argument with the
            // localized message.
            var groups = inventories.Checks
                .GroupBy(c => c.Id.Split('-')[0])
                .Select(g => new ReportGroup(L.T("hw.group_" + g.Key),
                    g.Select(c => (c.Args.FirstOrDefault() ?? string.Empty, L.Msg(c.Key, c.Args, c.Text))).ToList()))
                .ToList();

            var html = ClientReport.Build(new ReportData(
                DateTimeOffset.Now,
                machine,
                AppServices.Version.ToString(3),
                scan.FirstScoreOn(today),
                scan.Score,
                operations,
                issues,
                groups), Localizer.Current);

            // Written as UTF-8 without a byte order mark, then opened with the default handler for
            // .html.
            File.WriteAllText(dialog.FileName, html, new System.Text.UTF8Encoding(false));
            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(L.T("error.unexpected", ex.Message), L.T("report.button"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ReportButton.IsEnabled = true;
            ReportButton.Content = label;
        }
    }

    /// <summary>
    /// Progress appears in the score text. Gauge changes cannot overwrite it, because the caller
    /// has set _scanning.
    /// </summary>
    private void Step(int percent, string key)
    {
        ScoreText.Text = percent + "%";
        SubText.Text = L.T(key);
    }

    // ---- Windows Update ---------------------------------------------------

    /// <summary>
    /// Runs diagnose/windows-update.ps1 in the background, keeps the result
    /// in s_updatesResult and applies it to the last scan if there is one.
    /// </summary>
    private static async Task CheckUpdatesAsync()
    {
        s_updatesRunning = true;
        s_updatesResult = null;
        s_updatesResult = await RunQuietAsync(UpdatesScript, new Dictionary<string, string>(), CancellationToken.None);
        s_updatesRunning = false;
        if (s_scan is { } scan)
        {
            ApplyUpdates(scan, s_updatesResult);
            scan.Save(ScanFile);
        }
        LogScan();
        s_onUpdatesDone?.Invoke();
    }

    /// <summary>
    /// Carries the Windows Update result into the scan: PendingUpdates, UpdatesFailed
    /// and the "updates" check in Checks.
    /// </summary>
    private static void ApplyUpdates(LastScan scan, ScriptResult updates)
    {
        scan.Checks.RemoveAll(c => c.Id == "updates");
        if (updates.Status == ScriptStatus.Error)
        {
            scan.UpdatesFailed = true;
            scan.PendingUpdates = null;
        }
        else
        {
            var pending = updates.Status == ScriptStatus.Ok && int.TryParse(updates.Args.FirstOrDefault(), out var n) ? n : 0;
            scan.PendingUpdates = pending;
            scan.UpdatesFailed = false;
            scan.Checks.Add(new CheckItem { Id = "updates", Status = pending > 0 ? "warning" : "ok",
                Key = pending > 0 ? "wu.pending" : "wu.none", Args = new List<string> { pending.ToString() } });
        }
    }
}
