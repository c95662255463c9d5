using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SelriLio.Services;
using Serilog;

namespace SelriLio.Audio;

/// <summary>
/// Microphone recorder used by the push-to-talk flow: keeps the device armed in standby,
/// records to a file on demand, feeds a level meter, watches the recording against
/// <see cref="RecordingLimitPolicy"/>, and resets the audio stack (bounded by
/// <see cref="AudioResetPolicy"/>) when capture fails or degrades.
/// </summary>
public sealed partial class Recorder : ObservableObject, IDisposable
{
    private const float AudioDetectionThresholdDb = -40f;
    private const float NoiseFloorDb = -60f;

    private readonly AudioDeviceManager _deviceManager;
    private readonly WasapiRecorder _wasapiRecorder;
    private readonly AudioResetPolicy _resetPolicy = new();
    private bool _disposed;

    // Written from the capture thread, published to the bound properties by PollMeterLevels.
    private volatile float _audioMeterLevelBacking;
    private volatile bool _hasDetectedAudioBacking;
    private volatile bool _meterPollingActive;

    private Timer? _limitTimer;
    private long _recordingStartedTicks;
    private int _warningsIssued;
    private string? _currentOutputPath;
    /// <summary>
    /// Interlocked flag: 1 while a stop is in flight, so concurrent callers such as the limit timer
    /// and the user don't both stop the recorder.
    /// </summary>
    private int _stopRequested;
    private volatile bool _captureDegraded;
    private int _consecutiveDegraded;
    /// <summary>
    /// Interlocked flag: 1 while ResetAudioStack runs. Standby re-arms from other paths check it so
    /// they don't race the reset's own re-arm.
    /// </summary>
    private int _resetInProgress;

    [ObservableProperty]
    private float _audioMeterLevel;

    [ObservableProperty]
    private bool _hasDetectedAudio;

    public Recorder(AudioDeviceManager deviceManager)
    {
        _deviceManager = deviceManager;
        _wasapiRecorder = new WasapiRecorder();
        _wasapiRecorder.RecordingStopped += OnRecordingStopped;
        _wasapiRecorder.CaptureCompleted += OnCaptureCompleted;
        _wasapiRecorder.CaptureFailed += OnCaptureFailed;
        _deviceManager.DeviceSwitched += OnDeviceSwitched;
        _wasapiRecorder.AudioLevelsUpdated += OnAudioLevelsUpdated;
        _wasapiRecorder.RecordingDataAvailable += (data, count, format) =>
            RecordingAudioAvailable?.Invoke(data, count, format);
        // A failure here is logged and swallowed, so construction succeeds without a microphone;
        // StartRecording looks up the device again.
        EnterStandby();
    }

    /// <summary>Raised with the device name when repeated resets did not help.</summary>
    public event Action<string>? AudioStackUnstable;

    public event Action<RecordingLimitPolicy.StopReason, TimeSpan>? RecordingLimitReached;

    public event Action<TimeSpan>? RecordingLimitWarning;

    public event Action<string>? RecordingStopped;

    public event Action<byte[], int, WaveFormat>? RecordingAudioAvailable;

    public int ConsecutiveDegradedCaptures => _consecutiveDegraded;

    public RecordingLimitPolicy.StopReason LastLimitStopReason { get; private set; }

    public bool IsRecording => _wasapiRecorder.IsRecording;

    public TimeSpan MaxRecordingDuration { get; set; } = TimeSpan.FromMinutes(RecordingLimitPolicy.DefaultHardStopMinutes);

    public TimeSpan WarnAfterDuration { get; set; } = TimeSpan.FromMinutes(RecordingLimitPolicy.DefaultWarnAfterMinutes);

    private bool ResetInProgress => Volatile.Read(ref _resetInProgress) != 0;

    private void EnterStandby()
    {
        try
        {
            _wasapiRecorder.StartStandby(_deviceManager.GetCurrentMmDevice());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to enter standby (lookback disabled until next recording)");
        }
    }

