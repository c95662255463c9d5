/*
 * Plays short audio cues for start, stop, cancel and success events, using either preloaded PCM
 * clips or generated sine tones, through one lazily created NAudio output. The constructor decodes
 * every theme file to mono 16-bit 48 kHz PCM, peak-normalises it, fades its edges and caches it,
 * and custom files are decoded the same way on request. Each play call picks a clip by ThemeName
 * and scales it by Volume. Under _playLock it then replaces the buffer contents, starts output and
 * arms a timer that stops output after the clip. A keep-alive timer can feed silence to hold the
 * device open, and Dispose tears everything down under the same lock.
 */
using System.Collections.Concurrent;
using NAudio.Wave;

namespace SelriLio.Services
{
    public sealed class SoundManager : IDisposable
    {
        /// <summary>
        /// Names offered for ThemeName. "Custom" has no entry in Themes and is resolved from the
        /// custom-* cache keys instead.
        /// </summary>
        public static readonly string[] AvailableThemes =
        [
            "Taps", "Claps", "Computer", "Gentle",
            "Kalimba", "Kalimba Tone", "Marimba",
            "808 Attack", "808 Tone", "Custom"
        ];

        /// <summary>
        /// Maps each built-in theme to the file names of its start, stop and cancel clips. These
        /// names are also the cache keys, and one file may serve several themes, as computer-1.mp3
        /// does.
        /// </summary>
        private static readonly Dictionary<string, (string Start, string Stop, string Cancel)> Themes = new()
        {
            ["Taps"] = ("tap-hi.wav", "tap-lo.wav", "computer-1.mp3"),
            ["Claps"] = ("claps-hi.wav", "claps-lo.wav", "computer-1.mp3"),
            ["Computer"] = ("computer-1.mp3", "computer-2.mp3", "computer-3.mp3"),
            ["Gentle"] = ("gentle-start.wav", "gentle-stop.wav", "gentle-cancel.wav"),
            ["Kalimba"] = ("kalimba-start.wav", "kalimba-stop.wav", "kalimba-cancel.wav"),
            ["Kalimba Tone"] = ("kalimba-tone-start.wav", "kalimba-tone-stop.wav", "kalimba-tone-cancel.wav"),
            ["Marimba"] = ("marimba-start.wav", "marimba-stop.wav", "marimba-cancel.wav"),
            ["808 Attack"] = ("808-attack-start.wav", "808-attack-stop.wav", "808-attack-cancel.wav"),
            ["808 Tone"] = ("808-tone-start.wav", "808-tone-stop.wav", "808-tone-cancel.wav"),
        };

        // Fixed internal playback format — decoder resamples everything to this.
        private static readonly WaveFormat PlaybackFormat = new(PlaybackSampleRate, 16, 1);
        /// <summary>
        /// Used by the decoder, the resampler target and the tone generator; with 16-bit mono it
        /// gives 96,000 bytes of PCM per second.
        /// </summary>
        private const int PlaybackSampleRate = 48000;

        /// <summary>
        /// _player, _buffer and _autoStopTimer are created together in EnsurePlayer and cleared
        /// together in ResetPlayer and Dispose, all while _playLock is held.
        /// </summary>
        private WaveOutEvent? _player;
        private BufferedWaveProvider? _buffer;
        /// <summary>
        /// Set only after a successful EnsurePlayer; the keep-alive tick checks it before touching
        /// the buffer.
        /// </summary>
        private volatile bool _playerReady;
        private volatile bool _disposed;
        private Timer? _autoStopTimer;
        /// <summary>
        /// The failure count and the time of the last failure drive the retry backoff in
        /// EnsurePlayer; a success resets the count to zero.
        /// </summary>
        private DateTime _lastInitFailure = DateTime.MinValue;
        private int _initFailCount;
        private const int MaxInitBackoffMs = 30_000;
        private const int DesiredLatencyMs = 300;
        private const int DebounceMs = 200;
        private const int FadeMs = 8;
        private const int AutoStopMarginMs = 700;
        private const int MaxCustomSoundDurationMs = 5000;
        private const int MaxCustomDecodedBytes = 480000; // 5 seconds at 48kHz mono 16-bit

