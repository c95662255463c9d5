using NAudio.CoreAudioApi;
using NAudio.Wave;
using Serilog;

namespace SelriLio.Audio;

/// <summary>
/// Captures audio from the microphone using NAudio and writes to a WAV file.
/// </summary>
public sealed class WasapiRecorder : IDisposable
{
    private WasapiCapture? _capture;
    private WaveFileWriter? _writer;
    private readonly object _writerLock = new();
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Maximum time StartRecording waits for the lifecycle lock before throwing.
    /// </summary>
    private const int LifecycleWaitMs = 2000;
    private string _outputPath = null!;
    private volatile bool _isRecording;
    private bool _disposed;

    // Stored from initial capture setup for use in meter updates
    private int _capturedBytesPerSample;
    private bool _captureIsFloat;
    private int _captureChannels;

    // Continuous audio meter values
    private float _averagePower = -60f;
    private float _peakPower = -60f;
    private readonly object _meterLock = new();

    // Standby mode: keeps microphone powered between recordings
    private LookbackRingBuffer? _lookbackBuffer;
    private volatile bool _inStandby;
    private string? _standbyDeviceId;
    private bool _standbyStarting;
    private int _standbyStartTicket;
    /// <summary>
    /// Reset in StartRecordingLocked. Both the direct stop path and OnRecordingStopped must
    /// exchange it to 1 before raising RecordingStopped.
    /// </summary>
    private int _recordingStoppedFired; // 0/1 via Interlocked — single RecordingStopped per recording
    /// <summary>
    /// Set when a buffer could not be written, so the stop hands on no path instead of a truncated
    /// file.
    /// </summary>
    private volatile bool _writeFailed;
    private DateTime _recordingStartUtc;
    public event Action<double, double>? CaptureCompleted;
    public event Action<Exception>? CaptureFailed;

    public bool IsRecording => _isRecording;
    public bool IsInStandby => _inStandby;
    public float AveragePower { get { lock (_meterLock) { return _averagePower; } } }
    public float PeakPower { get { lock (_meterLock) { return _peakPower; } } }

    /// <summary>
    /// Fires when a recording's capture stops — a user stop, a removed or disabled device, a driver
    /// error or a capture fault. The payload is the recording path. The event fires exactly once
    /// per recording.
    /// </summary>
    public event Action<string?>? RecordingStopped;

    /// <summary>Fires on every captured buffer with computed dBFS levels (for UI metering).</summary>
    public event Action<float, float>? AudioLevelsUpdated;

    /// <summary>
    /// Fires synchronously on the capture thread for every captured buffer while recording, with the
    /// raw capture bytes + their format — so a consumer (streaming transcription) gets audio with no
    /// WAV re-read and no written-chunk polling. Handlers MUST NOT block or retain the buffer
    /// (it is the capture callback's buffer).
    /// </summary>
    public event Action<byte[], int, WaveFormat>? RecordingDataAvailable;

