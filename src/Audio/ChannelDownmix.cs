/*
 * Averages interleaved multichannel float samples into mono, writing one output sample per whole
 * frame and returning how many frames were written.
 */
using System;

namespace SelriLio.Audio;

public static class ChannelDownmix
{
    public static int ToMono(float[] source, int sourceCount, int channels, float[] destination, int destinationOffset)
    {
        if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels));

        // Integer division drops a trailing partial frame: 5 samples with 2 channels give 2
        // frames, and the fifth sample is ignored.
        var frames = sourceCount / channels;
        for (var frame = 0; frame < frames; frame++)
        {
            var sourceIndex = frame * channels;
            var sum = 0f;
            for (var channel = 0; channel < channels; channel++)
                sum += source[sourceIndex + channel];
            destination[destinationOffset + frame] = sum / channels;
        }

        return frames;
    }
}
