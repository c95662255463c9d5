using System.Collections.Generic;

namespace SelriLio.Audio;

/// <summary>
/// Bounds how often the recorder is allowed to hard-reset the audio stack in response to
/// failures. Without a bound, one broken device turns into a loop: reset -> retry -> fail ->
/// reset, forever, while spamming logs and notifications. With it: at most
/// <see cref="MaxResetsPerWindow"/> resets per <see cref="WindowMs"/>, then one notification and
/// a quiet <see cref="CooldownMs"/> before trying again.
///
/// Pure logic with an explicit clock, so the policy is testable without NAudio or real audio.
/// </summary>
public sealed class AudioResetPolicy
{
    public const int MaxResetsPerWindow = 3;
    public const long WindowMs = 60_000;
    public const long CooldownMs = 30_000;

    /// <summary>How long to let Windows settle after a device reset before re-arming.</summary>
    public const int SettleDelayMs = 1_000;

    public enum Decision
    {
        /// <summary>Run the full teardown + device reset + re-arm.</summary>
        Reset,
        /// <summary>Retry limit exceeded: tell the user once and stop churning for a while.</summary>
        NotifyAndCooldown,
        /// <summary>Inside a cooldown: the failure is logged but no reset is attempted.</summary>
        Suppressed,
    }

    private readonly Queue<long> _resetTimes = new();
    private long _cooldownUntil;

    /// <summary>
    /// nowMs must come from a monotonic clock such as Environment.TickCount64, and calls must be
    /// serialized, because the queue and the cooldown field are not locked.
    /// </summary>
    public Decision OnFailure(long nowMs)
    {
        // During a cooldown, failures do not count toward the window, so the cooldown is never
        // extended.
        if (nowMs < _cooldownUntil)
            return Decision.Suppressed;

        // Forget resets that have aged out of the window.
        while (_resetTimes.Count > 0 && nowMs - _resetTimes.Peek() > WindowMs)
            _resetTimes.Dequeue();

        // Example: resets at 0, 10 s and 20 s, then a failure at 30 s. The fourth failure triggers
        // cooldown until 60 s, so at most 3 resets happen in the window.
        if (_resetTimes.Count >= MaxResetsPerWindow)
        {
            _cooldownUntil = nowMs + CooldownMs;
            // Clearing the queue means the first failure after the cooldown gets a fresh budget of
            // three resets.
            _resetTimes.Clear();
            return Decision.NotifyAndCooldown;
        }

        _resetTimes.Enqueue(nowMs);
        return Decision.Reset;
    }
}
