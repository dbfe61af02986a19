/*
 * Shows a hardware spec dashboard built from the checks that a probe script returns, grouped into
 * cards by the prefix of each check's id. A load runs the probe and keeps its checks in a field.
 * It then places one card per non-empty group into whichever of two columns holds fewer cards. The
 * copy handler reads those stored checks, and the battery-report handler reruns the same script in
 * report mode. A busy flag stops a second load from starting while one is still awaiting the
 * runner.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DrabeRel.App.Services;
using DrabeRel.Core.Scripting;
using Path = System.IO.Path;

namespace DrabeRel.App.Views;

/// <summary>Hardware dashboard: full system spec plus battery-health findings.</summary>
public partial class HardwarePage : UserControl
{
    /// <summary>
    /// The same script serves both the spec listing, called with no parameters, and the battery
    /// report, called with Mode set to Report.
    /// </summary>
    private const string Script = "diagnose/hardware.ps1";

    /// <summary>Spec groups in display order, each with its icon font glyph.</summary>
    private static readonly (string key, string glyph)[] Groups =
    [
        ("os", "\uE770"),
        ("cpu", "\uE950"),
        ("gpu", "\uE7F4"),
        ("ram", "\uE964"),
        ("disk", "\uEDA2"),
        ("board", "\uE7F8"),
        ("battery", "\uE83F"),
    ];

    /// <summary>
    /// Set while LoadAsync awaits the runner, so a Loaded event and a Refresh click cannot run two
    /// probes at once. Runner exceptions are caught, so the flag is always cleared again.
    /// </summary>
    private bool _busy;

    /// <summary>Checks the page is built over.</summary>
    private IReadOnlyList<CheckItem> _checks = [];

    public HardwarePage()
    {
        InitializeComponent();
        // Copy stays off until a load yields at least one check, because OnCopy works only from
        // the stored checks.
        CopyButton.IsEnabled = false;
        // Runs on every Loaded event, so re-showing the page starts a fresh probe unless one is
        // still running.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Group key of a check (prefix before the first dash).</summary>
    private static string GroupOf(CheckItem check) => check.Id.Split('-')[0];

    /// <summary>Display title of a check, stored in its first argument.</summary>
    private static string Title(CheckItem check) => check.Args.FirstOrDefault() ?? string.Empty;

    /// <summary>Display detail of a check, localized through its message key.</summary>
    private static string Detail(CheckItem check) => L.Msg(check.Key, check.Args, check.Text);

    /// <summary>Runs the probe and rebuilds both column stacks; one lock per page.</summary>
    private async Task LoadAsync()
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        RefreshButton.IsEnabled = false;
        CopyButton.IsEnabled = false;
        // Both columns are emptied first so the balancing below starts its card counts from zero.
        LeftCards.Children.Clear();
        RightCards.Children.Clear();
        StatusText.Text = L.T("hw.reading");
        StatusText.Visibility = Visibility.Visible;

        ScriptResult result;
        try
        {
            result = await AppServices.Runner.RunAsync(Script, new Dictionary<string, string>());
        }
        catch (Exception ex)
        {
            // A runner exception becomes an Error result keyed error.unexpected and carrying the
            // exception message, so it reaches the status line through the same path as any other
            // result.
            result = new ScriptResult
            {
                Status = ScriptStatus.Error,
                Key = "error.unexpected",
                Args = [ex.Message],
            };
        }

        _checks = result.Checks;
        _busy = false;
        RefreshButton.IsEnabled = true;
        // The battery report button appears only when at least one returned check has the battery
        // prefix.
        ReportButton.Visibility = _checks.Any(c => GroupOf(c) == "battery")
            ? Visibility.Visible
            : Visibility.Collapsed;
        CopyButton.IsEnabled = _checks.Count > 0;
        // With no checks, the status line stays visible, now showing the result's localized
        // message instead of the reading text.
        if (_checks.Count == 0)
        {
            StatusText.Text = L.Msg(result.Key, result.Args, result.Text);
            return;
        }

        StatusText.Visibility = Visibility.Collapsed;
        // Each card goes to the column holding fewer cards so the two columns stay balanced.
        foreach (var (group, glyph) in Groups)
        {
            // Checks keep the probe's order within a group. Checks whose prefix matches no entry
            // in Groups are never shown or copied.
            var items = _checks.Where(c => GroupOf(c) == group).ToList();
            if (items.Count == 0)
            {
                continue;
            }
            // Ties go left, and only card counts are compared, not heights. For example, with all
            // seven groups present, os goes left (0 vs 0), cpu goes right (1 vs 0), and gpu goes
            // left (1 vs 1).
            var column = LeftCards.Children.Count <= RightCards.Children.Count ? LeftCards : RightCards;
            column.Children.Add(BuildCard(group, glyph, items));
        }
    }

    /// <summary>Builds one spec group's card: heading with glyph, then one row per item.</summary>
    private static Border BuildCard(string group, string glyph, List<CheckItem> items)
    {
        var heading = new TextBlock
        {
            Text = glyph,
            FontFamily = (FontFamily)Application.Current.FindResource("IconFont"),
            FontSize = 20,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference rather than a one-time lookup, so the brush follows later changes
        // to the AccentBrush resource.
        heading.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");

        // The heading text comes from a key built from the group, for example hw.group_cpu.
        var title = new TextBlock
        {
            Text = L.T($"hw.group_{group}"),
            FontSize = 15,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 12),
        };
        header.Children.Add(heading);
        header.Children.Add(title);

        var stack = new StackPanel();
        stack.Children.Add(header);
        foreach (var item in items)
        {
            stack.Children.Add(BuildRow(item));
        }

        return new Border
        {
            Style = Ui.Style("Card"),
            Margin = new Thickness(0, 0, 12, 12),
            VerticalAlignment = VerticalAlignment.Top,
            Child = stack,
        };
    }

    /// <summary>One spec row: optional title over a wrapping detail, with a dot for warnings.</summary>
    private static FrameworkElement BuildRow(CheckItem item)
    {
        var text = new StackPanel();
        // A check with no arguments has an empty title, so only its detail line is shown.
        if (Title(item).Length > 0)
        {
            text.Children.Add(new TextBlock
            {
                Text = Title(item),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        text.Children.Add(new TextBlock
        {
            Text = Detail(item),
            Style = Ui.Style("Muted"),
            TextWrapping = TextWrapping.Wrap,
        });

        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Only warning and error statuses get a dot. The status string itself selects the fill
        // brush.
        if (item.Status is "warning" or "error")
        {
            var dot = new Ellipse
            {
                Width = 9,
                Height = 9,
                Margin = new Thickness(0, 5, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            dot.SetResourceReference(Shape.FillProperty, Ui.StatusBrushKey(item.Status));
            // The dot is docked left, and the text panel, added last, fills the remaining width.
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
        }
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Shares LoadAsync's busy guard, so clicking during a load does nothing.
    /// </summary>
    private async void OnRefresh(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>Gathers the latest checks as plain text and puts them on the clipboard.</summary>
    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // The text mirrors the cards: a bracketed group heading, one line per check joined with "
        // - " when a title exists, and a blank line after each group.
        var sb = new StringBuilder();
        foreach (var (group, _) in Groups)
        {
            var items = _checks.Where(c => GroupOf(c) == group).ToList();
            if (items.Count == 0)
            {
                continue;
            }
            sb.AppendLine($"[{L.T($"hw.group_{group}")}]");
            foreach (var item in items)
            {
                sb.AppendLine(Title(item).Length > 0 ? $"{Title(item)} - {Detail(item)}" : Detail(item));
            }
            sb.AppendLine();
        }
        try
        {
            // TrimEnd drops the trailing blank line. COMException covers the clipboard being
            // unavailable to this process.
            Clipboard.SetText(sb.ToString().TrimEnd());
            StatusText.Text = L.T("hw.copied");
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            StatusText.Text = L.T("hw.copy_failed");
        }
        // Made visible again because a successful load collapses the status line after building
        // the cards.
        StatusText.Visibility = Visibility.Visible;
    }

    /// <summary>Has the probe write a battery report and opens it, or shows the probe's message.</summary>
    private async void OnBatteryReport(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole report run so the probe cannot be started twice. The finally
        // block re-enables it on every path.
        ReportButton.IsEnabled = false;
        try
        {
            var result = await AppServices.Runner.RunAsync(
                Script, new Dictionary<string, string> { ["Mode"] = "Report" });
            // The report mode returns the written report's path as its first argument.
            var path = result.Args.FirstOrDefault();
            // The path is opened only when all four conditions hold. Otherwise the probe's own
            // localized message is shown as a warning.
            if (result.Status == ScriptStatus.Ok && !string.IsNullOrEmpty(path) && IsTempHtml(path) && File.Exists(path))
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
            }
            else
            {
                MessageBox.Show(
                    L.Msg(result.Key, result.Args, result.Text),
                    L.T("hw.battery_report"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, L.T("hw.battery_report"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ReportButton.IsEnabled = true;
        }
    }

    /// <summary>A report path the probe produces: an html file under the temp folder.</summary>
    private static bool IsTempHtml(string path)
    {
        // Both sides go through GetFullPath, so relative or dot-segment paths are compared in
        // resolved form, ignoring case. For example, a .html file directly in the temp folder
        // passes, while an .html file elsewhere or a .txt file in temp fails.
        return path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
            && Path.GetFullPath(path).StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Opens the built-in System Information window.</summary>
    private void OnSystemInfo(object sender, RoutedEventArgs e)
    {
        try
        {
            // Built from Environment.SystemDirectory so the tool is started from the system folder
            // rather than found by a search.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "msinfo32.exe"))
                { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // Nothing to open.
        }
    }
}
