using App.Interop;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace BeldeTo.Launcher;

public static class Program
{
    [STAThread]
    public static int Main()
    {
        // The self-contained Windows App Runtime must be loaded before any WinUI type is touched.
        var hresult = WindowsAppRuntimeBootstrap.WindowsAppRuntime_EnsureIsLoaded();
        // A negative HRESULT means failure; it is returned as the process exit code, and no WinUI
        // type has been touched yet.
        if (hresult < 0)
        {
            AppLog.Error($"The Windows App Runtime could not be loaded (0x{hresult:X8}).");
            return hresult;
        }

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // This is set before App is constructed, so awaits started by the app resume on the UI
            // thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
        return 0;
    }
}
