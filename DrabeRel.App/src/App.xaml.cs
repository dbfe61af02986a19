/*
 * Starts the application: it registers a handler for unhandled UI-thread exceptions, initializes
 * the shared services, applies the saved theme, may report that local content was ignored, and
 * then opens the main window with options parsed from the command-line arguments. If
 * initialization throws, the error is shown and the process exits with code 1 before any window
 * exists.
 */
using System.Windows;
using DrabeRel.App.Services;
using DrabeRel.App.Views;

namespace DrabeRel.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandledException;

        try
        {
            AppServices.Initialize();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"DrabeRel could not start.\n\n{ex.Message}",
                "DrabeRel", MessageBoxButton.OK, MessageBoxImage.Error);
            // Returning right after Shutdown skips the theme and window setup, which need services
            // that failed to initialize.
            Shutdown(1);
            return;
        }

        ThemeManager.Apply(AppServices.Settings.Theme);

        if (AppServices.LocalContentIgnored)
        {
            MessageBox.Show(L.T("content.local_ignored"), "DrabeRel", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        var window = new MainWindow(StartupOptions.Parse(e.Args));
        MainWindow = window;
        window.Show();
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(L.T("error.unexpected", e.Exception.Message),
            "DrabeRel", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message instead of
        // letting it terminate.
        e.Handled = true;
    }
}
