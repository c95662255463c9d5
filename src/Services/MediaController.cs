/*
 * Pauses every media session that is currently playing and later resumes only the ones it paused.
 * PauseAllAsync and ResumeAllAsync run one at a time through a single-slot semaphore, and a list
 * guarded by its own lock holds the sessions waiting to be resumed. A counter of pauses queued on
 * the semaphore lets a resume that finds a new pause waiting hand its sessions to that pause
 * instead of playing them. InitializeAsync must succeed first; until it does, pausing does
 * nothing.
 */
using Windows.Media.Control;
using Serilog;

namespace SelriLio.Services;

/// <summary>
/// Pauses media playback from other apps (Spotify, Chrome, etc.) while recording
/// and resumes it after transcription, using the Windows Media Transport Controls API.
/// </summary>
public sealed class MediaController
{
    private GlobalSystemMediaTransportControlsSessionManager? _sessionManager;
    /// <summary>
    /// Filled by PauseAllAsync and moved into a snapshot by ResumeAllAsync, which then clears it.
    /// </summary>
    private readonly List<GlobalSystemMediaTransportControlsSession> _pausedSessions = [];
    private readonly object _pausedSessionsLock = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _initialized;
    /// <summary>
    /// Counts PauseAllAsync calls that have passed the enabled check but have not yet entered the
    /// gate. ResumeAllAsync reads it while it holds the gate.
    /// </summary>
    private int _pendingPauses;
    /// <summary>
    /// Set by a resume that deferred itself, so the next pause keeps the handed-over sessions
    /// instead of clearing them.
    /// </summary>
    private bool _keepPausedForNextPause;

    /// <summary>
    /// Enable/disable media pause/resume behavior.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public async Task InitializeAsync()
    {
        try
        {
            _sessionManager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            _initialized = true;
            Log.Information("MediaController initialized");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to initialize MediaController — media pause/resume disabled");
            // The flag stays false, so every later PauseAllAsync returns at once.
            _initialized = false;
        }
    }

    public async Task PauseAllAsync()
    {
        if (!IsEnabled || !_initialized || _sessionManager is null) return;

        // Incrementing before waiting lets a resume that currently holds the gate see that this
        // pause is queued.
        Interlocked.Increment(ref _pendingPauses);
        await _gate.WaitAsync();
        try
        {
            Interlocked.Decrement(ref _pendingPauses);
            lock (_pausedSessionsLock)
            {
                // Example: if a resume deferred two sessions, they stay in the list and any newly
                // paused sessions are added after them. The next resume then plays all of them.
                if (!_keepPausedForNextPause) _pausedSessions.Clear();
                _keepPausedForNextPause = false;
            }

            foreach (var session in _sessionManager.GetSessions())
            {
                try
                {
                    if (session.GetPlaybackInfo().PlaybackStatus !=
                        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                        continue;

                    // Only sessions that accept the pause are recorded, so a resume targets only
                    // playback this code stopped.
                    if (await session.TryPauseAsync())
                    {
                        lock (_pausedSessionsLock)
                        {
                            _pausedSessions.Add(session);
                        }
                        Log.Debug("Paused media session: {Source}", session.SourceAppUserModelId);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Failed to pause session: {Source}", session.SourceAppUserModelId);
                }
            }

            int count;
            lock (_pausedSessionsLock)
            {
                count = _pausedSessions.Count;
            }
            if (count > 0)
            {
                Log.Information("Paused {Count} media session(s)", count);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to enumerate media sessions for pause");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Fire-and-forget — used from the hotkey cleanup path so the cleanup doesn't
    /// wait on the resume delay.
    /// </summary>
    public void ResumeAllInBackground()
    {
        // The OnlyOnFaulted continuation logs and observes any exception, so the discarded task is
        // never left with an unobserved fault.
        _ = ResumeAllAsync().ContinueWith(
            t => Log.Debug(t.Exception, "Background media resume failed"),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    public async Task ResumeAllAsync()
    {
        await _gate.WaitAsync();
        try
        {
            List<GlobalSystemMediaTransportControlsSession> pausedSnapshot;
            lock (_pausedSessionsLock)
            {
                // Returning here still runs the finally block, which releases the gate.
                if (!IsEnabled || _pausedSessions.Count == 0) return;
                pausedSnapshot = [.. _pausedSessions];
                _pausedSessions.Clear();
            }

            // The gate stays held during this wait. A pause that starts now increments the counter
            // and blocks, and the check below sees it.
            await Task.Delay(300);

            // A new recording started while we waited: the pause command is still in
            // flight, so resuming now could cancel it. The new recording's own pause
            // adopts this snapshot and resumes it when that recording finishes.
            if (Volatile.Read(ref _pendingPauses) > 0)
            {
                lock (_pausedSessionsLock)
                {
                    // The sessions go back into the list instead of being resumed, and the flag
                    // stops the queued pause from clearing them.
                    _pausedSessions.AddRange(pausedSnapshot);
                    _keepPausedForNextPause = true;
                }
                Log.Debug("Media resume skipped: a new recording is starting; {Count} session(s) stay paused",
                    pausedSnapshot.Count);
                return;
            }

            foreach (var session in pausedSnapshot)
            {
                try
                {
                    await session.TryPlayAsync();
                    Log.Debug("Resumed media session: {Source}", session.SourceAppUserModelId);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Failed to resume session: {Source}", session.SourceAppUserModelId);
                }
            }

            // The logged count is the snapshot size, whether or not each play call succeeded.
            if (pausedSnapshot.Count > 0)
            {
                Log.Information("Resumed {Count} media session(s)", pausedSnapshot.Count);
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