    public void StartRecording(string outputFilePath)
    {
        if (IsRecording)
        {
            Log.Warning("StartRecording called while already recording");
            return;
        }

        HasDetectedAudio = false;
        AudioMeterLevel = 0f;
        // Enabled before the device lookup, so the lookup's failure path below has to clear it
        // again.
        _meterPollingActive = true;
        // Clears any stale stop flag left from an earlier recording so the next StopRecording is
        // not ignored.
        Interlocked.Exchange(ref _stopRequested, 0);

        if (_deviceManager.CurrentDevice == null)
        {
            Log.Information("No audio device selected, re-enumerating...");
            _deviceManager.RefreshDevices();
        }

        MMDevice? device = _deviceManager.GetCurrentMmDevice();
        if (device == null)
        {
            _meterPollingActive = false;
            throw new InvalidOperationException(
                "No microphone found. Check that a recording device is available in Windows Sound settings.");
        }

        // Timing state is set only after this call returns, so a throw here leaves no limit timer
        // running.
        _wasapiRecorder.StartRecording(outputFilePath, device);

        _recordingStartedTicks = Environment.TickCount64;
        _warningsIssued = 0;
        _currentOutputPath = outputFilePath;
        LastLimitStopReason = RecordingLimitPolicy.StopReason.None;
        // Any timer from an earlier recording is disposed first, so only one evaluation loop ever
        // runs.
        _limitTimer?.Dispose();
        _limitTimer = new Timer(EvaluateRecordingLimits, null,
            RecordingLimitPolicy.EvaluationIntervalMs, RecordingLimitPolicy.EvaluationIntervalMs);

        Log.Information("Recorder: started recording (warn: {Warn} min, cap: {Cap} min)",
            WarnAfterDuration.TotalMinutes, MaxRecordingDuration.TotalMinutes);
    }

