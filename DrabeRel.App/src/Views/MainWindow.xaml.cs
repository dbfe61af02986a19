/*
 * Hosts the sidebar navigation, the page area and the update banner. The constructor builds one
 * radio button per listed page from the static table and opens the start page. On Loaded it checks
 * for an update, shows the banner, and asks about installing only when the process isn't elevated
 * and no script is running. Navigate swaps PageHost.Content and keeps the buttons in sync. _update
 * holds the last update found, and _updateDownload is set only while an install downloads; that
 * decides whether the banner's second button hides the banner or cancels the download.
 */
using System.Windows;
using System.Windows.Controls;
using DrabeRel.App.Services;
using DrabeRel.Core.Updates;

namespace DrabeRel.App.Views;

public partial class MainWindow : Window
{
    // Id, title key, icon glyph and navigation group; a null group keeps the page out of the list.
    private static readonly (string Id, string Title, string Icon, string? Group)[] Pages =
    [
        ("dashboard", "nav.dashboard", "\uE80F", ""),
        ("install", "nav.install", "\uE896", ""),
        ("clean", "nav.clean", "\uE74D", "nav.group_maintenance"),
        ("diagnose", "nav.diagnose", "\uE9D9", "nav.group_maintenance"),
        ("repair", "nav.repair", "\uE90F", "nav.group_maintenance"),
        ("tweaks", "nav.tweaks", "\uE9E9", "nav.group_optimize"),
        ("debloat", "nav.debloat", "\uE894", "nav.group_optimize"),
        ("startup", "nav.startup", "\uE7E8", "nav.group_optimize"),
        ("hardware", "nav.hardware", "\uE950", "nav.group_system"),
        ("features", "nav.features", "\uEA86", "nav.group_system"),
        ("tools", "nav.tools", "\uEC7A", "nav.group_system"),
        ("history", "nav.history", "\uE81C", "nav.group_system"),
        ("settings", "nav.settings", "\uE713", null)
    ];

    private readonly StartupOptions _options;
    /// <summary>
    /// Set for the whole of Navigate, because setting IsChecked there raises Checked, whose handler
    /// calls Navigate again.
    /// </summary>
    private bool _navigating;
    private UpdateInfo? _update;
    /// <summary>
    /// Non-null only inside InstallUpdateAsync. ShowUpdate and OfferUpdateAsync stop early while it
    /// is set, and OnUpdateLater cancels it instead of hiding the banner.
    /// </summary>
    private CancellationTokenSource? _updateDownload;
    /// <summary>
    /// Id of the page on display; BuildNavigation checks its button and Rebuild reopens it.
    /// </summary>
    private string _current = "dashboard";

    public MainWindow(StartupOptions options)
    {
        InitializeComponent();

        _options = options;
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
        Loaded += async (_, _) =>
        {
            // The clean-up task is discarded rather than awaited, so the update check starts
            // without waiting for it.
            _ = UpdateService.CleanUpAsync();
            var update = await UpdateService.CheckAsync();
            if (update is null) return;

            ShowUpdate(update);
            // The prompt is skipped when elevated or busy, but the banner above still lets the
            // user start the install later.
            if (!AppServices.IsElevated && !AppServices.Runner.IsRunning)
                await OfferUpdateAsync(update);
        };
        VersionRun.Text = AppServices.Version.ToString(3);

        // The buttons must exist before Navigate, which checks the one matching the requested
        // page.
        BuildNavigation();
        Navigate(options.Page ?? "dashboard", options.Preset);
    }

    private void BuildNavigation()
    {
        AdminText.Text = AppServices.IsElevated ? L.T("status.admin_short") : L.T("status.standard_short");
        AdminText.ToolTip = AppServices.IsElevated ? L.T("status.admin") : L.T("status.standard");
        SettingsButton.ToolTip = L.T("nav.settings");

        NavPanel.Children.Clear();
        string? currentGroup = null;
        // Entries with a null group, here only settings, get no button and are reached through
        // SettingsButton.
        foreach (var page in Pages.Where(p => p.Group is not null))
        {
            // A header is added only when the group differs from the previous entry, so entries of
            // one group must stay adjacent in Pages. currentGroup starts null, so the first ""
            // entry counts as a change but adds no label; dashboard and install sit unlabelled
            // above the first group header.
            if (page.Group != currentGroup)
            {
                currentGroup = page.Group!;
                if (currentGroup.Length > 0)
                    NavPanel.Children.Add(new TextBlock
                    {
                        Text = L.T(currentGroup).ToUpperInvariant(),
                        Style = Ui.Style("NavGroupLabel")
                    });
            }

            var button = new RadioButton
            {
                Style = Ui.Style("NavButton"),
                GroupName = "nav",
                Tag = page.Id,
                IsChecked = page.Id == _current,
                Content = Ui.NavContent(page.Icon, L.T(page.Title))
            };
            // Fires on a user click and also when Navigate sets IsChecked; the second case is
            // stopped by _navigating.
            button.Checked += (sender, _) => Navigate((string)((RadioButton)sender).Tag);
            NavPanel.Children.Add(button);
        }
    }

    private void OnSettings(object sender, RoutedEventArgs e) => Navigate("settings");

