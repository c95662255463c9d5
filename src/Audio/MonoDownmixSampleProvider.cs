/*
 * Presents an NAudio sample source as mono IEEE float at the same sample rate, averaging each
 * interleaved frame through ChannelDownmix.
 */
using System;
using NAudio.Wave;

namespace SelriLio.Audio;

public sealed class MonoDownmixSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private float[] _sourceBuffer;

    public MonoDownmixSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        if (_channels < 1)
            throw new ArgumentException($"Unsupported channel count: {_channels}", nameof(source));
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
        _sourceBuffer = new float[4096 * _channels];
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        // count is in mono samples, so count 1000 with 2 channels reads 2000 source samples, one
        // frame per output sample.
        var sourceCount = count * _channels;
        if (_sourceBuffer.Length < sourceCount) _sourceBuffer = new float[sourceCount];
        var read = _source.Read(_sourceBuffer, 0, sourceCount);
        // The return value is the number of frames produced, so a short source read yields fewer
        // mono samples.
        return ChannelDownmix.ToMono(_sourceBuffer, read, _channels, buffer, offset);
    }
}