    /// <summary>
    /// Opens the microphone and starts capturing into a rolling lookback buffer, without writing to a file.
    /// When <see cref="StartRecording"/> is called, the buffered audio is flushed into the recording file.
    /// If <paramref name="device"/> is null, uses the system default communications microphone.
    /// </summary>
    public void StartStandby(MMDevice? device = null)
    {
        // Incrementing the ticket invalidates any start that is still in flight. Only the start
        // whose ticket still matches may adopt its capture.
        int ticket;
        lock (_lifecycleLock)
        {
            if (_disposed || _inStandby || _isRecording || _standbyStarting)
                return;

            // Reserved BEFORE dropping the lock for the WASAPI init below: concurrent StartStandby
            // callers (every device-selection switch restarts standby) must not each open and orphan
            // a microphone. The ticket lets StopStandby/StartRecording abort this pending start.
            _standbyStarting = true;
            ticket = ++_standbyStartTicket;
        }

        WasapiCapture? capture = null;
        WaveFormat? waveFormat = null;
        string? deviceId = null;
        Exception? initFailure = null;

        try
        {
            // The device is opened outside the lock, because WASAPI initialisation can be slow and
            // would block stop and record calls.
            capture = device != null ? new WasapiCapture(device) : new WasapiCapture();
            waveFormat = capture.WaveFormat;
            capture.StartRecording();
            deviceId = TryGetDeviceId(device);
        }
        catch (Exception ex)
        {
            initFailure = ex;
        }

        WasapiCapture? stale = null;
        lock (_lifecycleLock)
        {
            // AbandonPendingStandbyStart or a newer StartStandby changes the ticket. Either one
            // means this start must discard its capture.
            var stillOurTurn = _standbyStarting && ticket == _standbyStartTicket;
            if (stillOurTurn) _standbyStarting = false;

            if (initFailure != null || capture == null || waveFormat == null)
            {
                Log.Warning(initFailure, "Failed to enter standby mode (lookback disabled)");
                stale = capture;
            }
            // A StartRecording or StopStandby ran while the WASAPI stream was opening (stop pressed mid-start): this standby no longer
            // applies — discard the fresh stream instead of resurrecting standby after the user asked
            // for a clean idle.
            else if (!stillOurTurn || _disposed || _inStandby || _isRecording)
            {
                Log.Information("Standby start was superseded while opening the capture - discarding it");
                stale = capture;
            }
            else
            {
                // This subscribes before the state check, so a stop that arrives afterwards is
                // still observed.
                capture.RecordingStopped += OnStandbyRecordingStopped;

                // StopRecording can run right after StartRecording returns (the NAudio start has no completion
                // signal to wait on): if it already stopped this capture, its RecordingStopped fired in the
                // gap — adopting it now would leave OnStandbyRecordingStopped to fire once more later.
                if (capture.CaptureState == CaptureState.Stopped)
                {
                    capture.RecordingStopped -= OnStandbyRecordingStopped;
                    Log.Warning("Standby capture stopped before it could be used (lookback disabled)");
                    stale = capture;
                }
                else
                {
                    _captureIsFloat = waveFormat.Encoding == WaveFormatEncoding.IeeeFloat;
                    _capturedBytesPerSample = waveFormat.BitsPerSample / 8;
                    _captureChannels = waveFormat.Channels;

                    // The 750 ms lookback is sized in bytes of the device's native format and
                    // aligned to whole frames.
                    const int lookbackMs = 750;
                    var lookbackCapacity = LookbackRingBuffer.FrameAlignedCapacity(
                        waveFormat.AverageBytesPerSecond, waveFormat.BlockAlign, milliseconds: lookbackMs);
                    _lookbackBuffer = new LookbackRingBuffer(lookbackCapacity);
                    _capture = capture;
                    _standbyDeviceId = deviceId;
                    _inStandby = true;
                    // DataAvailable is attached last, once _lookbackBuffer and _inStandby are set,
                    // so the first buffer has a place to go.
                    capture.DataAvailable += OnDataAvailable;
                    Log.Information("Standby mode started (lookback: {Ms}ms, format: {Format})",
                        lookbackMs,
                        waveFormat);
                }
            }
        }

        // Disposed outside the lock. When null, nothing happens.
        DisposeCapture(stale);
    }

    /// <summary>
    /// Cancels a standby start that is still opening the microphone. Called with _lifecycleLock held.
    /// </summary>
    private void AbandonPendingStandbyStart()
    {
        if (!_standbyStarting)
            return;

        _standbyStarting = false;
        // The bump makes the in-flight StartStandby's ticket comparison fail.
        _standbyStartTicket++;
    }

    /// <summary>
    /// Closes the standby microphone and releases the lookback buffer. No-op if not in standby.
    /// </summary>
    public void StopStandby()
    {
        WasapiCapture? captureToDispose;
        lock (_lifecycleLock)
        {
            // The stop press must cancel a standby that is still opening, not just an open one: a device switch
            // calls StopStandby and immediately StartStandby, so a press right in between used to let the opening
            // capture complete and turn the mic on after the user asked for idle.
            AbandonPendingStandbyStart();
            if (!_inStandby)
                return;

            _inStandby = false;
            captureToDispose = DetachCapture();
            _lookbackBuffer = null;
        }

        DisposeCapture(captureToDispose);
        Log.Information("Standby mode stopped");
    }

