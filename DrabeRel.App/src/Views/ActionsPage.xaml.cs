/*
 * Builds the page for one section by filtering the shared action list on the section name and
 * turning each match into a card. Every card button goes through RunAsync. It drops clicks while
 * the panel is busy, checks admin rights, asks for confirmation when required, may offer a restore
 * point, and then passes the script and arguments to the panel. The panel's BusyChanged event
 * disables the whole list while a run is in progress.
 */
using System.Windows;
using System.Windows.Controls;
using DrabeRel.App.Services;
using DrabeRel.Core.Models;

namespace DrabeRel.App.Views;

/// <summary>Page listing the actions of one section, each with run/preview/revert buttons.</summary>
public partial class ActionsPage : UserControl
{
    private readonly string _section;

    public ActionsPage(string section)
    {
        InitializeComponent();
        _section = section;
        TitleText.Text = L.T($"section.{section}.title");
        SubtitleText.Text = L.T($"section.{section}.subtitle");
        // Only the "diagnose" section shows the health score.
        Panel.ShowHealthScore = section == "diagnose";
        // Disabling the list blocks new clicks during a run, and RunAsync's IsBusy check guards
        // the same case again.
        Panel.BusyChanged += busy => ActionsList.IsEnabled = !busy;

        // Cards keep the order of the shared list, and a section with no matching actions gets an
        // empty list.
        foreach (ActionDef action in AppServices.Actions.Actions.Where(a => a.Section == section))
        {
            ActionsList.Children.Add(CreateCard(action));
        }
    }

    private Border CreateCard(ActionDef action)
    {
        var grid = new Grid();
        // The star column gives the text all remaining width, while the auto column is sized to
        // fit the buttons.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(new TextBlock
        {
            Text = L.Get(action.Title),
            Style = Ui.Style("SectionTitle"),
            TextWrapping = TextWrapping.Wrap
        });
        var badges = new WrapPanel { Margin = new Thickness(0, 6, 0, 4) };
        badges.Children.Add(Ui.RiskBadge(action.Risk));
        if (action.RequiresAdmin)
        {
            badges.Children.Add(Ui.Badge(L.T("badge.admin"), "WarnBrush"));
        }
        if (action.Revert is not null)
        {
            badges.Children.Add(Ui.Badge(L.T("badge.reversible"), "InfoBrush"));
        }
        if (action.Duration is not null)
        {
            badges.Children.Add(Ui.Badge(L.Get(action.Duration), "TextMutedBrush"));
        }
        text.Children.Add(badges);
        text.Children.Add(new TextBlock
        {
            Text = L.Get(action.Description),
            Style = Ui.Style("Muted")
        });
        grid.Children.Add(text);

        var buttons = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(buttons, 1);
        // A RunLabel takes precedence; otherwise the diagnose section uses "analyze" and every
        // other section uses "run".
        string label = action.RunLabel is not null ? L.Get(action.RunLabel) : L.T(action.Section == "diagnose" ? "action.analyze" : "action.run");
        // A null variant means the action's main run, as opposed to its preview or revert.
        buttons.Children.Add(Ui.Button(label, "AccentButton", () => RunAsync(action, null)));
        if (action.Preview is not null)
        {
            buttons.Children.Add(Ui.Button(L.Get(action.Preview.Label), "GhostButton", () => RunAsync(action, action.Preview)));
        }
        if (action.Revert is not null)
        {
            buttons.Children.Add(Ui.Button(L.Get(action.Revert.Label), "GhostButton", () => RunAsync(action, action.Revert)));
        }
        grid.Children.Add(buttons);

        return new Border { Style = Ui.Style("Card"), Child = grid };
    }

    private async Task RunAsync(ActionDef action, ActionVariant? variant)
    {
        if (Panel.IsBusy)
        {
            return;
        }

        string title = L.Get(action.Title);
        if (!RunPanel.EnsureAdmin(action.RequiresAdmin, title, _section))
        {
            return;
        }

        // When a variant is present, its own Confirm flag decides; otherwise the action's flag
        // does.
        if ((variant?.Confirm ?? action.Confirm) &&
            MessageBox.Show(L.T("confirm.body", title), L.T("confirm.title"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        // A restore point is offered only for the main run, and a false answer cancels it.
        if (variant is null && action.SuggestRestorePoint && !await Panel.OfferRestorePointAsync(title))
        {
            return;
        }

        // For example, title "Cleanup" with variant label "Preview" gives "Cleanup · Preview".
        string runTitle = title + (variant is null ? string.Empty : " · " + L.Get(variant.Label));
        // The main run logs under the action id and the revert under id + ".revert". A preview
        // gets no log id, and because ReferenceEquals compares identity, only the exact Revert
        // object counts.
        string? logId = variant is null ? action.Id
            : ReferenceEquals(variant, action.Revert) ? action.Id + ".revert" : null;
        await Panel.RunAsync(action.Script, action.ArgsFor(variant), runTitle, logId);
    }
}
