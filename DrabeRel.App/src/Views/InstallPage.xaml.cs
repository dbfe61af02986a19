/*
 * Builds a checkbox grid of installable apps grouped by category, filters it by a search string,
 * and runs the checked apps one after another through AppServices.Runner, plus a separate
 * list-upgrades or upgrade-all script. Build fills _sections once at construction, and search, the
 * selection helpers and the install loop all read tiles back from there rather than from the
 * visual tree. Install and upgrade runs share _busy and _cts: SetBusy(true) locks the grid and
 * upgrade buttons, a new CancellationTokenSource is made per run, and SetBusy(false) unlocks
 * everything. Each finished install, and each run in Upgrade mode, is appended to AppServices.Log.
 */
using System.Windows;
using System.Windows.Controls;
using DrabeRel.App.Services;
using DrabeRel.Core.History;
using DrabeRel.Core.Models;
using DrabeRel.Core.Scripting;

namespace DrabeRel.App.Views;

public partial class InstallPage : UserControl
{
    /// <summary>
    /// Replaced at the start of every run, so OnCancel reaches only the latest run; while still
    /// null, Cancel does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Written only by SetBusy; it stops a second run from starting while one is awaiting, and
    /// UpdateSelection reads it to keep InstallButton disabled.
    /// </summary>
    private bool _busy;

    // Each section: its header (for the search filter) + its tiles.
    private readonly List<Section> _sections = [];
    /// <summary>
    /// Header and Panel are hidden together when none of the section's tiles match the search.
    /// </summary>
    private sealed record Section(TextBlock Header, WrapPanel Panel, List<Tile> Tiles);
    /// <summary>
    /// Card is what the search hides; Box carries the selection that the install run reads.
    /// </summary>
    private sealed record Tile(AppEntry App, CheckBox Box, Border Card);

    /// <summary>
    /// preselected holds app ids, matched against AppEntry.Id ignoring case.
    /// </summary>
    public InstallPage(IReadOnlyCollection<string> preselected)
    {
        InitializeComponent();
        Build(preselected);
        // Needed because each IsChecked is set before its Checked handler is attached, so no
        // handler has run yet and the count and button would otherwise start stale.
        UpdateSelection();
    }

    /// <summary>
    /// Re-enumerated on every use, so counts always reflect the current checkboxes; order is
    /// category order, then app order within a category.
    /// </summary>
    private IEnumerable<Tile> AllTiles => _sections.SelectMany(s => s.Tiles);

    // ----- Building the grid -----

    private void Build(IReadOnlyCollection<string> preselected)
    {
        // A category with no apps gets no header or panel and is left out of _sections.
        foreach (var category in AppServices.Apps.Categories)
        {
            var apps = AppServices.Apps.Apps.Where(a => a.Category == category.Id).ToList();
            if (apps.Count == 0)
            {
                continue;
            }

            var header = new TextBlock
            {
                Text = L.Get(category.Name),
                Style = Ui.Style("SectionTitle"),
                Margin = new Thickness(0, 6, 0, 10),
            };
            var panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var section = new Section(header, panel, []);

            foreach (var app in apps)
            {
                var content = new StackPanel();
                content.Children.Add(new TextBlock
                {
                    Text = L.Get(app.Name),
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                });
                content.Children.Add(new TextBlock
                {
                    Text = L.Get(app.Description),
                    Style = Ui.Style("Muted"),
                    Margin = new Thickness(0, 3, 0, 6),
                    MaxWidth = 190,
                });
                var badges = new WrapPanel();
                badges.Children.Add(Ui.Badge(SourceLabel(app), "TextMutedBrush"));
                if (app.RequiresAdmin)
                {
                    badges.Children.Add(Ui.Badge(L.T("badge.admin"), "WarnBrush"));
                }
                content.Children.Add(badges);

                // Handlers are attached after IsChecked is set, so preselection does not call
                // UpdateSelection once per tile.
                var box = new CheckBox { Content = content, IsChecked = preselected.Contains(app.Id, StringComparer.OrdinalIgnoreCase) };
                box.Checked += (_, _) => UpdateSelection();
                box.Unchecked += (_, _) => UpdateSelection();

                var card = new Border
                {
                    Style = Ui.Style("Card"),
                    Width = 250,
                    Margin = new Thickness(0, 0, 10, 10),
                    Padding = new Thickness(12),
                    Child = box,
                };
                panel.Children.Add(card);
                section.Tiles.Add(new Tile(app, box, card));
            }

            CategoriesPanel.Children.Add(header);
            CategoriesPanel.Children.Add(panel);
            _sections.Add(section);
        }
    }

