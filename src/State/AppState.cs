using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using SelriLio.Audio;
using SelriLio.Data;
using SelriLio.Models;
using SelriLio.Services;
using SelriLio.Views;
using Serilog;

namespace SelriLio.State;

public sealed partial class AppState : ObservableObject, IDisposable
{
    private readonly AudioDeviceManager _deviceManager;
    private readonly Recorder _recorder;
    private readonly WhisperTranscriptionService _transcriptionService;
    private readonly TranscriptionPipeline _pipeline;
    private readonly ModelManager _modelManager;
    private readonly AppProfileManager _appProfileManager = new();
    private readonly SemaphoreSlim _stateLock = new(1, 1);
    private DispatcherQueue? _dispatcherQueue;
    private readonly GlobalHotkeyManager _hotkeyManager;
    private readonly DataStore? _dataStore;
    private readonly MediaController? _mediaController;
    private readonly SoundManager? _soundManager;
    private CorrectionToastWindow? _correctionToast;
    private bool _disposed;

    [ObservableProperty]
    private RecordingState _currentState = RecordingState.Idle;

    [ObservableProperty]
    private string? _currentRecordingPath;

    [ObservableProperty]
    private DateTime? _recordingStartTime;

    [ObservableProperty]
    private TimeSpan _recordingDuration;

    [ObservableProperty]
    private string? _lastError;

    [ObservableProperty]
    private string? _lastTranscription;

    [ObservableProperty]
    private bool _autoPasteEnabled = true;

    [ObservableProperty]
    private bool _autoLearnCorrectionsEnabled = true;

    private readonly WhisperPerfMonitor _perfMonitor = new();

    /// <summary>Automatic step-down to a faster model when decoding is too slow. Defaults to true.</summary>
    public bool PerfAutoTuneEnabled { get; set; } = true;

    /// <summary>
    /// Live transcription while recording. Defaults to true.
    /// </summary>
    public bool StreamingTranscriptionEnabled { get; set; } = true;

    [ObservableProperty]
    private bool _isLoadingModel;

    [ObservableProperty]
    private string? _foregroundAppName;

    // Safety net for a lost hotkey key-up
    private int _keyUpSafetyCount;
    private const int KeyUpSafetyThreshold = 5; // consecutive polls with the key released before auto-stopping
    private long _lastSafetyCheckTick; // Environment.TickCount64 ms stamp; rate-limits the check

    /// <summary>
    /// Poll for the hotkey safety net, rate-limited on the wall clock.
    /// The safety net auto-stops a recording when the hotkey has been physically released
    /// for N consecutive polls but no key-up edge was delivered, e.g. when a remote desktop
    /// tool injects input that disturbs the keyboard hook.
    /// </summary>
    public void CheckHotkeySafety()
    {
        var now = Environment.TickCount64;
        // Example: polls arriving every 5 ms run the check at most once per 20 ms, so five
        // consecutive released polls mean about 100 ms with the key up before the auto-stop fires.
        if (now - _lastSafetyCheckTick < 20) return; // at most one check every 20 ms
        _lastSafetyCheckTick = now;

        // Check that the keyboard hook is still healthy.
        _hotkeyManager.CheckHookHealth();

        // A stop already in flight (post-roll running) still reports Recording; counting polls
        // then would call StopRecording again for the same take, so the counter is held at zero.
        if (CurrentState != RecordingState.Recording || Volatile.Read(ref _stopPending) != 0)
        {
            _keyUpSafetyCount = 0;
            return;
        }

        // Mode-aware: a Shift/Alt combo recording must not auto-stop while the modifier is
        // still held alone.
        if (!KeyUpSafetyNet.AppliesTo(_startSource, _hotkeyManager.IsInHandsFreeMode))
        {
            _keyUpSafetyCount = 0;
            return;
        }

        if (!_hotkeyManager.IsHotkeyPhysicallyHeld())
        {
            _keyUpSafetyCount++;
            // The counter resets on any held poll, so only five released polls in a row trigger a
            // stop; a single flickering read never ends a recording.
            if (_keyUpSafetyCount >= KeyUpSafetyThreshold)
            {
                Log.Warning("Safety net: hotkey physically released but recording still active — auto-stopping");
                _keyUpSafetyCount = 0;
                // StopRecording takes the same Interlocked path as a normal key-up, so a late real
                // key-up after this auto-stop is ignored rather than stopping twice.
                StopRecording();
            }
        }
        else
        {
            _keyUpSafetyCount = 0;
        }
    }

    /// <summary>Cancel flag for aborting an in-progress recording or transcription; volatile because it is read across threads.</summary>
    private volatile bool _shouldCancelRecording;

    [RelayCommand]
    public Task ToggleRecordAsync() => ToggleRecordFromAsync(RecordingStartSource.AppCommand);

    private static string InstallRoot => DataPaths.InstallRoot;

    /// <summary>
    /// The active data root (<see cref="DataPaths.Active"/>).
    /// </summary>
    public static string AppDataPath => DataPaths.Active;
    public static string RecordingsPath => DataPaths.Recordings;
    public static string LogsPath => DataPaths.Logs;

    /// <summary>
    /// Copies data that lived under the install folder into the active data root.
    /// </summary>
    internal static void MigrateDataFromInstallRoot()
    {
        InstallRootMigration.Run(InstallRoot, AppDataPath);
    }

    /// <summary>
    /// Must run before DataStore or Serilog open files, because it decides DataPaths.Active for the
    /// rest of the process.
    /// </summary>
    internal static DataRootMigration.Result MigrateDataRoot()
    {
        // Run FIRST, before any store or log captures a path.
        var result = DataRootMigration.Run(DataPaths.LegacyDataRoot, DataPaths.DataRoot);
        DataPaths.Active = result.ActiveDataPath;
        // The creation marker only describes the new root, so it is recorded only when that root
        // is the one in use; a kept legacy root leaves it null.
        DataPaths.RootCreatedUtc = result.ActiveDataPath == DataPaths.DataRoot
            ? result.MarkerCreatedUtc
            : null;
        return result;
    }

    public event Action<string /* modelName */>? ModelAutoSwitched;
    private string? _lastAutoSwitchTarget; // set when auto-tune switches model

    private volatile bool _fallbackDownloadInFlight; // serializes the hidden-rescue-tier background download

    private void OnAudioStackUnstable(string deviceName)
    {
        if (_dispatcherQueue is not null)
        {
            _dispatcherQueue.TryEnqueue(() =>
            {
                LastError = deviceName.Contains("Remote Audio", StringComparison.OrdinalIgnoreCase)
                    ? "Your Remote Desktop audio connection keeps failing, so dictation will come out wrong. "
                      + "Disconnect and reconnect your remote session; if it continues, restart SelriLio."
                    : $"Your microphone ({deviceName}) keeps failing, so dictation will come out wrong. "
                      + "Check the connection or pick a different microphone; if it continues, restart SelriLio.";
            });
        }
        else
        {
            LastError = deviceName.Contains("Remote Audio", StringComparison.OrdinalIgnoreCase)
                ? "Your Remote Desktop audio connection keeps failing, so dictation will come out wrong. "
                  + "Disconnect and reconnect your remote session; if it continues, restart SelriLio."
                : $"Your microphone ({deviceName}) keeps failing, so dictation will come out wrong. "
                  + "Check the connection or pick a different microphone; if it continues, restart SelriLio.";
        }
    }