    /// <summary>
    /// Starts capturing audio to the specified file path.
    /// If <paramref name="device"/> is null, uses the system default communications microphone.
    /// If in standby mode, flushes the lookback buffer into the recording and continues capturing.
    /// </summary>
    public void StartRecording(string outputPath, MMDevice? device = null)
    {
        // Bounded wait: if standby is still opening the microphone, start directly and let that pending
        // init discard itself - the user's press is never ignored and never hangs.
        if (!Monitor.TryEnter(_lifecycleLock, LifecycleWaitMs))
            throw new InvalidOperationException("The microphone is still restarting. Try again in a moment.");

        WasapiCapture? failed = null;
        WasapiCapture? wrongDevice = null;
        try
        {
            // Captures that need disposal are returned through the refs, so they are disposed
            // after the lock is released.
            StartRecordingLocked(outputPath, device, ref failed, ref wrongDevice);
        }
        finally
        {
            Monitor.Exit(_lifecycleLock);
            DisposeCapture(wrongDevice);
            DisposeCapture(failed);
        }
    }

    private static string? TryGetDeviceId(MMDevice? device)
    {
        if (device == null) return null;
        try { return device.ID; } catch { return null; }
    }

    private void StartRecordingLocked(string outputPath, MMDevice? device,
        ref WasapiCapture? failed, ref WasapiCapture? wrongDevice)
    {
        if (IsRecording)
        {
            Log.Warning("StartRecording called while already recording");
            return;
        }

        // A press must always be able to become a recording — including while a standby start is still opening.
        AbandonPendingStandbyStart();
        _outputPath = outputPath;
        _writeFailed = false;
        Interlocked.Exchange(ref _recordingStoppedFired, 0); // arms exactly-once RecordingStopped for this recording
        _recordingStartUtc = DateTime.UtcNow;

        // Standby capture is bound to whichever microphone was selected at standby start. If the user's
        // selection changed since (custom mic vs system default), adopting it would silently record from
        // the wrong mic — so drop it and fall through to a cold start with the selected device.
        if (_inStandby && _capture != null)
        {
            var selectedId = TryGetDeviceId(device);
            // A null id stands for the system default, which matches only a standby on the default.
            if (!string.Equals(selectedId, _standbyDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                Log.Information("Standby capture is not on the selected microphone - recording directly from the selected one (no lookback this time)");
                _inStandby = false;
                wrongDevice = DetachCapture();  // tail-cleaned by the caller outside the lock
                _lookbackBuffer = null;
            }
        }

        try
        {
            if (_inStandby && _capture != null)
            {
                // Warm start: adopt the standby capture — no device init, no first-word loss
                var format = _capture.WaveFormat;
                // The writer, the flushed lookback and _isRecording change together under
                // _writerLock. OnDataAvailable therefore never sees recording without a writer,
                // and no buffer lands in both the ring and the file.
                lock (_writerLock)
                {
                    _writer = new WaveFileWriter(outputPath, format);
                    if (_lookbackBuffer != null)
                    {
                        var lookbackData = _lookbackBuffer.Flush();
                        if (lookbackData.Length > 0)
                        {
                            _writer.Write(lookbackData, 0, lookbackData.Length);
                            // Milliseconds of audio, used only for the log. For example, 96000
                            // bytes at 192000 B/s gives 500 ms.
                            var lookbackMs = lookbackData.Length * 1000 / format.AverageBytesPerSecond;
                            Log.Information("Flushed {Ms}ms lookback audio into recording", lookbackMs);
                            // Feed the flushed pre-roll to the observer so a streaming session's chunk
                            // run starts at the press.
                            try { RecordingDataAvailable?.Invoke(lookbackData, lookbackData.Length, format); }
                            catch (Exception ex) { Log.Warning(ex, "RecordingDataAvailable pre-roll handler threw"); }
                        }
                    }
                    _isRecording = true;
                    _inStandby = false;
                    // The writer now exists — flip routing to the write path atomically with it
                }
                // Handler swap: later stops of this capture go to OnRecordingStopped.
                _capture.RecordingStopped -= OnStandbyRecordingStopped;
                _capture.RecordingStopped += OnRecordingStopped;
                Log.Information("Recording started (from standby): {Path}", outputPath);
            }
            else
            {
                // Cold start: no standby capture available (standby disabled or device changed) —
                // open the device now and write from the first buffer
                _capture = device != null
                    ? new WasapiCapture(device)
                    : new WasapiCapture();

                var format = _capture.WaveFormat;
                _captureIsFloat = format.Encoding == WaveFormatEncoding.IeeeFloat;
                _capturedBytesPerSample = format.BitsPerSample / 8;
                _captureChannels = format.Channels;

                _writer = new WaveFileWriter(outputPath, format);
                _capture.DataAvailable += OnDataAvailable;
                _capture.RecordingStopped += OnRecordingStopped;

                // Recording is flagged only after StartRecording succeeds. A throw here tears down
                // through the catch.
                _capture.StartRecording();
                _isRecording = true;
                Log.Information("Recording started (cold): {Path} (device: {Format})", outputPath, format);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to start recording");
            // This disposes the writer and detaches the capture. The capture itself is disposed by
            // the caller outside the lock.
            failed = Teardown();
            throw;
        }
    }

    /// <summary>
    /// Stops audio capture and finalizes the WAV file. The file is left ready
    /// for immediate reading - no background I/O.
    /// </summary>
    public void StopRecording()
    {
        string? pathToCheck = null;
        var direct = false;
        WasapiCapture? toDispose = null;
        lock (_lifecycleLock)
        {
            if (!IsRecording)
                return;

            if (_capture == null)
            {
                // Recording state without a capture object should not happen (Teardown clears both
                // together) — but a leaked flag here means every later press would throw, so guard
                // it anyway: finish the recording directly instead of only logging
                Log.Warning("StopRecording: recording state without a capture - finishing the recording directly");
                pathToCheck = _outputPath;
                toDispose = Teardown();
                direct = true;
            }
            else
            {
                try
                {
                    // Raises OnRecordingStopped on the NAudio thread, which handles cleanup
                    _capture.StopRecording();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Error stopping capture");
                    pathToCheck = _outputPath;
                    toDispose = Teardown();
                    direct = true;
                }
            }
        }
        DisposeCapture(toDispose);

        // A direct stop never raises NAudio's stopped event, so the stop event is raised here
        // instead, guarded by the same once-flag.
        if (direct && !_disposed && Interlocked.Exchange(ref _recordingStoppedFired, 1) == 0)
            RecordingStopped?.Invoke(pathToCheck);
    }

    /// <summary>
    /// Called for each captured audio buffer. Writes to the WAV file and calculates audio levels.
    /// </summary>
    private void OnDataAvailable(object? sender, NAudio.Wave.WaveInEventArgs e)
    {
        // This is read without the lock, so a buffer that races with Dispose may still be written.
        if (_disposed || e.BytesRecorded == 0) return;

        var shouldWrite = false;
        lock (_writerLock)
        {
            if (_isRecording)
            {
                shouldWrite = true;
                if (_writer != null)
                {
                    try
                    {
                        _writer.Write(e.Buffer, 0, e.BytesRecorded);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error writing audio data");
                        _writeFailed = true;
                    }
                }
            }
            else if (_inStandby)
            {
                _lookbackBuffer?.Write(e.Buffer, 0, e.BytesRecorded);
            }
        }

        // Live observer (streaming transcription) — outside _writerLock so a slow handler never
        // stalls the writer; only buffers seen while recording (checked under the lock) reach it
        if (shouldWrite && _capture is { } observerCapture)
        {
            // The handler receives the live capture buffer, so it must copy any data it needs
            // before returning.
            try { RecordingDataAvailable?.Invoke(e.Buffer, e.BytesRecorded, observerCapture.WaveFormat); }
            catch (Exception ex) { Log.Warning(ex, "RecordingDataAvailable handler threw"); }
        }

        // Always calculate levels for continuous monitoring
        UpdateMeterLevels(e.Buffer, e.BytesRecorded);
    }

    private void UpdateMeterLevels(byte[] buffer, int bytesRecorded)
    {
        float rms;
        float peak;

        // Only 32-bit float is decoded as float. Every other format is read as 16-bit
        // little-endian PCM.
        if (_captureIsFloat && _capturedBytesPerSample == 4)
        {
            var frameBytes = 4 * _captureChannels;
            var frameCount = bytesRecorded / frameBytes;
            if (frameCount == 0) return;

            double sumSquares = 0;
            float maxVal = 0;
            // Only the first channel of each frame is measured.
            for (var i = 0; i < bytesRecorded - 3; i += frameBytes)
            {
                var val = BitConverter.ToSingle(buffer, i);
                var absVal = Math.Abs(val);
                sumSquares += val * (double)val;
                if (absVal > maxVal) maxVal = absVal;
            }

            rms = (float)Math.Sqrt(sumSquares / frameCount);
            peak = maxVal;
        }
        else
        {
            // Fallback for other int bit depths (16-bit PCM is most common)
            var frameBytes = 2 * _captureChannels;
            var frameCount = bytesRecorded / frameBytes;
            if (frameCount == 0) return;

            double sumSquares = 0;
            float maxVal = 0;
            for (var i = 0; i < bytesRecorded - 1; i += frameBytes)
            {
                var val = ((short)(buffer[i] | (buffer[i + 1] << 8))) / 32768f;
                var absVal = Math.Abs(val);
                sumSquares += val * (double)val;
                if (absVal > maxVal) maxVal = absVal;
            }

            rms = (float)Math.Sqrt(sumSquares / frameCount);
            peak = maxVal;
        }

        SetMeterValues(rms, peak);
    }

    private void SetMeterValues(float rms, float peak)
    {
        // Zero or negative level maps to -60 dBFS, which is also the floor. For example, rms 0.01
        // gives -40 dB.
        var avgDb = rms > 0 ? 20f * MathF.Log10(rms) : -60f;
        var peakDb = peak > 0 ? 20f * MathF.Log10(peak) : -60f;

        avgDb = Math.Max(avgDb, -60f);
        peakDb = Math.Max(peakDb, -60f);

        lock (_meterLock)
        {
            _averagePower = avgDb;
            _peakPower = peakDb;
        }

        AudioLevelsUpdated?.Invoke(avgDb, peakDb);
    }

    /// <summary>
    /// Called when the standby capture stops. Reuses the normal stop handler when a recording is
    /// active, so a dying standby mic never leaves the app claiming to be armed.
    /// </summary>
    private void OnStandbyRecordingStopped(object? sender, NAudio.Wave.StoppedEventArgs e)
    {
        WasapiCapture? deadCapture = null;
        bool recordingActive;
        lock (_lifecycleLock)
        {
            // Identity is checked under the lock, since the capture field can be replaced
            // concurrently.
            if (sender != _capture) return; // stale event from a torn-down or replaced capture

            recordingActive = _isRecording;
            if (!recordingActive)
            {
                // Dead mic while merely armed: drop standby so nothing pretends the mic is alive
                // and the next recording attempt cold-restarts against real state.
                _inStandby = false;
                deadCapture = DetachCapture();
            }
        }

        if (recordingActive)
        {
            // A standby capture adopted for recording normally has its handler swapped. This path
            // covers a stop that raced with the swap.
            OnRecordingStopped(sender, e);
            return;
        }

        DisposeCapture(deadCapture);

        if (e.Exception != null)
        {
            Log.Warning(e.Exception, "Standby capture stopped due to error");
            try { CaptureFailed?.Invoke(e.Exception); }
            catch (Exception ex) { Log.Warning(ex, "CaptureFailed handler threw"); }
        }
    }

    /// <summary>
    /// Called when capture stops - whether normally or due to error.
    /// </summary>
    private void OnRecordingStopped(object? sender, NAudio.Wave.StoppedEventArgs e)
    {
        // The unlocked check is a fast exit, and the check is repeated under the lock.
        if (sender != _capture) return; // stale events from a torn-down capture must not reach the new session

        String? path;
        double seconds;
        double writtenSeconds = 0;
        WasapiCapture? deadCapture;
        lock (_lifecycleLock)
        {
            if (sender != _capture) return;

            path = _writeFailed ? null : _outputPath;
            _isRecording = false;
            seconds = (DateTime.UtcNow - _recordingStartUtc).TotalSeconds;

            lock (_writerLock)
            {
                // Written length in seconds counts the flushed lookback, so it can exceed the
                // wall-clock duration.
                if (_writer != null && _writer.WaveFormat.AverageBytesPerSecond > 0)
                    writtenSeconds = _writer.Length / (double)_writer.WaveFormat.AverageBytesPerSecond;
            }

            // Tears down independently of _disposed so the event fires even if Dispose is
            // already waiting on _lifecycleLock behind this call.
            deadCapture = Teardown();
        }

        DisposeCapture(deadCapture);

        try { CaptureCompleted?.Invoke(seconds, writtenSeconds); }
        catch (Exception ex) { Log.Warning(ex, "CaptureCompleted handler threw"); }

        if (e.Exception != null)
            Log.Error(e.Exception, "Recording stopped due to error");
        else
            Log.Information("Recording stopped: {Path}", path);

        // The mic died under the session (unplug / device removed / device error):
        // the recorder is already detached from the device, so the hotkey must go idle —
        // otherwise the next keypress reports "Recording..." while nothing is captured.
        if (!_disposed && Interlocked.Exchange(ref _recordingStoppedFired, 1) == 0)
            RecordingStopped?.Invoke(path);

        // Error path only: tell the state machine the capture is dead so it can restart standby and
        // surface the failure. Native AudioClient failures are terminal for the object.
        if (e.Exception != null && !_disposed)
        {
            try { CaptureFailed?.Invoke(e.Exception); }
            catch (Exception ex) { Log.Warning(ex, "CaptureFailed handler threw"); }
        }
    }

    /// <summary>
    /// Detaches the capture object from us (events + field) so the caller can dispose it OUTSIDE
    /// the lifecycle lock — or returns null because it was already torn down.
    /// </summary>
    private WasapiCapture? DetachCapture()
    {
        var capture = _capture;
        if (capture != null)
        {
            // All handlers are removed, so events from a capture after its detach cannot change
            // state.
            capture.DataAvailable -= OnDataAvailable;
            capture.RecordingStopped -= OnStandbyRecordingStopped;
            capture.RecordingStopped -= OnRecordingStopped;
            _capture = null;
        }
        return capture;
    }

    private static void DisposeCapture(WasapiCapture? capture)
    {
        if (capture == null) return;
        try { capture.Dispose(); }
        catch (Exception ex) { Log.Warning(ex, "Error disposing audio capture"); }
    }

    /// <summary>
    /// Detaches the current capture and finalizes the writer, WITHOUT disposing the capture
    /// (callers dispose it outside the lifecycle lock). Safe to call repeatedly — idempotent.
    /// Call with _lifecycleLock held.
    /// </summary>
    private WasapiCapture? Teardown()
    {
        AbandonPendingStandbyStart();
        _isRecording = false;
        _inStandby = false;

        lock (_meterLock)
        {
            _averagePower = -60f;
            _peakPower = -60f;
        }

        var capture = DetachCapture();

        lock (_writerLock)
        {
            _writer?.Dispose();
            _writer = null;
        }

        return capture;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first. Because the graceful paths below see it, RecordingStopped and
        // CaptureFailed are suppressed during disposal.
        _disposed = true;

        // Route through the normal graceful paths first: their lock sections flip
        // _isRecording/_inStandby false, so the teardown below can never fire the stop event.
        if (IsRecording)
        {
            StopRecording();
            return;
        }

        if (_inStandby)
        {
            StopStandby();
            return;
        }

        WasapiCapture? capture;
        lock (_lifecycleLock)
        {
            capture = Teardown();
        }
        DisposeCapture(capture);
    }
}
