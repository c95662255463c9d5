/*
 * Tests the small rules behind recording control: which takes the key-up safety net may stop, what
 * Esc does in each state, the StartInFlight handshake, BoundedWait's give-up path and the order of
 * steps in CompressedAudioCommit.
 */
using System.Runtime.CompilerServices;
using SelriLio.Models;
using SelriLio.State;

namespace SelriLio.Tests;

public sealed class AppStateRulesTests
{
    [Theory]
    [InlineData(RecordingStartSource.HotkeyKey, false, true)]
    [InlineData(RecordingStartSource.HotkeyKey, true, false)]
    [InlineData(RecordingStartSource.MiddleClick, false, false)]
    [InlineData(RecordingStartSource.AppCommand, false, false)]
    public void KeyUpSafetyNetOnlyStopsHeldHotkeyTakes(RecordingStartSource source, bool handsFree, bool expected) =>
        Assert.Equal(expected, KeyUpSafetyNet.AppliesTo(source, handsFree));

    [Theory]
    [InlineData(RecordingState.Recording, true, false, EscapeAction.CancelAndDiscard)]
    [InlineData(RecordingState.Recording, false, true, EscapeAction.CancelAndDiscard)]
    [InlineData(RecordingState.Recording, false, false, EscapeAction.CancelKeepAudio)]
    [InlineData(RecordingState.Transcribing, true, true, EscapeAction.Ignore)]
    [InlineData(RecordingState.Idle, true, true, EscapeAction.Ignore)]
    public void EscapeCancelsOnlyALiveRecording(RecordingState state, bool held, bool inOurApp, EscapeAction expected) =>
        Assert.Equal(expected, EscapeCancelPolicy.Decide(state, held, inOurApp));

    [Fact]
    public void KeyUpDuringStartIsHandedBackOnce()
    {
        var start = new StartInFlight();
        // With no start running, a stop request is refused and the key-up stays with the caller.
        Assert.False(start.RequestStop());
        Assert.True(start.TryBegin());
        // A second start is refused while the first still holds the slot.
        Assert.False(start.TryBegin());
        Assert.True(start.RequestStop());
        // Complete hands back the stop deferred during the start and clears it. The next begin and
        // complete pair therefore reports no stop.
        Assert.True(start.Complete());
        Assert.False(start.IsInFlight);
        Assert.True(start.TryBegin());
        Assert.False(start.Complete());
    }

    [Fact]
    public async Task BoundedWaitGivesUpOnASlowTaskWithoutLeavingItsFaultUnobserved()
    {
        var unobserved = false;
        // The flag is set only by the fault raised in FaultAfterGivingUp, matched on type and
        // message, so unrelated unobserved exceptions cannot fail this test.
        EventHandler<UnobservedTaskExceptionEventArgs> onUnobserved = (_, e) =>
            unobserved |= e.Exception.InnerException is TimeoutException { Message: "late fault" };
        TaskScheduler.UnobservedTaskException += onUnobserved;
        try
        {
            Assert.True(await BoundedWait.WithinAsync(Task.Delay(5), 5000));
            FaultAfterGivingUp();
            // Collecting and running finalizers makes the abandoned task report any unobserved
            // fault now. A flag still false shows that BoundedWait observed the late fault.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(unobserved);
        }
        finally
        {
            TaskScheduler.UnobservedTaskException -= onUnobserved;
        }
    }

    /// <summary>
    /// NoInlining keeps the TaskCompletionSource in a frame that has returned, so nothing in the
    /// test still references the task when the collection runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void FaultAfterGivingUp()
    {
        var slow = new TaskCompletionSource();
        // The task is never completed within the 20 ms limit, so the wait gives up with false. The
        // fault arrives only afterwards.
        Assert.False(BoundedWait.WithinAsync(slow.Task, 20).GetAwaiter().GetResult());
        slow.SetException(new TimeoutException("late fault"));
    }

    [Fact]
    public void CompressedAudioCommitDeletesTheWavOnlyAfterTheRecordMoves()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var wav = Path.Combine(dir, "a.wav");
        var m4a = Path.Combine(dir, "a.m4a");
        File.WriteAllText(wav, "w");
        File.WriteAllText(m4a, "c");

        // A failing record update must propagate, and the WAV must still exist afterwards.
        Assert.Throws<IOException>(() => CompressedAudioCommit.Commit(wav, m4a, _ => throw new IOException()));
        Assert.True(File.Exists(wav));

        string? recordPath = null;
        CompressedAudioCommit.Commit(wav, m4a, p => recordPath = p);
        Assert.Equal(m4a, recordPath);
        Assert.False(File.Exists(wav));
        Directory.Delete(dir, true);
    }
}