    public void Navigate(string id, string? preset = null)
    {
        if (_navigating) return;
        _navigating = true;
        try
        {
            // Unknown ids fall back to the dashboard, while "settings" is accepted because it is
            // in Pages even without a button.
            if (Pages.All(p => p.Id != id)) id = "dashboard";
            _current = id;

            // On the settings page no button matches, so every button ends up unchecked.
            foreach (var child in NavPanel.Children)
                if (child is RadioButton rb) rb.IsChecked = (string)rb.Tag == id;

            // Consume the pending app selection here: the Install page is (re)created by this
            // navigation, so selections have to reach it before PageHost.Content is assigned.
            var apps = _options.SelectedApps.ToList();
            // The list is emptied on every navigation, so it reaches only the first InstallPage
            // built after it was filled; later navigations pass an empty list.
            _options.SelectedApps.Clear();

            // Each visit builds a new page, so page state isn't kept between visits. Ids with no
            // case, such as "clean", "diagnose" or "repair", get an ActionsPage.
            PageHost.Content = id switch
            {
                "dashboard" => new DashboardPage(Navigate, preset),
                "install" => new InstallPage(apps),
                "tweaks" => TogglePage.ForTweaks(preset),
                "debloat" => TogglePage.ForDebloat(),
                "features" => TogglePage.ForFeatures(),
                "startup" => TogglePage.ForStartup(),
                "tools" => new ToolsPage(Navigate),
                "hardware" => new HardwarePage(),
                "history" => new HistoryPage(),
                "settings" => new SettingsPage(this),
                _ => new ActionsPage(id)
            };
        }
        finally
        {
            // Reset in finally so an exception from a page constructor doesn't block all later
            // navigation.
            _navigating = false;
        }
    }

    /// <summary>Rebuilds the navigation (after a language change) and reopens the current page.</summary>
    public void Rebuild()
    {
        BuildNavigation();
        Navigate(_current);

        // The banner text is localised too, so it is rewritten after the rebuild.
        if (_update is not null)
            ShowUpdate(_update);
    }

    public void ShowUpdate(UpdateInfo update)
    {
        _update = update;
        if (_updateDownload is not null) return; // a download that started in the background wins

        UpdateText.Text = L.T("update.available", update.Version.ToString(3));
        UpdateOpenButton.Content = L.T(UpdateService.CanSelfUpdate ? "update.install" : "update.open");
        UpdateOpenButton.IsEnabled = true;
        UpdateLaterButton.Content = L.T("update.later");
        UpdateBanner.Visibility = Visibility.Visible;
    }

    /// <summary>Offers the automatic installation, or points at the page when it's not possible.</summary>
    public async Task OfferUpdateAsync(UpdateInfo update)
    {
        ShowUpdate(update);
        // ShowUpdate has left the banner alone if a download is running, and no second prompt is
        // shown.
        if (_updateDownload is not null) return;

        var version = update.Version.ToString(3);
        if (!UpdateService.CanSelfUpdate)
        {
            if (MessageBox.Show(this, L.T("update.prompt_manual", version), "DrabeRel",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Ui.OpenUrl(update.Page);
            return;
        }

        if (MessageBox.Show(this, L.T("update.prompt", version), "DrabeRel",
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            await InstallUpdateAsync(update);
    }

    private async Task InstallUpdateAsync(UpdateInfo update)
    {
        // Checked again because OnUpdateOpen calls this directly, without going through
        // OfferUpdateAsync.
        if (!UpdateService.CanSelfUpdate)
        {
            Ui.OpenUrl(update.Page);
            return;
        }
        // A running script must not be interrupted by the shutdown that follows a successful
        // install.
        if (AppServices.Runner.IsRunning)
        {
            MessageBox.Show(this, L.T("update.busy"), "DrabeRel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var version = update.Version.ToString(3);
        // Set before the first await, so OnUpdateLater cancels from here on, matching the Cancel
        // label set below.
        _updateDownload = new CancellationTokenSource();
        UpdateOpenButton.IsEnabled = false;
        UpdateLaterButton.Content = L.T("common.cancel");
        UpdateText.Text = L.T("update.downloading", version, 0);

        // Created on the UI thread, so reports update the text there. A fraction of 0.456 shows as
        // 45 because the cast truncates.
        var progress = new Progress<double>(value =>
            UpdateText.Text = L.T("update.downloading", version, (int)(value * 100)));
        try
        {
            await UpdateService.InstallAsync(update, progress, _updateDownload.Token);
            // Returning after Shutdown skips the ShowUpdate call below.
            Application.Current.Shutdown();
            return;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (MessageBox.Show(this, L.T("update.failed", ex.Message), "DrabeRel",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                Ui.OpenUrl(update.Page);
        }
        finally
        {
            // Cleared on every outcome so the ShowUpdate call below, which stops while a download
            // is set, can restore the banner.
            _updateDownload.Dispose();
            _updateDownload = null;
        }

        ShowUpdate(update);
    }

    /// <summary>
    /// Event handlers must be async void; the banner can only be clicked after ShowUpdate has set
    /// _update.
    /// </summary>
    private async void OnUpdateOpen(object sender, RoutedEventArgs e)
    {
        if (_update is not null)
            await InstallUpdateAsync(_update);
    }

    private void OnUpdateLater(object sender, RoutedEventArgs e)
    {
        if (_updateDownload is not null)
            _updateDownload.Cancel(); // cancel the download
        else
            UpdateBanner.Visibility = Visibility.Collapsed;
    }
}
