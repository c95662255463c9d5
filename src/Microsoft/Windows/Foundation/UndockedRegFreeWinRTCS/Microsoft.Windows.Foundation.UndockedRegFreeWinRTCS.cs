namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

/// <summary>
/// Win32 entry point for the Windows App SDK runtime loader.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Returns an HRESULT-style int. The caller interprets it.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
