namespace SelriLio.Services;

// Owns the "last pasted text/time" plus its countdown timer, all under one lock.
public sealed class TrackedPasteState {
    private readonly object _gate = new();
    private string? _text;
    private DateTime? _time;
    private CancellationTokenSource? _timerCts;
    // Bumped on every Track(). Clearing by generation, not just by whether the timer was cancelled, guarantees an old expired timer can never wipe a newer paste's text.
    private int _generation;

    // Record a paste; cancel any in-flight countdown and return the new timer's token.
    public CancellationToken Track(string text, DateTime time) {
        lock (_gate) {
            // Cancel before disposing so a countdown still waiting on the old token sees
            // cancellation rather than a disposed source; disposing alone would not signal it.
            _timerCts?.Cancel();
            _timerCts?.Dispose();
            _timerCts = new CancellationTokenSource();
            _text = text;
            _time = time;
            // The increment happens inside the lock together with the new text, so a Snapshot
            // never pairs new text with the old generation.
            _generation++;
            return _timerCts.Token;
        }
    }

    public readonly record struct Snapshot(string? Text, DateTime? Time, int Generation);

    // Atomic read of both fields - never a torn text-without-time.
    public Snapshot Read() {
        lock (_gate) {
            return new Snapshot(_text, _time, _generation);
        }
    }

    // Cancel the running countdown without clearing the data.
    public void CancelTimer() {
        lock (_gate) {
            // The source is not disposed or nulled, so a later Track() or Clear() still disposes
            // it.
            _timerCts?.Cancel();
        }
    }

    // Clear only if no new Track() happened since the Snapshot that produced this generation was read. Returns false if the clear was skipped because a newer paste took over.
    public bool ClearIfCurrent(int generation) {
        lock (_gate) {
            // A Track() after the Snapshot was read bumps _generation, so a stale countdown sees a
            // mismatch and leaves the newer paste alone.
            if (generation != _generation) {
                return false;
            }
            ClearLocked();
            return true;
        }
    }

    // Cancel the running countdown and clear the tracked text/time.
    public void Clear() {
        lock (_gate) {
            ClearLocked();
        }
    }

    // Caller holds _gate.
    private void ClearLocked() {
        _timerCts?.Cancel();
        _timerCts?.Dispose();
        _timerCts = null;
        _text = null;
        _time = null;
    }
}
