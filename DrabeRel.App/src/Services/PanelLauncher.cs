using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DrabeRel.Core.Models;

namespace DrabeRel.App.Services;

/// <summary>Opens a built-in panel or control console: an .msc/.cpl/.exe of Windows, an installed app (uri), or a ms-settings: page.</summary>
public static class PanelLauncher
{
    private const string SandboxExe = "WindowsSandbox.exe";

    /// <summary>Opens a panel: uri resolved through the shell, otherwise System32 + target + args.</summary>
    public static void Open(PanelDef panel, Action<string, string?> navigate)
    {
        if (panel.Uri is not null)
        {
            Start(new ProcessStartInfo(panel.Uri) { UseShellExecute = true });
            return;
        }

        // Target is resolved against System32 only; other paths have to use Uri.
        var path = Path.Combine(Environment.SystemDirectory, panel.Target);
        if (!File.Exists(path))
        {
            // Missing optional feature (or unsupported version): say so and, when it
            // is a feature in the catalog, offer to go install it.
            OfferFeatureOrWarn(panel, navigate);
            return;
        }

        Start(new ProcessStartInfo(path) { Arguments = panel.Args ?? string.Empty, UseShellExecute = true });
    }

    /// <summary>Picks a folder, writes a .wsb that maps it read-only into the sandbox desktop and starts Sandbox.</summary>
    public static void OpenFolderInSandbox(Action<string, string?> navigate)
    {
        var path = Path.Combine(Environment.SystemDirectory, SandboxExe);
        var sandbox = AppServices.Tools.Panels.FirstOrDefault(p =>
            p.Target.Equals(SandboxExe, StringComparison.OrdinalIgnoreCase));
        if (!File.Exists(path))
        {
            if (sandbox is not null)
            {
                OfferFeatureOrWarn(sandbox, navigate);
            }

            return;
        }

        var dialog = new OpenFolderDialog { Title = L.T("tools.sandbox_pick") };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var folder = dialog.FolderName;
        // Only letters, digits, space, '-' and '_' are kept for the sandbox name; a trimmed
        // trailing backslash keeps GetFileName from returning empty.
        var folderName = new string(Path.GetFileName(folder.TrimEnd('\\'))
            .Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_').ToArray());
        if (folderName.Length == 0)
        {
            folderName = "Pasta";
        }

        // Both values are XML-escaped because a host path can contain characters such as '&' or
        // '<'.
        var wsb = "<Configuration><MappedFolders><MappedFolder>" +
            $"<HostFolder>{System.Security.SecurityElement.Escape(folder)}</HostFolder>" +
            $"<SandboxFolder>C:\\Users\\WDAGUtilityAccount\\Desktop\\{System.Security.SecurityElement.Escape(folderName)}</SandboxFolder>" +
            "<ReadOnly>true</ReadOnly></MappedFolder></MappedFolders></Configuration>";
        // A fresh GUID name plus CreateNew means an existing file is never reused or overwritten.
        var wsbPath = Path.Combine(Path.GetTempPath(), $"tmw-{Guid.NewGuid():N}.wsb");
        using (var stream = new FileStream(wsbPath, FileMode.CreateNew, FileAccess.Write))
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(wsb);
        }

        // The path goes through ArgumentList so a temp path containing spaces reaches Sandbox as a
        // single argument.
        Start(new ProcessStartInfo(path) { UseShellExecute = false, ArgumentList = { wsbPath } });
    }

    /// <summary>Icon + name tile for the quick-use row, for the given panel.</summary>
    public static Button QuickTile(PanelDef panel, Action<string, string?> navigate)
    {
        var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var icon = new TextBlock
        {
            Text = panel.Glyph is null ? "\uE8A7" : char.ConvertFromUtf32(Convert.ToInt32(panel.Glyph, 16)),
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("IconFont"),
            FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        inner.Children.Add(icon);
        inner.Children.Add(new TextBlock
        {
            Text = L.Get(panel.Title),
            FontSize = 12.5,
            Margin = new Thickness(0, 8, 0, 0),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });

        var tile = new Button
        {
            Style = Ui.Style("StatCard"),
            Content = inner,
            Width = 132,
            Margin = new Thickness(0, 0, 10, 10),
            ToolTip = L.Get(panel.Title),
        };
        tile.Click += (_, _) => Open(panel, navigate);
        return tile;
    }

    private static void OfferFeatureOrWarn(PanelDef panel, Action<string, string?> navigate)
    {
        var title = L.Get(panel.Title);
        // The install offer appears only when the feature id is really in the feature catalog;
        // otherwise only a warning is shown.
        if (panel.Feature is not null && AppServices.Features.Features.Any(f => f.Id == panel.Feature))
        {
            if (MessageBox.Show(
                    L.T("tools.feature_missing", title),
                    title, MessageBoxButton.YesNo, MessageBoxImage.Information)
                == MessageBoxResult.Yes)
            {
                navigate("features", null);
            }

            return;
        }

        MessageBox.Show(
            L.T("tools.panel_missing", panel.Target),
            title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Starts the process; a missing file or a declined UAC prompt is ignored.</summary>
    private static void Start(ProcessStartInfo start)
    {
        try
        {
            Process.Start(start);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Cancelled the UAC prompt, or missing file: nothing opens and that is all.
        }
    }
}
