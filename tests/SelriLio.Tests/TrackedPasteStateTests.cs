/*
 * Checks TrackedPasteState, which keeps the last pasted text, its time and a generation, and
 * returns a cancellation token from each Track. A new Track cancels the previous token, and
 * ClearIfCurrent ignores a stale generation.
 */
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class TrackedPasteStateTests
{
    private static readonly DateTime Now = new(2025, 5, 1, 9, 0, 0);

    [Fact]
    public void Track_CancelsTheEarlierCountdown_AndAStaleClearLeavesTheNewerPaste()
    {
        var state = new TrackedPasteState();
        var first = state.Track("one", Now);
        var stale = state.Read().Generation;
        var second = state.Track("two", Now.AddSeconds(1));

        Assert.True(first.IsCancellationRequested);
        // This generation went stale when the second paste was tracked, so clearing with it
        // returns false and changes nothing.
        Assert.False(state.ClearIfCurrent(stale));
        Assert.Equal(("two", Now.AddSeconds(1)), (state.Read().Text, state.Read().Time));
        Assert.False(second.IsCancellationRequested);

        Assert.True(state.ClearIfCurrent(state.Read().Generation));
        Assert.True(second.IsCancellationRequested);
        Assert.Equal((null, null), (state.Read().Text, state.Read().Time));
    }

    [Fact]
    public void CancelTimer_StopsTheCountdownButKeepsThePaste_WhileClearDropsIt()
    {
        var state = new TrackedPasteState();
        var token = state.Track("one", Now);
        state.CancelTimer();
        Assert.True(token.IsCancellationRequested);
        Assert.Equal("one", state.Read().Text);
        state.Clear();
        Assert.Null(state.Read().Text);
    }
}