    /// <summary>Surface a clear warning when the selected mic keeps dropping audio across recordings.
    /// Threshold 2 consecutive degraded captures filters out one-off noise while still firing within one or two recordings of a real problem.</summary>
    private void MaybeWarnDegradedCapture()
    {
        if (_recorder.ConsecutiveDegradedCaptures < 2) return;

        var deviceName = _deviceManager.CurrentDevice?.Name ?? "microphone";
        LastError = deviceName.Contains("Remote Audio", StringComparison.OrdinalIgnoreCase)
            ? "Your Remote Desktop connection is dropping microphone audio, so dictation will come out wrong. "
              + "Disconnect and reconnect your remote session to fix it."
            : $"Your microphone ({deviceName}) is dropping audio, so dictation will come out wrong. "
              + "Check the connection, or pick a different microphone in Settings.";
        Log.Warning("Surfaced degraded-capture warning to user ({N} consecutive, device: {Device})",
            _recorder.ConsecutiveDegradedCaptures, deviceName);
    }

    /// <summary>If the selected model is much slower than realtime on this hardware, step it down to the next
    /// faster tier and surface it clearly. Runs once per session.</summary>
    private void MaybeStepDownModelForPerformance()
    {
        // Runs at most once per session: any path that acts sets _perfStepDownDone, and an
        // in-flight rescue download blocks re-entry until it finishes.
        if (!PerfAutoTuneEnabled || _perfStepDownDone || _fallbackDownloadInFlight) return;

        var current = _modelManager.GetSelectedModel();
        if (current is null) return;

        // Per-tier threshold
        var thresholdFor = WhisperPerfMonitor.ThresholdFor(current.Name);
        if (!_perfMonitor.IsTooSlowFor(thresholdFor)) return;

        // The user moved off the model we auto-switched to: they knowingly chose the slower
        // one. Stand down for the whole session instead of switching
        if (_lastAutoSwitchTarget is not null && current.Name != _lastAutoSwitchTarget)
        {
            _perfStepDownDone = true;
            Log.Information("Perf auto-tune: user changed the model after an auto-switch - standing down");
            return;
        }

        var targetName = WhisperPerfMonitor.StepDownTargetFor(current.Name, _transcriptionService.Language);
        if (targetName is null) return; // no faster tier to step down to

        var target = PredefinedModels.FindByName(targetName);
        if (target is null) return;

        var medianRtf = _perfMonitor.MedianRtf;
        if (target is { IsDownloaded: true, LocalPath: not null })
        {
            ApplyPerfStepDown(current, target, medianRtf);
        }
        else if (target.IsHiddenFallback)
        {
            // The recommended tier is hidden from the catalog until it is downloaded. Download it in the
            // background, then switch once it lands
            _fallbackDownloadInFlight = true;
            Log.Warning(
                "Perf auto-tune: {Old} decodes at {Rtf:F2}x realtime on this hardware - downloading rescue tier {Target} ({Mb} MB) in the background",
                current.DisplayName, medianRtf, target.Name, target.SizeBytes / 1024 / 1024);
            LastError =
                $"Transcription is slow with {current.DisplayName} on this PC. " +
                $"Downloading a faster model ({target.DisplayName}, {target.SizeDisplay}) - " +
                $"dictation will speed up automatically when it's ready.";
            _ = Task.Run(async () =>
            {
                try
                {
                    var ok = await _modelManager.DownloadModelAsync(target, null);
                    if (ok)
                    {
                        // The switch touches bound properties, so it goes back to the UI thread.
                        if (_dispatcherQueue is not null)
                            _dispatcherQueue.TryEnqueue(() => ApplyPerfStepDown(current, target, medianRtf));
                        else
                            ApplyPerfStepDown(current, target, medianRtf);
                    }
                    else
                    {
                        _perfStepDownDone = true; // download failed — don't retry this session
                        Log.Warning("Perf auto-tune: rescue tier download failed - standing down for this session");
                    }
                }
                catch (Exception ex)
                {
                    _perfStepDownDone = true;
                    Log.Warning(ex, "Perf auto-tune: rescue tier download threw - standing down for this session");
                }
                finally
                {
                    // Whatever the outcome, free the single-flight slot.
                    _fallbackDownloadInFlight = false;
                }
            });
        }
        else
        {
            _perfStepDownDone = true;
            Log.Warning(
                "Perf auto-tune: {Old} decodes at {Rtf:F2}x realtime on this hardware; faster tier {Target} not downloaded - suggesting instead of auto-downloading",
                current.DisplayName, medianRtf, targetName);
            LastError =
                $"Transcription is slow with {current.DisplayName} on this PC. " +
                $"Download the \"{target.DisplayName}\" model in Models for much faster dictation.";
        }
    }

    private bool _perfStepDownDone;

    private void ApplyPerfStepDown(WhisperModel current, WhisperModel target, double medianRtf)
    {
        // If selection fails nothing changes: the monitor, the switch target and the message are
        // left as they were.
        if (!_modelManager.SelectModel(target.Name)) return;
        // Samples from the slower model must not count toward judging the new one.
        _perfMonitor.Reset();
        _lastAutoSwitchTarget = target.Name; // lets a later check detect a manual change of that selection

        ModelAutoSwitched?.Invoke(target.Name);

        Log.Warning(
            "Perf auto-tune: {Old} decodes at {Rtf:F2}x realtime on this hardware - switched to {New} for usable speed. Revert anytime in Models.",
            current.DisplayName, medianRtf, target.DisplayName);
        LastError =
            $"Transcription was too slow with {current.DisplayName} on this PC, so we switched to {target.DisplayName} (faster on this hardware). " +
            $"Change it back anytime in Models.";

        // Preload the new model so the first fast dictation doesn't pay the load cost
        IsLoadingModel = true;
        _ = Task.Run(async () =>
        {
            try
            {
                await _transcriptionService.LoadModelAsync(target.LocalPath!);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Perf auto-tune: preload of {Model} failed - the next dictation will load it", target.DisplayName);
            }
            finally
            {
                if (_dispatcherQueue is not null)
                    _dispatcherQueue.TryEnqueue(() => IsLoadingModel = false);
                else
                    IsLoadingModel = false;
            }
        });
    }

    /// <summary>Set the style/guiding prompt for Whisper transcription.</summary>
    public void SetTranscriptionPrompt(string? prompt)
    {
        _stylePrompt = prompt;
        ComposeAndApplyPrompt();
    }

    private string? _stylePrompt;  // the plain guiding prompt the user set
    private string? _appliedComposedPrompt; // last composed string applied, so unchanged prompts skip the rebuild
    /// <summary>
    /// Returns true only when the model-level prompt actually changed, which tells callers a model
    /// rebuild is needed. The pipeline fields are refreshed every time, since they are cheap.
    /// </summary>
    private bool ComposeAndApplyPrompt()
    {
        List<WordReplacement> dictionaryEntries;
        try
        {
            // A failed dictionary read degrades to a style-only prompt instead of blocking the
            // dictation.
            dictionaryEntries = _dataStore?.GetAllReplacements() ?? new List<WordReplacement>();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Hotword compose: could not read dictionary");
            dictionaryEntries = new List<WordReplacement>();
        }

        var composed = PromptComposer.Compose(_stylePrompt, dictionaryEntries);

        // The pipeline gets the style prompt and the vocabulary separately.
        _pipeline.TranscriptionPrompt = composed.StylePrompt;
        _pipeline.PromptVocabulary = composed.VocabularyTerms;

        // Skip the rebuild when both places already hold the same string.
        if (composed.FullPrompt == _appliedComposedPrompt && _transcriptionService.Prompt == composed.FullPrompt)
            return false; // unchanged: caller knows it need not rebuild
        _transcriptionService.Prompt = composed.FullPrompt;
        _appliedComposedPrompt = composed.FullPrompt;
        Log.Information(
            "Whisper prompt composed: {Terms} vocabulary term(s), {Len} chars total",
            composed.VocabularyTerms.Length, composed.FullPrompt?.Length ?? 0);
        return true;
    }

