namespace SelriLio.State;

/// <summary>
/// The one recording start that may be running. A start awaits the media pause and the prompt
/// rebuild while the state is still Idle, so a quick key-up lands before capture is up; it is
/// held here and handed back when the start completes. Called from the UI thread and hook
/// callbacks, so every read and write is under one lock.
/// </summary>
public sealed class StartInFlight
{
    private readonly object _gate = new();
    private bool _inFlight;
    private bool _stopRequested;

    public bool IsInFlight
    {
        get { lock (_gate) return _inFlight; }
    }

    /// <summary>False when another start still holds the slot.</summary>
    public bool TryBegin()
    {
        lock (_gate)
        {
            if (_inFlight) return false;
            _inFlight = true;
            _stopRequested = false;
            return true;
        }
    }

    /// <summary>Frees the slot and says whether a stop was requested while the start ran.</summary>
    public bool Complete()
    {
        lock (_gate)
        {
            var stopRequested = _stopRequested;
            _inFlight = false;
            _stopRequested = false;
            return stopRequested;
        }
    }

    /// <summary>
    /// Defers a stop to the start in flight. False when no start is running: the key-up is then
    /// the caller's to handle.
    /// </summary>
    public bool RequestStop()
    {
        lock (_gate)
        {
            if (!_inFlight) return false;
            _stopRequested = true;
            return true;
        }
    }
}
