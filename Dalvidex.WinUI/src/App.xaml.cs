/*
 * Starts the WinUI app. The constructor routes unhandled exceptions from the UI dispatcher, the
 * AppDomain and unobserved tasks to CrashLog before any window exists, and OnLaunched then opens
 * the main window.
 */
using Microsoft.UI.Xaml;

namespace Dalvidex.WinUI;

public partial class App : Application {
    Window? _window;

    public App() {
        InitializeComponent();
        // arm the WER backstop first: a hard native crash still produces a
        // faulting-bucket report even when nothing managed runs afterwards
        WerCrashDumps.Register();
        CrashBreadcrumb.Start();
        UnhandledException += (_, ex) =>
            CrashLog.AppendUnhandled("WinUI DispatcherQueue", ex.Exception, ex.Message,
                isTerminating: true);
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
            CrashLog.AppendUnhandled("AppDomain", ex.ExceptionObject as Exception,
                isTerminating: ex.IsTerminating, detail: ex.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, ex) => {
            CrashLog.AppendUnhandled("TaskScheduler", ex.Exception, isTerminating: false);
            // Marking the exception observed keeps the runtime from escalating it once it has been
            // logged.
            ex.SetObserved();
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args) {
        // The field keeps the window referenced for the life of the app.
        _window = new MainWindow();
        _window.Activate();
    }
}
