using System.Collections.Generic;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SelriLio.Audio;
using SelriLio.Models;
using SelriLio.Services.Parakeet;
using Serilog;
using Whisper.net;
using Whisper.net.Ggml;

namespace SelriLio.Services;

/// <summary>
/// Wraps Whisper.net to provide thread-safe transcription with model lifecycle management.
/// </summary>
public sealed class WhisperTranscriptionService : IDisposable
{
    /// <summary>
    /// Recordings longer than this are rejected instead of decoded, so a user is not
    /// left waiting while a very long recording is processed on the CPU.
    /// </summary>
    public static readonly TimeSpan MaxTranscribableDuration = TimeSpan.FromMinutes(60);

    /// <summary>
    /// A single permit serializes loading, unloading and decoding, so the processor, factory and
    /// Parakeet engine are never swapped while an inference is using them.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private WhisperFactory? _factory;
    private WhisperProcessor? _processor;

    // Parakeet (sherpa-onnx) engine — used when LoadedEngine == Parakeet. The
    // loaded-state is shared with the Whisper branch (_loadedModelPath identifies
    // whichever model is in use).
    private ParakeetEngine? _parakeet;

    private string? _loadedModelPath;

    /// <summary>Whether long interior silences are removed before Whisper decoding.</summary>
    public bool SkipInternalSilence { get; set; } = true;
    private string? _loadedLanguage;
    private string? _loadedPrompt;
    private int _loadedThreadCount;
    private int _loadedAudioCtx;
    private bool _disposed;

    /// <summary>Peak-RMS threshold below which the input is considered silence.</summary>
    private const float SilenceThresholdRms = 0.005f;

    /// <summary>
    /// Minimum number of 50ms windows that must exceed the silence threshold
    /// before audio is considered to contain <em>actual speech</em>. A single
    /// loud blip (keyboard click, mic amplification noise) can raise the RMS
    /// above the threshold but only fills 1-2 windows, wasting CPU on a
    /// Whisper inference that hallucinates a sentence from white noise.
    /// Real speech, even one word, spans at least 4-6 windows (200-300ms).
    /// </summary>
    private const int MinSpeechWindows = 6;

    // Optional VAD - used only to skip long internal silences (see
    // ApplyVadSilenceSkipAsync).
    private WhisperVadProcessor? _vadProcessor;
    /// <summary>Kept so its native model is released with the processor at Dispose.</summary>
    private WhisperVadFactory? _vadFactory;
    private bool _vadInitAttempted;

    // Shorter clips stay fast without VAD; longer clips get pauses compressed.
    private const int VadMinSamples = 128_000;   // ~8s

    // Silence inserted between the kept speech segments.
    private const int VadGapSamples = 4_800;     // 300ms

    // Require a meaningful saving before rebuilding; otherwise use the original audio.
    private const int VadMinRemovedSamples = 16_000; // 1.0s

    /// <summary>Optional prompt hint to guide Whisper transcription (e.g. spelling corrections).</summary>
    public string? Prompt { get; set; }

    /// <summary>Language code passed to Whisper, or "auto" for language detection.</summary>
    public string Language { get; set; } = "en";

    /// <summary>
    /// Audio context size in Whisper tokens. Controls how far Whisper can "see" when decoding
    /// and is the primary driver of inference cost for short clips. Recalculated
    /// per-transcription based on actual audio length.
    /// </summary>
    public int AudioContextSize { get; set; }

    /// <summary>
    /// Number of CPU threads to use for Whisper model inference.
    /// Set before loading a model — changes require a processor rebuild.
    /// </summary>
    public int ThreadCount { get; set; } = Math.Min(8, Math.Max(1, Environment.ProcessorCount - 2));

    /// <summary>
    /// Whether a model is currently loaded and ready for transcription — either
    /// the Whisper path (_processor) or the Parakeet path (_parakeet).
    /// </summary>
    public bool IsModelLoaded => _processor is not null || _parakeet is not null;

    /// <summary>
    /// Which transcription engine is currently loaded. Defaults to <see cref="ModelEngine.Whisper"/>
    /// when nothing is loaded, since that is the default engine whose semantics callers can
    /// safely assume when probing readiness.
    /// </summary>
    public ModelEngine LoadedEngine => _parakeet is not null ? ModelEngine.Parakeet : ModelEngine.Whisper;

    /// <summary>
    /// The Parakeet execution provider that is actually running ("CPU" or "CUDA"), or null when
    /// no Parakeet model is loaded.
    /// </summary>
    public string? LoadedBackend => _parakeet?.Backend;

    /// <summary>
    /// Duration, in seconds, of the audio most recently handed to the engine (set before the
    /// inference call). Lets the pipeline log a wall-time-vs-audio-duration realtime factor.
    /// </summary>
    public double LastDecodedAudioSeconds { get; private set; }