    private void EvaluateRecordingLimits(object? state)
    {
        // Runs on a thread-pool timer thread, so it can fire just after a stop; this check drops
        // those late ticks.
        if (_disposed || !IsRecording)
            return;

        var elapsed = TimeSpan.FromMilliseconds(Environment.TickCount64 - _recordingStartedTicks);
        var decision = RecordingLimitPolicy.Evaluate(
            elapsed,
            WarnAfterDuration,
            MaxRecordingDuration,
            _warningsIssued,
            SystemCapabilities.AvailablePhysicalBytes(),
            SystemCapabilities.FreeDiskBytes(_currentOutputPath));

        switch (decision.Action)
        {
            case RecordingLimitPolicy.Action.Warn:
                _warningsIssued++;
                Log.Information(
                    "Recorder: recording still running after {Minutes:F1} min - asking the user whether to continue (warning #{N})",
                    elapsed.TotalMinutes, _warningsIssued);
                // Subscriber exceptions are caught so they cannot escape onto the timer thread and
                // end the process.
                try
                {
                    RecordingLimitWarning?.Invoke(elapsed);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "RecordingLimitWarning subscriber threw");
                }
                break;

            case RecordingLimitPolicy.Action.HardStop:
                Log.Warning(
                    "Recorder: stopping recording after {Minutes:F1} min - reason {Reason} (projected transcription peak {PeakMb:F0} MB)",
                    elapsed.TotalMinutes, decision.Reason,
                    RecordingLimitPolicy.ProjectedPeakBytes(elapsed) / (1024.0 * 1024.0));
                // Set before stopping so RecordingStopped handlers can already read why the
                // recording ended.
                LastLimitStopReason = decision.Reason;
                // A failed stop is caught here, as it would otherwise end the process from the
                // timer thread, and no stop is then reported.
                try
                {
                    StopRecording();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Recorder: limit stop failed");
                    break;
                }
                try
                {
                    RecordingLimitReached?.Invoke(decision.Reason, elapsed);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "RecordingLimitReached subscriber threw");
                }
                break;
        }
    }

    public void StopRecording()
    {
        // Only the first caller proceeds; the flag clears when the recording has stopped.
        if (Interlocked.Exchange(ref _stopRequested, 1) != 0)
            return;

        _meterPollingActive = false;
        _limitTimer?.Dispose();
        _limitTimer = null;

        if (!_wasapiRecorder.IsRecording)
        {
            // Nothing was recording, so the flag is cleared here; otherwise no RecordingStopped
            // event would arrive to clear it.
            Interlocked.Exchange(ref _stopRequested, 0);
            return;
        }

        try
        {
            _wasapiRecorder.StopRecording();
        }
        catch
        {
            // On a throw, the flag is released so a later stop can retry.
            Interlocked.Exchange(ref _stopRequested, 0);
            throw;
        }
    }

    private void OnAudioLevelsUpdated(float avgDb, float peakDb)
    {
        if (!_meterPollingActive)
            return;

        // Maps -60 dB..0 dB onto 0..1. Example: -30 dB gives 0.5, and anything under -60 clamps to
        // 0.
        var normalized = (avgDb - NoiseFloorDb) / -NoiseFloorDb;
        _audioMeterLevelBacking = Math.Clamp(normalized, 0f, 1f);
        // The peak level, not the average, decides detection, and the flag latches until the
        // recording stops.
        if (peakDb > AudioDetectionThresholdDb)
            _hasDetectedAudioBacking = true;
    }

    /// <summary>Copies the latest meter readings into the bound properties.</summary>
    public void PollMeterLevels()
    {
        if (!_meterPollingActive)
            return;

        // Bound properties are written only here, so the caller decides which thread raises the
        // change notifications.
        AudioMeterLevel = _audioMeterLevelBacking;
        if (_hasDetectedAudioBacking && !HasDetectedAudio)
            HasDetectedAudio = true;
    }

    private void OnCaptureCompleted(double wallSec, double audioSec)
    {
        if (!CaptureHealth.IsDegraded(wallSec, audioSec))
        {
            if (_consecutiveDegraded > 0)
                Log.Information("Capture health recovered ({Wall:F1}s hold -> {Audio:F1}s audio)", wallSec, audioSec);
            // Any healthy capture resets the streak, so only back-to-back degraded clips
            // accumulate.
            _consecutiveDegraded = 0;
            return;
        }

        // This only marks the state; the reset happens in OnRecordingStopped after the file is
        // finished.
        _captureDegraded = true;
        var count = Interlocked.Increment(ref _consecutiveDegraded);
        Log.Error(
            "DEGRADED CAPTURE #{N}: {Wall:F1}s hotkey hold produced only {Audio:F1}s of audio ({Pct:F0}%) - WASAPI dropped buffers; transcription of this clip is unreliable. Re-enumerating audio devices before next standby.",
            count, wallSec, audioSec, 100.0 * audioSec / Math.Max(0.001, wallSec));
    }

    private void OnRecordingStopped(string path)
    {
        _meterPollingActive = false;
        _audioMeterLevelBacking = 0f;
        _hasDetectedAudioBacking = false;
        _limitTimer?.Dispose();
        _limitTimer = null;
        // Clears the stop flag only now, so duplicate stop calls made during the stop are still
        // ignored.
        Interlocked.Exchange(ref _stopRequested, 0);

        RecordingStopped?.Invoke(path);

        if (_disposed)
            return;

        // Reset and re-arm run off the event thread because ResetAudioStack sleeps for the settle
        // delay.
        Task.Run(() =>
        {
            if (_captureDegraded)
            {
                _captureDegraded = false;
                // A reset re-arms standby itself, so returning avoids arming twice.
                if (HandleAudioFailure("degraded capture"))
                    return;
            }

            if (!ResetInProgress)
                EnterStandby();
        });
    }

    private void OnCaptureFailed(Exception ex)
    {
        if (_disposed)
            return;

        Task.Run(() =>
        {
            // Standby is re-armed only if no reset ran, nothing else has already armed it, and no
            // reset is underway.
            if (!HandleAudioFailure("capture thread died: " + ex.Message)
                && !_disposed && !IsRecording && !_wasapiRecorder.IsInStandby && !ResetInProgress)
            {
                EnterStandby();
            }
        });
    }

    /// <summary>Applies the reset policy; true when a reset was run (which re-arms standby itself).</summary>
    private bool HandleAudioFailure(string reason)
    {
        // Resets and re-arms run on separate Task.Run calls, so their timing decides the order in
        // which failures reach the policy.
        switch (_resetPolicy.OnFailure(Environment.TickCount64))
        {
            case AudioResetPolicy.Decision.Reset:
                ResetAudioStack(reason);
                // True only means a reset was requested; ResetAudioStack can still return early if
                // one is already running or a recording started.
                return true;

            case AudioResetPolicy.Decision.NotifyAndCooldown:
                var deviceName = _deviceManager.CurrentDevice?.Name ?? "microphone";
                Log.Error(
                    "Audio stack unstable: repeated failures ({Reason}, device: {Device}) - cooling down and notifying the user",
                    reason, deviceName);
                AudioStackUnstable?.Invoke(deviceName);
                // Cooldown or suppression returns false, so callers fall back to re-arming standby
                // without a device reset.
                return false;

            default:
                Log.Debug("Audio failure suppressed by reset cooldown ({Reason})", reason);
                return false;
        }
    }

    public void ReviveAfterSessionChange()
    {
        if (_disposed || IsRecording)
            return;

        // Bypasses AudioResetPolicy, so session changes never use up the failure budget.
        Task.Run(() => ResetAudioStack("session reconnect"));
    }

    private void ResetAudioStack(string reason)
    {
        // A reset never interrupts an active recording; the teardown would cut off the file.
        if (_disposed || IsRecording)
            return;
        // A second concurrent reset returns right away instead of tearing down the stack while the
        // first is mid-settle.
        if (Interlocked.Exchange(ref _resetInProgress, 1) != 0)
            return;

        try
        {
            Log.Warning("Audio stack reset ({Reason}): teardown -> hard device reset -> settle -> re-arm", reason);
            _wasapiRecorder.StopStandby();
            try
            {
                // A failed hard reset still falls through to the re-arm, so standby gets another
                // chance on the same device.
                _deviceManager.HardReset();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Device hard-reset failed; continuing with re-arm");
            }

            // Blocks this worker thread for one second while the device comes back up.
            Thread.Sleep(AudioResetPolicy.SettleDelayMs);

            // The state is checked again after the sleep, because a recording may have started or
            // Dispose may have run in the meantime.
            if (!_disposed && !IsRecording)
                EnterStandby();

            Log.Information("Audio stack reset complete ({Reason})", reason);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Audio stack reset failed");
        }
        finally
        {
            // Cleared in finally so one throw cannot block all future resets.
            Interlocked.Exchange(ref _resetInProgress, 0);
        }
    }

    private void OnDeviceSwitched(string newDeviceId)
    {
        // The recording keeps the device it opened; only standby follows the new device, once
        // idle.
        if (IsRecording)
        {
            Log.Warning(
                "Device switched during recording to {DeviceId}. Recording continues on original device until stopped.",
                newDeviceId);
            return;
        }

        Task.Run(() =>
        {
            if (_disposed || IsRecording)
                return;
            if (ResetInProgress)
                return;

            // Standby is torn down first, so the lookback buffer never mixes audio from two
            // devices.
            _wasapiRecorder.StopStandby();
            EnterStandby();
        });
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set before the teardown so any callbacks or queued tasks already in flight see it and
        // stop early.
        _disposed = true;

        _meterPollingActive = false;
        _limitTimer?.Dispose();
        _limitTimer = null;

        _deviceManager.DeviceSwitched -= OnDeviceSwitched;
        _wasapiRecorder.AudioLevelsUpdated -= OnAudioLevelsUpdated;
        _wasapiRecorder.RecordingStopped -= OnRecordingStopped;
        _wasapiRecorder.CaptureCompleted -= OnCaptureCompleted;
        _wasapiRecorder.CaptureFailed -= OnCaptureFailed;
        // Handlers are detached before the recorder is disposed, so its final events don't call
        // back into a disposed Recorder.
        _wasapiRecorder.Dispose();
    }
}

