using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;
using Serilog;
using Velopack;

namespace SelriLio;

/// <summary>
/// The start. The XAML compiler's generated Main is turned off (DISABLE_XAML_GENERATED_MAIN) so the
/// Windows App SDK runtime is loaded and checked before any WinRT type is touched.
/// </summary>
public static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Velopack's install, update and uninstall hooks run first and may end the process.
        VelopackApp.Build().Run();

        // A negative HRESULT means the runtime could not be loaded; nothing of WinUI can run without it.
        var hr = NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        if (hr < 0)
        {
            // The data root is not decided yet (App does that), so this one line goes to the temp folder.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(Path.GetTempPath(), "selrilio-start.log"))
                .CreateLogger();
            Log.Fatal("The Windows App SDK runtime could not be loaded (HRESULT 0x{Hr:X8}); SelriLio cannot start", hr);
            Log.CloseAndFlush();
            return hr;
        }

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(callback =>
        {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            _ = new App(args);
        });
        return 0;
    }
}
