using System.Diagnostics;

namespace SelriLio.Services.Parakeet;

/// <summary>
/// Loaded Parakeet model + reusable session over transcribe.cpp. One instance per
/// loaded model - create once, reuse, dispose on shutdown.
/// </summary>
/// <remarks>
/// transcribe_run blocks for the whole decode, so this type is meant to be driven
/// from a background thread. Instances are thread-safe: Transcribe and Dispose
/// serialise on a lock.
/// </remarks>
public sealed class ParakeetEngine : IDisposable
{
    /// <summary>
    /// Any backend name that starts with "cpu", in any case, counts as CPU, so a decode failure
    /// there is not retried.
    /// </summary>
    private static bool IsCpuBackend(string backend) =>
        backend.StartsWith("cpu", StringComparison.OrdinalIgnoreCase);

    private readonly object _gate = new();
    private nint _model;
    private nint _session;
    private bool _disposed;

    public string ModelPath { get; }
    public string Backend { get; private set; } = "";

    private ParakeetEngine(string modelPath) => ModelPath = modelPath;

    /// <summary>True when transcribe.dll is on disk (not necessarily loadable).</summary>
    public static bool NativeFilesPresent(string? nativeDir = null) =>
        File.Exists(Path.Combine(nativeDir ?? TranscribeNative.DefaultNativeDirectory, "transcribe.dll"));

    /// <summary>Whether the native library loads and passes the version/ABI checks in this process.</summary>
    public static bool IsRuntimeAvailable(out string? error, string? nativeDir = null) =>
        TranscribeNative.EnsureLoaded(nativeDir ?? TranscribeNative.DefaultNativeDirectory, out error);

    /// <summary>
    /// Loads a model and opens a reusable session. Prefers the Vulkan backend when it is
    /// available; falls back to CPU if that fails. Throws on failure (missing file,
    /// unavailable runtime, model that cannot be loaded).
    /// Call off the UI thread - GPU model load can take seconds.
    /// </summary>
    public static ParakeetEngine Load(string modelPath, string? nativeDir = null)
    {
        if (!File.Exists(modelPath)) throw new FileNotFoundException("Parakeet model file not found: " + modelPath);
        if (!IsRuntimeAvailable(out var loadError, nativeDir))
            throw new InvalidOperationException("The Parakeet engine is unavailable: " + loadError);

        // Built before opening so a failed open can still release whatever handles were set.
        var engine = new ParakeetEngine(modelPath);
        try
        {
            engine.Open(preferGpu: TranscribeNative.transcribe_backend_available(TranscribeNative.TRANSCRIBE_BACKEND_VULKAN) != 0);
            return engine;
        }
        catch
        {
            // Frees a model or session that was opened before the failure, then rethrows the
            // original exception.
            engine.Dispose();
            throw;
        }
    }

    private void Open(bool preferGpu)
    {
        var sw = Stopwatch.StartNew();
        // Native info logs are forwarded only while a model loads; the finally block turns them
        // off again even when the load throws.
        TranscribeNative.ForwardInfoLogs = true;
        try
        {
            if (preferGpu)
            {
                var status = TryOpen(TranscribeNative.TRANSCRIBE_BACKEND_VULKAN);
                if (status == TranscribeNative.TRANSCRIBE_OK)
                {
                    Serilog.Log.Information(
                        "Parakeet model loaded in {Ms}ms (backend {Backend}, arch {Arch})", sw.ElapsedMilliseconds, Backend,
                        TranscribeNative.Utf8(TranscribeNative.transcribe_model_arch_string(_model)));
                    return;
                }
                Serilog.Log.Warning("Parakeet: Vulkan load failed ({Status}) - retrying on CPU",
                    TranscribeNative.StatusString(status));
                // Frees a half-opened Vulkan model or session before the CPU attempt overwrites
                // the handles.
                Close();
            }

            var cpu = TryOpen(TranscribeNative.TRANSCRIBE_BACKEND_CPU);
            if (cpu != TranscribeNative.TRANSCRIBE_OK)
            {
                // Releases the model when it loaded but the session did not, so no native handle
                // outlives the throw.
                Close();
                throw new InvalidOperationException(
                    "Could not load the Parakeet model (" + TranscribeNative.StatusString(cpu) +
                    "). Try re-downloading it from the Models page.");
            }
            Serilog.Log.Information("Parakeet model loaded in {Ms}ms (backend {Backend}, arch {Arch})",
                sw.ElapsedMilliseconds, Backend, TranscribeNative.Utf8(TranscribeNative.transcribe_model_arch_string(_model)));
        }
        finally
        {
            TranscribeNative.ForwardInfoLogs = false;
        }
    }

