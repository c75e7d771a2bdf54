/*
 * Runs the launcher as one instance per session: the first process takes a named mutex and opens
 * the main window, and any later launch exits at once. Unhandled UI exceptions are logged and
 * swallowed. Closing the window awaits its shutdown before the application exits.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace BeldeTo.Launcher;

public partial class App : Application, IXamlMetadataProvider
{
    Window? _window;

    public App()
    {
        InitializeComponent();

        UnhandledException += static (_, e) =>
        {
            AppLog.Error("Unhandled launcher exception.", e.Exception);
            // Marking the exception handled keeps it from ending the process.
            e.Handled = true;
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (!SingleInstanceGuard.TryAcquire(out var singleInstance))
        {
            Exit();
            return;
        }

        var window = new MainWindow(singleInstance);
        _window = window;
        window.Closed += async (_, _) =>
        {
            try
            {
                // Resuming on the UI thread lets Exit run there, and the finally block still exits
                // if shutdown throws.
                await window.ShutdownAsync().ConfigureAwait(true);
            }
            finally
            {
                _window = null;
                Exit();
            }
        };
        window.Activate();
    }
}

public sealed class SingleInstanceGuard : IDisposable
{
    readonly Mutex _mutex;

    SingleInstanceGuard(Mutex mutex) => _mutex = mutex;

    public static bool TryAcquire(out SingleInstanceGuard? guard)
    {
        // The Local\ prefix limits the name to the current session, and isNew is true only for the
        // process that created, and so owns, the mutex.
        var mutex = new Mutex(true, "Local\\BeldeTo.Launcher.SingleInstance", out var isNew);
        guard = isNew ? new SingleInstanceGuard(mutex) : null;
        if (!isNew)
        {
            mutex.Dispose();
        }
        return isNew;
    }

    public void Dispose()
    {
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex;
        // catching it lets the handle still be closed.
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
    }
}
