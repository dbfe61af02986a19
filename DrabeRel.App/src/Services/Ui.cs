/*
 * Static helpers that build small WPF elements in code and format values for display. Styles,
 * brushes and the icon font are looked up by key in the application resources, so
 * Application.Current must exist and hold those keys. Brushes are attached with
 * SetResourceReference, so they follow later resource changes. A script status goes through
 * StatusName to a lowercase name, and then through StatusBrushKey to the brush key that StatusRow
 * uses. Other helpers trim an output TextBox, format byte sizes, and open folders or https links
 * through the shell.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DrabeRel.Core.Scripting;

namespace DrabeRel.App.Services;

public static class Ui
{
    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws when the resource is not a
    /// Style.
    /// </summary>
    public static Style Style(string key) => (Style)Application.Current.FindResource(key);

    /// <summary>
    /// The match ignores case, and any other status, including "cancelled" from StatusName, falls
    /// back to the muted text brush.
    /// </summary>
    public static string StatusBrushKey(string status) => status.ToLowerInvariant() switch
    {
        "ok" => "OkBrush", "warning" => "WarnBrush", "error" => "ErrBrush", "info" => "InfoBrush", _ => "TextMutedBrush"
    };

    public static string StatusName(ScriptStatus status) => status switch
    {
        ScriptStatus.Ok => "ok", ScriptStatus.Info => "info", ScriptStatus.Warning => "warning", ScriptStatus.Error => "error", _ => "cancelled"
    };

    public static Border Badge(string text, string brushKey)
    {
        var tb = new TextBlock { Text = text, FontSize = 11 };
        tb.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return new Border { Style = Style("Badge"), Child = tb, Margin = new Thickness(0, 0, 6, 4) };
    }

    /// <summary>
    /// Any risk other than safe or caution, including an unknown value, gets the error brush.
    /// </summary>
    public static Border RiskBadge(string risk) => Badge(L.T("risk." + risk), risk switch
    {
        "safe" => "OkBrush", "caution" => "WarnBrush", _ => "ErrBrush",
    });

    public static Button Button(string text, string style, Func<Task> onClick)
    {
        var btn = new Button { Content = text, Style = Style(style), MinWidth = 130, Margin = new Thickness(0, 0, 0, 6) };
        btn.Click += async (_, _) => await onClick();
        return btn;
    }

    /// <summary>A colored status dot followed by text.</summary>
    public static FrameworkElement StatusRow(string status, string text)
    {
        var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
        var dot = new Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 5, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        dot.SetResourceReference(Shape.FillProperty, StatusBrushKey(status));
        DockPanel.SetDock(dot, Dock.Left);
        dock.Children.Add(dot);
        dock.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12.5 });
        return dock;
    }

    public static void AppendOutput(TextBox box, string line)
    {
        // Once the box has more than 5000 lines, it drops the first half of the text by character
        // count, so the new top line may start partway through a line.
        if (box.LineCount > 5000)
            box.Text = box.Text[(box.Text.Length / 2)..];
        box.AppendText(line + Environment.NewLine);
        box.ScrollToEnd();
    }

    public static string FormatBytes(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int i = 0;
        // The value is divided by 1024 until it is below 1024 or reaches TB. For example, 1536
        // gives 1.5 KB, while 1000 stays in bytes with no decimals as 1000 B.
        while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
        return string.Format(CultureInfo.CurrentCulture, i == 0 ? "{0:0} {1}" : "{0:0.0} {1}", bytes, units[i]);
    }

    /// <summary>Opens a folder in the system file manager.</summary>
    public static void OpenFolder(string path)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { /* no shell handler — ignore */ }
    }

    /// <summary>Opens a URL in the system browser (https only).</summary>
    public static void OpenUrl(string url)
    {
        // Any other scheme is ignored without a message, and unlike in OpenFolder, a failed launch
        // is not caught here.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>Nav item content: icon glyph + label.</summary>
    public static FrameworkElement NavContent(string glyph, string label)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = glyph,
            FontSize = 15,
            Width = 28,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = (FontFamily)Application.Current.FindResource("IconFont"),
        });
        panel.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }
}