    /// <summary>Path of the model currently loaded, or null if none.</summary>
    public string? LoadedModelPath => _loadedModelPath;


    /// <summary>
    /// Elapsed milliseconds for the most recent inference. For Whisper it is measured with a
    /// <see cref="System.Diagnostics.Stopwatch"/> around the
    /// <c>_processor.ProcessAsync</c> call. Zero until a transcription has run.
    /// </summary>
    public long LastInferenceMs { get; private set; }

    /// <summary>
    /// Loads a Whisper model and builds a reusable processor for sequential inference.
    /// Preserves the factory across config changes so the whisper backend can reconfigure.
    /// </summary>
    public async Task LoadModelAsync(string modelPath)
    {
        await _lock.WaitAsync();
        try
        {
            // Parakeet models load via the sherpa-onnx engine, not Whisper.
            if (PredefinedModels.EngineForModelFile(modelPath) == ModelEngine.Parakeet)
            {
                LoadParakeetModel(modelPath);
                return;
            }

            // Switching to a Whisper model away from a loaded Parakeet engine:
            // release the Parakeet runtime so two inference engines do
            // not stay resident at once.
            DisposeParakeet();

            // The early return compares language, prompt and thread count but not audio context
            // size. Context size is reconciled per clip in DecodeCoreAsync. DisposeParakeet clears
            // _loadedModelPath, so switching back from Parakeet always falls through to a full
            // load.
            if (_loadedModelPath == modelPath && _processor is not null
                && Language == _loadedLanguage && Prompt == _loadedPrompt && ThreadCount == _loadedThreadCount)
            {
                Log.Information("Model already loaded with same config: {Path}", modelPath);
                return;
            }

            // When the model path is unchanged but config (language/threads) differs,
            // dispose the processor but preserve the factory — the backend can reconfigure
            // WhisperOptions through the processor's Builder.
            bool preserveFactory = _loadedModelPath == modelPath && _factory is not null;
            if (preserveFactory && _processor is not null)
            {
                Log.Information("Config changed, rebuilding processor (language: {Lang}, threads: {Threads})",
                    Language, ThreadCount);
                _processor.Dispose();
                _processor = null;
                // Fall through to build a new processor with fresh config
            }

            if (!preserveFactory)
            {
                // Full swap — dispose everything and recreate
                _processor?.Dispose();
                _processor = null;
                _factory?.Dispose();
                _factory = null;
                // The path is cleared before validation, so if the file check or load throws,
                // IsModelLoaded reads false rather than reporting a stale model.
                _loadedModelPath = null;

                if (!File.Exists(modelPath))
                    throw new FileNotFoundException($"Model file not found: {modelPath}");

                // Validate file size — corrupted/truncated downloads cause unrecoverable SEH crashes in native code
                var fileInfo = new FileInfo(modelPath);
                // A file under 1,000,000 bytes is refused here before it reaches native code.
                if (fileInfo.Length < 1_000_000) // Less than 1MB — definitely corrupted or truncated
                    throw new FileNotFoundException($"Model file appears corrupted (too small). Please re-download: {modelPath}");

                Log.Information("Loading model: {Path} (threads: {Threads})", modelPath, ThreadCount);
                try
                {
                    _factory = WhisperFactory.FromPath(modelPath);
                    Log.Information("WhisperFactory loaded successfully (Vulkan GPU path)");
                }
                catch (Exception gpuEx)
                {
                    // GPU/Vulkan init failed — fall back to CPU by disabling the Vulkan device
                    Log.Warning(gpuEx, "WhisperFactory.FromPath failed (possible GPU/Vulkan issue), retrying with CPU-only fallback");
                    try
                    {
                        // This variable is set for the whole process and is never reset. Every
                        // later factory load in this process also runs without the Vulkan device.
                        Environment.SetEnvironmentVariable("GGML_VULKAN_DEVICE", "-1");
                        _factory = WhisperFactory.FromPath(modelPath);
                        Log.Information("Model loaded successfully with CPU-only fallback");
                    }
                    catch (Exception cpuEx)
                    {
                        // Both attempts failed — surface a clear error rather than a raw access violation
                        Log.Error(cpuEx, "WhisperFactory.FromPath failed on CPU fallback as well");
                        throw new InvalidOperationException(
                            $"Failed to load whisper model. GPU acceleration failed ({gpuEx.Message}). " +
                            $"CPU fallback also failed. Try updating your graphics drivers or re-downloading the model.", cpuEx);
                    }
                }
            }

            var builder = _factory!.CreateBuilder()
                .WithThreads(ThreadCount)
                .WithTemperature(0.0f)
                .WithNoContext()
                .WithAudioContextSize(512)
                // No-speech gate: reject segments that don't reach this confidence (empty-audio guard)
                .WithNoSpeechThreshold(0.8f)
                // Entropy gate: reduce repetition on near-empty clips
                .WithEntropyThreshold(2.4f)
                // Log-probability gate: drop tokens Whisper is uncertain about
                .WithLogProbThreshold(-1.0f)
                // Beam search size 5
                .WithBeamSearchSamplingStrategy(bs => bs.WithBeamSize(5))
                .WithMaxTokensPerSegment(200);

            if (Language == "auto")
                builder.WithLanguageDetection();
            else
                builder.WithLanguage(Language);

            if (!string.IsNullOrWhiteSpace(Prompt))
                builder.WithPrompt(Prompt);

            _processor = builder.Build();
            _loadedModelPath = modelPath;
            _loadedLanguage = Language;
            _loadedPrompt = Prompt;
            _loadedThreadCount = ThreadCount;
            // This must match the WithAudioContextSize(512) above; DecodeCoreAsync compares
            // against it to decide whether to rebuild.
            _loadedAudioCtx = 512;
            Log.Information("Model loaded successfully (language: {Lang}, threads: {Threads})",
                Language, ThreadCount);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Transcribes an audio file with the model currently loaded.
    /// </summary>
    public async Task<string> TranscribeAsync(string audioFilePath, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(WhisperTranscriptionService));

            if (!IsModelLoaded)
                throw new InvalidOperationException("No model loaded. Call LoadModelAsync first.");

            Log.Information("Transcribing: {Path}", audioFilePath);

            // Check the real duration from the file header (cheap, no full decode)
            // before loading any samples.
            TimeSpan duration;
            try
            {
                using var probe = new AudioFileReader(audioFilePath);
                duration = probe.TotalTime;
            }
            catch (Exception probeEx)
            {
                Log.Warning(probeEx, "Could not read audio duration from {Path}; skipping the length guard", audioFilePath);
                // A zero duration always passes the guard below. Over-long audio is then caught
                // only after decoding, by the sample count check in DecodeCoreAsync.
                duration = TimeSpan.Zero;
            }

            if (duration > MaxTranscribableDuration)
            {
                Log.Warning("Recording is {Minutes:F1} min, over the {Limit:F0} min transcription limit ({Size:F1} MB on disk) - skipping",
                    duration.TotalMinutes, MaxTranscribableDuration.TotalMinutes, new FileInfo(audioFilePath).Length / 1000000.0);
                throw new InvalidOperationException(
                    $"Recording is {duration.TotalMinutes:F0} minutes, longer than the {MaxTranscribableDuration.TotalMinutes:F0}-minute limit for local transcription.");
            }

            var samples = await LoadAudioSamplesAsync(audioFilePath);

            if (samples.Length == 0)
            {
                Log.Warning("Audio file is empty: {Path}", audioFilePath);
                return string.Empty;
            }

            // Whole files always get silence skipping when it is enabled; only
            // TranscribeSamplesAsync callers can opt out.
            return await DecodeCoreAsync(samples, applyVad: true, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Transcribes already-loaded 16 kHz mono samples with the model currently
    /// loaded.
    /// </summary>
    /// <param name="applyVad">
    /// Streaming chunks pass false: their boundaries are chosen for faster-than-realtime
    /// continuity, not to remove every model-visible pause.
    /// </param>
    public async Task<string> TranscribeSamplesAsync(float[] samples, bool applyVad,
        CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(WhisperTranscriptionService));

            if (!IsModelLoaded)
                throw new InvalidOperationException("No model loaded. Call LoadModelAsync first.");

            if (samples.Length == 0)
                return string.Empty;

            return await DecodeCoreAsync(samples, applyVad, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The engine-routed decode pipeline that <see cref="TranscribeAsync"/> and
    /// <see cref="TranscribeSamplesAsync"/> share once the audio is already 16 kHz mono.
    /// Callers own the <see cref="_lock"/>: both entry points take it, then delegate here.
    /// </summary>
    private async Task<string> DecodeCoreAsync(float[] samples, bool applyVad, CancellationToken cancellationToken)
    {
        // This checks the decoded length, not the header: 16,000 × 3,600 s = 57,600,000 samples.
        // It also catches files whose header probe failed and reported a zero duration.
        var maxSamples = (int)(MaxTranscribableDuration.TotalSeconds * 16000); // 60 min @ 16 kHz
        if (samples.Length > maxSamples)
        {
            Log.Warning("Audio too long after decode ({Samples} samples > {Max}), skipping", samples.Length, maxSamples);
            throw new InvalidOperationException("Recording is too long for local transcription.");
        }

        float rms = CalculateRms(samples);
        if (rms < SilenceThresholdRms)
        {
            Log.Information("Audio is silence (RMS {Rms:F6} < threshold {Threshold}), skipping transcription", rms, SilenceThresholdRms);
            return string.Empty;
        }

        // Reject "clicks" — short audio with too few 50ms windows above the
        // speech threshold. A keyboard click or mic amplification blip can
        // have a high single-sample amplitude (high RMS) but only fills 1-2
        // 50ms windows. Real speech spans many such windows even for a single
        // word. Without this gate Whisper hallucinates a sentence from white
        // noise.
        int speechWindows = CountSpeechWindows(samples, 16000);
        if (speechWindows < MinSpeechWindows)
        {
            Log.Information(
                "Audio has only {Windows} speech windows (need {Min}), likely transient noise - skipping",
                speechWindows, MinSpeechWindows);
            return string.Empty;
        }

        // Trim leading and trailing silence before inference — reduces the amount of audio
        // Whisper has to process and prevents hallucination on padded recordings.
        samples = TrimSilence(samples, 16000);

        // 4,000 samples is 250 ms at 16 kHz.
        if (samples.Length < 4000) // < 250ms after silence trim — too short for Whisper
        {
            Log.Information("Audio too short after silence trim ({Samples} samples), skipping", samples.Length);
            return string.Empty;
        }

        // Parakeet receives the trimmed audio but skips silence compression, context sizing and
        // segment deduplication. Those steps apply only to Whisper.
        if (_parakeet is not null)
            return await DecodeParakeetAsync(samples, cancellationToken);

        // Silent-gap removal is skipped for streaming chunks. When speech is broken
        // by multi-second pauses, send one reconstructed continuous utterance.
        if (applyVad && SkipInternalSilence && samples.Length >= VadMinSamples)
            samples = await ApplyVadSilenceSkipAsync(samples, cancellationToken);

        // Dynamically size the audio context for the actual audio length so short
        // clips decode faster than with the full 30s context, capped at the model's
        // native 1500-token context.
        // Convert to 10ms frames (16kHz / 160 = 100 frames/sec) and pick a context bucket.
        int ctxFrames = samples.Length / 160;
        // ctxFrames counts 10 ms frames. For example, a 6 s clip has 96,000 samples, which gives
        // 600 frames and the 768 bucket. A 4 s clip gives 400 frames and 512. Anything over 974
        // frames (about 9.7 s) uses the full 1500.
        int requiredCtx = ctxFrames <= 462 ? 512
            : ctxFrames <= 718 ? 768
            : ctxFrames <= 974 ? 1024
            : 1500;

        // If the processor was built for a different context size or prompt,
        // rebuild it — Whisper.net locks in the WhisperOptions at Build() time.
        // Compare the current Language and Prompt with the ones baked into the current
        // processor to avoid a stale prompt persisting across config changes.
        string currentLang = Language;
        string? currentPrompt = Prompt;
        // The comparison is against the values baked into the current processor. A Prompt or
        // Language change made after loading is picked up on the next decode without calling
        // LoadModelAsync.
        bool configChanged = (currentLang != _loadedLanguage) || (currentPrompt != _loadedPrompt);
        if (requiredCtx != _loadedAudioCtx || configChanged)
        {
            try
            {
                Log.Information(
                    "Rebuilding processor for AudioContextSize {Old} -> {New} ({Seconds:F1}s audio, language/prompt changed: {Stale})",
                    _loadedAudioCtx, requiredCtx, samples.Length / 16000.0, configChanged);

                // Preserve the factory so we can reconfigure through its Builder
                var oldProcessor = _processor;
                AudioContextSize = requiredCtx;
                var builder = _factory!.CreateBuilder()
                    .WithThreads(ThreadCount)
                    .WithTemperature(0.0f)
                    .WithNoContext() // Always process independently — no cross-segment context carry-over
                    .WithAudioContextSize(requiredCtx)
                    .WithNoSpeechThreshold(0.8f)
                    .WithEntropyThreshold(2.4f)
                    .WithLogProbThreshold(-1.0f)
                    .WithBeamSearchSamplingStrategy(bs => bs.WithBeamSize(5))
                    .WithMaxTokensPerSegment(200);

                if (currentLang == "auto")
                    builder.WithLanguageDetection();
                else
                    builder.WithLanguage(currentLang);

                // Re-apply the user's prompt hint (e.g. spelling corrections)
                if (!string.IsNullOrWhiteSpace(currentPrompt))
                    builder.WithPrompt(currentPrompt);

                _processor = builder.Build();
                _loadedAudioCtx = requiredCtx;
                _loadedLanguage = currentLang;
                _loadedPrompt = currentPrompt;
                // The old processor is disposed only after the new one builds. If Build throws,
                // _processor still points at a working processor and the _loaded* fields keep
                // describing it.
                oldProcessor?.Dispose();
            }
            catch (Exception ctxEx)
            {
                // _loadedAudioCtx is left unchanged here, so the next call sees the mismatch again
                // and retries the rebuild.
                Log.Warning(ctxEx, "Failed to rebuild processor for AudioContextSize {Ctx}, using existing", requiredCtx);
                // Keep using old processor; decoder may be slightly slower than intended
            }
        }

        // Collect raw segments and skip consecutive duplicates (common Whisper silence hallucination)
        List<string> segments = new();
        string? lastSegment = null;

        var swinference = System.Diagnostics.Stopwatch.StartNew();
        // Record the audio length being decoded BEFORE inference, so the realtime
        // factor the pipeline logs is computed from the exact sample count.
        LastDecodedAudioSeconds = samples.Length / 16000.0;

        await foreach (var segmentData in _processor!.ProcessAsync(samples, cancellationToken))
        {
            if (string.IsNullOrWhiteSpace(segmentData.Text))
                continue;

            var text = segmentData.Text.Trim();

            // Skip consecutive duplicate segments (Whisper's most common hallucination)
            if (lastSegment is not null && text.Equals(lastSegment, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warning("Skipped duplicate segment: {Len} chars", text.Length);
                continue;
            }

            segments.Add(text);
            lastSegment = text;
        }

        swinference.Stop();
        LastInferenceMs = swinference.ElapsedMilliseconds;
        Log.Information("Whisper inference took {Ms}ms for {Samples} samples", LastInferenceMs, samples.Length);

        var result = string.Join(" ", segments);

        // Collapse repeated sentences within the transcript
        result = RepetitionHeuristics.CollapseRepetitions(result);

        result = RepetitionHeuristics.TrimTrailingPartialRepeat(result);

        Log.Information("Transcription complete: {Length} chars, {Segments} segments",
            result.Length, segments.Count);

        return result;
    }

    /// <summary>
    /// Loads a Parakeet model via the sherpa-onnx engine and marks it loaded.
    /// Assumes the model files are already present at <paramref name="modelPath"/>.
    /// </summary>
    private void LoadParakeetModel(string modelPath)
    {
        if (_parakeet is not null && _loadedModelPath == modelPath)
        {
            Log.Information("Model already loaded: {Path}", modelPath);
            return;
        }

        // Release any Whisper state before switching engines.
        _processor?.Dispose();
        _processor = null;
        _factory?.Dispose();
        _factory = null;
        // DisposeParakeet clears _loadedModelPath, so the path is assigned only after the new
        // engine has loaded. A throwing Load leaves no model marked as loaded.
        DisposeParakeet();

        Log.Information("Loading Parakeet model: {Path}", modelPath);
        _parakeet = ParakeetEngine.Load(modelPath);
        _loadedModelPath = modelPath;
        _loadedLanguage = Language;
        _loadedPrompt = Prompt;
        _loadedThreadCount = ThreadCount;
    }

    /// <summary>
    /// Decodes 16 kHz mono audio with the loaded Parakeet engine, off the calling
    /// thread (decoding is CPU-bound). Parakeet emits plain text with no timings.
    /// </summary>
    private async Task<string> DecodeParakeetAsync(float[] samples, CancellationToken cancellationToken)
    {
        var engine = _parakeet!;
        cancellationToken.ThrowIfCancellationRequested();

        // The token stops the task only if it has not started yet. Once engine.Transcribe is
        // running it is not interrupted.
        var result = await Task.Run(() => engine.Transcribe(samples), cancellationToken);

        LastInferenceMs = result.DecodeMs;
        LastDecodedAudioSeconds = result.AudioSeconds;
        Log.Information("Parakeet inference took {Ms}ms for {Samples} samples (backend {Backend})",
            result.DecodeMs, samples.Length, result.Backend);

        var text = RepetitionHeuristics.CollapseRepetitions(result.Text);
        text = RepetitionHeuristics.TrimTrailingPartialRepeat(text);

        Log.Information("Transcription complete: {Length} chars, {Segments} segments", text.Length, 1);
        return text;
    }

    /// <summary>Releases the Parakeet recognizer if one is loaded.</summary>
    private void DisposeParakeet()
    {
        // This is safe to call when nothing is loaded; LoadModelAsync calls it on every Whisper
        // load.
        if (_parakeet is null) return;
        _parakeet.Dispose();
        _parakeet = null;
        _loadedModelPath = null;
    }

    /// <summary>
    /// Reads an audio file and converts to mono 16kHz float32 samples.
    /// Runs the read+resample work on a thread pool thread to avoid blocking the caller.
    /// </summary>
    private static async Task<float[]> LoadAudioSamplesAsync(string filePath)
    {
        return await Task.Run(() =>
        {
            using var reader = new AudioFileReader(filePath);

            ISampleProvider sampleProvider = reader;

            // Equal 0.5 weights average the two channels, so a full-scale signal on both sides
            // stays within ±1.
            if (reader.WaveFormat.Channels == 2)
            {
                sampleProvider = new StereoToMonoSampleProvider(sampleProvider)
                {
                    LeftVolume = 0.5f,
                    RightVolume = 0.5f
                };
            }
            else if (reader.WaveFormat.Channels > 2)
            {
                sampleProvider = new MonoDownmixSampleProvider(sampleProvider);
            }

            // Resampling runs after downmixing, so it only processes a single channel.
            if (reader.WaveFormat.SampleRate != 16000)
            {
                sampleProvider = new WdlResamplingSampleProvider(sampleProvider, 16000);
            }

            return ReadAllSamples(sampleProvider);
        });
    }

    private static float[] ReadAllSamples(ISampleProvider provider)
    {
        const int bufferSize = 8192;
        var buffer = new float[bufferSize];
        var allSamples = new List<float[]>();
        int totalSamples = 0;

        int read;
        while ((read = provider.Read(buffer, 0, bufferSize)) > 0)
        {
            // The read buffer is reused on every pass, so each chunk must be copied out before the
            // next Read overwrites it.
            var chunk = new float[read];
            Array.Copy(buffer, chunk, read);
            allSamples.Add(chunk);
            totalSamples += read;
        }

        var combined = new float[totalSamples];
        int offset = 0;
        foreach (var chunk in allSamples)
        {
            Array.Copy(chunk, 0, combined, offset, chunk.Length);
            offset += chunk.Length;
        }

        // An empty or unreadable-length source gives a zero-length array, which both callers treat
        // as "return empty text".
        return combined;
    }

    /// <summary>
    /// Calculates the RMS (root-mean-square) amplitude of PCM float samples.
    /// </summary>
    private static float CalculateRms(float[] samples)
    {
        if (samples.Length == 0)
            return 0f;

        double sum = 0;
        // Squares are summed in double. A float accumulator would lose precision over millions of
        // samples; 60 min at 16 kHz is 57.6 million.
        for (int i = 0; i < samples.Length; i++)
            sum += (double)samples[i] * samples[i];

        return (float)Math.Sqrt(sum / samples.Length);
    }

    /// <summary>
    /// Counts how many "windows" (each ~50ms / 800 samples at 16kHz) have RMS
    /// above the silence threshold. Used to distinguish real speech (which
    /// spans many windows even for a single word) from transient noise
    /// (keyboard click, mic blip) which fills only 1-2 isolated windows.
    /// </summary>
    private static int CountSpeechWindows(float[] samples, int sampleRate)
    {
        // At 16 kHz this is 800 samples. A trailing partial window is never counted, so a clip
        // needs at least 6 × 800 = 4,800 samples of speech to pass the MinSpeechWindows gate.
        int windowSize = sampleRate / 20; // 50ms
        int count = 0;

        for (int offset = 0; offset + windowSize <= samples.Length; offset += windowSize)
        {
            if (WindowRms(samples, offset, windowSize) > SilenceThresholdRms)
                count++;
        }

        return count;
    }

    /// <summary>
    /// Finds where speech actually ends by scanning backwards from the end in 50ms
    /// windows, then where it starts by scanning forwards. Silence beyond those points
    /// is cut (keeping 300ms padding) to reduce Whisper processing time.
    /// </summary>
    internal static float[] TrimSilence(float[] samples, int sampleRate)
    {
        int windowSize = sampleRate / 20;   // 50ms per window
        int minTrailingSilence = sampleRate / 2; // 500ms
        int padding = sampleRate * 300 / 1000; // 300ms padding

        // Clips too short to hold 500 ms of tail plus one window are returned as is. At 16 kHz
        // that is anything up to 8,800 samples.
        if (samples.Length <= minTrailingSilence + windowSize)
            return samples;

        int trimEnd = samples.Length;

        // Window-scan backwards: find last window with speech above threshold.
        // Start scanning from the end minus one window to always read full windows.
        int offset = samples.Length - windowSize;
        bool foundSpeech = false;
        // The scan never enters the first 500 ms. If no window above the threshold is found,
        // trimEnd stays at the full length and the tail is kept.
        while (offset >= minTrailingSilence)
        {
            float rms = WindowRms(samples, offset, windowSize);
            if (rms > SilenceThresholdRms)
            {
                foundSpeech = true;
                // The end is padded by 300 ms past the last loud window. For example, speech
                // ending at sample 48,000 with an 800-sample window gives 48,800 + 4,800 = 53,600,
                // clamped to the array length.
                trimEnd = Math.Min(offset + windowSize + padding, samples.Length);
                break;
            }
            offset -= windowSize;
        }

        if (foundSpeech && trimEnd < samples.Length)
            Log.Information("Trimmed {Ms}ms trailing silence", (samples.Length - trimEnd) * 1000 / sampleRate);

        // Leading trim scan (from start)
        int leadStart = 0;
        int scanEnd = trimEnd;
        int pos = 0;
        // The forward scan stops 500 ms before trimEnd, so leading trimming can never cut into
        // that stretch. If nothing loud is found there, leadStart stays 0.
        while (pos + windowSize <= scanEnd - minTrailingSilence)
        {
            float rms = WindowRms(samples, pos, windowSize);
            if (rms > SilenceThresholdRms)
            {
                // The start is padded by 300 ms before the first loud window, clamped at sample 0.
                leadStart = Math.Max(pos - padding, 0);
                break;
            }
            pos += windowSize;
        }
        if (leadStart > 0)
            Log.Information("Trimmed {Ms}ms leading silence", leadStart * 1000 / sampleRate);

        // Nothing was trimmed
        if (leadStart == 0 && trimEnd == samples.Length)
            return samples;

        int outLength = trimEnd - leadStart;
        var result = new float[outLength];
        Array.Copy(samples, leadStart, result, 0, outLength);
        return result;
    }

    /// <summary>
    /// Computes RMS for a window of audio, clamping to the valid range.
    /// Extracted to keep TrimSilence readable.
    /// </summary>
    private static float WindowRms(float[] samples, int offset, int length)
    {
        double sum = 0;
        int end = Math.Min(offset + length, samples.Length);
        for (int i = offset; i < end; i++)
            sum += (double)samples[i] * samples[i];
        // This divides by the requested length, not by the samples actually read. A window cut
        // short at the end of the array therefore reads quieter than its content.
        return (float)Math.Sqrt(sum / length);
    }

    // --- VAD (silent-gap skip) — time-compressed, inference-only ---------------

    private static readonly string VadModelPath = Path.Combine(ModelManager.ModelsDirectory, "ggml-silero-vad-v5.bin");

    /// <summary>
    /// Eagerly loads + downloads the Silero VAD model in the background so the first
    /// push-to-talk that needs it doesn't pay the model-load + possible model-download
    /// latency on its critical path. No-op unless <see cref="SkipInternalSilence"/> is on.
    /// </summary>
    public Task PrewarmVadAsync(CancellationToken ct = default)
    {
        if (!SkipInternalSilence) return Task.CompletedTask;
        return EnsureVadAsync(ct);
    }

    private async Task EnsureVadAsync(CancellationToken ct)
    {
        // The flag is set before the attempt, so a failed download or load is never retried.
        // Silence skipping stays off for the life of this instance.
        if (_vadInitAttempted) return;
        _vadInitAttempted = true;
        try
        {
            if (!File.Exists(VadModelPath))
            {
                Log.Information("Downloading Silero VAD model (V5)...");
                Directory.CreateDirectory(ModelManager.ModelsDirectory);
                using var src = await WhisperGgmlDownloader.Default.GetGgmlSileroVadModelAsync(SileroVadType.V5_1_2, ct);
                // The download goes to a temporary file and is moved into place only after the
                // copy completes. An interrupted download is then never mistaken for the model by
                // File.Exists.
                var tmp = VadModelPath + ".tmp";
                using (var dst = File.Create(tmp)) await src.CopyToAsync(dst, ct);
                File.Move(tmp, VadModelPath, overwrite: true);
                Log.Information("Silero VAD model downloaded ({KB} KB)", new FileInfo(VadModelPath).Length / 1024);
            }

            _vadFactory = WhisperVadFactory.FromPath(VadModelPath);
            _vadProcessor = _vadFactory.CreateBuilder()
                .WithUseGpu(false)
                .WithThreshold(0.5f)
                .WithMinSpeechDuration(TimeSpan.FromMilliseconds(250))
                // Short pause threshold so most speech/silence boundaries are found
                // and long gaps get compressed.
                .WithMinSilenceDuration(TimeSpan.FromMilliseconds(500))
                .WithSpeechPadding(TimeSpan.FromMilliseconds(150))
                .Build();
            Log.Information("Silero VAD ready - internal-silence skip enabled");
        }
        catch (Exception vadEx)
        {
            Log.Warning(vadEx, "Silero VAD unavailable - internal-silence skip disabled (decoding full audio)");
            _vadProcessor = null;
        }
    }

    /// <summary>
    /// Produces a shortened version of <paramref name="samples"/> for inference ONLY by
    /// keeping the detected speech segments and joining them with a brief gap of silence.
    /// The original audio is returned when VAD is unavailable, finds no speech, would
    /// remove less than a second, or fails.
    /// </summary>
    private async Task<float[]> ApplyVadSilenceSkipAsync(float[] samples, CancellationToken ct)
    {
        await EnsureVadAsync(ct);
        if (_vadProcessor is null)
            return samples;

        try
        {
            var segments = _vadProcessor.DetectSpeech(samples);
            if (segments.Count == 0) return samples;

            int speechSamples = 0;
            foreach (var seg in segments)
            {
                // VAD timestamps are converted to sample indices and clamped. The end is clamped
                // to at least the start, so a segment reported past the audio end adds nothing.
                int s = Math.Clamp((int)(seg.Start.TotalSeconds * 16000), 0, samples.Length);
                int e = Math.Clamp((int)(seg.End.TotalSeconds * 16000), s, samples.Length);
                speechSamples += (e - s);
            }
            int removed = samples.Length - speechSamples;
            // removed is measured before the 4,800-sample gaps are added back, so the net saving
            // is smaller. For example, 3 segments dropping 20,000 samples still add 9,600 samples
            // of gap.
            if (removed < VadMinRemovedSamples) return samples;

            // The capacity covers one gap per segment; only segments.Count − 1 gaps are ever
            // inserted.
            var rebuilt = new List<float>(speechSamples + segments.Count * VadGapSamples);
            bool first = true;
            foreach (var seg in segments)
            {
                int s = Math.Clamp((int)(seg.Start.TotalSeconds * 16000), 0, samples.Length);
                int e = Math.Clamp((int)(seg.End.TotalSeconds * 16000), s, samples.Length);
                if (e <= s) continue;
                // Gaps go only between kept segments, never before the first or after the last.
                // Empty segments are skipped without adding a gap.
                if (!first) rebuilt.AddRange(new float[VadGapSamples]);
                rebuilt.AddRange(samples[s..e]);
                first = false;
            }
            Log.Information("VAD: kept {Segs} speech segment(s), removed {Ms}ms of interior silence",
                segments.Count, removed * 1000 / 16000);
            // The shortened array is used only for this inference; the caller's samples are not
            // modified.
            return rebuilt.ToArray();
        }
        catch (Exception vadEx)
        {
            Log.Warning(vadEx, "VAD speech detection failed - decoding full audio");
            return samples;
        }
    }

    /// <summary>
    /// Unloads the currently loaded model and releases native resources.
    /// </summary>
    public async Task UnloadModelAsync()
    {
        await _lock.WaitAsync();
        try
        {
            _processor?.Dispose();
            _processor = null;
            _factory?.Dispose();
            _factory = null;
            DisposeParakeet();
            _loadedModelPath = null;
            _loadedLanguage = null;
            _loadedPrompt = null;
            _loadedThreadCount = 0;
            Log.Information("Model unloaded");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Disposes managed/native resources. Uses a bounded wait for the transcription
    /// lock — if a transcription is still in progress, the wait times out instead of
    /// deadlocking and native cleanup is deferred to a background wait.
    /// Callers should run <see cref="UnloadModelAsync"/> first for graceful shutdown.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        // _disposed is set before the wait. Calls already queued on the lock throw
        // ObjectDisposedException once they acquire it, instead of decoding.
        _disposed = true;

        // The wait is capped at 5 s so a long decode cannot hang shutdown. Cleanup then moves to a
        // background task that waits for the decode to finish.
        if (!_lock.Wait(TimeSpan.FromSeconds(5)))
        {
            Log.Warning("Dispose timeout: transcription still in progress, deferring native cleanup to a background wait");
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await _lock.WaitAsync();
                    try
                    {
                        _processor?.Dispose();
                        _factory?.Dispose();
                        _parakeet?.Dispose();
                        _vadProcessor?.Dispose();
                        _vadFactory?.Dispose();
                    }
                    finally
                    {
                        // Release must come before Dispose. Disposing first would make the Release
                        // call throw.
                        _lock.Release();
                        _lock.Dispose();
                    }
                    Log.Information("Deferred whisper native cleanup completed");
                }
                catch (Exception deferredEx)
                {
                    Log.Warning(deferredEx, "Deferred whisper native cleanup failed");
                }
            });
            return;
        }

        try
        {
            _processor?.Dispose();
            _factory?.Dispose();
            _parakeet?.Dispose();
            _vadProcessor?.Dispose();
            _vadFactory?.Dispose();
        }
        finally
        {
            _lock.Release();
            _lock.Dispose();
        }
    }
}
