/*
 * Fills the settings page from the shared app services and saves what the user changes. The
 * constructor sets the language and theme boxes and the status texts while _loading is true, so
 * the selection handlers skip those changes. After that, a language pick updates the services and
 * queues a rebuild of the main window. A theme pick is saved and applied at once.
 */
using System.Windows;
using System.Windows.Controls;
using DrabeRel.App.Services;

namespace DrabeRel.App.Views;

public partial class SettingsPage : UserControl
{
    private readonly MainWindow _window;
    private readonly bool _loading;

    public SettingsPage(MainWindow window)
    {
        // Set before InitializeComponent and the Select calls, so any SelectionChanged they raise
        // is ignored until the constructor ends.
        _loading = true;
        InitializeComponent();
        _window = window;
        Select(LanguageBox, L.Lang);
        Select(ThemeBox, AppServices.Settings.Theme);
        AdminStatus.Text = AppServices.IsElevated ? L.T("settings.admin_yes") : L.T("settings.admin_no");
        RestartAdminButton.Visibility = AppServices.IsElevated ? Visibility.Collapsed : Visibility.Visible;
        AboutText.Text = L.T("settings.about_text", AppServices.Version.ToString(3));
        PathsText.Text = L.T("settings.paths", AppServices.DataDirectory, AppServices.ContentDirectory);
        _loading = false;
    }

    private static void Select(ComboBox box, string tag)
    {
        foreach (ComboBoxItem item in box.Items)
        {
            // Matching ignores case; if several items match, the last one stays selected.
            if (string.Equals(item.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
            }
        }

        // With no match (for example a stored tag no item has), the first item is used.
        if (box.SelectedIndex < 0)
        {
            box.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Yields an empty string when nothing is selected or the tag isn't a string; both handlers
    /// treat that as nothing to do.
    /// </summary>
    private static string SelectedTag(ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        var lang = SelectedTag(LanguageBox);
        if (lang.Length == 0 || lang == L.Lang)
        {
            return;
        }

        AppServices.SetLanguage(lang);
        // Queued on the dispatcher instead of called directly, so the rebuild runs after this
        // selection event has finished.
        Dispatcher.BeginInvoke(_window.Rebuild);
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        var theme = SelectedTag(ThemeBox);
        if (theme.Length == 0)
        {
            return;
        }

        AppServices.Settings.Theme = theme;
        AppServices.SaveSettings();
        ThemeManager.Apply(theme);
    }

    private async void OnCheckNow(object sender, RoutedEventArgs e)
    {
        // Stays disabled across both awaits, including any update offer, so checks can't overlap.
        CheckNowButton.IsEnabled = false;
        UpdateStatus.Text = L.T("update.checking");

        var update = await UpdateService.CheckAsync();
        if (update is null)
        {
            UpdateStatus.Text = L.T("update.none");
        }
        else
        {
            UpdateStatus.Text = L.T("update.available", update.Version.ToString(3));
            await _window.OfferUpdateAsync(update);
        }

        CheckNowButton.IsEnabled = true;
    }

    private void OnRestartAdmin(object sender, RoutedEventArgs e) =>
        Elevation.RestartElevated("settings");

    private void OnOpenData(object sender, RoutedEventArgs e) =>
        Ui.OpenFolder(AppServices.DataDirectory);

    private void OnOpenContent(object sender, RoutedEventArgs e) =>
        Ui.OpenFolder(AppServices.ContentDirectory);
}
