/*
 * Builds the tools page from the Tools catalog: quick panels become icon tiles and the rest become
 * plain buttons, all opened through PanelLauncher. The DNS card lists adapters by running dns.ps1
 * in List mode when the page loads. It applies the chosen provider to the chosen adapter through
 * Panel in Set mode. It then reads the adapters again so the card shows the new servers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using DrabeRel.App.Services;
using DrabeRel.Core.Scripting;

namespace DrabeRel.App.Views;

/// <summary>Tools hub: quick-use row (always-on icons + Sandbox's folder mapping), the DNS card and the panels grid.</summary>
public partial class ToolsPage : UserControl
{
    private readonly Action<string, string?> _navigate;
    private static readonly string[] Providers = ["Automatic", "Cloudflare", "Google", "Quad9", "AdGuard"];

    public ToolsPage(Action<string, string?> navigate)
    {
        InitializeComponent();
        _navigate = navigate;

        // DNS card state: the apply button is disabled while the panel is busy.
        Panel.BusyChanged += busy => DnsApplyButton.IsEnabled = !busy;

        // DNS provider combo: automatic first, then the known presets.
        foreach (var name in Providers)
        {
            // Tag keeps the untranslated provider name that OnDnsApply passes to the script as
            // Provider; only Content is localized.
            ProviderBox.Items.Add(new ComboBoxItem
            {
                Content = name == "Automatic" ? L.T("dns.automatic") : name,
                Tag = name,
            });
        }

        // Index 1 preselects Cloudflare, the first preset after Automatic.
        ProviderBox.SelectedIndex = 1;

        // Panels split on the Quick flag, so each catalog panel shows up once, as a tile or as a
        // button, never both.
        foreach (var panel in AppServices.Tools.Panels.Where(p => p.Quick))
        {
            QuickWrap.Children.Add(PanelLauncher.QuickTile(panel, navigate));
        }

        foreach (var panel in AppServices.Tools.Panels.Where(p => !p.Quick))
        {
            var button = new Button
            {
                Content = L.Get(panel.Title),
                Style = Ui.Style("GhostButton"),
                Width = 230,
                Margin = new System.Windows.Thickness(0, 0, 10, 10),
            };
            button.Click += (_, _) => PanelLauncher.Open(panel, navigate);
            PanelsWrap.Children.Add(button);
        }

        // WPF can raise Loaded again when the page is shown again, and each time the adapter list
        // is read afresh.
        Loaded += async (_, _) => await LoadAdaptersAsync();
    }

    /// <summary>Fills the DNS card's adapter combo ("All" first) and shows each adapter's current DNS.</summary>
    private async Task LoadAdaptersAsync()
    {
        AdaptersPanel.Children.Clear();
        AdaptersPanel.Children.Add(new TextBlock
        {
            Text = L.T("toggle.reading"),
            Style = Ui.Style("Muted"),
        });

        ScriptResult result;
        try
        {
            result = await AppServices.Runner.RunAsync(
                "tools/dns.ps1",
                new Dictionary<string, string> { ["Mode"] = "List" });
        }
        catch (Exception ex)
        {
            // Catching here keeps the card usable.
            result = new ScriptResult
            {
                Status = ScriptStatus.Error,
                Key = "error.unexpected",
                Args = [ex.Message],
            };
        }

        // The reading placeholder stays until here, when the script has returned or its exception
        // has been turned into an error result.
        AdaptersPanel.Children.Clear();
        AdapterBox.Items.Clear();
        AdapterBox.Items.Add(new ComboBoxItem { Content = L.T("dns.all_adapters"), Tag = "All" });

        foreach (var check in result.Checks)
        {
            var block = L.Msg(check.Key, check.Args, null) + (string.IsNullOrEmpty(check.Text) ? string.Empty : $"  ({check.Text})");
            AdaptersPanel.Children.Add(Ui.StatusRow("info", block));
            // The combo shows the first check argument, or the check Id when there are none, while
            // Tag holds the Id that Set mode receives as Adapter.
            AdapterBox.Items.Add(new ComboBoxItem { Content = check.Args.FirstOrDefault() ?? check.Id, Tag = check.Id });
        }

        // With no checks, as in the error result built in the catch, the result's own message is
        // shown in their place.
        if (result.Checks.Count == 0)
        {
            AdaptersPanel.Children.Add(new TextBlock
            {
                Text = L.Msg(result.Key, result.Args, result.Text),
                Style = Ui.Style("Muted"),
            });
        }

        // Index 0 is the All entry, which is always added before any adapter.
        AdapterBox.SelectedIndex = 0;
    }

    private async void OnDnsApply(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Panel.IsBusy || AdapterBox.SelectedItem is not ComboBoxItem adapter
            || ProviderBox.SelectedItem is not ComboBoxItem provider)
        {
            return;
        }

        var action = $"{L.T("dns.title")} · {provider.Content}";
        // The action label names the run for the admin check and for Panel; a false result stops
        // here without running the script.
        if (!RunPanel.EnsureAdmin(true, action, "tools", null))
        {
            return;
        }

        await Panel.RunAsync(
            "tools/dns.ps1",
            new Dictionary<string, string>
            {
                ["Mode"] = "Set",
                ["Provider"] = (string)provider.Tag,
                ["Adapter"] = (string)adapter.Tag,
            },
            action, "tools.dns");
        // Reads the adapters again after the run so the card reflects the DNS just set.
        await LoadAdaptersAsync();
    }

    private void OnSandboxFolder(object sender, System.Windows.RoutedEventArgs e) =>
        PanelLauncher.OpenFolderInSandbox(_navigate);
}