/// <summary>
/// Watches an in-progress recording against the limits that keep it from growing without
/// bound: a hold left running for a long time produces a file whose transcription can exhaust
/// memory or disk.
///
/// Three guards: a <b>duration cap</b> (with a repeating "keep recording?" warning before it),
/// a <b>memory stop</b> that projects the transcription peak from the audio length and compares
/// it with the machine's available memory, and a <b>disk stop</b> when the volume holding the
/// audio file runs low.
///
/// Pure decision logic: the clock, the memory reading and the disk reading are inputs, so the
/// tests pin each without NAudio, WASAPI, or a real machine state.
/// </summary>
public sealed class RecordingLimitPolicy
{
    /// <summary>Ask whether to continue once this much audio has accumulated: long enough that a
    /// deliberate longer dictation is not interrupted, short enough that an accidental hold is
    /// caught before it is 15 minutes in.</summary>
    public const int DefaultWarnAfterMinutes = 3;

    /// <summary>Stop outright at this much audio.</summary>
    public const int DefaultHardStopMinutes = 15;

    /// <summary>Tick the limit checks every 10 s. Duration is measured in wall time, a deliberate
    /// overestimate: a stop can only land a little early, never late.</summary>
    public const int EvaluationIntervalMs = 10_000;

    /// <summary>Projected transcription peak memory per second of audio; deliberately
    /// conservative.</summary>
    public const long ProjectedPeakBytesPerAudioSecond = 128_000;