    /// <summary>
    /// Returns the native status instead of throwing. On failure after the model loads, _model
    /// stays set and the caller must call Close.
    /// </summary>
    private unsafe int TryOpen(int backend)
    {
        var modelParams = new TranscribeNative.ModelLoadParams();
        // The init call fills in the library's defaults first; only the backend is overridden.
        TranscribeNative.transcribe_model_load_params_init(&modelParams);
        modelParams.Backend = backend;

        nint model;
        int status;
        // The path is passed as null-terminated UTF-8 and pinned only for the length of the load
        // call.
        fixed (byte* path = TranscribeNative.NullTerminatedUtf8(ModelPath))
            status = TranscribeNative.transcribe_model_load_file(path, &modelParams, &model);
        if (status != TranscribeNative.TRANSCRIBE_OK) return status;
        // Stored only on success, so Close never frees a handle the library did not hand back.
        _model = model;

        var sessionParams = new TranscribeNative.SessionParams();
        TranscribeNative.transcribe_session_params_init(&sessionParams);
        nint session;
        status = TranscribeNative.transcribe_session_init(_model, &sessionParams, &session);
        if (status != TranscribeNative.TRANSCRIBE_OK) return status;
        _session = session;

        // Read from the loaded model, so the name reflects where it actually runs rather than what
        // was asked for.
        Backend = TranscribeNative.Utf8(TranscribeNative.transcribe_model_backend(_model));
        return TranscribeNative.TRANSCRIBE_OK;
    }

    /// <summary>
    /// Frees the session before the model it was created from, and zeroes each handle so a repeated
    /// call does nothing.
    /// </summary>
    private void Close()
    {
        if (_session != nint.Zero)
        {
            TranscribeNative.transcribe_session_free(_session);
            _session = nint.Zero;
        }
        if (_model != nint.Zero)
        {
            TranscribeNative.transcribe_model_free(_model);
            _model = nint.Zero;
        }
        Backend = "";
    }

    /// <summary>
    /// Transcribes 16 kHz mono float samples in [-1,1]. Blocks until decode completes;
    /// safe to call from any background thread. A backend failure during decode on a
    /// non-CPU backend reloads the model on CPU and retries once. Truncated (18) and
    /// repetition (19) outcomes are non-fatal and keep the best available text.
    /// </summary>
    public ParakeetResult Transcribe(float[] samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Empty input returns an empty result without calling into native code.
            if (samples.Length == 0) return new ParakeetResult("", 0, 0, Backend);

            // Trailing silence so the end of speech is decoded.
            var padded = ParakeetAudio.AppendSilence(samples, 400, 16000);

            var sw = Stopwatch.StartNew();
            var status = Run(padded);
            // Only a backend failure on a non-CPU backend is retried, and only once. A second
            // backend failure falls through to the throw below.
            if (status == TranscribeNative.TRANSCRIBE_ERR_BACKEND && !IsCpuBackend(Backend))
            {
                Serilog.Log.Warning("Parakeet: backend {Backend} failed during decode - reloading on CPU", Backend);
                Close();
                // Can throw if the CPU load also fails. The engine is then left with no model or
                // session, and later calls fail inside native code.
                Open(preferGpu: false);
                status = Run(padded);
            }
            // The elapsed time includes any CPU reload and the second decode.
            sw.Stop();

            switch (status)
            {
                case TranscribeNative.TRANSCRIBE_OK:
                    break;
                // Repetition and truncation still leave usable text in the session, so they fall
                // through to reading it.
                case TranscribeNative.TRANSCRIBE_ERR_OUTPUT_REPETITION:
                    break;
                case TranscribeNative.TRANSCRIBE_ERR_OUTPUT_TRUNCATED:
                    break;
                default:
                    throw new InvalidOperationException("Parakeet decode failed: " + TranscribeNative.StatusString(status));
            }
            if (status != TranscribeNative.TRANSCRIBE_OK)
                Serilog.Log.Warning("Parakeet decode incomplete: {Status}", TranscribeNative.StatusString(status));

            var text = TranscribeNative.Utf8(TranscribeNative.transcribe_full_text(_session)).Trim();
            // The duration uses the unpadded length. Example: 48000 samples gives 3.0 s, not
            // counting the 400 ms of appended silence.
            return new ParakeetResult(text, sw.ElapsedMilliseconds, samples.Length / 16000d, Backend);
        }
    }

    private unsafe int Run(float[] pcm)
    {
        var runParams = new TranscribeNative.RunParams();
        TranscribeNative.transcribe_run_params_init(&runParams);
        runParams.Task = TranscribeNative.TRANSCRIBE_TASK_TRANSCRIBE;
        // The array stays pinned for the whole blocking call, so the GC cannot move it while
        // native code reads it.
        fixed (float* p = pcm)
            return TranscribeNative.transcribe_run(_session, p, pcm.Length, &runParams);
    }

    // Dispose waits for a decode in flight to finish.
    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated Dispose calls are ignored, and because Dispose takes the same lock, it
            // never frees handles under a running decode.
            if (_disposed) return;
            _disposed = true;
            Close();
        }
    }
}