        /// <summary>
        /// Decoded PCM by key: theme file names from preload, and custom-start, custom-stop and
        /// custom-cancel from LoadCustomFile. Play calls read it outside _playLock while
        /// LoadCustomFile may replace entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> _soundCache = new();
        /// <summary>
        /// All creation, use and detaching of the player, buffer and timers happens while this lock
        /// is held.
        /// </summary>
        private readonly object _playLock = new();
        /// <summary>
        /// Written by InjectAndPlay. PlayStopSound compares against it to drop a stop cue that
        /// arrives within DebounceMs of the previous cue.
        /// </summary>
        private DateTime _lastPlayTime = DateTime.MinValue;
        private Timer? _keepAliveTimer;

        public bool IsEnabled { get; set; } = true;
        public float Volume { get; set; } = 1.0f;
        public string ThemeName { get; set; } = "Taps";
        public bool PlaySuccessSoundEnabled { get; set; } = false;

        public SoundManager()
        {
            // Decoding runs synchronously here, so construction waits until every theme file has
            // been read.
            PreloadAllSounds();
        }

        /// <summary>
        /// Start keeping the audio player alive by injecting silence every 80ms.
        /// Prevents Bluetooth/WASAPI devices from suspending between sounds.
        /// </summary>
        public void StartKeepAlive()
        {
            lock (_playLock)
            {
                // A second call while the timer runs does nothing. The EnsurePlayer result is not
                // checked; each tick re-checks _playerReady, so ticks do nothing until a player
                // exists.
                if (_disposed || _keepAliveTimer != null) return;
                EnsurePlayer();

                // With an 80 ms period and 100 ms of silence per top-up, slightly more than one
                // period stays queued. Ticks only fill the buffer: playback is started by
                // InjectAndPlay, which also clears this silence before adding a cue.
                _keepAliveTimer = new Timer(_ =>
                {
                    try
                    {
                        lock (_playLock)
                        {
                            if (_disposed || !_playerReady || _buffer == null) return;
                            // 9600 bytes is 4800 samples, which is 100 ms at 48 kHz 16-bit mono.
                            byte[] silence = new byte[9600];
                            // Only add if buffer is getting low (avoid overflow)
                            if (_buffer.BufferedBytes < silence.Length)
                            {
                                _buffer.AddSamples(silence, 0, silence.Length);
                            }
                        }
                    }
                    catch (Exception ex) { Serilog.Log.Debug(ex, "Keep-alive timer tick failed"); }
                }, null, 0, 80); // Every 80ms, inject 100ms of silence to guarantee audio flow
            }
        }

