/*
 * Tests audio helpers: the reset throttle's sliding window and cooldown, the capture-health
 * threshold, per-frame downmix arithmetic and the mono provider over a finite stereo source.
 */
using NAudio.Wave;
using SelriLio.Audio;
using static SelriLio.Audio.AudioResetPolicy.Decision;

namespace SelriLio.Tests;

public sealed class AudioRulesTests
{
    [Fact]
    public void ResetPolicy_AllowsThreeResetsPerWindow_ThenNotifiesOnce_AndSuppressesUntilTheCooldownEnds()
    {
        var policy = new AudioResetPolicy();
        // Failures at 0, 10,000 and 20,000 ms reset. The fourth, at 30,000, notifies, and the
        // failures at 40,000 and 59,999 are suppressed. At 60,000 a reset is allowed even though
        // the reset at 0 is exactly one window old, which would otherwise count, so resets from
        // before the cooldown are no longer counted. Three more resets then bring the next notify.
        Assert.Equal(
            new[] { Reset, Reset, Reset, NotifyAndCooldown, Suppressed, Suppressed, Reset, Reset, Reset, NotifyAndCooldown },
            new long[] { 0, 10_000, 20_000, 30_000, 40_000, 59_999, 60_000, 60_001, 60_002, 60_003 }.Select(policy.OnFailure));
    }

    [Theory]
    [InlineData(60_000, NotifyAndCooldown)] // a reset exactly one window old still counts
    [InlineData(60_001, Reset)]             // one millisecond later it has aged out
    public void ResetPolicy_ForgetsResetsOnlyOnceTheyAreOlderThanTheWindow(long fourthFailureMs, AudioResetPolicy.Decision expected)
    {
        // Resets at 0, 1 and 2. At 60,000 the reset at 0 is exactly one window old and still
        // counts, making a fourth failure. At 60,001 it has aged out, leaving two.
        var policy = new AudioResetPolicy();
        policy.OnFailure(0);
        policy.OnFailure(1);
        policy.OnFailure(2);
        Assert.Equal(expected, policy.OnFailure(fourthFailureMs));
    }

    /// <summary>
    /// Flagged when the hold lasts at least 1 s and yields less than 70% of that time as audio, or
    /// a negative length. For example, 10 s needs 7 s of audio.
    /// </summary>
    [Theory]
    [InlineData(0.99, 0.0, false)] // a tap is never flagged
    [InlineData(1.0, 0.0, true)]   // a hold with no audio
    [InlineData(5.0, -1.0, true)]  // a negative length
    [InlineData(10.0, 6.9, true)]  // under 70% of real time
    [InlineData(10.0, 7.0, false)] // exactly 70% is healthy
    public void CaptureHealth_FlagsHoldsThatYieldTooLittleAudio(double wall, double audio, bool degraded) =>
        Assert.Equal(degraded, CaptureHealth.IsDegraded(wall, audio));

    [Fact]
    public void Downmix_AveragesEachFrameAtTheOffset_AndDropsATrailingPartialFrame()
    {
        var destination = new float[4];
        // Frames are read from the source starting at index 0 and written to the destination from
        // index 1. The pairs (1, 1), (0.5, -0.5) and (-1, 0) average to 1, 0 and -0.5, and the
        // lone 0.9 is dropped. destination[0] keeps its initial 0.
        var written = ChannelDownmix.ToMono([1f, 1f, 0.5f, -0.5f, -1f, 0f, 0.9f], 7, 2, destination, 1);
        Assert.Equal(3, written);
        Assert.Equal(new[] { 0f, 1f, 0f, -0.5f }, destination);
    }

    [Fact]
    public void Downmix_RefusesAChannelCountBelowOne() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => ChannelDownmix.ToMono([1f], 1, 0, new float[1], 0));

    [Fact]
    public void MonoProvider_PresentsAStereoSourceAsMonoFloat_ThroughReadsLargerThanItsScratchBuffer()
    {
        // Holds 5000 frames of (0.25, 0.75), each averaging 0.5, plus one trailing frame left at
        // (0, 0).
        var stereo = new float[2 * 5000 + 2];
        for (var i = 0; i < 5000; i++)
        {
            stereo[2 * i] = 0.25f;
            stereo[2 * i + 1] = 0.75f;
        }
        var mono = new MonoDownmixSampleProvider(new ArraySource(stereo, 44100, 2));
        var buffer = new float[6000];

        Assert.Equal(WaveFormatEncoding.IeeeFloat, mono.WaveFormat.Encoding);
        Assert.Equal((44100, 1), (mono.WaveFormat.SampleRate, mono.WaveFormat.Channels));
        Assert.Equal(5000, mono.Read(buffer, 0, 5000));
        Assert.All(buffer.Take(5000), s => Assert.Equal(0.5f, s));
        // Only the trailing zero frame is left, so a 5000-sample request returns 1.
        Assert.Equal(1, mono.Read(buffer, 0, 5000)); // a short source read gives fewer samples
        Assert.Equal(0, mono.Read(buffer, 0, 5000));
    }

    /// <summary>A finite interleaved source handing out what is left of its samples.</summary>
    private sealed class ArraySource(float[] samples, int sampleRate, int channels) : ISampleProvider
    {
        private int _position;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);

        public int Read(float[] buffer, int offset, int count)
        {
            // Hands out at most what remains, and returns 0 once exhausted, which ends the
            // provider's reads.
            var n = Math.Min(count, samples.Length - _position);
            Array.Copy(samples, _position, buffer, offset, n);
            _position += n;
            return n;
        }
    }
}
