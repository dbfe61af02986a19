using System.Windows;
using System.Windows.Controls;
using DrabeRel.App.Services;

namespace DrabeRel.App.Views;

/// <summary>Browser for the operations log.</summary>
public partial class HistoryPage : UserControl
{
    /// <summary>Loads the log on open.</summary>
    public HistoryPage()
    {
        InitializeComponent();
        // The log is read in the constructor, so it reflects operations up to when the page is
        // created; Refresh rereads it.
        Load();
    }

    /// <summary>Reads up to 500 recent records and shows them.</summary>
    private void Load()
    {
        // Rows are built once and converted to a list, so later log writes do not appear until
        // Refresh.
        HistoryGrid.ItemsSource = AppServices.Log.ReadRecent(500).Select(r => new Row(
            r.Time.LocalDateTime.ToString("g"),
            r.Title,
            L.T($"status.{r.Status}"),
            r.Summary,
            FormatDuration(r.DurationMs))).ToList();
    }

    /// <summary>Formats a millisecond span as seconds or minutes and seconds.</summary>
    private static string FormatDuration(long ms)
    {
        var span = TimeSpan.FromMilliseconds(ms);
        // A minute or more shows whole minutes and seconds, so 90500 ms gives "1m 30s"; below that
        // one decimal, so 1500 ms gives "1.5s".
        return span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes}m {span.Seconds}s" : $"{span.TotalSeconds:0.0}s";
    }

    private void OnRefresh(object sender, RoutedEventArgs e) => Load();

    private void OnOpenFolder(object sender, RoutedEventArgs e) => Ui.OpenFolder(AppServices.DataDirectory);

    /// <summary>One displayed operations-log row, already localized.</summary>
    public sealed record Row(string Time, string Title, string Status, string Summary, string Duration);
}