    // The foreground app's matching profile, resolved when a recording starts.
    private AppProfile? _activeAppProfile;

    public AudioDeviceManager DeviceManager => _deviceManager;
    public WhisperTranscriptionService TranscriptionService => _transcriptionService;
    public AppProfileManager AppProfileManager => _appProfileManager;
    public ModelManager ModelManager => _modelManager;
    public TranscriptionPipeline Pipeline => _pipeline;
    public GlobalHotkeyManager HotkeyManager => _hotkeyManager;
    public MediaController? MediaController => _mediaController;
    public SoundManager? SoundManager => _soundManager;

    /// <summary>
    /// The recorder's current audio meter level.
    /// </summary>
    public float AudioMeterLevel => _recorder.AudioMeterLevel;

    /// <summary>
    /// Polls the recorder's meter levels.
    /// </summary>
    public void PollRecorderLevels()
    {
        _recorder.PollMeterLevels();
    }

    public bool ShouldCancelRecording
    {
        get => _shouldCancelRecording;
        set => _shouldCancelRecording = value;
    }

    // Start source of the recording: a Shift/Alt recording has its modifier held by design, so the key-up safety net must not auto-stop it. Valid only while Recording.
    private RecordingStartSource _startSource;

    public AppState(
        AudioDeviceManager deviceManager,
        Recorder recorder,
        WhisperTranscriptionService transcriptionService,
        TranscriptionPipeline pipeline,
        ModelManager modelManager,
        GlobalHotkeyManager hotkeyManager,
        DataStore? dataStore = null,
        MediaController? mediaController = null,
        SoundManager? soundManager = null)
    {
        _deviceManager = deviceManager;
        _recorder = recorder;
        _transcriptionService = transcriptionService;
        _pipeline = pipeline;
        _modelManager = modelManager;
        _hotkeyManager = hotkeyManager;
        _dataStore = dataStore;
        _mediaController = mediaController;
        _soundManager = soundManager;

        _recorder.RecordingStopped += OnRecordingStopped;
        _recorder.RecordingLimitReached += OnRecordingLimitReached;
        _recorder.RecordingLimitWarning += OnRecordingLimitWarning;
        _recorder.AudioStackUnstable += OnAudioStackUnstable;
        _recorder.RecordingAudioAvailable += OnRecordingAudioAvailable;
        _hotkeyManager.ToggleRequested += OnHotkeyToggle;
        _hotkeyManager.MiddleClickToggleRequested += OnMiddleClickToggle;
    }

    public void Initialize()
    {
        // Ensure directories exist
        Directory.CreateDirectory(AppDataPath);
        Directory.CreateDirectory(RecordingsPath);
        Directory.CreateDirectory(LogsPath);

        // Reset in-memory state on every launch. The process just started so nothing should be Recording or Transcribing.
        CurrentState = RecordingState.Idle;
        ShouldCancelRecording = false;
        CurrentRecordingPath = null;
        RecordingStartTime = null;
        RecordingDuration = TimeSpan.Zero;
        LastError = null;
        Log.Information("State reset on launch (crash recovery)");

        // Clean up orphan WAV files left by a prior crash
        _dataStore?.CleanupOrphanRecordings(RecordingsPath);

        // Every later dispatcher hop depends on this; without a UI thread the app cannot run state
        // transitions, so it fails fast here.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException(
                "AppState.Initialize must be called on the UI thread (DispatcherQueue unavailable).");

        _hotkeyManager.Start();
        _mediaController?.InitializeAsync();

        if (_dataStore is not null)
        {
            CorrectionTracker.Shared.StoreServices(_dataStore, _pipeline.WordReplacementService);
            CorrectionTracker.Shared.CorrectionsDetected += OnCorrectionsDetected;
        }

        Log.Information("AppState initialized. Data path: {Path}", AppDataPath);

