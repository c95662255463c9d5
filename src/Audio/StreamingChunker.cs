namespace SelriLio.Audio;

/// <summary>
/// Gap-aware chunker for streaming (Parakeet) dictation. Watches the 16 kHz mono audio in
/// ~50 ms RMS windows and emits chunks cut at natural pauses (<see cref="CutSilenceSeconds"/>
/// of trailing silence, within [<see cref="MinChunkSeconds"/>, <see cref="MaxChunkSeconds"/>]
/// when possible — never mid-word), each with a short overlap from the previous cut.
/// <para>
/// All methods are called from one thread (the capture drain / hotkey-release thread in
/// <see cref="SelriLio.State.AppState"/>); nothing here is thread-safe.
/// </para>
/// </summary>
public sealed class StreamingChunker
{
    /// <summary>
    /// Every seconds-to-samples conversion below assumes this rate, for example 0.2 s of pre-roll
    /// is 3200 samples and a 50 ms window is 800.
    /// </summary>
    public const int SampleRate = 16000;

    /// <summary>Soft lower bound: don't cut before a chunk has this much audio, even on a pause.</summary>
    public const double MinChunkSeconds = 12.0;

    /// <summary>Hard upper bound: a cut is forced once this much audio is buffered.</summary>
    public const double MaxChunkSeconds = 28.0;

    /// <summary>Minimum trailing silence that counts as a "pause" to cut at.</summary>
    public const double CutSilenceSeconds = 0.35;

    /// <summary>TRAILING silence kept in a chunk (≥ 0.3 s per guidance).</summary>
    public const double TailPadSeconds = 0.3;

    /// <summary>LEADING silence before the next chunk's first speech (≥ 0.2 s per guidance).</summary>
    public const double PreRollSeconds = 0.2;

    /// <summary>Post-roll kept after the last speech when the hotkey is released.</summary>
    public const double KeyUpPostRollSeconds = 0.4;

    /// <summary>
    /// Window RMS above this counts as speech. The capture path delivers near-silence as ~0.002 and
    /// normal keyboard noise at ~0.001, so 0.005 reliably separates them while still catching
    /// quiet speech.
    /// </summary>
    private const float SilenceRmsThreshold = 0.005f;

    /// <summary>~50 ms analysis windows.</summary>
    private const int WindowSamples = 800;

    /// <summary>
    /// Samples not yet emitted. After a cut it begins with up to 0.2 s of retained overlap audio.
    /// </summary>
    private readonly List<float> _buf = new();
    /// <summary>
    /// Index into _buf up to which full windows have been classified. A partial window at the end
    /// waits for more samples.
    /// </summary>
    private int _classifiedUpTo;
    /// <summary>
    /// Consecutive quiet windows at the end of the classified audio. One loud window resets the
    /// count to zero.
    /// </summary>
    private int _trailingSilentWindows;
    private bool _sawSpeech;

    /// <summary>Seconds of audio buffered but not yet emitted as a chunk.</summary>
    public double BufferedSeconds => _buf.Count / (double)SampleRate;

    /// <summary>
    /// Appends the first count samples and classifies every complete 800-sample window. A short
    /// tail stays unclassified until a later Feed fills it.
    /// </summary>
    public void Feed(float[] samples, int count)
    {
        for (var i = 0; i < count; i++)
            _buf.Add(samples[i]);

        while (_buf.Count - _classifiedUpTo >= WindowSamples)
        {
            var rms = WindowRms(_classifiedUpTo, WindowSamples);
            if (rms > SilenceRmsThreshold)
            {
                _trailingSilentWindows = 0;
                _sawSpeech = true;
            }
            else
            {
                _trailingSilentWindows++;
            }
            _classifiedUpTo += WindowSamples;
        }
    }

    /// <summary>
    /// Emits the next chunk if a good boundary exists: a ≥0.35s pause (with ≥0.3s tail
    /// silence included for recognizer alignment) once ≥12s is buffered, or a forced cut at
    /// 28s. Returns null when there's not enough audio yet. Never cuts mid-speech.
    /// </summary>
    public float[]? TryEmitChunk()
    {
        var buffered = BufferedSeconds;

        // Past the hard cap, force a cut regardless of silence (degenerate speech w/o pauses).
        if (buffered >= MaxChunkSeconds)
            return CutAt(_buf.Count);

        if (buffered < MinChunkSeconds)
            return null;

        // With 50 ms windows, 0.35 s needs 7 quiet windows, since 6 windows give only 0.30 s.
        if (_trailingSilentWindows * (WindowSamples / (double)SampleRate) < CutSilenceSeconds)
            return null;

        // A pause was seen past the minimum, but no speech has occurred since the last reset.
        if (!_sawSpeech)
        {
            // Only silence buffered so far — drop it rather than emitting a silent chunk.
            CutAt(_buf.Count);
            return null;
        }

        // The retained cut keeps 4800 samples (0.3 s) of the silent run. For example, with 10
        // silent windows (8000 samples), the cut lands 3200 samples before the end of the buffer.
        var trailingSamples = _trailingSilentWindows * WindowSamples;
        var tailPadSamples = (int)(TailPadSeconds * SampleRate);
        // The clamp holds the cut inside [1, Count] even when the silent run is shorter than the
        // tail pad.
        var cutAt = Math.Clamp(_buf.Count - trailingSamples + tailPadSamples, 1, _buf.Count);
        return CutAt(cutAt);
    }