        public void StopKeepAlive()
        {
            lock (_playLock)
            {
                _keepAliveTimer?.Dispose();
                // Setting the field to null is what lets OnAutoStop stop the output again.
                _keepAliveTimer = null;
                // The output kept playing for the keep-alive now stops after the usual margin.
                _autoStopTimer?.Change(AutoStopMarginMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Creates the buffer, output and auto-stop timer on first need; callers hold _playLock.
        /// Returns true when a player is ready. After a failure it refuses to retry until the
        /// backoff has passed; for example, after the third failure any call within 3000 ms of it
        /// returns false without trying.
        /// </summary>
        private bool EnsurePlayer()
        {
            if (_disposed) return false;
            if (_playerReady) return true;

            // Linear backoff on failure: 1s, 2s, 3s... max 30s
            if (_initFailCount > 0)
            {
                int backoffMs = Math.Min(1000 * _initFailCount, MaxInitBackoffMs);
                if ((DateTime.UtcNow - _lastInitFailure).TotalMilliseconds < backoffMs)
                    return false;
            }

            try
            {
                // Five seconds of buffer (480,000 bytes) holds the longest custom clip.
                // Overflowing samples are dropped instead of raising an error, and ReadFully makes
                // an empty buffer yield silence, so the output does not end by itself.
                _buffer = new BufferedWaveProvider(PlaybackFormat)
                {
                    BufferLength = PlaybackFormat.AverageBytesPerSecond * 5,
                    DiscardOnBufferOverflow = true,
                    ReadFully = true
                };

                _player = new WaveOutEvent { DesiredLatency = DesiredLatencyMs };
                _player.Init(_buffer);

                // Created disarmed; InjectAndPlay and StopKeepAlive arm it as a one-shot.
                _autoStopTimer = new Timer(OnAutoStop, null, Timeout.Infinite, Timeout.Infinite);
                _playerReady = true;
                _initFailCount = 0;

                Serilog.Log.Information("Audio player initialized (lazy, on first sound)");
                return true;
            }
            catch (Exception ex)
            {
                // The attempt number in the log counts from 1, because the increment happens
                // below.
                Serilog.Log.Warning(ex, "Failed to initialize audio player (attempt {Count})", _initFailCount + 1);
                try
                {
                    _autoStopTimer?.Dispose();
                    _player?.Dispose();
                }
                catch (Exception cleanupEx) { Serilog.Log.Debug(cleanupEx, "Failed to clean up audio player after init failure"); }
                // Nulling all three fields restores the state from before the attempt, so the next
                // call starts fresh once the backoff ends.
                _autoStopTimer = null;
                _player = null;
                _buffer = null;
                _initFailCount++;
                _lastInitFailure = DateTime.UtcNow;
                return false;
            }
        }

        /// <summary>
        /// Timer callback on a pool thread. It takes _playLock so that it cannot interleave with a
        /// new cue being injected.
        /// </summary>
        private void OnAutoStop(object? state)
        {
            try
            {
                lock (_playLock)
                {
                    if (_disposed || _player == null) return;
                    // Stops the output once the cue and its margin have passed, unless the
                    // keep-alive holds it open. Clearing the buffer drops any leftover silence, so
                    // the next cue starts from empty.
                    if (_player.PlaybackState == PlaybackState.Playing && _keepAliveTimer == null)
                    {
                        _player.Stop();
                        _buffer?.ClearBuffer();
                    }
                }
            }
            catch (Exception ex) { Serilog.Log.Debug(ex, "Auto-stop timer failed"); }
        }

        /// <summary>
        /// Replaces whatever is queued with the given PCM and makes sure output is running; callers
        /// hold _playLock. The buffer is cleared first, so a new cue cuts off the previous one and
        /// any keep-alive silence.
        /// </summary>
        private void InjectAndPlay(byte[] pcmData)
        {
            if (_disposed) return;
            if (!EnsurePlayer() || _buffer == null || _player == null) return;

            try
            {
                // Disarming first keeps a pending auto-stop from stopping the output while the new
                // cue is being queued.
                _autoStopTimer?.Change(Timeout.Infinite, Timeout.Infinite);

                _buffer.ClearBuffer();
                _buffer.AddSamples(pcmData, 0, pcmData.Length);

                if (_player.PlaybackState != PlaybackState.Playing)
                    _player.Play();

                _lastPlayTime = DateTime.UtcNow;

                // The timer delay is the clip length plus the margin. For example, 9600 bytes is
                // 100 ms, giving 800 ms; the cast drops fractional milliseconds.
                int durationMs = (int)(pcmData.Length * 1000.0 / PlaybackFormat.AverageBytesPerSecond) + AutoStopMarginMs;
                _autoStopTimer?.Change(durationMs, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                // Player may be stuck in a bad state — force reset
                Serilog.Log.Warning(ex, "Playback failed, resetting audio player");
                // ResetPlayer clears _playerReady, so the next cue rebuilds the player through
                // EnsurePlayer. There is no backoff, since _initFailCount was reset on the last
                // success.
                ResetPlayer();
            }
        }

        /// <summary>
        /// Detaches the current player, buffer and timer so that the next EnsurePlayer builds new
        /// ones; called with _playLock held.
        /// </summary>
        private void ResetPlayer()
        {
            _playerReady = false;

            // Detach invalid objects synchronously while holding _playLock
            Timer? oldTimer = _autoStopTimer;
            WaveOutEvent? oldPlayer = _player;

            _autoStopTimer = null;
            _player = null;
            _buffer = null;

            // Dispose the timer synchronously to prevent it from firing on a disposed player
            if (oldTimer != null)
            {
                try
                {
                    oldTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    oldTimer.Dispose();
                }
                catch (Exception ex) { Serilog.Log.Debug(ex, "Failed to dispose audio auto-stop timer"); }
            }

            // Dispose the slow WaveOutEvent asynchronously so it doesn't block the caller
            if (oldPlayer != null)
            {
                // Any exception from this background dispose is discarded.
                Task.Run(() =>
                {
                    try { oldPlayer.Dispose(); }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Each distinct file name is decoded once, even when several themes share it. A missing or
        /// failing file is skipped with a warning and leaves no cache entry, which shows up later
        /// as a "not in cache" warning when that clip is played.
        /// </summary>
        private void PreloadAllSounds()
        {
            // Gather all unique filenames from themes
            var allFiles = new HashSet<string>();
            foreach (var (start, stop, cancel) in Themes.Values)
            {
                allFiles.Add(start);
                allFiles.Add(stop);
                allFiles.Add(cancel);
            }

            foreach (string fileName in allFiles)
            {
                try
                {
                    string? path = ResolveSoundPath(fileName);
                    if (path == null) continue;

                    byte[]? pcm = DecodeToMono16Pcm(path);
                    if (pcm == null) continue;
                    NormalizePeak(pcm);
                    ApplyFadeEnvelope(pcm);

                    _soundCache[fileName] = pcm;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Failed to preload sound: {File}", fileName);
                }
            }

            Serilog.Log.Information("Preloaded {Count} sound files", _soundCache.Count);
        }

        /// <summary>
        /// Reads float samples through AudioFileReader, mixes them to mono, resamples to 48 kHz
        /// when needed and writes little-endian 16-bit samples. Returns null when nothing was
        /// decoded. With maxDecodedBytes set, it throws as soon as the next block would pass the
        /// limit, checked before that block is written.
        /// </summary>
        private static byte[]? DecodeToMono16Pcm(string path, int? maxDecodedBytes = null)
        {
            using var reader = new AudioFileReader(path);
            // Stereo is averaged at 0.5 per side, more channels go through the averaging provider
            // below, and a count of zero or less raises an error.
            ISampleProvider sampleProvider = reader.WaveFormat.Channels switch
            {
                1 => reader,
                2 => new NAudio.Wave.SampleProviders.StereoToMonoSampleProvider(reader)
                {
                    LeftVolume = 0.5f,
                    RightVolume = 0.5f
                },
                > 2 => new MonoFromMultichannelSampleProvider(reader),
                _ => throw new InvalidDataException($"Unsupported channel count: {reader.WaveFormat.Channels}")
            };

            if (reader.WaveFormat.SampleRate != PlaybackSampleRate)
            {
                sampleProvider = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(
                    sampleProvider,
                    PlaybackSampleRate);
            }

            float[] floatBuffer = new float[4096];
            using var output = new MemoryStream();
            using var writer = new BinaryWriter(output);

            int samplesRead;
            while ((samplesRead = sampleProvider.Read(floatBuffer, 0, floatBuffer.Length)) > 0)
            {
                // Each sample becomes 2 bytes. With the 480,000-byte custom limit, decoding fails
                // once more than 240,000 samples (5 s) would be written.
                long projectedBytes = output.Length + samplesRead * 2L;
                if (maxDecodedBytes.HasValue && projectedBytes > maxDecodedBytes.Value)
                    throw new InvalidDataException($"Decoded audio exceeds {MaxCustomSoundDurationMs} ms limit");

                for (int i = 0; i < samplesRead; i++)
                {
                    // Clamping keeps resampler overshoot from wrapping when cast to short; 1.0
                    // maps to 32767.
                    float sample = Math.Clamp(floatBuffer[i], -1.0f, 1.0f);
                    writer.Write((short)(sample * 32767f));
                }
            }

            byte[] result = output.ToArray();
            // Callers treat null as "skip this sound".
            return result.Length > 0 ? result : null;
        }

        /// <summary>
        /// Downmixes any channel count to mono by averaging the samples of each frame with equal
        /// weight.
        /// </summary>
        private sealed class MonoFromMultichannelSampleProvider(ISampleProvider source) : ISampleProvider
        {
            private readonly ISampleProvider _source = source;
            private readonly int _channels = source.WaveFormat.Channels >= 1
                ? source.WaveFormat.Channels
                : throw new InvalidDataException($"Unsupported channel count: {source.WaveFormat.Channels}");
            public WaveFormat WaveFormat { get; } =
                WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
            /// <summary>
            /// Starts sized for 4096 frames and grows in Read when a larger request arrives.
            /// </summary>
            private float[] _sourceBuffer = new float[4096 * source.WaveFormat.Channels];

            public int Read(float[] buffer, int offset, int count)
            {
                // count is in mono samples, so count × channels source samples are needed; for
                // example, 6 channels and a count of 4096 request 24,576.
                int sourceSamplesNeeded = count * _channels;
                if (_sourceBuffer.Length < sourceSamplesNeeded)
                    _sourceBuffer = new float[sourceSamplesNeeded];

                int sourceSamplesRead = _source.Read(_sourceBuffer, 0, sourceSamplesNeeded);
                // Integer division drops a trailing partial frame. The return value is the number
                // of mono samples written.
                int frameCount = sourceSamplesRead / _channels;

                for (int i = 0; i < frameCount; i++)
                {
                    int sourceIndex = i * _channels;
                    float sum = 0f;
                    for (int channel = 0; channel < _channels; channel++)
                        sum += _sourceBuffer[sourceIndex + channel];

                    buffer[offset + i] = sum / _channels;
                }

                return frameCount;
            }
        }

        /// <summary>
        /// Works in place on little-endian 16-bit samples and raises quiet clips so their loudest
        /// sample reaches about 89% of full scale. Clips already at or above the target, and clips
        /// whose peak is under 1000, are left unchanged.
        /// </summary>
        private static void NormalizePeak(byte[] pcmData)
        {
            short peak = 0;
            for (int i = 0; i < pcmData.Length - 1; i += 2)
            {
                short sample = Math.Abs((short)(pcmData[i] | (pcmData[i + 1] << 8)));
                if (sample > peak) peak = sample;
            }
            if (peak < 1000) return; // skip near-silence

            // (short)(32767 × 0.89) evaluates to 29162.
            const short targetPeak = (short)(32767 * 0.89); // ~-1dB
            if (peak >= targetPeak) return; // already loud enough

            // For example, a peak of 14581 gives a scale of 2.0, which doubles every sample; the
            // clamp below guards against rounding past the 16-bit range.
            float scale = (float)targetPeak / peak;
            for (int i = 0; i < pcmData.Length - 1; i += 2)
            {
                int sample = (short)(pcmData[i] | (pcmData[i + 1] << 8));
                sample = (int)(sample * scale);
                sample = Math.Clamp(sample, short.MinValue, short.MaxValue);
                pcmData[i] = (byte)(sample & 0xFF);
                pcmData[i + 1] = (byte)((sample >> 8) & 0xFF);
            }
            Serilog.Log.Debug("Normalized audio: peak {Peak} -> {Target} (gain {Gain:F2}x)", peak, targetPeak, scale);
        }

        /// <summary>
        /// Ramps the first and last 8 ms in place, so the clip starts and ends at zero amplitude.
        /// At 48 kHz that is 384 samples (768 bytes) at each end. Clips shorter than four fade
        /// lengths (3072 bytes, or 32 ms) are left untouched.
        /// </summary>
        private static void ApplyFadeEnvelope(byte[] pcmData)
        {
            int fadeSampleCount = PlaybackFormat.SampleRate * FadeMs / 1000;
            int fadeBytes = fadeSampleCount * 2;
            if (pcmData.Length < fadeBytes * 4) return;

            // Fade in
            for (int i = 0; i < fadeSampleCount; i++)
            {
                int byteIdx = i * 2;
                if (byteIdx + 1 >= pcmData.Length) break;
                short sample = (short)(pcmData[byteIdx] | (pcmData[byteIdx + 1] << 8));
                // Gain rises linearly from 0 at the first sample to 1 at sample 383.
                float gain = fadeSampleCount == 1 ? 1f : (float)i / (fadeSampleCount - 1);
                sample = (short)(sample * gain);
                pcmData[byteIdx] = (byte)(sample & 0xFF);
                pcmData[byteIdx + 1] = (byte)((sample >> 8) & 0xFF);
            }

            // Fade out
            int fadeOutStart = pcmData.Length - fadeBytes;
            for (int i = 0; i < fadeSampleCount; i++)
            {
                int byteIdx = fadeOutStart + (i * 2);
                if (byteIdx + 1 >= pcmData.Length) break;
                short sample = (short)(pcmData[byteIdx] | (pcmData[byteIdx + 1] << 8));
                float gain = fadeSampleCount == 1 ? 0f : (float)(fadeSampleCount - 1 - i) / (fadeSampleCount - 1);
                sample = (short)(sample * gain);
                pcmData[byteIdx] = (byte)(sample & 0xFF);
                pcmData[byteIdx + 1] = (byte)((sample >> 8) & 0xFF);
            }
        }

        /// <summary>
        /// Theme lookup returns null for an unknown name, or for Custom when no custom start or
        /// stop clip is loaded; a rising two-note tone then stands in.
        /// </summary>
        public void PlayStartSound()
        {
            if (!IsEnabled || _disposed) return;

            var theme = GetCurrentTheme();
            if (theme == null)
            {
                PlaySynthTone(880, 0.08, 1047, 0.08);
                return;
            }

            PlayCachedSound(theme.Value.Start);
        }

        public void PlayStopSound()
        {
            if (!IsEnabled || _disposed) return;
            // A stop cue within 200 ms of the previous cue is dropped, so a quick start/stop pair
            // plays only the start.
            if ((DateTime.UtcNow - _lastPlayTime).TotalMilliseconds < DebounceMs) return;

            var theme = GetCurrentTheme();
            if (theme == null)
            {
                PlaySynthTone(1047, 0.08, 880, 0.08);
                return;
            }

            PlayCachedSound(theme.Value.Stop);
        }

        public void PlayCancelSound()
        {
            if (!IsEnabled || _disposed) return;

            var theme = GetCurrentTheme();
            if (theme == null)
            {
                // A single 440 Hz tone for 150 ms.
                PlaySynthTone(440, 0.15);
                return;
            }

            PlayCachedSound(theme.Value.Cancel);
        }

        /// <summary>
        /// Needs PlaySuccessSoundEnabled as well as IsEnabled, and reuses the theme's stop clip or
        /// the falling tone; unlike PlayStopSound, it is not debounced.
        /// </summary>
        public void PlaySuccessSound()
        {
            if (!IsEnabled || !PlaySuccessSoundEnabled || _disposed) return;

            var theme = GetCurrentTheme();
            if (theme == null)
            {
                PlaySynthTone(1047, 0.08, 880, 0.08);
                return;
            }

            PlayCachedSound(theme.Value.Stop);
        }

        /// <summary>
        /// Plays the start clip of any named theme, not only the current one, and does not check
        /// IsEnabled. Custom uses the loaded start clip if there is one, and unknown names fall
        /// back to the tone.
        /// </summary>
        public void PreviewTheme(string themeName)
        {
            if (_disposed) return;

            if (themeName == "Custom")
            {
                if (_soundCache.ContainsKey("custom-start"))
                {
                    PlayCachedSound("custom-start");
                    return;
                }
                PlaySynthTone(880, 0.08, 1047, 0.08);
                return;
            }

            if (Themes.TryGetValue(themeName, out var files))
            {
                PlayCachedSound(files.Start);
                return;
            }

            PlaySynthTone(880, 0.08, 1047, 0.08);
        }

        /// <summary>
        /// For Custom, either the start or the stop clip is enough to return the custom keys. A key
        /// with no cached clip then plays nothing and logs a warning.
        /// </summary>
        private (string Start, string Stop, string Cancel)? GetCurrentTheme()
        {
            string name = ThemeName;

            if (name == "Custom")
            {
                bool hasCustom = _soundCache.ContainsKey("custom-start")
                              || _soundCache.ContainsKey("custom-stop");
                return hasCustom ? ("custom-start", "custom-stop", "custom-cancel") : null;
            }

            return Themes.TryGetValue(name, out var theme) ? theme : null;
        }

        /// <summary>
        /// Each slot is replaced, or cleared when its path is null, empty or missing. The logged
        /// flags show which paths were passed, not which of them decoded.
        /// </summary>
        public void LoadCustomSounds(string? startPath, string? stopPath, string? cancelPath)
        {
            LoadCustomFile("custom-start", startPath);
            LoadCustomFile("custom-stop", stopPath);
            LoadCustomFile("custom-cancel", cancelPath);
            Serilog.Log.Information("Custom sounds loaded: start={Start}, stop={Stop}, cancel={Cancel}",
                startPath != null, stopPath != null, cancelPath != null);
        }

        private void LoadCustomFile(string cacheKey, string? filePath)
        {
            // The old clip is removed before any checks, so a bad new path leaves the slot empty
            // rather than keeping the previous sound.
            _soundCache.TryRemove(cacheKey, out _);

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            try
            {
                var fileInfo = new FileInfo(filePath);
                // Files over 10 MB are rejected before decoding; the decoded length is then capped
                // at 5 s separately.
                if (fileInfo.Length > 10 * 1024 * 1024)
                {
                    Serilog.Log.Warning("Custom sound too large ({Size} MB), skipping: {Path}",
                        fileInfo.Length / (1024 * 1024), filePath);
                    return;
                }

                byte[]? pcm = DecodeToMono16Pcm(filePath, MaxCustomDecodedBytes);
                if (pcm == null) return;
                NormalizePeak(pcm);
                ApplyFadeEnvelope(pcm);
                _soundCache[cacheKey] = pcm;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to load custom sound: {Key} from {Path}", cacheKey, filePath);
            }
        }

        /// <summary>
        /// Looks in Assets/Sounds under the application base directory first, then in the base
        /// directory itself.
        /// </summary>
        private static string? ResolveSoundPath(string fileName)
        {
            string exeDir = AppContext.BaseDirectory;

            string path = Path.Combine(exeDir, "Assets", "Sounds", fileName);
            if (File.Exists(path)) return path;

            path = Path.Combine(exeDir, fileName);
            if (File.Exists(path)) return path;

            Serilog.Log.Warning("Sound file not found: {FileName}", fileName);
            return null;
        }

        /// <summary>
        /// Looks up the clip, scales it by the current Volume outside the lock, then queues it
        /// under _playLock. Errors are logged at debug level only.
        /// </summary>
        private void PlayCachedSound(string fileName)
        {
            if (_disposed) return;

            if (!_soundCache.TryGetValue(fileName, out byte[]? rawPcm))
            {
                Serilog.Log.Warning("Sound not in cache: {File}", fileName);
                return;
            }

            try
            {
                byte[] scaledPcm = ApplyVolume(rawPcm, Volume);

                lock (_playLock)
                {
                    // Checked again under the lock, because Dispose may have run since the first
                    // check.
                    if (_disposed) return;
                    InjectAndPlay(scaledPcm);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Failed to play cached sound: {File}", fileName);
            }
        }

        /// <summary>
        /// Returns the input array itself when volume is within 0.01 of 1, and otherwise a new
        /// scaled array, so cached clips are never modified. A volume above 1 amplifies and clamps
        /// at the 16-bit limits.
        /// </summary>
        private static byte[] ApplyVolume(byte[] pcmData, float volume)
        {
            if (Math.Abs(volume - 1.0f) < 0.01f) return pcmData;

            byte[] output = new byte[pcmData.Length];
            for (int i = 0; i < pcmData.Length - 1; i += 2)
            {
                int sample = (short)(pcmData[i] | (pcmData[i + 1] << 8));
                sample = (int)(sample * volume);
                sample = Math.Clamp(sample, short.MinValue, short.MaxValue);
                output[i] = (byte)(sample & 0xFF);
                output[i + 1] = (byte)((sample >> 8) & 0xFF);
            }
            return output;
        }

        /// <summary>
        /// Builds one or two sine segments into a 16-bit buffer and queues it like a cached clip. A
        /// second segment is used only when freq2 is positive.
        /// </summary>
        private void PlaySynthTone(double freq1, double dur1, double freq2 = 0, double dur2 = 0)
        {
            if (_disposed) return;

            try
            {
                int sampleRate = PlaybackSampleRate;
                (double freq, double dur)[] segments = freq2 > 0
                    ? [(freq1, dur1), (freq2, dur2)]
                    : [(freq1, dur1)];

                int totalSamples = 0;
                // For example, two 0.08 s segments give 3840 + 3840 = 7680 samples.
                foreach (var (_, dur) in segments)
                    totalSamples += (int)(dur * sampleRate);

                float vol = Volume;
                float[] floatBuffer = new float[totalSamples];
                int offset = 0;

                foreach (var (freq, dur) in segments)
                {
                    int samples = (int)(dur * sampleRate);
                    // A linear fade at each end of a segment, lasting at most 400 samples (about 8
                    // ms) or a quarter of the segment if that is shorter; 3840 samples gives 400.
                    int segFade = Math.Min(samples / 4, 400);
                    for (int i = 0; i < samples && offset + i < totalSamples; i++)
                    {
                        float fadeEnv = 1.0f;
                        if (segFade > 0)
                        {
                            if (i < segFade) fadeEnv = (float)i / segFade;
                            else if (i > samples - segFade) fadeEnv = (float)(samples - i) / segFade;
                        }
                        // The phase restarts at zero for each segment, since i counts from 0
                        // within it. Volume is applied here rather than through ApplyVolume.
                        float sample = (float)(Math.Sin(2 * Math.PI * freq * i / sampleRate) * vol);
                        sample *= fadeEnv;
                        floatBuffer[offset + i] = sample;
                    }
                    offset += samples;
                }

                using var msConv = new MemoryStream();
                using var writer = new BinaryWriter(msConv);
                foreach (float f in floatBuffer)
                    writer.Write((short)(Math.Clamp(f, -1.0f, 1.0f) * 32767f));
                byte[] pcmBytes = msConv.ToArray();

                lock (_playLock)
                {
                    if (_disposed) return;
                    InjectAndPlay(pcmBytes);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Failed to play synth tone");
            }
        }

        /// <summary>
        /// Marks the manager disposed so that every play path and timer callback returns early,
        /// releases the timers under the lock, and then disposes the player on the calling thread.
        /// A repeated call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            // Mark disposed and capture the player reference under the lock,
            // then dispose after releasing — matches the ResetPlayer pattern
            // to avoid blocking the calling thread for up to DesiredLatencyMs.
            WaveOutEvent? playerToDispose;
            lock (_playLock)
            {
                // The second check under the lock covers two threads that passed the unlocked
                // check together.
                if (_disposed) return;
                _disposed = true;
                try { _autoStopTimer?.Dispose(); _keepAliveTimer?.Dispose(); }
                catch (Exception ex) { Serilog.Log.Debug(ex, "Failed to dispose audio timer"); }
                _autoStopTimer = null;
                _keepAliveTimer = null;
                playerToDispose = _player;
                _player = null;
                _buffer = null;
                _playerReady = false;
            }
            try { playerToDispose?.Dispose(); }
            catch (Exception ex) { Serilog.Log.Debug(ex, "Failed to dispose audio player"); }
        }
    }
}