    /// <summary>Stay at or below this share of available memory at the projected peak.</summary>
    public const double MaxFractionOfAvailableMemory = 0.5;

    /// <summary>Stop before the volume is this full: the audio file is what fills it, and 500 MB
    /// leaves headroom for the rest of the pipeline to complete cleanly.</summary>
    public const long MinFreeDiskBytes = 500L * 1024 * 1024;

    /// <summary>RTF assumed for the decode whenever no measured sample exists yet.</summary>
    public const double AssumedRtfWithoutSamples = 0.5;

    public enum Action
    {
        Continue,
        /// <summary>Ask the user whether to keep recording.</summary>
        Warn,
        /// <summary>Stop the recording now.</summary>
        HardStop,
    }

    /// <summary>Why a hard stop happened, so the UI can say which limit fired.</summary>
    public enum StopReason
    {
        None,
        Duration,
        Memory,
        /// <summary>Free space on the recordings volume dropped below <see cref="MinFreeDiskBytes"/>.</summary>
        Disk,
    }

    /// <summary>The outcome of one evaluation, with value equality.</summary>
    public readonly record struct Decision(Action Action, StopReason Reason)
    {
        public static readonly Decision Continue = new(Action.Continue, StopReason.None);
        public static readonly Decision Warn = new(Action.Warn, StopReason.None);
        public static Decision Stop(StopReason reason) => new(Action.HardStop, reason);
    }

