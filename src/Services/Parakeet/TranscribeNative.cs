/*
 * Binds the native transcription library through P/Invoke and brings it up once per process.
 * EnsureLoaded, under InitLock, calls TryLoad, which loads transcribe.dll with LoadLibraryEx and
 * points every DllImport of LibraryName at that handle through a resolver. TryLoad then checks the
 * reported version and the size and alignment of the four mirrored structs before installing the
 * log sink and initialising backends. The first error string is kept in _failure and returned on
 * every later call. ParakeetEngine uses the constants, helpers and struct mirrors to load models,
 * open sessions and run decodes, and toggles ForwardInfoLogs around model loads.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace SelriLio.Services.Parakeet;

/// <summary>
/// P/Invoke surface for transcribe.cpp 0.4.2. EnsureLoaded loads the library from the
/// engine directory once per process, checks its version and struct ABI, installs the
/// log sink and initialises the backends.
/// </summary>
internal static partial class TranscribeNative
{
    /// <summary>
    /// The resolver installed in TryLoad compares import names against this exact string, so each
    /// DllImport below reaches the loaded handle only through it.
    /// </summary>
    internal const string LibraryName = "transcribe";

    /// <summary>The transcribe.cpp revision this binding is validated against.</summary>
    internal const string ExpectedVersion = "0.4.2";

    /// <summary>
    /// ParakeetEngine treats the two output codes as partial results and ERR_BACKEND on a non-CPU
    /// backend as the trigger for a CPU reload.
    /// </summary>
    internal const int TRANSCRIBE_OK = 0;
    internal const int TRANSCRIBE_ERR_BACKEND = 8;
    internal const int TRANSCRIBE_ERR_OUTPUT_TRUNCATED = 18;
    internal const int TRANSCRIBE_ERR_OUTPUT_REPETITION = 19;

    internal const int TRANSCRIBE_BACKEND_AUTO = 0;
    internal const int TRANSCRIBE_BACKEND_CPU = 1;
    /// <summary>
    /// ParakeetEngine tries VULKAN first when transcribe_backend_available reports it, then falls
    /// back to CPU.
    /// </summary>
    internal const int TRANSCRIBE_BACKEND_VULKAN = 3;

    internal const int TRANSCRIBE_TASK_TRANSCRIBE = 0;
    internal const int TRANSCRIBE_TIMESTAMPS_NONE = 0;

    // log callback levels
    internal const int TRANSCRIBE_LOG_LEVEL_INFO = 1;
    /// <summary>
    /// OnNativeLog drops any level other than these three.
    /// </summary>
    internal const int TRANSCRIBE_LOG_LEVEL_WARN = 2;
    internal const int TRANSCRIBE_LOG_LEVEL_ERROR = 3;

    // struct ids
    private const int ABI_MODEL_LOAD_PARAMS = 0;
    /// <summary>
    /// These ids are passed to transcribe_abi_struct_size and transcribe_abi_struct_align, and
    /// CheckAbi queries all four.
    /// </summary>
    private const int ABI_SESSION_PARAMS = 1;
    private const int ABI_RUN_PARAMS = 2;
    private const int ABI_TIMINGS = 5;

    // The dir flag makes the loader resolve the sibling DLLs from the directory
    // transcribe.dll is loaded from.
    private const uint LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = 0x00000100;
    /// <summary>
    /// Combined with the flag above, the loader also searches the default directories, so
    /// dependencies outside the library's folder, such as system DLLs, still resolve.
    /// </summary>
    private const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;

    /// <summary>
    /// SetLastError keeps the Win32 error code, so TryLoad can report it through
    /// Marshal.GetLastWin32Error when the handle comes back zero.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint LoadLibraryEx(string lpLibFileName, nint hFile, uint dwFlags);

    /// <summary>
    /// Used whenever a caller passes no directory.
    /// </summary>
    internal static readonly string DefaultNativeDirectory =
        Path.Combine(AppContext.BaseDirectory, "native", "transcribe");

    /// <summary>
    /// Stays zero until LoadLibraryEx succeeds. The import resolver hands this value back for
    /// LibraryName, so it must be set before any DllImport call.
    /// </summary>
    private static nint _handle;
    /// <summary>
    /// Stored as a full path so EnsureLoaded can compare later requests against it
    /// case-insensitively.
    /// </summary>
    private static string? _loadedFrom;
    private static string? _failure;       // sticky first failure - loading is not retried in-process
    /// <summary>
    /// Makes sure NativeLibrary.SetDllImportResolver is called at most once for this assembly.
    /// </summary>
    private static bool _resolverInstalled;
    private static readonly object InitLock = new();
    /// <summary>
    /// Starts true, so info logs from the first backend initialisation are forwarded. It is
    /// volatile so the callback sees changes made by the setter without taking a lock.
    /// </summary>
    private static volatile bool _forwardInfo = true;

    /// <summary>
    /// Forward native info-level logs only when explicitly asked (model load).
    /// Warning/error-level logs are always forwarded.
    /// </summary>
    internal static bool ForwardInfoLogs
    {
        // This property can only be set. ParakeetEngine sets it to true for a model load and back
        // to false in a finally block.
        set => _forwardInfo = value;
    }

    /// <summary>
    /// Holds the sticky error from the first failed load, or null if loading succeeded or has not
    /// been tried.
    /// </summary>
    internal static string? Failure => _failure;

    // ---------------------------------------------------------------- version / status

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] internal static extern nint transcribe_version();
    /// <summary>
    /// These return size_t values, and CheckAbi reads a size of zero as an id the library does not
    /// know.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] internal static extern nint transcribe_status_string(int status);
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] internal static extern nuint transcribe_abi_struct_size(int which);
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] internal static extern nuint transcribe_abi_struct_align(int which);

    // -------------------------------------------------------------------- lifecycle

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void transcribe_log_set(delegate* unmanaged[Cdecl]<int, byte*, nint, void> cb, nint userdata);

    // Called once per process by EnsureLoaded, before any model load.
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int transcribe_init_backends(byte* artifactDirUtf8);

    /// <summary>
    /// Returns a byte flag, and callers treat any non-zero value as available.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern byte transcribe_backend_available(int kind);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void transcribe_model_load_params_init(ModelLoadParams* p);

    /// <summary>
    /// ParakeetEngine checks for TRANSCRIBE_OK before storing outModel.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int transcribe_model_load_file(
        byte* pathUtf8, ModelLoadParams* p, nint* outModel);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void transcribe_model_free(nint model);

    /// <summary>
    /// This and transcribe_model_arch_string return UTF-8 C strings that callers read through Utf8.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint transcribe_model_backend(nint model);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint transcribe_model_arch_string(nint model);

    // ---------------------------------------------------------------------- session

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void transcribe_session_params_init(SessionParams* p);

    /// <summary>
    /// ParakeetEngine.Close frees the session before the model it was opened on.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int transcribe_session_init(nint model, SessionParams* p, nint* outSession);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void transcribe_session_free(nint session);

    // ------------------------------------------------------------------------- run

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void transcribe_run_params_init(RunParams* p);

    // Blocks until the decode completes.
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int transcribe_run(
        nint session, float* pcm, int nSamples, RunParams* p);

    // --------------------------------------------------------- callable result state

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint transcribe_full_text(nint session);

    // ------------------------------------------------------------------------ timings

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void transcribe_timings_init(Timings* p);

    /// <summary>
    /// Fills a Timings struct whose layout CheckAbi verifies under ABI_TIMINGS.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int transcribe_get_timings(nint session, Timings* p);

    // ----------------------------------------------------------------------- loading

    internal static bool EnsureLoaded(string nativeDir, out string? error)
    {
        // Serialises loading so two threads cannot both run TryLoad or install the resolver.
        lock (InitLock)
        {
            // If the library is already loaded, a request for a different directory only logs a
            // warning, because one copy is bound per process.
            if (_handle != nint.Zero && _failure == null)
            {
                if (!string.Equals(Path.GetFullPath(nativeDir), _loadedFrom, StringComparison.OrdinalIgnoreCase))
                    Serilog.Log.Warning("transcribe.dll already loaded from {Loaded}; ignoring request for {Dir}", _loadedFrom, nativeDir);
                error = null;
                return true;
            }
            // A failed load is never retried, so the same message comes back on every call in this
            // process.
            if (_failure != null)
            {
                error = _failure;
                return false;
            }
            // TryLoad returns null on success, and storing its result here makes any failure
            // sticky.
            _failure = TryLoad(Path.GetFullPath(nativeDir));
            error = _failure;
            return _failure == null;
        }
    }

    private static unsafe string? TryLoad(string dir)
    {
        // Only x64 Windows passes this check, so the struct sizes checked later are the 64-bit
        // layouts.
        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64)
            return "the Parakeet engine ships for 64-bit Intel/AMD Windows only";

        var path = Path.Combine(dir, "transcribe.dll");
        if (!File.Exists(path)) return "native library missing: " + path;

        var handle = LoadLibraryEx(path, nint.Zero, LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR | LOAD_LIBRARY_SEARCH_DEFAULT_DIRS);
        if (handle == nint.Zero)
            return $"LoadLibraryEx failed for {path} (Win32 error {Marshal.GetLastWin32Error()})";

        // The handle is kept even if a later check fails. The stored failure then sends
        // EnsureLoaded down the failure branch instead of the loaded one.
        _handle = handle;
        _loadedFrom = dir;
        if (!_resolverInstalled)
        {
            // Routes every DllImport of LibraryName in this assembly to the loaded handle. Other
            // names get zero, which leaves them to default probing.
            NativeLibrary.SetDllImportResolver(typeof(TranscribeNative).Assembly,
                (string name, Assembly _, DllImportSearchPath? _) => name == LibraryName ? _handle : nint.Zero);
            _resolverInstalled = true;
        }

        // The first native calls happen from here on, and an interop exception such as a missing
        // export becomes an error string instead of escaping.
        try
        {
            var version = Utf8(transcribe_version());
            // The version must match exactly, and a mismatch fails before any struct is passed to
            // the library.
            if (version != ExpectedVersion)
                return "transcribe.dll is version " + version + ", this app was built against " + ExpectedVersion;

            var abiError = CheckAbi();
            if (abiError != null) return abiError;

            // The sink is installed only after the version and ABI checks pass, and before backend
            // initialisation runs.
            InstallLogSink();

            // The directory is passed to transcribe_init_backends as a null-terminated UTF-8 path,
            // pinned for the call.
            var dirUtf8 = NullTerminatedUtf8(dir);
            int status;
            fixed (byte* p = dirUtf8)
                status = transcribe_init_backends(p);
            if (status != TRANSCRIBE_OK)
                return "transcribe_init_backends failed: " + StatusString(status);

            Serilog.Log.Information("transcribe.cpp {Version} loaded from {Dir} (Vulkan available: {Vulkan})",
                version, dir, transcribe_backend_available(TRANSCRIBE_BACKEND_VULKAN) != 0);
            return null;
        }
        catch (Exception ex)
        {
            return "transcribe.dll interop failed: " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Collects every size or alignment mismatch into one message rather than stopping at the
    /// first.
    /// </summary>
    private static unsafe string? CheckAbi()
    {
        var problems = new List<string>();

        void Check(string name, int id, int managedSize, int managedAlign)
        {
            var nativeSize = (long)transcribe_abi_struct_size(id);
            var nativeAlign = (long)transcribe_abi_struct_align(id);
            // A native size of zero means the library has no struct for that id.
            if (nativeSize == 0)
            {
                problems.Add($"{name}: library does not know ABI id {id}");
                return;
            }
            if (nativeSize != managedSize || nativeAlign != managedAlign)
                problems.Add($"{name}: native {nativeSize}/{nativeAlign} vs managed {managedSize}/{managedAlign} (size/align)");
        }

        // Alignment is fixed at 8 because each mirror starts with a ulong on x64. For example,
        // ModelLoadParams is 8 + 4 + 4 padding + 8 + 1 bytes, padded to 32.
        Check("ModelLoadParams", ABI_MODEL_LOAD_PARAMS, sizeof(ModelLoadParams), 8);
        Check("SessionParams", ABI_SESSION_PARAMS, sizeof(SessionParams), 8);
        Check("RunParams", ABI_RUN_PARAMS, sizeof(RunParams), 8);
        Check("Timings", ABI_TIMINGS, sizeof(Timings), 8);

        // Null means all four structs matched.
        return problems.Count != 0 ? "transcribe.dll ABI mismatch - " + string.Join("; ", problems) : null;
    }

    /// <summary>
    /// Marked as a cdecl unmanaged entry point so its address can be passed to transcribe_log_set
    /// as the log callback.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe void OnNativeLog(int level, byte* msg, nint userdata)
    {
        try
        {
            if (msg == null) return;
            // Info messages pass only while ForwardInfoLogs is on, while warnings and errors are
            // always forwarded.
            if (level == TRANSCRIBE_LOG_LEVEL_INFO && !_forwardInfo) return;
            if (level != TRANSCRIBE_LOG_LEVEL_INFO && level != TRANSCRIBE_LOG_LEVEL_WARN && level != TRANSCRIBE_LOG_LEVEL_ERROR) return;

            // Trimmed first so a message that is only whitespace is skipped.
            var text = Marshal.PtrToStringUTF8((nint)msg)?.Trim();
            if (string.IsNullOrEmpty(text)) return;
            // A 450-character message is logged as its first 300 characters followed by "...".
            if (text.Length > 300) text = text.Substring(0, 300) + "...";

            switch (level)
            {
                case TRANSCRIBE_LOG_LEVEL_WARN:
                    Serilog.Log.Warning("transcribe.cpp: {Msg}", text);
                    break;
                case TRANSCRIBE_LOG_LEVEL_ERROR:
                    Serilog.Log.Error("transcribe.cpp: {Msg}", text);
                    break;
                default:
                    Serilog.Log.Information("transcribe.cpp: {Msg}", text);
                    break;
            }
        }
        catch
        {
            // a native callback must never throw
        }
    }

    // ----------------------------------------------------------------------- helpers

    internal static string StatusString(int status) =>
        $"{Utf8(transcribe_status_string(status))} ({status})";

    /// <summary>
    /// A zero pointer maps to an empty string, so callers never receive null.
    /// </summary>
    internal static string Utf8(nint p) =>
        p == nint.Zero ? "" : Marshal.PtrToStringUTF8(p) ?? "";

    internal static byte[] NullTerminatedUtf8(string s)
    {
        // The extra byte stays zero as the terminator. For example, "abc" gives 4 bytes and "é"
        // gives 3, because it encodes to two bytes.
        var bytes = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 0);
        return bytes;
    }

    // =================================================================== native mirrors

    internal struct ModelLoadParams
    {
        /// <summary>
        /// Field order and types must match the native struct, and CheckAbi compares the resulting
        /// size and alignment.
        /// </summary>
        public ulong   StructSize;
        public int     Backend;    // TRANSCRIBE_BACKEND_*
        public nint    Device;
        /// <summary>
        /// Padding after this one-byte flag brings the struct to 32 bytes.
        /// </summary>
        public byte    NoMmap;
    }

    /// <summary>
    /// Four fields take 8 + 3×4 = 20 bytes, padded to 24 by the ulong alignment.
    /// </summary>
    internal struct SessionParams
    {
        public ulong   StructSize;
        public int     NThreads;
        public int     KvType;
        public int     NCtx;
    }

    /// <summary>
    /// On x64 this lays out to 104 bytes, with padding after Diarize, KeepSpecialTags, SpecKDrafts
    /// and NVocabulary. Any field change shifts the size that CheckAbi compares.
    /// </summary>
    internal struct RunParams
    {
        public ulong StructSize;
        public int   Task;              // TRANSCRIBE_TASK_*
        public int   Timestamps;
        public int   Pnc;
        public int   Itn;
        public int   Diarize;
        /// <summary>
        /// These pointer fields keep whatever transcribe_run_params_init sets, since
        /// ParakeetEngine.Run overrides only Task.
        /// </summary>
        public nint  Language;
        public nint  TargetLanguage;
        public byte  KeepSpecialTags;
        public nint  Family;
        public int   SpecKDrafts;
        public nint  Vocabulary;
        public int   NVocabulary;
        public nint  Prompt;
        public nint  Prefix;
    }

    /// <summary>
    /// A ulong plus four floats gives 8 + 16 = 24 bytes.
    /// </summary>
    internal struct Timings
    {
        public ulong StructSize;
        public float LoadMs, MelMs, EncodeMs, DecodeMs;
    }
}
