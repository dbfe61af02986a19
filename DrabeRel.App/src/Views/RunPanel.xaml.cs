/*
 * Runs one script through AppServices.Runner and shows its progress, output lines and result
 * inline. RunAsync is the main path: it clears the previous result, marks the panel busy and
 * raises BusyChanged, then streams progress messages and output into the controls. It turns any
 * exception into an error result, shows the result, and logs a history record when given an id.
 * OfferRestorePointAsync and EnsureAdmin are prompts callers run first to decide whether to go on.
 * The Cancel button reaches the running script through _cts.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DrabeRel.Core.Scripting;
using DrabeRel.App.Services;

namespace DrabeRel.App.Views;

/// <summary>
/// Inline panel to run scripts: progress, result with checks and raw output.
/// </summary>
public partial class RunPanel : UserControl
{
    private const string RestorePointActionId = "repair.restore-point";
    /// <summary>
    /// Replaced at the start of each run, so Cancel targets the most recent one.
    /// </summary>
    private CancellationTokenSource? _cts;

    public RunPanel()
    {
        InitializeComponent();
        ResultTitle.Text = L.T("result.idle");
    }

    public bool IsBusy { get; private set; }
    public event Action<bool>? BusyChanged;

    /// <summary>Optional override that turns a check from the result into display text.</summary>
    public Func<CheckItem, string>? DescribeCheck { get; set; }

    /// <summary>Diagnosis runs weight their checks into a health score.</summary>
    public bool ShowHealthScore { get; set; }

    /// <summary>
    /// A null historyId runs the script without writing a history record.
    /// </summary>
    public async Task<ScriptResult> RunAsync(string script, IReadOnlyDictionary<string, string>? args,
        string title, string? historyId)
    {
        SetBusy(true, title);
        ChecksPanel.Children.Clear();
        OutputBox.Clear();
        ResultBox.Visibility = Visibility.Collapsed;
        ScoreText.Visibility = Visibility.Collapsed;

        _cts = new CancellationTokenSource();
        ScriptResult result;
        try
        {
            var runProgress = new Progress<ScriptMessage>(OnMessage);
            var runOutput = new Progress<string>(line => Ui.AppendOutput(OutputBox, line));
            result = await AppServices.Runner.RunAsync(script, args, runProgress, runOutput, _cts.Token);
        }
        catch (Exception ex)
        {
            // Any exception becomes an Error result, including a cancellation the runner throws,
            // so callers always get a result.
            result = new ScriptResult { Status = ScriptStatus.Error, Key = "error.unexpected", Args = new[] { ex.Message } };
        }
        finally
        {
            // In finally so the panel leaves the busy state before the result is shown, even after
            // an exception.
            SetBusy(false, title);
        }

        ShowResult(result);
        if (historyId is not null)
        {
            // Duration is stored as whole milliseconds, truncated by the cast.
            AppServices.Log.Append(new Core.History.OperationRecord(
                DateTimeOffset.Now, historyId, title, Ui.StatusName(result.Status),
                L.Msg(result.Key, result.Args, result.Text),
                (long)result.Duration.TotalMilliseconds, AppServices.IsElevated));
        }
        return result;
    }

    /// <summary>Offers creating a restore point; Cancel aborts the operation and No continues without one.</summary>
    public async Task<bool> OfferRestorePointAsync(string title)
    {
        var answer = MessageBox.Show(L.T("restore.ask"), title,
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return false;
        // true means go on, so No proceeds without a restore point.
        if (answer == MessageBoxResult.No) return true;

        var create = AppServices.Actions.Actions.FirstOrDefault(a => a.Id == RestorePointActionId);
        // If the restore-point action isn't defined, the operation proceeds as if the user had
        // answered No.
        if (create is null) return true;

        var result = await RunAsync(create.Script, create.ArgsFor(null), L.Get(create.Title), create.Id);
        // Returns true unless creation failed and the user then declines to continue.
        return result.Status != ScriptStatus.Error ||
               MessageBox.Show(L.T("restore.failed_continue"), title,
                   MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>Offers restarting as administrator. Returns false if it can't run in elevation.</summary>
    public static bool EnsureAdmin(bool needsAdmin, string title, string page, string? preset = null)
    {
        if (!needsAdmin || AppServices.IsElevated) return true;

        var result = MessageBox.Show(L.T("admin.needed_body", title), L.T("admin.needed_title"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
            Elevation.RestartElevated(page, preset: preset);
        // Returns false even after starting the elevated restart, because this process still lacks
        // the rights.
        return false;
    }

    private void OnMessage(ScriptMessage message)
    {
        // Only "progress" messages reach the panel; other types are ignored here.
        if (message.Type != "progress") return;
        ProgressText.Text = L.Msg(message.Key, message.Args, message.Text);
        // A null percent or one outside 0 to 100 (say 140) leaves the bar as it was.
        if (message.Percent is int p && p is >= 0 and <= 100)
        {
            BusyBar.IsIndeterminate = false;
            BusyBar.Value = p;
        }
    }

    private void ShowResult(ScriptResult result)
    {
        var status = Ui.StatusName(result.Status);
        ResultBox.SetResourceReference(Border.BorderBrushProperty, Ui.StatusBrushKey(status));
        ResultSummary.Text = L.Msg(result.Key, result.Args, result.Text);
        ResultBox.Visibility = Visibility.Visible;

        foreach (var check in result.Checks)
        {
            // Falls back to the default text when DescribeCheck is unset or returns null.
            var text = DescribeCheck?.Invoke(check) ?? L.Msg(check.Key, check.Args, check.Text);
            ChecksPanel.Children.Add(Ui.StatusRow(check.Status, text));
        }

        // The score appears only if at least one check has a status that counts towards it.
        if (ShowHealthScore && result.Checks.Any(c => c.Status is "ok" or "warning" or "error"))
        {
            ScoreText.Text = L.T("diag.score", HealthScore.Compute(result.Checks)) + "\n" +
                             L.T("diag.score_criteria", HealthScore.ErrorPenalty, HealthScore.WarningPenalty);
            ScoreText.Visibility = Visibility.Visible;
        }
    }

    private void SetBusy(bool busy, string title)
    {
        IsBusy = busy;
        ResultTitle.Text = title;
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Reset on both start and stop so every run begins with an indeterminate bar until a
        // percent arrives.
        BusyBar.IsIndeterminate = true;
        ProgressText.Text = busy ? L.T("result.running") : string.Empty;
        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        BusyChanged?.Invoke(busy);
    }

    /// <summary>
    /// Does nothing before the first run starts.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => _cts?.Cancel();
}
