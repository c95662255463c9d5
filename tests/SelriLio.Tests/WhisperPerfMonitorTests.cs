/*
 * Tests how WhisperPerfMonitor picks a smaller model and a slowness bound for each model, which
 * samples it drops, and how it takes the median real-time factor over a bounded window of recent
 * samples.
 */
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class WhisperPerfMonitorTests
{
    [Theory]
    [InlineData("ggml-large-v3", "ggml-large-v3-turbo-q5_0", 0.5)]
    [InlineData("ggml-large-v3-turbo", "ggml-large-v3-turbo-q5_0", 0.5)]
    [InlineData("ggml-base.en", "ggml-large-v3-turbo-q5_0", 0.5)]
    [InlineData("ggml-large-v3-turbo-q5_0", null, 0.2)] // the floor has no step down, so a stricter bound
    [InlineData("ggml-small", null, 0.5)]
    public void StepDownAndThreshold_FollowTheModel(string model, string? target, double threshold)
    {
        Assert.Equal(target, WhisperPerfMonitor.StepDownTargetFor(model, "en"));
        Assert.Equal(threshold, WhisperPerfMonitor.ThresholdFor(model));
    }

    [Theory]
    [InlineData(1.99, 1000)]
    [InlineData(2.0, 0)]
    [InlineData(5.0, -10)]
    public void AddSample_IgnoresShortClipsAndNonPositiveTimings(double audioSeconds, long inferenceMs)
    {
        var monitor = new WhisperPerfMonitor();
        // The 1.99 s clip is under the two-second minimum; the other rows have long enough clips
        // but zero or negative timings.
        monitor.AddSample(audioSeconds, inferenceMs);
        Assert.Equal(0, monitor.SampleCount);
    }

    [Fact]
    public void IsTooSlow_NeedsThreeSamplesAndAMedianStrictlyAboveTheThreshold()
    {
        var monitor = new WhisperPerfMonitor();
        monitor.AddSample(10, 9000);
        monitor.AddSample(10, 9000);
        Assert.False(monitor.IsTooSlowForHardware);
        // Real-time factor is inference time over audio length, so 9000 ms on 10 s gives 0.9 and
        // 1000 ms gives 0.1; the median of 0.9, 0.9, 0.1 is 0.9.
        monitor.AddSample(10, 1000);
        Assert.Equal(0.9, monitor.MedianRtf, 9);
        Assert.True(monitor.IsTooSlowForHardware);
        // The comparison is strict, so a median equal to the bound does not count as too slow.
        Assert.False(monitor.IsTooSlowFor(0.9));
        // Sorted values 0.1, 0.3, 0.9, 0.9 give (0.3 + 0.9) / 2 = 0.6.
        monitor.AddSample(10, 3000);
        Assert.Equal(0.6, monitor.MedianRtf, 9); // even count: the two middle values averaged
        monitor.Reset();
        Assert.Equal((0, 0.0), (monitor.SampleCount, monitor.MedianRtf));
    }

    [Fact]
    public void AddSample_KeepsOnlyTheLatestWindow()
    {
        var monitor = new WhisperPerfMonitor();
        for (var i = 0; i < 8; i++) monitor.AddSample(2, 4000);
        for (var i = 0; i < 5; i++) monitor.AddSample(2, 200);
        Assert.Equal(8, monitor.SampleCount);
        // Eight samples at 2.0 then five at 0.1 leave three at 2.0 and five at 0.1, so both middle
        // values are 0.1.
        Assert.Equal(0.1, monitor.MedianRtf, 9);
    }
}
