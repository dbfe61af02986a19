/*
 * Shows a list of switchable items, each with a coloured state badge and on/off buttons, and
 * drives one PowerShell script per page to read and change their state. Each static factory builds
 * a ToggleSource for one page. The constructor wires labels and preset buttons, and the Loaded
 * handler reads the state. Each read runs the script with Mode=Status, fills _states, and redraws
 * every row through BuildList and CreateRow. A row or preset button goes through RunAsync, which
 * handles elevation, confirmation and an optional restore point, then passes Mode and Ids to the
 * shared run panel and reads the state again. _loading and Panel.IsBusy together keep reads and
 * actions from overlapping.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using DrabeRel.App.Services;
using DrabeRel.Core.Models;
using DrabeRel.Core.Scripting;

namespace DrabeRel.App.Views;

/// <summary>
/// Generic on/off page used for Tweaks, Debloat, Optional features and Startup items.
/// It reads the current state through a status-only run of the page script (Mode=Status),
/// colours every row according to that state, and lets the user flip rows individually
/// or apply a whole preset. The script receives the mode and the ids of the items.
/// </summary>
public partial class TogglePage : UserControl
{
    /// <summary>Current state per item id: unknown / ok / info(off) / warning / error.</summary>
    private readonly Dictionary<string, string> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fixed configuration for the page; its Items list stays as built, even on pages whose
    /// displayed items change.
    /// </summary>
    private readonly ToggleSource _source;
    /// <summary>
    /// Starts as source.Items; on dynamic pages (no fixed items but an ItemFromCheck mapper) it is
    /// replaced after every successful status read.
    /// </summary>
    private IReadOnlyList<ToggleItem> _items;
    /// <summary>
    /// True while a status read is running; it blocks another refresh and presets, disables every
    /// row button and hides the empty-list message.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Preset id to apply once after the first status read; only ForTweaks sets it.
    /// </summary>
    private string? _autoPreset;

    public TogglePage(ToggleSource source)
    {
        InitializeComponent();
        _source = source;
        _items = source.Items;
        TitleText.Text = L.T($"section.{source.Page}.title");
        SubtitleText.Text = L.T($"section.{source.Page}.subtitle");
        // The checkbox only appears when a fixed item is advanced; on Startup the list is empty at
        // this point, so it stays hidden.
        AdvancedBox.Visibility = _items.Any(i => i.Risk == "advanced")
            ? Visibility.Visible : Visibility.Collapsed;
        AdvancedBox.IsChecked = AppServices.Settings.ShowAdvanced;
        // Rebuilding on every busy change lets CreateRow recompute whether buttons are enabled
        // while an action runs and after it ends.
        Panel.BusyChanged += _ => BuildList();
        // The run panel calls Describe to prefix each check message with the item's title.
        Panel.DescribeCheck = Describe;

        // One accent button per preset; each lambda captures its own loop variable, so every
        // button applies its own preset.
        foreach (var preset in source.Presets)
        {
            var button = Ui.Button(L.T("toggle.preset", L.Get(preset.Name)),
                "AccentButton", () => ApplyPresetAsync(preset));
            button.Margin = new Thickness(0, 0, 8, 0);
            button.ToolTip = L.Get(preset.Description);
            PresetsPanel.Children.Add(button);
        }

        // First draw before any state is known: rows show the reading badge with a disabled
        // placeholder, and a dynamic page shows the empty message until the read starts.
        BuildList();
        // Loaded can fire again when the control is re-attached, so state is re-read each time,
        // but the auto preset is consumed only once.
        Loaded += async (_, _) =>
        {
            await RefreshAsync();
            // A preset chosen on the dashboard is applied once, as soon as the page has read
            // the current state.
            if (_source.Presets.FirstOrDefault(p => p.Id == _autoPreset) is { } auto)
            {
                // Cleared before awaiting so a later Loaded cannot apply it again.
                _autoPreset = null;
                // If the status read failed and left no states, ApplyPresetAsync returns without
                // doing anything.
                await ApplyPresetAsync(auto);
            }
        };
    }

    /// <summary>The Tweaks page, catalogue-driven (categories, presets, restore point first).</summary>
    public static TogglePage ForTweaks(string? autoPreset = null)
    {
        // Tweaks are grouped by catalogue category, are always revertible and get a restart note
        // only when NeedsRestart is set.
        var catalog = AppServices.Tweaks;
        var page = new TogglePage(new ToggleSource
        {
            Page = "tweaks",
            Script = "debloat/apply-tweak.ps1",
            OfferRestorePoint = true,
            Categories = catalog.Categories
                .Select(c => (c.Id, L.Get(c.Name)))
                .ToList(),
            Presets = catalog.Presets,
            Items = catalog.Tweaks.Select(t => new ToggleItem(
                t.Id, L.Get(t.Title), L.Get(t.Description), t.Risk, t.Category,
                t.NeedsAdmin,
                t.NeedsRestart is null ? null : L.T($"tweak.restart_{t.NeedsRestart}"),
                true)).ToList()
        });
        // Set after construction, which is still in time, because only the Loaded handler reads
        // it.
        page._autoPreset = autoPreset;
        return page;
    }

    /// <summary>The Debloat page, catalogue-driven (risk groups; apps without a store id cannot be reinstalled).</summary>
    public static TogglePage ForDebloat()
    {
        // Apps are grouped by their risk (Category = Risk), never need admin, and can only be
        // switched back when they have a store id; the others show a note instead.
        var catalog = AppServices.Appx;
        return new TogglePage(new ToggleSource
        {
            Page = "debloat",
            Script = "debloat/appx.ps1",
            OnLabelKey = "toggle.remove",
            OffLabelKey = "toggle.reinstall",
            StateOnKey = "toggle.state_not_installed",
            StateOffKey = "toggle.state_installed",
            Presets = catalog.Presets,
            Categories = new[]
            {
                ("safe", L.T("appx.group_safe")), ("caution", L.T("appx.group_caution")),
                ("advanced", L.T("appx.group_advanced"))
            },
            Items = catalog.Apps.Select(a => new ToggleItem(
                a.Id, L.Get(a.Title), L.Get(a.Description), a.Risk, a.Risk, false,
                a.StoreId is null ? L.T("appx.no_store_note") : null, a.StoreId is not null)).ToList()
        });
    }

    /// <summary>The Optional features page (DISM-enabled Windows features).</summary>
    public static TogglePage ForFeatures()
    {
        // No categories, so every feature lands in one untitled group; every feature is marked as
        // needing admin.
        return new TogglePage(new ToggleSource
        {
            Page = "features",
            Script = "features/windows-feature.ps1",
            OnLabelKey = "toggle.enable",
            OffLabelKey = "toggle.disable",
            StateOnKey = "toggle.state_enabled",
            StateOffKey = "toggle.state_disabled",
            Items = AppServices.Features.Features.Select(f => new ToggleItem(
                f.Id, L.Get(f.Title), L.Get(f.Description), f.Risk,
                null, true, null, true)).ToList()
        });
    }

    /// <summary>The Startup page. Items come from the script; the mapper gives them a category
    /// and an admin badge.</summary>
    public static TogglePage ForStartup()
    {
        // No fixed items: RefreshAsync builds the rows from the checks the script returns, using
        // ItemFromCheck.
        return new TogglePage(new ToggleSource
        {
            Page = "startup",
            Script = "tools/startup.ps1",
            OnMode = "Enable",
            OffMode = "Disable",
            OnLabelKey = "toggle.enable",
            OffLabelKey = "toggle.disable",
            StateOnKey = "toggle.state_enabled",
            StateOffKey = "toggle.state_disabled",
            Categories = new[]
            {
                ("programs", L.T("startup.group_programs")),
                ("apps", L.T("startup.group_apps")),
                ("tasks", L.T("startup.group_tasks"))
            },
            ItemFromCheck = check =>
            {
                // Any check key other than the app and task keys falls into "programs".
                var group = check.Key switch
                {
                    "startup.item_app" => "apps",
                    "startup.item_task" => "tasks",
                    _ => "programs"
                };
                // Only all-users entries and tasks get the admin badge; a missing check text gives
                // an empty description, which CreateRow skips.
                return new ToggleItem(
                    check.Id, L.Msg(check.Key, check.Args, null), check.Text ?? string.Empty,
                    "safe", group,
                    check.Key == "startup.item_all_users" || check.Key == "startup.item_task",
                    null, true);
            }
        });
    }

    /// <summary>Runs the page script in Status mode and refreshes every row's colour.</summary>
    private async Task RefreshAsync()
    {
        // A refresh requested during another read or while an action runs is dropped, not queued.
        if (_loading || Panel.IsBusy) return;
        _loading = true;
        // Redraw with _loading set so every button is disabled while the script runs.
        BuildList();
        StatusText.Text = L.T("toggle.reading");

        try
        {
            var result = await AppServices.Runner.RunAsync(_source.Script,
                new Dictionary<string, string> { ["Mode"] = "Status" });
            // Cleared only after a successful run, so an item missing from the new result falls
            // back to "unknown"; if the run throws, the previous states stay.
            _states.Clear();
            foreach (var check in result.Checks)
            {
                // Keys are case-insensitive; if a check id repeats, the last status wins.
                _states[check.Id] = check.Status;
            }

            // Dynamic pages (Startup) build their item list from what the script reports.
            if (_source.Items.Count == 0 && _source.ItemFromCheck is { } mapper)
            {
                // Re-mapped on every refresh and sorted by title, ignoring case under the current
                // culture.
                _items = result.Checks.Select(mapper)
                    .OrderBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            }

            // Only an error result leaves a message; any other status clears the line.
            StatusText.Text = result.Status == ScriptStatus.Error
                ? L.Msg(result.Key, result.Args, result.Text)
                : string.Empty;
        }
        catch (Exception ex)
        {
            // The exception's message is shown; states and items keep their previous values.
            StatusText.Text = L.T("error.unexpected", ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so buttons are re-enabled and rows redrawn either
            // way.
            _loading = false;
            BuildList();
        }
    }

    /// <summary>
    /// Items the last read did not report count as "unknown" and get the reading badge and a
    /// disabled placeholder.
    /// </summary>
    private string StateOf(string id) => _states.TryGetValue(id, out var state) ? state : "unknown";

    /// <summary>Draws every row again, grouped by category, with the current state and switches.</summary>
    private void BuildList()
    {
        // Saved before the children are cleared and restored at the end, so the view stays at the
        // same place after a redraw.
        var scroll = ItemsScroll.VerticalOffset;
        ItemsList.Children.Clear();
        var showAdvanced = AdvancedBox.IsChecked == true;
        var visible = _items.Where(i => showAdvanced || i.Risk != "advanced").ToList();

        // While a read is running, an empty list shows nothing rather than the empty message.
        if (!_loading && visible.Count == 0)
        {
            ItemsList.Children.Add(new TextBlock
            {
                Text = L.T("toggle.empty"),
                Style = Ui.Style("Muted")
            });
        }

        // Without categories a single (null, null) group is used; a null id matches every item and
        // a null label draws no header.
        var groups = _source.Categories.Count > 0
            ? _source.Categories.Select(c => ((string?)c.Key, (string?)c.Label)).ToList()
            : new List<(string?, string?)> { (null, null) };
        foreach (var (groupId, groupLabel) in groups)
        {
            // With categories, groups are drawn in category order, and an item whose category is
            // not listed is not drawn.
            var rows = visible.Where(i => groupId is null || i.Category == groupId).ToList();
            if (rows.Count == 0) continue;
            if (groupLabel is not null)
            {
                ItemsList.Children.Add(new TextBlock
                {
                    Text = groupLabel,
                    Style = Ui.Style("SectionTitle"),
                    Margin = new Thickness(0, 8, 0, 10)
                });
            }
            foreach (var item in rows)
            {
                ItemsList.Children.Add(CreateRow(item));
            }
        }
        ItemsScroll.ScrollToVerticalOffset(scroll);
    }

    private Border CreateRow(ToggleItem item)
    {
        var state = StateOf(item.Id);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(new TextBlock
        {
            Text = item.Title,
            Style = Ui.Style("SectionTitle"),
            TextWrapping = TextWrapping.Wrap
        });
        var meta = new WrapPanel { Margin = new Thickness(0, 6, 0, 4) };
        meta.Children.Add(StateBadge(state));
        // The risk badge appears only on catalogue pages; Startup items are all mapped as "safe".
        if (_source.Items.Count > 0)
        {
            meta.Children.Add(Ui.RiskBadge(item.Risk));
        }
        if (item.NeedsAdmin)
        {
            meta.Children.Add(Ui.Badge(L.T("badge.admin"), "WarnBrush"));
        }
        text.Children.Add(meta);
        if (item.Description.Length > 0)
        {
            text.Children.Add(new TextBlock
            {
                Text = item.Description,
                Style = Ui.Style("Muted"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        if (item.Note is not null)
        {
            text.Children.Add(new TextBlock
            {
                Text = item.Note,
                Style = Ui.Style("Muted"),
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }
        grid.Children.Add(text);

        // The switch depends on what the item currently is:
        // info  -> off   : one button to turn it on
        // ok    -> on    : one button to turn it off (when it can be reverted)
        // warning: partial: both buttons
        var buttons = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(buttons, 1);
        // Buttons work only when neither a status read nor a panel action is running.
        var idle = !_loading && !Panel.IsBusy;

        // "ok" means on, "info" off and "warning" partial; "error" and "unknown" fall to the
        // default branch.
        switch (state)
        {
            case "ok":
                // An item that is on but cannot be reverted gets no button, such as a removed app
                // with no store id.
                if (item.CanRevert)
                {
                    buttons.Children.Add(Ui.Button(L.T(_source.OffLabelKey), "GhostButton",
                        () => RunAsync([item], _source.OffMode)));
                }
                break;
            case "info":
                buttons.Children.Add(Ui.Button(L.T(_source.OnLabelKey), "AccentButton",
                    () => RunAsync([item], _source.OnMode)));
                break;
            case "warning":
                buttons.Children.Add(Ui.Button(L.T(_source.OnLabelKey), "AccentButton",
                    () => RunAsync([item], _source.OnMode)));
                buttons.Children.Add(Ui.Button(L.T(_source.OffLabelKey), "GhostButton",
                    () => RunAsync([item], _source.OffMode)));
                break;
            default:
                // The placeholder only keeps the row layout; forcing idle to false keeps it
                // disabled.
                idle = false;
                buttons.Children.Add(Ui.Button(L.T(_source.OnLabelKey), "GhostButton", () => Task.CompletedTask));
                break;
        }

        foreach (var child in buttons.Children)
        {
            if (child is UIElement element) element.IsEnabled = idle;
        }

        grid.Children.Add(buttons);

        return new Border { Style = Ui.Style("Card"), Child = grid };
    }

    private Border StateBadge(string state)
    {
        // The state picks a text key and a brush resource name; on and off text come from the
        // source, so Debloat shows not installed for "ok".
        var (key, brush) = state switch
        {
            "ok" => (_source.StateOnKey, "OkBrush"),
            "info" => (_source.StateOffKey, "TextMutedBrush"),
            "warning" => ("toggle.state_partial", "WarnBrush"),
            "error" => ("toggle.state_unavailable", "ErrBrush"),
            _ => ("toggle.state_reading", "TextMutedBrush")
        };

        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference, not a fixed brush, so the dot follows later changes to the
        // resource.
        dot.SetResourceReference(Shape.FillProperty, brush);

        var text = new TextBlock { Text = L.T(key), FontSize = 11 };
        text.SetResourceReference(TextBlock.ForegroundProperty, brush);

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(dot);
        panel.Children.Add(text);
        return new Border
        {
            Style = Ui.Style("Badge"),
            Child = panel,
            Margin = new Thickness(0, 0, 6, 4)
        };
    }

    private async Task RunAsync(IReadOnlyList<ToggleItem> items, string mode, string? title = null,
        bool confirm = false, string? presetId = null)
    {
        if (Panel.IsBusy || items.Count == 0) return;
        var action = L.T(mode == _source.OnMode ? _source.OnLabelKey : _source.OffLabelKey);
        // Default title example: one item "Widgets · Remove"; three items "Remove (3)", both using
        // the label for the mode.
        title ??= items.Count == 1 ? $"{items[0].Title} · {action}" : $"{action} ({items.Count})";
        var needsAdmin = items.Any(i => i.NeedsAdmin);

        // Offer elevation when any of the items needs it.
        if (!RunPanel.EnsureAdmin(needsAdmin, title, _source.Page, presetId))
        {
            return;
        }

        // Presets always ask; single switches ask when they are not safe.
        if (confirm || items.Any(i => i.Risk != "safe"))
        {
            var list = string.Join("\n", items.Select(i => $"• {i.Title}"));
            if (MessageBox.Show(L.T("toggle.confirm", title, list),
                    L.T("confirm.title"), MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }
        }

        // A restore point is offered first only when the source asks for it and the items
        // are being switched on.
        if (mode == _source.OnMode && _source.OfferRestorePoint &&
            !await Panel.OfferRestorePointAsync(title))
        {
            return;
        }

        // Ids are joined with commas, e.g. three items give "a,b,c".
        var parameters = new Dictionary<string, string>
        {
            ["Mode"] = mode,
            ["Ids"] = string.Join(",", items.Select(i => i.Id))
        };
        // The last argument is page plus the lower-cased mode, e.g. "startup.enable".
        await Panel.RunAsync(_source.Script, parameters, title, $"{_source.Page}.{mode.ToLowerInvariant()}");
        // Re-reads the state so rows show the result of the action.
        await RefreshAsync();
    }

    /// <summary>Applies a preset to the rows that are not already in the requested state.</summary>
    private Task ApplyPresetAsync(TweakPreset preset)
    {
        // Presets need a finished read with at least one reported state; otherwise nothing happens
        // and no message is shown.
        if (_loading || _states.Count == 0) return Task.CompletedTask;
        // Only preset items that are off or partial are sent; e.g. of ids a (ok), b (info) and c
        // (warning), only b and c run.
        var pending = _items.Where(i => preset.Ids.Contains(i.Id, StringComparer.OrdinalIgnoreCase)
            && StateOf(i.Id) is "info" or "warning").ToList();
        // Every preset item is already on, or its state is unavailable or unknown, so the user is
        // only told that it is done.
        if (pending.Count == 0)
        {
            MessageBox.Show(L.T("toggle.preset_done", L.Get(preset.Name)), L.Get(preset.Name),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return Task.CompletedTask;
        }
        // Presets always switch items on and always confirm, with the preset id passed on to the
        // elevation step.
        return RunAsync(pending, _source.OnMode, L.T("toggle.preset", L.Get(preset.Name)), confirm: true,
            presetId: preset.Id);
    }

    /// <summary>Turns a script check into text that names the item too.</summary>
    private string Describe(CheckItem check)
    {
        // Ids are compared ignoring case; a check with no matching row keeps just its message.
        var item = _items.FirstOrDefault(i => i.Id.Equals(check.Id, StringComparison.OrdinalIgnoreCase));
        var message = L.Msg(check.Key, check.Args, check.Text);
        return item is not null ? $"{item.Title} — {message}" : message;
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void OnAdvancedChanged(object sender, RoutedEventArgs e)
    {
        // The choice is saved in the shared settings, so other toggle pages start with the same
        // value.
        AppServices.Settings.ShowAdvanced = AdvancedBox.IsChecked == true;
        AppServices.SaveSettings();
        BuildList();
    }
}