    /// <summary>
    /// Precedence matches BuildRequest: Script first, then Winget, then Direct, and otherwise the
    /// Chocolatey label; an app with both Winget and Choco set shows the winget label.
    /// </summary>
    private static string SourceLabel(AppEntry app)
    {
        if (!string.IsNullOrWhiteSpace(app.Script))
        {
            return L.T("source.official");
        }
        if (!string.IsNullOrWhiteSpace(app.Winget))
        {
            return app.WingetSource == "msstore" ? "Microsoft Store" : "winget";
        }
        return app.Direct is not null ? L.T("source.official") : "Chocolatey";
    }

    private void UpdateSelection()
    {
        // IsChecked == true leaves out the null (indeterminate) state.
        var count = AllTiles.Count(t => t.Box.IsChecked == true);
        SelectionText.Text = count == 0 ? L.T("install.none_selected") : L.T("install.selected", count);
        InstallButton.IsEnabled = count > 0 && !_busy;
    }

    // ----- Interactions -----

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Trimming makes a whitespace-only query count as empty, so every tile and the hint show
        // again.
        var query = SearchBox.Text.Trim();
        SearchHint.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var section in _sections)
        {
            var anyVisible = false;
            foreach (var tile in section.Tiles)
            {
                // Compares against the same displayed name and description strings that are shown
                // on the tile, ignoring case under the current culture.
                var match = query.Length == 0
                    || L.Get(tile.App.Name).Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || L.Get(tile.App.Description).Contains(query, StringComparison.CurrentCultureIgnoreCase);
                tile.Card.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                anyVisible |= match;
            }
            section.Header.Visibility = anyVisible ? Visibility.Visible : Visibility.Collapsed;
            section.Panel.Visibility = anyVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void OnSelectRecommended(object sender, RoutedEventArgs e)
    {
        // Only checks boxes; tiles already checked stay checked. Each change raises Checked, which
        // recounts the selection.
        foreach (var tile in AllTiles.Where(t => t.App.Recommended))
        {
            tile.Box.IsChecked = true;
        }
    }

    private void OnClearSelection(object sender, RoutedEventArgs e)
    {
        foreach (var tile in AllTiles)
        {
            tile.Box.IsChecked = false;
        }
    }

    /// <summary>
    /// Cancels the token handed to the runner; OnInstall stops its loop once a Cancelled result
    /// comes back.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        // Taken once before the run; the grid is disabled while busy, so the selection cannot
        // change mid-run.
        var selected = AllTiles.Where(t => t.Box.IsChecked == true).Select(t => t.App).ToList();
        if (selected.Count == 0 || _busy)
        {
            return;
        }

        // Explicit elevation when needed.
        if (selected.Any(a => a.RequiresAdmin) && !AppServices.IsElevated)
        {
            var answer = MessageBox.Show(L.T("install.admin_body"), L.T("admin.needed_title"),
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (answer == MessageBoxResult.Cancel)
            {
                return;
            }
            // Yes restarts elevated with the selected ids and leaves this run; No falls through,
            // and the loop below then skips each admin app.
            if (answer == MessageBoxResult.Yes)
            {
                Elevation.RestartElevated("install", selected.Select(a => a.Id));
                return;
            }
        }

        var confirm = MessageBox.Show(L.T("install.confirm", selected.Count), "DrabeRel",
            MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }

        SetBusy(true);
        ResultsPanel.Children.Clear();
        OutputBox.Clear();
        _cts = new CancellationTokenSource();

        var ok = 0;
        var failed = 0;
        for (var i = 0; i < selected.Count; i++)
        {
            var app = selected[i];
            var name = L.Get(app.Name);

            // Reached only after the user chose No above; the app is counted as failed without
            // running.
            if (app.RequiresAdmin && !AppServices.IsElevated)
            {
                failed++;
                ResultsPanel.Children.Add(Ui.StatusRow("error", L.T("install.skipped_admin", name)));
                continue;
            }

            ProgressText.Text = L.T("install.progress", i + 1, selected.Count, name);
            // Shows the share finished before this app: with 4 apps and i = 2 the bar is at 50.
            // Skipped apps do not move it.
            BusyBar.Value = i * 100d / selected.Count;
            Ui.AppendOutput(OutputBox, "=== " + name + " ===");

            var (scriptRelPath, args) = BuildRequest(app);

            ScriptResult result;
            try
            {
                result = await AppServices.Runner.RunAsync(
                    scriptRelPath, args,
                    new Progress<ScriptMessage>(m =>
                    {
                        // Only messages of type progress are echoed into the output; other types
                        // are ignored here.
                        if (m.Type == "progress")
                        {
                            Ui.AppendOutput(OutputBox, "› " + L.Msg(m.Key!, m.Args, m.Text));
                        }
                    }),
                    new Progress<string>(line => Ui.AppendOutput(OutputBox, line)),
                    _cts.Token);
            }
            catch (Exception ex)
            {
                // Any exception becomes an Error result, so it is shown and logged like a normal
                // result and the loop goes on to the next app.
                result = new ScriptResult { Status = ScriptStatus.Error, Key = "error.unexpected", Args = new[] { ex.Message } };
            }

            var message = L.Msg(result.Key, result.Args, result.Text);
            var statusName = Ui.StatusName(result.Status);
            ResultsPanel.Children.Add(Ui.StatusRow(statusName, message));
            // Duration is truncated to whole milliseconds.
            AppServices.Log.Append(new OperationRecord(
                DateTimeOffset.Now, "install." + app.Id, name, statusName, message,
                (long)result.Duration.TotalMilliseconds, AppServices.IsElevated));
            // Only Ok and Info count as done. Every other status, Cancelled included, counts
            // as failed.
            if (result.Status is ScriptStatus.Ok or ScriptStatus.Info)
            {
                ok++;
            }
            else
            {
                failed++;
            }

            // The cancelled app was already counted as failed; later apps are neither run, counted
            // nor logged, so ok plus failed can be less than the selection.
            if (result.Status == ScriptStatus.Cancelled)
            {
                break;
            }
        }

        // Set to 100 even after a cancel, before the summary replaces the progress text.
        BusyBar.Value = 100;
        ProgressText.Text = L.T("install.summary", ok, failed);
        SetBusy(false);
    }

    /// <summary>
    /// The mode string goes to the script unchanged as its Mode argument.
    /// </summary>
    private async void OnUpgradeList(object sender, RoutedEventArgs e) => await RunUpgradeAsync("List");

    private async void OnUpgradeAll(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(L.T("install.upgrade_confirm"), "DrabeRel",
            MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }
        await RunUpgradeAsync("Upgrade");
    }

    private async Task RunUpgradeAsync(string mode)
    {
        if (_busy)
        {
            return;
        }
        SetBusy(true);
        ResultsPanel.Children.Clear();
        OutputBox.Clear();
        _cts = new CancellationTokenSource();

        // Any mode other than List gets the upgrade-all title.
        var title = L.T(mode == "List" ? "install.upgrade_list" : "install.upgrade_all");
        ProgressText.Text = title;
        // Indeterminate because this single script gives no fraction; progress messages replace
        // ProgressText instead.
        BusyBar.IsIndeterminate = true;

        ScriptResult result;
        try
        {
            result = await AppServices.Runner.RunAsync(
                "install/upgrade-all.ps1",
                new Dictionary<string, string> { ["Mode"] = mode },
                new Progress<ScriptMessage>(m =>
                {
                    if (m.Type == "progress")
                    {
                        ProgressText.Text = L.Msg(m.Key!, m.Args, m.Text);
                    }
                }),
                new Progress<string>(line => Ui.AppendOutput(OutputBox, line)),
                _cts.Token);
        }
        catch (Exception ex)
        {
            result = new ScriptResult { Status = ScriptStatus.Error, Key = "error.unexpected", Args = new[] { ex.Message } };
        }

        var message = L.Msg(result.Key, result.Args, result.Text);
        var statusName = Ui.StatusName(result.Status);
        ResultsPanel.Children.Add(Ui.StatusRow(statusName, message));
        // List runs only report and are not written to the log.
        if (mode == "Upgrade")
        {
            AppServices.Log.Append(new OperationRecord(
                DateTimeOffset.Now, "install.upgrade-all", title, statusName, message,
                (long)result.Duration.TotalMilliseconds, AppServices.IsElevated));
        }
        BusyBar.IsIndeterminate = false;
        // The final message replaces both the title and any progress text.
        ProgressText.Text = message;
        SetBusy(false);
    }

    /// <summary>Builds the script + arguments for an app, according to its source.</summary>
    private static (string Script, Dictionary<string, string> Args) BuildRequest(AppEntry app)
    {
        if (!string.IsNullOrWhiteSpace(app.Script))
        {
            // A new dictionary is built from app.Args, so the runner gets its own copy.
            return (app.Script, new Dictionary<string, string>(app.Args));
        }

        // Generic install from several sources (install/install-app.ps1).
        var args = new Dictionary<string, string> { ["Name"] = L.Get(app.Name) };
        // Blank or null values are skipped, so the script receives no key for them at all.
        void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                args[key] = value;
            }
        }
        Add("Winget", app.Winget);
        Add("WingetSource", app.WingetSource);
        Add("Choco", app.Choco);
        // When Direct is null these three values are null and Add skips them.
        Add("Url", app.Direct?.Url);
        Add("Sha256", app.Direct?.Sha256);
        Add("SilentArgs", app.Direct?.SilentArgs);
        return ("install/install-app.ps1", args);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        CategoriesPanel.IsEnabled = !busy;
        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        UpgradeListButton.IsEnabled = !busy;
        UpgradeAllButton.IsEnabled = !busy;
        // Set visible on both entry and exit, so after a run the bar stays shown with its last
        // value.
        BusyBar.Visibility = Visibility.Visible;
        // Refreshes InstallButton, whose enabled state depends on _busy as well as the count.
        UpdateSelection();
    }
}
