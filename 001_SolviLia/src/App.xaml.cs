/*
 * Starts the app behind a splash window and shuts it down cleanly. Exception handlers are
 * registered first, then the saved session's theme is applied and licensing is initialized. A
 * tampered status ends startup, and an expired one flags the main window to open licensing. The
 * splash is held for a minimum time, then faded before the main window appears. Fatal AppDomain
 * errors are logged and shown in one dialog, while other errors are logged, swallowed, and echoed
 * into the main view model's log.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using QuestPDF.Infrastructure;
using SolviLia.Licensing;
using SolviLia.Services;
using SolviLia.ViewModels;
using SolviLia.Views;

namespace SolviLia;

public partial class App : Application
{
    /// <summary>
    /// Minimum total splash time, counting the startup work: if loading took 1200 ms, the remaining
    /// 1800 ms is awaited.
    /// </summary>
    private const int MinSplashMs  = 3000;
    /// <summary>
    /// Wait between starting the splash fade and showing the main window.
    /// </summary>
    private const int FadeOutMs    = 300;

    /// <summary>
    /// Set by the first fatal dialog so that later fatal exceptions are only logged and raise no
    /// second dialog.
    /// </summary>
    private static bool _fatalHandled;

    /// <summary>
    /// Each await returns control to the dispatcher, so the splash keeps rendering while the delays
    /// run.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Registered before any other startup step so failures while loading the session or
        // licensing still reach CrashLogger.
        RegisterGlobalExceptionHandlers();

        var splash = new SplashWindow();
        splash.Show();

        var sw = Stopwatch.StartNew();

        QuestPDF.Settings.License = LicenseType.Community;

        var session = ConfigService.LoadSession();
        // Applied before MainWindow is constructed, so the window is built under the saved theme.
        ThemeService.Instance.Apply(session.Theme);

        LicenseService.Initialize();

        if (LicenseService.Status == LicenseStatus.Tampered &&
            LicenseService.Status == LicenseStatus.Tampered)
        {
            MessageBox.Show("Application integrity check failed.\nPlease reinstall SolviLia.",
                            "SolviLia", MessageBoxButton.OK, MessageBoxImage.Error);
            Current.Shutdown();
            return;
        }

        // Only Expired forces the licensing dialog on load; other statuses start normally.
        var requiresActivation = LicenseService.Status == LicenseStatus.Expired;

        var mainWindow = new MainWindow { ShowLicensingOnLoad = requiresActivation };
        MainWindow = mainWindow;

        sw.Stop();
        // Elapsed time is counted from the splash being shown; if startup took longer than
        // MinSplashMs, remaining is negative and no delay is added.
        var remaining = MinSplashMs - (int)sw.ElapsedMilliseconds;
        if (remaining > 0)
            await Task.Delay(remaining);

        splash.FadeOutAndClose();
        await Task.Delay(FadeOutMs);

        mainWindow.Show();
        // Called only after the main window is visible, so it is skipped when startup stops on a
        // tampered status.
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // MainWindow can be null or lack this view model if startup ended early, in which case no
        // session is saved.
        if (MainWindow?.DataContext is MainViewModel vm)
            vm.BoardsPanel.SaveSessionNow();

        BoardManager.Instance.DisconnectAll();

        base.OnExit(e);
    }

    private void RegisterGlobalExceptionHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException    += OnAppDomainUnhandled;
        DispatcherUnhandledException                  += OnDispatcherUnhandled;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException
                                                       += OnUnobservedTaskException;
        CrashLogger.NonFatalErrorOccurred             += OnNonFatalErrorOccurred;
    }

    private static void OnAppDomainUnhandled(object sender, UnhandledExceptionEventArgs e)
    {
        var ex = e.ExceptionObject as Exception;
        CrashLogger.Handle(ex, isFatal: true);

        ShowFatalMessageBox(ex);
    }

    private void OnDispatcherUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled keeps the application running after a UI-thread exception.
        CrashLogger.Handle(e.Exception, isFatal: false);
        e.Handled = true;
    }

    private static void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        CrashLogger.Handle(e.Exception, isFatal: false);
        // Marks the exception observed so it is not rethrown when the task is finalized.
        e.SetObserved();
    }

    private static void ShowFatalMessageBox(Exception? ex)
    {
        if (_fatalHandled) return;
        _fatalHandled = true;

        try
        {
            var msg = ex?.Message ?? "An unexpected error occurred.";
            MessageBox.Show(
                $"SolviLia encountered a fatal error and must close.\n\n{msg}\n\n" +
                $"A full report has been written to:\n{CrashLogger.LogPath}",
                "SolviLia — Fatal Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch { /* last-ditch: never let the dialog itself crash */ }
    }

    private void OnNonFatalErrorOccurred(Exception ex)
    {
        try
        {
            // Queues the log append onto the UI thread, whatever thread raised the error.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (MainWindow?.DataContext is MainViewModel vm)
                    {
                        var ts = DateTime.Now.ToString("HH:mm:ss.fff");
                        vm.LogEntries.Add($"[{ts}] [ERR] {ex.GetType().Name}: {ex.Message} — logged to crash_log.txt");
                        // Trims oldest-first with RemoveAt(0); MainWindow mirrors each removal by
                        // dropping its first log paragraph.
                        while (vm.LogEntries.Count > 5000)
                            vm.LogEntries.RemoveAt(0);
                    }
                }
                catch { }
            });
        }
        catch { }
    }
}
