namespace SelriLio.Services.Parakeet;

internal static partial class TranscribeNative
{
    /// <summary>
    /// Routes the library's log lines into Serilog. OnNativeLog is an UnmanagedCallersOnly static,
    /// so its function pointer stays valid for the life of the process with nothing to keep alive.
    /// </summary>
    private static unsafe void InstallLogSink() => transcribe_log_set(&OnNativeLog, nint.Zero);
}
