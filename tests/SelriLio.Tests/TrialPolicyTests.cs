/*
 * Tests TrialPolicy's clock and trial rules with fixed UTC times. ClockState holds the last-seen
 * time, the stamp before a forward jump, the jump time and a once-only discard flag. EvaluateClock
 * moves that state forward, it is stored as pipe-separated ticks, and IsTrialActive applies the
 * 14-day window.
 */
using SelriLio.Services;
using ClockState = SelriLio.Services.TrialPolicy.ClockState;

namespace SelriLio.Tests;

public sealed class TrialPolicyTests
{
    private static readonly DateTime March1 = new(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime March20 = March1.AddDays(19);

    [Theory]
    [InlineData(0, false)]
    [InlineData(24 * 60, false)]    // exactly the tolerance is a wobble
    [InlineData(24 * 60 + 1, true)]
    public void IsClockRollback_ToleratesADayOfBackwardWobble(int minutesBack, bool rollback) =>
        Assert.Equal(rollback, TrialPolicy.IsClockRollback(March1.AddMinutes(-minutesBack), March1));

    [Fact]
    public void EvaluateClock_KeepsTheHighWaterMark_AndForgivesOneForwardJumpOnce()
    {
        var s = TrialPolicy.EvaluateClock(March1, default).Next;
        Assert.Equal(new ClockState(March1, null, null, false), s);

        s = TrialPolicy.EvaluateClock(March1.AddHours(-2), s).Next; // a wobble never lowers the watermark
        Assert.Equal(March1, s.LastSeen);

        // A 19-day forward jump keeps the new time as LastSeen and remembers the earlier stamp and
        // the jump.
        s = TrialPolicy.EvaluateClock(March20, s).Next;
        Assert.Equal(new ClockState(March20, March1, March20, false), s);

        // Going back to just after the stamp before the jump is a recovery, not a rollback: the
        // jump is discarded and DiscardUsed is set.
        var back = TrialPolicy.EvaluateClock(March1.AddHours(2), s);
        Assert.Equal((false, true), (back.RolledBack, back.Recovered));
        Assert.Equal(new ClockState(March1.AddHours(2), null, null, true), back.Next);

        s = TrialPolicy.EvaluateClock(March20, back.Next).Next;
        // With the discard already used, a second jump and return is a rollback against the
        // jumped-to time, and the state stays put.
        var again = TrialPolicy.EvaluateClock(March1.AddHours(3), s);
        Assert.Equal((true, false, March20), (again.RolledBack, again.Recovered, again.RollbackAgainst));
        Assert.Equal(s, again.Next); // the lock holds until the clock moves forward
    }

    [Theory]
    [InlineData(23, true)]
    [InlineData(25, false)]
    public void EvaluateClock_ForgetsTheStampBeforeAJump_ADayAfterIt(int hoursAfterJump, bool stillRemembered)
    {
        // LastSeen is 20 hours after the jump; a reading 23 hours after keeps PrevSeen and JumpAt,
        // while one 25 hours after clears them.
        var s = new ClockState(March20.AddHours(20), March1, March20, false);
        var next = TrialPolicy.EvaluateClock(March20.AddHours(hoursAfterJump), s).Next;
        Assert.Equal(stillRemembered, next.PrevSeen == March1 && next.JumpAt == March20);
    }

    [Fact]
    public void EvaluateClock_IsARollback_WhenTheClockGoesBackBeyondTheStampBeforeTheJump()
    {
        // Going back before PrevSeen lies outside what can be forgiven, so it is a rollback even
        // though the discard is unused.
        var s = new ClockState(March20, March1.AddDays(9), March20, false);
        var verdict = TrialPolicy.EvaluateClock(March1, s);
        Assert.Equal((true, false, March20), (verdict.RolledBack, verdict.Recovered, verdict.RollbackAgainst));
    }

    [Fact]
    public void ClockState_RoundTripsWithEmptyFieldsForNulls()
    {
        var s = new ClockState(March20, March1, null, true);
        var stored = TrialPolicy.FormatClockState(s);
        // Each field is ticks, an empty field stands for null, and 1 marks a used discard.
        Assert.Equal($"{March20.Ticks}|{March1.Ticks}||1", stored);
        Assert.Equal(s, TrialPolicy.ParseClockState(stored));
    }

    [Theory]
    [InlineData(null, null, false)]
    [InlineData("x|5|5|1", null, false)]           // a bad first field drops the whole state
    [InlineData("638000000000000000", null, false)] // the bare stamp written at trial start
    [InlineData("638000000000000000|-5|x|yes", null, false)]
    [InlineData("638000000000000000|5||1", 5L, true)]
    public void ParseClockState_ReadsMissingOrBadFieldsAsNull(string? stored, long? prevTicks, bool discardUsed)
    {
        var s = TrialPolicy.ParseClockState(stored);
        Assert.Equal(stored?.StartsWith('6') == true ? new DateTime(638000000000000000, DateTimeKind.Utc) : null, s.LastSeen);
        Assert.Equal(prevTicks is { } t ? new DateTime(t, DateTimeKind.Utc) : null, s.PrevSeen);
        Assert.Null(s.JumpAt);
        Assert.Equal(discardUsed, s.DiscardUsed);
    }

    [Theory]
    [InlineData(false, 1, false, false)]
    [InlineData(true, 13.99, false, true)]
    [InlineData(true, 14, false, false)]
    [InlineData(true, 1, true, false)]
    public void IsTrialActive_ForFourteenDaysFromTheStartUnlessTheClockWasRolledBack(bool started, double daysIn, bool rolledBack, bool active) =>
        Assert.Equal(active, TrialPolicy.IsTrialActive(started ? March1 : null, March1.AddDays(daysIn), rolledBack));
}