    /// <summary>
    /// Flushes the remainder. <paramref name="postRollSeconds"/> keeps that much AUDIO past the last
    /// real speech instead of stopping at the final pause — so a stop within ~one window of a
    /// sentence's last syllable can't clip it.
    /// </summary>
    public float[]? Drain(double postRollSeconds = 0.0)
    {
        // The default cut is the whole buffer, used when there is no post-roll or no double-quiet
        // point is found.
        var cutAt = _buf.Count;
        // For example, 0.4 s is 6400 samples. The scan starts that far from the end and steps one
        // window at a time.
        var postRoll = (int)(postRollSeconds * SampleRate);
        if (postRoll > 0 && postRoll < _buf.Count)
        {
            // FIRST silence point (two quiet windows) after the last speech within one post-roll
            // of the end, so the keep-window straddles a real pause — not a brief quiet dip
            // mid-word, and no word said after a brief pause is dropped.
            for (var i = _buf.Count - postRoll; i + 2 * WindowSamples <= _buf.Count; i += WindowSamples)
            {
                if (WindowRms(i, WindowSamples) > SilenceRmsThreshold ||
                    WindowRms(i + WindowSamples, WindowSamples) > SilenceRmsThreshold)
                {
                    cutAt = _buf.Count;
                }
                else if (cutAt == _buf.Count)
                {
                    // The cut lands after the first quiet window, so one 50 ms window of silence
                    // remains at the end.
                    cutAt = i + WindowSamples;
                }
            }
        }

        // This rechecks speech only before the cut, so a chunk whose only loud window came after
        // cutAt is dropped.
        var hasSpeech = false;
        if (_sawSpeech)
        {
            for (var i = 0; !hasSpeech && i < cutAt; i += WindowSamples)
                hasSpeech = WindowRms(i, Math.Min(WindowSamples, cutAt - i)) > SilenceRmsThreshold;
        }

        // Draining always empties the buffer. Retained overlap is not carried forward, unlike in
        // CutAt.
        var remainder = hasSpeech && cutAt > 0 ? _buf.GetRange(0, cutAt).ToArray() : null;
        _buf.Clear();
        _classifiedUpTo = 0;
        _trailingSilentWindows = 0;
        _sawSpeech = false;
        return remainder;
    }

    /// <summary>
    /// Emits buffer[0..cutAt) (if it contains speech), keeps ~<see cref="PreRollSeconds"/> of
    /// audio before <paramref name="cutAt"/> plus everything after as the start of the next
    /// buffer, and resets the speech/silence analysis for the retained audio.
    /// </summary>
    private float[]? CutAt(int cutAt)
    {
        cutAt = Math.Min(cutAt, _buf.Count);

        float[]? chunk = null;
        if (_sawSpeech && cutAt > 0)
        {
            chunk = new float[cutAt];
            _buf.CopyTo(0, chunk, 0, cutAt);
        }

        // Next buffer starts at the overlap boundary: PreRollSeconds of audio before cutAt.
        var preRollSamples = (int)(PreRollSeconds * SampleRate);
        // The buffer keeps everything after the cut plus the 3200 samples before it, so a forced
        // cut at the full length leaves the final 0.2 s as overlap.
        var keepFrom = Math.Max(0, cutAt - preRollSamples);
        var retained = _buf.GetRange(keepFrom, _buf.Count - keepFrom);
        _buf.Clear();
        _buf.AddRange(retained);

        // Retained audio is reclassified from zero. Any speech it contains sets _sawSpeech again
        // when the next Feed runs.
        _classifiedUpTo = 0;
        _trailingSilentWindows = 0;
        _sawSpeech = false;
        return chunk;
    }

    private float WindowRms(int offset, int length)
    {
        double sum = 0;
        var end = Math.Min(offset + length, _buf.Count);
        for (var i = offset; i < end; i++)
            sum += (double)_buf[i] * _buf[i];
        // This divides by the requested length, not the clipped one, so a partial window near the
        // end reads quieter.
        return (float)Math.Sqrt(sum / length);
    }
}
