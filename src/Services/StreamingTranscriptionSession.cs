using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SelriLio.Audio;
using Serilog;

namespace SelriLio.Services;

/// <summary>
/// Live transcription of one recording: the captured audio is cut at pauses while the user is
/// still speaking and each chunk is decoded in the background, so at key-up only the last chunk
/// is left to decode. Any failure makes the result unusable and the whole file is decoded instead.
/// </summary>
public sealed class StreamingTranscriptionSession : IDisposable
{
    private readonly WhisperTranscriptionService _transcriptionService;
    private readonly Func<string, string> _chunkFilter;
    private readonly StreamingChunker _chunker = new();
    // Cancelled on Dispose: stops pending decodes so a discarded session does not hold the model.
    private readonly CancellationTokenSource _cts = new();
    // Feed runs on the audio thread, FinishAsync and Dispose on others.
    private readonly object _gate = new();

    /// <summary>Capture bytes go in; 16 kHz mono float comes out, converted as the whole-file path does.</summary>
    private readonly BufferedWaveProvider _input;
    private readonly ISampleProvider _converted;
    private readonly float[] _samples = new float[StreamingChunker.SampleRate];

    // Chunks decode one after another, so their texts arrive in order.
    private Task _decoding = Task.CompletedTask;
    private readonly List<string> _texts = new();
    private long _totalInferenceMs;
    private double _decodedAudioSeconds;
    private bool _failed;

    public StreamingTranscriptionSession(WhisperTranscriptionService transcriptionService, WaveFormat format,
        Func<string, string> chunkFilter)
    {
        _transcriptionService = transcriptionService;
        _chunkFilter = chunkFilter;
        // Without ReadFully off, a read past the buffered audio would be padded with silence.
        _input = new BufferedWaveProvider(format) { ReadFully = false };
        ISampleProvider samples = _input.ToSampleProvider();
        if (format.Channels > 1)
            samples = new MonoDownmixSampleProvider(samples);
        if (format.SampleRate != StreamingChunker.SampleRate)
            samples = new WdlResamplingSampleProvider(samples, StreamingChunker.SampleRate);
        _converted = samples;
    }

    /// <summary>Called on the audio thread with the live capture buffer; the bytes are copied in.</summary>
    public void Feed(byte[] buffer, int count)
    {
        lock (_gate)
        {
            if (_cts.IsCancellationRequested) return;
            _input.AddSamples(buffer, 0, count);
            int read;
            while ((read = _converted.Read(_samples, 0, _samples.Length)) > 0)
                _chunker.Feed(_samples, read);
            while (_chunker.TryEmitChunk() is { } chunk)
                EnqueueDecode(chunk);
        }
    }

    /// <summary>
    /// Decodes what is left after key-up and joins the chunk texts; null when a chunk failed, the
    /// session was discarded, or no chunk held speech.
    /// </summary>
    public async Task<StreamingResult?> FinishAsync()
    {
        var wait = Stopwatch.StartNew();
        lock (_gate)
        {
            if (_chunker.Drain(StreamingChunker.KeyUpPostRollSeconds) is { } last)
                EnqueueDecode(last);
        }
        await _decoding;
        wait.Stop();

        if (_failed || _cts.IsCancellationRequested || _texts.Count == 0)
            return null;
        return new StreamingResult(ChunkJoiner.Join(_texts), _totalInferenceMs, _decodedAudioSeconds,
            _texts.Count, wait.ElapsedMilliseconds);
    }

    /// <summary>Caller holds _gate. The decode runs off the audio thread, after the chunk before it.</summary>
    private void EnqueueDecode(float[] chunk)
    {
        var previous = _decoding;
        _decoding = Task.Run(() => DecodeAfterAsync(previous, chunk));
    }

    private async Task DecodeAfterAsync(Task previous, float[] chunk)
    {
        await previous;
        if (_failed || _cts.IsCancellationRequested) return;
        try
        {
            var stopwatch = Stopwatch.StartNew();
            // Chunks are cut at pauses already, so the silence skipping of whole files is left off.
            var text = await _transcriptionService.TranscribeSamplesAsync(chunk, applyVad: false, _cts.Token);
            _totalInferenceMs += stopwatch.ElapsedMilliseconds;
            _decodedAudioSeconds += chunk.Length / (double)StreamingChunker.SampleRate;
            _texts.Add(_chunkFilter(text));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _failed = true;
            Log.Warning(ex, "Streaming chunk decode failed - the whole file will be decoded instead");
        }
    }

    public void Dispose()
    {
        lock (_gate)
            _cts.Cancel();
    }
}
