using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;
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
            var message = $"The Windows App SDK runtime could not be loaded (HRESULT 0x{hr:X8}).";
            App.WriteStartupFailure(message);
            Console.Error.WriteLine(message);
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