    /// <summary>
    /// The central limit decision.
    /// </summary>
    /// <param name="warnAfter">Zero or negative disables the warning.</param>
    /// <param name="hardStopAfter">Zero or negative disables the duration stop; the memory and
    /// disk checks still apply, because they guard the whole machine, not the user's recording
    /// length preference.</param>
    /// <param name="warningsIssued">How many warnings already fired; the ladder is
    /// <c>warnAfter * (warningsIssued + 1)</c>, so a user who keeps recording is asked again at
    /// 6, 9, ... minutes.</param>
    /// <param name="availablePhysicalBytes">Available physical RAM, or 0 when unknown: unknown never
    /// stops a recording, it defers to the duration cap.</param>
    /// <param name="freeDiskBytes">Free space on the volume holding the audio file, or 0 when
    /// unknown: unknown never stops a recording, for the same reason.</param>
    public static Decision Evaluate(
        TimeSpan elapsed,
        TimeSpan warnAfter,
        TimeSpan hardStopAfter,
        int warningsIssued,
        long availablePhysicalBytes,
        long freeDiskBytes)
    {
        // Disk is checked first, so a nearly full volume reports Disk even when other limits have
        // also been passed.
        if (freeDiskBytes > 0 && freeDiskBytes < MinFreeDiskBytes)
            return Decision.Stop(StopReason.Disk);

        // Example: 16 GB free allows 8 GB at the peak, which is 8 GiB / 128000 B/s, about 67108 s;
        // the duration cap nearly always fires first.
        if (availablePhysicalBytes > 0 && ProjectedPeakBytes(elapsed) > availablePhysicalBytes * MaxFractionOfAvailableMemory)
            return Decision.Stop(StopReason.Memory);

        if (hardStopAfter > TimeSpan.Zero && elapsed >= hardStopAfter)
            return Decision.Stop(StopReason.Duration);

        // A negative warningsIssued disables the warning, and a count that keeps rising moves the
        // next warning out: 3 min, then 6, then 9.
        if (warnAfter > TimeSpan.Zero && warningsIssued >= 0
            && elapsed >= warnAfter * (warningsIssued + 1))
            return Decision.Warn;

        return Decision.Continue;
    }

    /// <summary>
    /// The worst case the transcription pipeline is assumed to allocate for audio of this length,
    /// linear at <see cref="ProjectedPeakBytesPerAudioSecond"/>. Overestimating here stops a
    /// recording a few minutes early; underestimating risks running out of memory.
    /// </summary>
    public static long ProjectedPeakBytes(TimeSpan elapsed)
    {
        // A zero or negative elapsed time projects 0, so the memory check never fires at the
        // start.
        return elapsed <= TimeSpan.Zero
            ? 0
            : (long)(elapsed.TotalSeconds * ProjectedPeakBytesPerAudioSecond);
    }

    /// <summary>The longest automatic transcription worth starting: past this, the auto-paste
    /// lands minutes after the user has moved on and the UI can look hung.</summary>
    public static readonly TimeSpan MaxAutoTranscribeDecode = TimeSpan.FromMinutes(2);

    /// <summary>Projected decode time for audio of this length at the measured RTF (real time as
    /// a fraction: 1/7 means 60 min of audio decodes in ~8.6 min).</summary>
    public static TimeSpan ProjectedDecodeTime(TimeSpan audioLength, double medianRtf)
    {
        // An RTF of zero or less, meaning no samples yet, falls back to 0.5: a 5 min clip is then
        // projected at 2.5 min and deferred.
        var rtf = medianRtf > 0 ? medianRtf : AssumedRtfWithoutSamples;
        return TimeSpan.FromSeconds(Math.Max(0, audioLength.TotalSeconds) * rtf);
    }

    /// <summary>True when the automatic post-stop transcription should be deferred instead of
    /// started - the audio is still saved, and the user transcribes it by hand when they are
    /// ready to wait for it.</summary>
    public static bool ShouldDeferTranscription(TimeSpan audioLength, double medianRtf)
        => ProjectedDecodeTime(audioLength, medianRtf) > MaxAutoTranscribeDecode;

    /// <summary>User-facing copy for a hard stop, naming the actual cause. The disk case carries
    /// no duration: disk headroom is a property of the volume, not of how long the microphone has
    /// been open.</summary>
    public static string DescribeStop(StopReason reason, TimeSpan elapsed)
    {
        return reason switch
        {
            StopReason.Duration
                => $"Recording stopped automatically at {elapsed.TotalMinutes:F0} minutes.",
            StopReason.Memory
                => $"Recording stopped at {elapsed.TotalMinutes:F0} minutes - transcribing more would "
                   + "use too much of this machine's free memory.",
            StopReason.Disk
                => "Recording stopped - the drive holding your recordings is nearly full.",
            _ => "Recording stopped.",
        };
    }
}
