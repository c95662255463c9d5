using static SelriLio.Audio.RecordingLimitPolicy;
using LimitAction = SelriLio.Audio.RecordingLimitPolicy.Action;

namespace SelriLio.Tests;

public sealed class RecordingLimitPolicyTests
{
    private const long MB = 1024 * 1024;

    [Theory]
    // After one warning the next comes at 6 minutes, not on every tick after 3; a negative count disables it.
    [InlineData(200, 3, 15, 1, 0, 0, LimitAction.Continue, StopReason.None)]
    [InlineData(360, 3, 15, 1, 0, 0, LimitAction.Warn, StopReason.None)]
    [InlineData(180, 3, 15, -1, 0, 0, LimitAction.Continue, StopReason.None)]
    [InlineData(900, 3, 15, 4, 0, 0, LimitAction.HardStop, StopReason.Duration)]
    [InlineData(3600, 0, 0, 0, 0, 0, LimitAction.Continue, StopReason.None)]
    // 600 s projects about 73 MB at the peak, more than half of 100 MB.
    [InlineData(600, 3, 0, 9, 100 * MB, 0, LimitAction.HardStop, StopReason.Memory)]
    // A nearly full disk wins over every other limit.
    [InlineData(900, 3, 15, 0, 100 * MB, 100 * MB, LimitAction.HardStop, StopReason.Disk)]
    public void Evaluate_DecidesByDiskMemoryDurationThenWarning(
        int elapsedSeconds, int warnMinutes, int stopMinutes, int warningsIssued,
        long availableBytes, long freeDiskBytes, LimitAction action, StopReason reason)
    {
        var decision = Evaluate(TimeSpan.FromSeconds(elapsedSeconds), TimeSpan.FromMinutes(warnMinutes),
            TimeSpan.FromMinutes(stopMinutes), warningsIssued, availableBytes, freeDiskBytes);

        Assert.Equal(new Decision(action, reason), decision);
    }

    [Theory]
    // Without measurements the decode is assumed at half real time: 5 minutes would take 2.5.
    [InlineData(300, 0, true)]
    [InlineData(600, 0.1, false)]
    public void ShouldDeferTranscription_WhenTheDecodeWouldPassTwoMinutes(int audioSeconds, double medianRtf, bool expected) =>
        Assert.Equal(expected, ShouldDeferTranscription(TimeSpan.FromSeconds(audioSeconds), medianRtf));
}