        // Preload model at startup for lower latency
        _ = Task.Run(async () =>
        {
            try
            {
                var model = _modelManager.GetSelectedModel();
                // Skips the preload when no model is downloaded or one is already loaded; the
                // first recording then loads on demand.
                if (model?.LocalPath is null || _transcriptionService.IsModelLoaded)
                    return;

                Log.Information("Preloading whisper model in background: {Model}", model.DisplayName);
                await _transcriptionService.LoadModelAsync(model.LocalPath);
                Log.Information("Whisper model preloaded successfully");
                await _transcriptionService.PrewarmVadAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Background model preload failed (will load on first recording)");
            }
        });
    }

    // Streaming session for the current recording, if streaming is active. Fed from the audio callback thread.
    private volatile StreamingTranscriptionSession? _streamingSession;

    /// <summary>Keep the finished take's audio instead of deleting it when cancelled with Escape. Single-use latch.</summary>
    private bool _keepCancelledAudio;

    private void OnRecordingAudioAvailable(byte[] buffer, int count, NAudio.Wave.WaveFormat format)
    {
        // The session is created on the first chunk, when the negotiated capture format is known.
        var session = _streamingSession;
        if (session is null)
        {
            if (!StreamingTranscriptionEnabled || _disposed) return;
            if (CurrentState != RecordingState.Recording) return;
            if (!_transcriptionService.IsModelLoaded) return;

            // Same model the final decode will use; Parakeet models don't stream.
            var model = _modelManager.GetSelectedModel();
            if (model?.LocalPath is null) return;
            // The streaming decode must use the model the final decode would use; if the selection
            // changed and the loaded model is stale, streaming is skipped and the whole file is
            // decoded after the reload.
            if (!string.Equals(_transcriptionService.LoadedModelPath, model.LocalPath, StringComparison.OrdinalIgnoreCase))
                return;
            if (model.Engine == ModelEngine.Parakeet) return;

            // Each chunk's text goes through the same output filter as the whole-file path.
            session = new StreamingTranscriptionSession(
                _transcriptionService,
                format,
                text => TranscriptionOutputFilter.Filter(
                    text,
                    false,
                    null,
                    _pipeline.TranscriptionPrompt,
                    _pipeline.PromptVocabulary));
            _streamingSession = session;
            Log.Information("Streaming transcription session started ({Format})", format);
        }
        session.Feed(buffer, count);
    }

    /// <summary>
    /// Tear down the live session (Escape-cancel, failure paths).
    /// </summary>
    private void DiscardStreamingSession(string reason)
    {
        // Exchange takes ownership atomically, so when the audio thread, a cancel and the stop
        // handler race, the session is disposed exactly once.
        var session = Interlocked.Exchange(ref _streamingSession, null);
        if (session is null) return;
        Log.Information("Streaming session discarded ({Reason})", reason);
        session.Dispose();
    }

    private void OnHotkeyToggle(bool isKeyDown)
    {
        EnqueueToggle(isKeyDown, RecordingStartSource.HotkeyKey);
    }

    private void OnMiddleClickToggle()
    {
        // A middle click always acts as a key-down toggle.
        EnqueueToggle(true, RecordingStartSource.MiddleClick);
    }

    /// <summary>
    /// Cancel with Escape. Policy in <see cref="EscapeCancelPolicy"/>: depending on the state and whether the hotkey is held,
    /// Escape cancels and discards, cancels and keeps the audio, or is ignored.
    /// </summary>
    public void CancelFromEscape(bool pressedInOurApp)
    {
        // The physical hotkey state is passed in so the policy can tell an Escape pressed mid-hold
        // from one pressed after release.
        switch (EscapeCancelPolicy.Decide(CurrentState, _hotkeyManager.IsHotkeyPhysicallyHeld(), pressedInOurApp))
        {
            case EscapeAction.CancelAndDiscard:
                CancelRecordingCore(keepAudio: false);
                break;
            case EscapeAction.CancelKeepAudio:
                CancelRecordingCore(keepAudio: true);
                break;
            default:
                // Nothing applies. While transcribing, say so in the log.
                if (CurrentState == RecordingState.Transcribing)
                    Log.Information("Escape ignored: the dictation is already being transcribed (use Cancel in the app to discard it)");
                break;
        }
    }

    private void EnqueueToggle(bool isKeyDown, RecordingStartSource source)
    {
        // Route through the UI thread; the hook fires on a background thread but all state transitions require the dispatcher.
        _dispatcherQueue?.TryEnqueue(async () =>
        {
            if (_disposed) return;

            try
            {
                // Key-up while still starting means the key was released too fast: defer the stop to the moment capture is up.
                if (!isKeyDown && CurrentState != RecordingState.Recording)
                {
                    if (_startInFlight.RequestStop())
                    {
                        Log.Information("Hotkey key-up arrived while the recording was still starting - will stop right after start");
                        return;
                    }
                    // Common benign case: key-up arrives after a too-short recording was already discarded.
                    Log.Debug("Hotkey key-up ignored: state is {State} (not Recording)", CurrentState);
                    return;
                }
                await ToggleRecordFromAsync(source);
                // If the user pressed the key but we're not recording (no license, start failed, etc.), resync the hotkey manager back to idle so the next press isn't misread as a release.
                // Not while a start is still in flight, or a quick second press could start a second recording.
                if (isKeyDown && CurrentState != RecordingState.Recording && !_startInFlight.IsInFlight)
                    _hotkeyManager.ResyncToIdle();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error handling hotkey toggle");
                if (!_disposed)
                    LastError = ex.Message;
            }
        });
    }

    private async Task ToggleRecordFromAsync(RecordingStartSource source)
    {
        switch (CurrentState)
        {
            case RecordingState.Idle:
                await StartRecordingAsync(source);
                break;
            case RecordingState.Recording:
                StopRecording();
                break;
            case RecordingState.Transcribing:
            case RecordingState.Busy:
                Log.Warning("ToggleRecord ignored: state is {State}", CurrentState);
                break;
        }
    }

    [RelayCommand]
    public void CancelRecording() => CancelRecordingCore(keepAudio: false);

    /// <summary>
    /// Cancel the live recording or the in-flight transcription.
    /// Sets the cancel flag and stops recording; the post-stop handler discards instead of processing. A cancel with keepAudio while still recording
    /// keeps the captured audio as a placeholder History entry so Retry can pick it up; a while-transcribing cancel has
    /// nothing left to keep.
    /// </summary>
    private void CancelRecordingCore(bool keepAudio)
    {
        if (CurrentState != RecordingState.Recording && CurrentState != RecordingState.Transcribing)
            return;

        // Keeping audio only makes sense for a live recording; a cancel during transcription has
        // no take left to keep, so the latch stays false.
        _keepCancelledAudio = keepAudio && CurrentState == RecordingState.Recording;
        ShouldCancelRecording = true;
        SmartInsertService.InvalidateCache();
        _soundManager?.PlayCancelSound();

        // During transcription nothing needs stopping; the decode loop sees the flag through
        // AbortIfCancelledAsync.
        if (CurrentState == RecordingState.Recording)
            StopRecording();
    }

    private async Task StartRecordingAsync(RecordingStartSource source)
    {
        if (CurrentState != RecordingState.Idle) return;

        // TryBegin serializes starts: a second start while one is awaiting the media pause or the
        // prompt rebuild returns here, because CurrentState is still Idle until capture begins.
        if (!_startInFlight.TryBegin())
            return;

        bool stopRequested;
        try
        {
            await StartRecordingCoreAsync(source);
        }
        finally
        {
            // Complete runs in finally so the in-flight slot is released even when the start
            // throws; its return value reports whether a key-up arrived meanwhile.
            stopRequested = _startInFlight.Complete();
        }

        // A key-up that arrived while the start was still in flight is applied now.
        if (stopRequested && CurrentState == RecordingState.Recording)
        {
            Log.Information("Stopping the recording right after start: the hotkey was released while it was starting");
            StopRecording();
        }
    }

    /// <summary>The start work proper; <see cref="StartRecordingAsync"/> serializes callers and owns the pending-stop tail.</summary>
    private async Task StartRecordingCoreAsync(RecordingStartSource source)
    {
        if (CurrentState != RecordingState.Idle) return;
        // Stored before any await so the safety net sees the start source as soon as the state
        // turns Recording.
        _startSource = source;

        // Trial gate: without an activated license or an active trial, recordings can't start.
        if (!LicenseManager.Shared.IsActivated && !TrialManager.Shared.IsTrialActive)
        {
            LastError = "Trial expired - activate your license to continue";
            Log.Warning("Recording blocked: no active license or trial");
            return;
        }

        ShouldCancelRecording = false;
        LastError = null;

        // Resolve foreground app profile before recording
        var (appName, profile) = _appProfileManager.GetForegroundAppProfile();
        ForegroundAppName = appName;
        _activeAppProfile = profile;
        if (profile is not null)
            Log.Information("Per-app profile active for {App}", appName);

        // Let corrections still pending from the previous dictation settle before the next recording.
        CorrectionTracker.Shared.CheckForCorrections();

        // Pre-cache focused text for Smart Insert.
        SmartInsertService.PreCacheContextAsync();

        var filename = $"{Guid.NewGuid()}.wav";
        var filePath = Path.Combine(RecordingsPath, filename);

        // Discard a session left over from a previous recording that never reached its own stop path.
        DiscardStreamingSession("stale from a previous recording");

        // With streaming on, the prompt must be current before live decoding starts; rebuild the model if it changed.
        if (StreamingTranscriptionEnabled && _transcriptionService.IsModelLoaded)
        {
            var promptChanged = ComposeAndApplyPrompt();
            var loadedPath = _transcriptionService.LoadedModelPath;
            if (promptChanged && loadedPath is not null)
            {
                try
                {
                    await Task.Run(() => _transcriptionService.LoadModelAsync(loadedPath));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Prompt refresh rebuild failed - continuing with previous prompt");
                }
            }
        }

        try
        {
            // Pause media before opening the capture endpoint. A stalled pause doesn't hold up capture.
            if (_mediaController is not null)
            {
                // The pause gets at most MediaPauseMaxWaitMs (250 ms); after that capture starts
                // anyway and the pause keeps running, so a hung media session never delays the
                // microphone by more than a quarter second.
                var mediaPauseCompleted = await BoundedWait.WithinAsync(_mediaController.PauseAllAsync(), MediaPauseMaxWaitMs);
                if (!mediaPauseCompleted)
                    Log.Information("Media pause still running after {Ms}ms - starting capture without waiting for it", MediaPauseMaxWaitMs);
            }

            CurrentRecordingPath = filePath;
            RecordingStartTime = DateTime.Now;
            RecordingDuration = TimeSpan.Zero;
            // State, path and start time are set before StartRecording so that the first audio
            // callback, which checks for Recording, can already open a streaming session, and so
            // the duration measured at stop includes the whole take.
            CurrentState = RecordingState.Recording;

            _soundManager?.PlayStartSound();
            _soundManager?.StartKeepAlive();
            _recorder.StartRecording(filePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to start recording");
            DiscardStreamingSession("recording start failed");
            LastError = $"Recording failed: {ex.Message}";
            CurrentState = RecordingState.Idle;
            CurrentRecordingPath = null;
            RecordingStartTime = null;
            _soundManager?.StopKeepAlive();
            // Whatever was just paused must not stay paused after a failed start.
            _mediaController?.ResumeAllInBackground();
        }
    }

    // Bounded wait for the pre-capture media pause.
    private const int MediaPauseMaxWaitMs = 250;

    private void StopRecording()
    {
        try
        {
            if (CurrentState != RecordingState.Recording)
                return;

            // Resync before the stop-pending check so the hotkey manager returns to idle even when
            // a second stop request is being dropped.
            _hotkeyManager.ResyncToIdle();

            // Atomic, not a boolean check: several paths can request a stop for the same recording; only the first one runs it.
            if (Interlocked.Exchange(ref _stopPending, 1) != 0)
                return;

            _soundManager?.StopKeepAlive();

            if (ShouldCancelRecording)
            {
                // Cancelled: the audio is discarded anyway, so stop immediately without post-roll.
                FinishStop();
                return;
            }

            _soundManager?.PlayStopSound();
            // Keep the recording live through a post-roll window so the last words are captured instead of clipped; FinishStop then runs on the UI thread.
            var dispatcherQueue = _dispatcherQueue;
            // Post-roll continuation: Task.Delay resumes on a thread-pool thread, so FinishStop is
            // marshalled back to the UI thread when a dispatcher exists. If TryEnqueue returns
            // false (the queue is shutting down), the stop still runs inline so the recorder is
            // never left capturing and _stopPending is still cleared.
            _ = Task.Delay(PostRollMs).ContinueWith(_ =>
            {
                if (dispatcherQueue is null || !dispatcherQueue.TryEnqueue(FinishStop))
                    FinishStop(); // no dispatcher: stop inline
            });
        }
        catch (Exception ex)
        {
            // If anything above throws after the flag was claimed, reset it; otherwise every later
            // stop would return early and the recording could never be ended.
            Interlocked.Exchange(ref _stopPending, 0); // don't wedge the stop flag
            Log.Error(ex, "StopRecording failed");
            CurrentState = RecordingState.Idle;
        }
    }

    // Post-roll window that keeps the mic live after a stop request so the words already being spoken
    // land in the buffer before the recorder stops.
    private const int PostRollMs = 400;

    // Claimed with Interlocked in StopRecording so only one stop runs per recording; cleared in FinishStop.
    private int _stopPending;

    /// <summary>Second half of the stop, after the post-roll.</summary>
    private void FinishStop()
    {
        try
        {
            _recorder.StopRecording();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "StopRecording failed");
            CurrentState = RecordingState.Idle;
        }
        finally
        {
            Interlocked.Exchange(ref _stopPending, 0);
        }
    }

    private readonly StartInFlight _startInFlight = new();

    /// <summary>Called when corrections are detected.</summary>
    private void OnCorrectionsDetected(List<ReplacementSuggestion> suggestions)
    {
        // Known pairs are filtered out and at most three are listed, with a count of the rest.
        // Example: five new pairs show three plus " (+2 more)".
        if (suggestions.Count == 0) return;

        // Only suggest corrections that aren't already known; the user confirms them in a toast.
        var filtered = suggestions.Where(s => !s.AlreadyExists).ToList();
        if (filtered.Count == 0) return;

        var summary = string.Join(", ", filtered.Take(3).Select(s => $"'{s.OriginalWord}' -> '{s.ReplacementWord}'"));
        if (filtered.Count > 3)
            summary += $" (+{filtered.Count - 3} more)";

        Log.Information("Corrections detected: {Count} candidate(s)", filtered.Count);

        _dispatcherQueue?.TryEnqueue(() =>
        {
            _correctionToast ??= new CorrectionToastWindow();
            _correctionToast.ShowApproval(
                $"Learn: {summary}",
                onAccept: () =>
                {
                    // Reuse CommitSuggestions so corrections go through the same path as the manual accept flow.
                    var toCommit = filtered.Select(s => s with { IsAccepted = true }).ToList();
                    var count = DictionaryLearningService.CommitSuggestions(toCommit, _dataStore, _pipeline.WordReplacementService);
                    Log.Information("Auto-learned {Count} corrections", count);
                },
                onDismiss: () =>
                {
                    Log.Debug("Corrections dismissed by user");
                });
        });
    }

    /// <summary>Surfaces the approaching-limit decision. User picks keep-going or stop-now; if neither is chosen the recording continues,
    /// so a glanced-away user can't lose the take. The hard cap in <see cref="RecordingLimitPolicy"/> fires regardless.</summary>
    private void OnRecordingLimitWarning(TimeSpan elapsed)
    {
        _dispatcherQueue?.TryEnqueue(() =>
        {
            // By the time the dispatcher runs, the take may already have stopped; a warning then
            // would offer to stop nothing.
            if (_disposed || CurrentState != RecordingState.Recording) return;
            try
            {
                // With the auto-stop disabled, MaxRecordingDuration is zero, remaining is negative
                // and the label omits the countdown.
                var remaining = _recorder.MaxRecordingDuration - elapsed;
                var label = remaining > TimeSpan.Zero
                    ? $"Recording {elapsed.TotalMinutes:F0} min - auto-stops in {remaining.TotalMinutes:F0} min"
                    : $"Recording {elapsed.TotalMinutes:F0} min";

                _correctionToast ??= new CorrectionToastWindow();
                _correctionToast.ShowPrompt(
                    label,
                    acceptLabel: "Keep going",
                    dismissLabel: "Stop now",
                    glyph: "\uE720",
                    glyphColorHex: "#FFB300",
                    onAccept: () => Log.Information("User chose to keep recording at {Minutes:F1} min", elapsed.TotalMinutes),
                    onDismiss: () =>
                    {
                        Log.Information("User stopped the recording from the limit warning at {Minutes:F1} min", elapsed.TotalMinutes);
                        StopRecording();
                    },
                    onTimeout: () => Log.Information("Limit warning at {Minutes:F1} min went unanswered - still recording", elapsed.TotalMinutes),
                    widthDips: 560);
            }
            catch (Exception ex)
            {
                // Fail safe: a failing toast must not abort the recording.
                // The hard cap in RecordingLimitPolicy is independent of this warning and still fires.
                Log.Error(ex, "Failed to show the recording-limit warning at {Minutes:F1} min - recording continues; the hard cap is unaffected", elapsed.TotalMinutes);
            }
        });
    }

    private void OnRecordingLimitReached(RecordingLimitPolicy.StopReason reason, TimeSpan elapsed)
    {
        Log.Warning(
            "Recording auto-stopped after {Minutes:F1} min (reason: {Reason})",
            elapsed.TotalMinutes,
            reason);

        _dispatcherQueue?.TryEnqueue(() =>
        {
            if (_disposed) return;
            LastError = RecordingLimitPolicy.DescribeStop(reason, elapsed);
        });
    }

    private void OnRecordingStopped(string path)
    {
        _dispatcherQueue?.TryEnqueue(async () =>
        {
            if (_disposed) return;
            _hotkeyManager.ResyncToIdle();

            string? deferredPath = null;
            var deferredDuration = TimeSpan.Zero;
            try
            {
                // The lock covers only the classification of the finished take (too short,
                // cancelled, deferred, transcribe); decoding runs after Release, so a long decode
                // never holds it.
                await _stateLock.WaitAsync();
                try
                {
                    // Duration is measured from the start stamp to this handler, so it includes
                    // the 400 ms post-roll. Example: a 0.1 s tap plus post-roll measures about 0.5
                    // s and passes the 0.3 s minimum.
                    var duration = RecordingStartTime.HasValue
                        ? DateTime.Now - RecordingStartTime.Value
                        : TimeSpan.Zero;
                    RecordingDuration = duration;

                    // Takes shorter than 0.3 s are treated as accidental presses: the file is
                    // deleted and nothing is saved or decoded.
                    if (duration.TotalSeconds < MinRecordingDurationSeconds)
                    {
                        Log.Information("Recording too short ({Duration:F1}s), discarding", duration.TotalSeconds);
                        DiscardStreamingSession("recording too short");
                        CleanupRecordingFile(path);
                        CurrentState = RecordingState.Idle;
                        ShouldCancelRecording = false;

                        _mediaController?.ResumeAllInBackground();
                        return;
                    }

                    // Cancel is checked after the length check, so a too-short cancelled take is
                    // always deleted even when keep-audio was requested.
                    if (ShouldCancelRecording)
                    {
                        DiscardStreamingSession("recording cancelled");
                        // The latch is cleared only when it is used; a too-short or deleted cancel
                        // leaves it set until the next Escape-keep overwrites it in
                        // CancelRecordingCore.
                        if (_keepCancelledAudio && path is not null)
                        {
                            // Cancel that keeps the audio: a placeholder History entry carries
                            // the file so Retry transcribes it later. The latch is used once.
                            _keepCancelledAudio = false;
                            SaveCancelledRecording(path, duration);
                        }
                        else
                        {
                            Log.Information("Recording cancelled — audio file deleted, no database record created");
                            CleanupRecordingFile(path);
                        }
                        CurrentState = RecordingState.Idle;
                        ShouldCancelRecording = false;
                        _mediaController?.ResumeAllInBackground();
                        return;
                    }

                    Log.Information("Recording complete ({Duration:F1}s)", duration.TotalSeconds);

                    // A recording that auto-stopped at the limit and would take too long to decode is saved WITHOUT being transcribed;
                    // Retry transcribes it. Recordings stopped by the user always transcribe.
                    if (path is not null
                        && _recorder.LastLimitStopReason != RecordingLimitPolicy.StopReason.None
                        && RecordingLimitPolicy.ShouldDeferTranscription(duration, _perfMonitor.MedianRtf))
                    {
                        deferredPath = path;
                        deferredDuration = duration;
                    }
                    else
                    {
                        CurrentState = RecordingState.Transcribing;
                    }
                }
                finally
                {
                    _stateLock.Release();
                }

                // The placeholder is saved outside the lock, and the state stays Recording until
                // SaveWithoutTranscribingAsync sets it to Idle, so no new start slips in between.
                if (deferredPath is not null)
                {
                    await SaveWithoutTranscribingAsync(deferredPath, deferredDuration);
                    return;
                }

                await TranscribeAudioAsync(path);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unhandled exception in OnRecordingStopped");
                DiscardStreamingSession("recording error");
                LastError = $"Recording error: {ex.Message}";
                CurrentState = RecordingState.Idle;
            }
        });
    }

    private const double MinRecordingDurationSeconds = 0.3;

    /// <summary>
    /// Keeps a long recording's audio under a placeholder History entry without decoding it; Retry transcribes it later.
    /// </summary>
    private Task SaveWithoutTranscribingAsync(string audioPath, TimeSpan duration)
    {
        DiscardStreamingSession("transcription deferred");
        var projected = RecordingLimitPolicy.ProjectedDecodeTime(duration, _perfMonitor.MedianRtf);
        Log.Warning(
            "Deferring transcription of a {Minutes:F1} min recording: projected decode {Decode:F0}s exceeds the {Budget:F0}s auto-transcribe budget. "
            + "Audio kept at {Path}",
            duration.TotalMinutes, projected.TotalSeconds,
            RecordingLimitPolicy.MaxAutoTranscribeDecode.TotalSeconds, audioPath);

        try
        {
            // The placeholder keeps AudioFilePath so Retry can find the WAV; WordCount 0 marks it
            // as holding no real transcript. Example: 30 minutes at a median RTF of 0.5 projects
            // about 15 minutes of decoding.
            _dataStore?.SaveTranscription(new TranscriptionRecord
            {
                Text = $"[Not transcribed - {duration.TotalMinutes:F0} minute recording. "
                     + $"Use Retry to transcribe it (about {Math.Max(1, projected.TotalMinutes):F0} min).]",
                Timestamp = DateTime.Now,
                DurationSeconds = duration.TotalSeconds,
                AudioFilePath = audioPath, // kept for Retry
                ModelName = _modelManager.GetSelectedModel()?.DisplayName ?? "",
                WordCount = 0,
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save the placeholder record for a deferred transcription");
        }

        LastError = $"Saved {duration.TotalMinutes:F0} minutes of audio without transcribing - "
                  + $"decoding it would take about {Math.Max(1, projected.TotalMinutes):F0} min. "
                  + $"Use Retry to run it.";
        CurrentState = RecordingState.Idle;
        _mediaController?.ResumeAllInBackground();
        return Task.CompletedTask;
    }

    /// <summary>Keep the evidence when a recording is cancelled with Escape: a placeholder History entry carries the finished take's WAV path, so Retry transcribes it later. See also
    /// <see cref="SaveWithoutTranscribingAsync"/>.</summary>
    private void SaveCancelledRecording(string audioPath, TimeSpan duration)
    {
        Log.Information("Recording cancelled with Escape - {Seconds:F1}s of audio kept for Retry at {Path}",
            duration.TotalSeconds, audioPath);

        try
        {
            _dataStore?.SaveTranscription(new TranscriptionRecord
            {
                Text = $"[Cancelled with Escape - {duration.TotalSeconds:F0} second recording. "
                     + $"Use Retry to transcribe it.]",
                Timestamp = DateTime.Now,
                DurationSeconds = duration.TotalSeconds,
                AudioFilePath = audioPath, // kept for Retry
                ModelName = _modelManager.GetSelectedModel()?.DisplayName ?? "",
                WordCount = 0,
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save the placeholder record for a cancelled recording");
        }

        LastError = "Recording cancelled - the audio was kept. Use Retry to transcribe it.";
    }

    private async Task TranscribeAudioAsync(string? audioPath)
    {
        // The streaming session is taken over here and disposed when this method finishes.
        var streamingSession = Interlocked.Exchange(ref _streamingSession, null);
        if (string.IsNullOrEmpty(audioPath))
        {
            streamingSession?.Dispose();
            CurrentState = RecordingState.Idle;
            return;
        }

        try
        {
            try
            {
                var model = _modelManager.GetSelectedModel();
                if (model?.LocalPath is null)
                {
                    LastError = "No model loaded. Download a model first.";
                    Log.Warning("Transcription skipped: no model loaded");
                    _mediaController?.ResumeAllInBackground();
                    CurrentState = RecordingState.Idle;
                    return;
                }

                // An English-only model can't decode another language; fall back to the default model if it is on disk.
                if (!PredefinedModels.SupportsLanguage(model, _transcriptionService.Language))
                {
                    var fallback = PredefinedModels.Default;
                    if (fallback is { IsDownloaded: true, LocalPath: not null })
                    {
                        Log.Warning("{Model} is English only and the language is {Lang} - decoding this dictation with {Fallback}",
                            model.DisplayName, _transcriptionService.Language, fallback.DisplayName);
                        model = fallback;
                        // The live session decoded with the other model; drop it.
                        streamingSession?.Dispose();
                        streamingSession = null;
                    }
                    else
                    {
                        Log.Warning("{Model} is English only and the language is {Lang} - not transcribing",
                            model.DisplayName, _transcriptionService.Language);
                        LastError =
                            $"{model.DisplayName} only understands English. Set Language to English in Settings, or choose a Whisper model on the Models page.";
                        streamingSession?.Dispose();
                        CurrentState = RecordingState.Idle;
                        _mediaController?.ResumeAllInBackground();
                        return;
                    }
                }

                string? text = null;
                bool usedStreamingResult = false; // true when the streaming session's transcript was used
                long wholeFileDecodeMs = 0; // whole-file decode time, logged as the key-up wait

                if (streamingSession is not null)
                {
                    var streamedResult = await streamingSession.FinishAsync();
                    // Late cancel: the user may have cancelled while the final chunk was decoding.
                    if (await AbortIfCancelledAsync())
                        return;
                    if (streamedResult is not null)
                    {
                        text = streamedResult.Text;
                        usedStreamingResult = true;
                        Log.Information(
                            "Perf(stream): {Total}ms decode across {Chunks} chunk(s) for {Sec:F1}s speech (RTF {Rtf:F2}, key-up wait {Wait}ms, model {Model})",
                            streamedResult.TotalInferenceMs, streamedResult.ChunkCount, streamedResult.DecodedAudioSeconds,
                            streamedResult.DecodedAudioSeconds >= 1.0
                                ? (streamedResult.TotalInferenceMs / 1000.0) / streamedResult.DecodedAudioSeconds
                                : 0,
                            streamedResult.FinishWaitMs,
                            Path.GetFileNameWithoutExtension(_transcriptionService.LoadedModelPath) ?? "unknown");

                        // The streaming sample records the key-up wait, the time the user actually
                        // waits, not the total chunk inference, so step-down judges perceived
                        // latency.
                        _perfMonitor.AddSample(RecordingDuration.TotalSeconds, streamedResult.FinishWaitMs);
                        MaybeStepDownModelForPerformance();
                    }
                    else
                    {
                        Log.Warning("Streaming session unusable - falling back to whole-file decode");
                    }
                }

                if (text is null)
                {
                    // Keep the prompt current; unchanged prompts skip the rebuild.
                    bool promptChanged = ComposeAndApplyPrompt();
                    // Reload whenever the selected model has diverged from what's in memory, so the decode
                    // never uses the old model while the UI already shows the new one as selected.
                    var selectionChanged = !string.Equals(_transcriptionService.LoadedModelPath, model.LocalPath, StringComparison.OrdinalIgnoreCase);

                    // A reload also picks up a changed prompt, so the separate prompt-only rebuild
                    // runs only when the right model is already loaded.
                    if (!_transcriptionService.IsModelLoaded || selectionChanged)
                    {
                        IsLoadingModel = true;
                        try
                        {
                            Log.Information(
                                "Loading whisper model from disk: {Path} (reason: {Reason})",
                                model.LocalPath,
                                selectionChanged && _transcriptionService.IsModelLoaded ? $"selection changed from {Path.GetFileName(_transcriptionService.LoadedModelPath) ?? "none"}" : "no model loaded");
                            await Task.Run(() => _transcriptionService.LoadModelAsync(model.LocalPath!));
                            // New model means new measurements, not the previous model's record.
                            if (selectionChanged) _perfMonitor.Reset();
                        }
                        finally
                        {
                            IsLoadingModel = false;
                        }
                    }
                    else if (promptChanged)
                    {
                        await Task.Run(() => _transcriptionService.LoadModelAsync(model.LocalPath!));
                    }
                    // User may have cancelled while the model was loading; don't decode cancelled audio
                    if (await AbortIfCancelledAsync())
                        return;

                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    text = await Task.Run(() => _transcriptionService.TranscribeAsync(audioPath));
                    sw.Stop();
                    wholeFileDecodeMs = sw.ElapsedMilliseconds;

                    if (await AbortIfCancelledAsync())
                        return;
                }

                if (string.IsNullOrWhiteSpace(text))
                {
                    Log.Information("No speech detected in recording");
                    LastError = "No speech detected. Check your microphone.";
                    MaybeWarnDegradedCapture();
                    CurrentState = RecordingState.Idle;

                    _mediaController?.ResumeAllInBackground();
                    return;
                }

                var processed = _pipeline.Process(text);
                // The pipeline can strip a transcript entirely (fillers, noise), which is reported
                // separately from no speech detected.
                if (processed.Length == 0)
                {
                    // The user spoke, so say plainly why nothing was pasted instead of showing an empty
                    // result that looks like the dictation silently vanished.
                    Log.Information("Transcript filtered to empty: {RawLen} raw chars discarded", text.Length);
                    LastError = "Nothing kept - it sounded like a filler or background noise, so nothing was pasted.";
                    CurrentState = RecordingState.Idle;

                    _mediaController?.ResumeAllInBackground();
                    return;
                }

                LastTranscription = processed;
                Log.Information("Transcription complete: {Length} chars, pasted", processed.Length);

                MaybeWarnDegradedCapture();

                // A streaming result already fed its own sample to the perf monitor above.
                if (!usedStreamingResult)
                {
                    var inferenceMs = _transcriptionService.LastInferenceMs;
                    _perfMonitor.AddSample(RecordingDuration.TotalSeconds, inferenceMs);

                    if (_transcriptionService.LoadedEngine == ModelEngine.Parakeet)
                    {
                        var chunkCount = 1; // Parakeet decodes the file in one shot
                        var decodedSeconds = _transcriptionService.LastDecodedAudioSeconds;
                        Log.Information(
                            "Perf(parakeet): {Total}ms decode across {Chunks} chunk(s) for {Sec:F1}s speech (RTF {Rtf:F2}, key-up wait {Wait}ms, model {Model}, backend {Backend})",
                            inferenceMs, chunkCount, decodedSeconds,
                            decodedSeconds >= 1.0 ? (inferenceMs / 1000.0) / decodedSeconds : 0,
                            wholeFileDecodeMs,
                            Path.GetFileNameWithoutExtension(_transcriptionService.LoadedModelPath) ?? "unknown",
                            _transcriptionService.LoadedBackend ?? "unknown");
                    }
                    else
                    {
                        Log.Information(
                            "Perf: {Ms}ms inference for {Sec:F1}s speech (RTF {Rtf:F2}, median {Median:F2}, n={N}, model {Model})",
                            inferenceMs,
                            RecordingDuration.TotalSeconds,
                            RecordingDuration.TotalSeconds >= 1.0 ? (inferenceMs / 1000.0) / RecordingDuration.TotalSeconds : 0,
                            _perfMonitor.MedianRtf,
                            _perfMonitor.SampleCount,
                            Path.GetFileNameWithoutExtension(_transcriptionService.LoadedModelPath) ?? "unknown");
                    }

                    MaybeStepDownModelForPerformance();
                }

                // A voice command is pasted as-is and not saved to History.
                var voiceCommand = _pipeline.LastResultWasVoiceCommand;
                // A voice command counts as a transcript whenever it is non-empty, even if it is
                // whitespace such as a newline; plain dictation needs visible text.
                var hasTranscript = voiceCommand ? processed.Length > 0 : !string.IsNullOrWhiteSpace(processed);

                // Save to database.
                TranscriptionRecord? savedRecord = null;
                if (_dataStore is not null && hasTranscript && !voiceCommand)
                {
                    var wordCount = processed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

                    savedRecord = new TranscriptionRecord
                    {
                        Text = processed,
                        Timestamp = DateTime.Now,
                        DurationSeconds = RecordingDuration.TotalSeconds,
                        AudioFilePath = audioPath,
                        ModelName = model.DisplayName,
                        WordCount = wordCount,
                    };
                    _dataStore.SaveTranscription(savedRecord);
                    Log.Information("Transcription saved to database ({Words} words)", wordCount);
                }

                if (AutoPasteEnabled && hasTranscript)
                {
                    // Capture focused field state before typing.
                    if (AutoLearnCorrectionsEnabled)
                        CorrectionTracker.Shared.CaptureFocusedElement();

                    if (!voiceCommand)
                    {
                        // Adjust spacing and casing to the text around the cursor.
                        processed = SmartInsertService.AdjustForCursorContext(processed);
                    }

                    // Voice commands are pasted exactly; dictation gets a trailing space unless
                    // the app profile turns it off, with no profile meaning on.
                    var result = await CursorPaster.PasteTextAsync(voiceCommand
                            ? processed
                            : (_activeAppProfile?.TrailingSpace ?? true) ? $"{processed} "
                            : processed);

                    if (result.Pasted)
                    {
                        Log.Information("Text pasted at cursor");
                    }
                    else
                    {
                        Log.Warning("Paste failed - clipboard unavailable; transcription kept in History");
                        LastError = "Couldn't paste - another app was holding the clipboard. Your text is saved in History.";
                    }
                    // These messages overwrite the paste-failed one, so only the last clipboard
                    // outcome is shown.
                    if (result.ClipboardContentDestroyed)
                        LastError = "Clipboard image/file was replaced by transcription";
                    else if (result.PreviousCopyLost)
                        LastError = "Your previous copy was not restored - the clipboard now holds this dictation.";
                    // Track the pasted text for later correction detection.
                    if (AutoLearnCorrectionsEnabled && !voiceCommand)
                        CorrectionTracker.Shared.TrackPaste(processed);
                }

                _soundManager?.PlaySuccessSound();
                _mediaController?.ResumeAllInBackground();

                // Deferred compression: compress the WAV in the background, then swap the file and retarget the
                // record. On any failure the original WAV stays and so does the existing file-path link.
                if (savedRecord is not null && audioPath is not null)
                {
                    var dataStore = _dataStore;
                    var recordId = savedRecord.Id;
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            var audioFilePath = AudioCompressor.CompressToAac(audioPath);
                            if (audioFilePath != audioPath && dataStore is not null)
                            {
                                // If the compressor returns the same path, nothing was produced
                                // and the record keeps the WAV.
                                CompressedAudioCommit.Commit(audioPath, audioFilePath, path => dataStore.UpdateAudioFilePath(recordId, path));
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Deferred audio compression failed; keeping original WAV at {Path}", audioPath);
                        }
                    });
                }

                CurrentState = RecordingState.Idle;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Transcription failed");
                LastError = $"Transcription failed: {ex.Message}";
                CurrentState = RecordingState.Idle;
                _mediaController?.ResumeAllInBackground();
            }
        }
        finally
        {
            streamingSession?.Dispose();
        }
    }

    /// <summary>
    /// The same cleanup runs at every cancel point during decoding: the state returns to Idle, the
    /// flag is cleared for the next recording, and media resumes.
    /// </summary>
    private Task<bool> AbortIfCancelledAsync()
    {
        if (!ShouldCancelRecording)
            return Task.FromResult(false);

        Log.Information("Transcription cancelled by user - discarding result");
        DiscardStreamingSession("user cancelled");
        _mediaController?.ResumeAllInBackground();
        CurrentState = RecordingState.Idle;
        ShouldCancelRecording = false;
        return Task.FromResult(true);
    }

    /// <summary>
    /// Re-run transcription on the most recent recording, for one-click recovery instead of repeating the dictation.
    /// The audio file is left in place; the result goes through the same pipeline as a normal recording.
    /// </summary>
    public async Task RetryLastTranscriptionAsync()
    {
        // Retry shares the recorder's state machine, so running it alongside a recording would
        // corrupt the state.
        if (CurrentState != RecordingState.Idle)
            throw new InvalidOperationException("Cannot retry while recording or transcribing");

        // Retry honors the same license gate as a recording.
        if (!LicenseManager.Shared.IsActivated && !TrialManager.Shared.IsTrialActive)
        {
            LastError = "Trial expired - activate your license to continue";
            Log.Warning("Retry blocked: no active license or trial");
            return;
        }

        // Only the newest History entry is retried, whether it is a placeholder or a normal
        // transcript; its audio must still exist as a file.
        var lastRecord = _dataStore?.GetRecentTranscriptions(1).FirstOrDefault();
        if (lastRecord?.AudioFilePath is null || !File.Exists(lastRecord.AudioFilePath))
            throw new FileNotFoundException("Last recording file not found");

        CurrentState = RecordingState.Transcribing;
        try
        {
            var model = _modelManager.GetSelectedModel();
            if (model?.LocalPath is null)
                throw new InvalidOperationException("No model loaded");

            // Ensure the model is loaded before calling TranscribeAsync.
            if (!_transcriptionService.IsModelLoaded)
                await Task.Run(() => _transcriptionService.LoadModelAsync(model.LocalPath));

            var text = await Task.Run(() => _transcriptionService.TranscribeAsync(lastRecord.AudioFilePath));
            if (!string.IsNullOrWhiteSpace(text))
            {
                var processed = _pipeline.Process(text);
                if (processed.Length > 0)
                    LastTranscription = processed;
                Log.Information("Retry transcription complete: {Length} chars", processed.Length);
            }
        }
        finally
        {
            CurrentState = RecordingState.Idle;
        }
    }

    private static void CleanupRecordingFile(string? path)
    {
        if (path is null) return;
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to delete recording file: {Path}", path);
        }
    }

    /// <summary>Push the recording limits from settings down to the recorder; 0 disables the respective gate (warning toast or auto-stop).</summary>
    public void ApplyRecordingLimits(int warnMinutes, int maxMinutes)
    {
        // A zero TimeSpan means the gate is off; negative settings are treated the same as zero.
        _recorder.WarnAfterDuration = warnMinutes > 0 ? TimeSpan.FromMinutes(warnMinutes) : TimeSpan.Zero;
        _recorder.MaxRecordingDuration = maxMinutes > 0 ? TimeSpan.FromMinutes(maxMinutes) : TimeSpan.Zero;
        Log.Information("Recording limits applied: warn {Warn} min, stop {Max} min", warnMinutes, maxMinutes);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Unsubscribe from the shared singleton first, or it would keep this instance alive and
        // call into it after disposal.
        CorrectionTracker.Shared.CorrectionsDetected -= OnCorrectionsDetected;
        // Drop any live streaming session before the services it uses are disposed.
        DiscardStreamingSession("app state disposed");
        _recorder.RecordingAudioAvailable -= OnRecordingAudioAvailable;
        _hotkeyManager.ToggleRequested -= OnHotkeyToggle;
        _hotkeyManager.MiddleClickToggleRequested -= OnMiddleClickToggle;
        _hotkeyManager.Dispose();
        _recorder.RecordingStopped -= OnRecordingStopped;
        _recorder.RecordingLimitReached -= OnRecordingLimitReached;
        _recorder.RecordingLimitWarning -= OnRecordingLimitWarning;
        _recorder.Dispose();
        _deviceManager.Dispose();
        _transcriptionService.Dispose();
        _soundManager?.Dispose();
        _dataStore?.Dispose();
        _stateLock.Dispose();
    }
}
