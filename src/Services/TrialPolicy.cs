using System;
using System.Globalization;

namespace SelriLio.Services;

/// <summary>
/// Pure trial arithmetic. TrialManager owns the encrypted storage and the registry
/// sentinel (those are stateful and need the disk); the decisions it makes are here,
/// where they are testable.
/// </summary>
public static class TrialPolicy
{
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);

    /// <summary>A backward jump smaller than this is a wobbly clock (an NTP correction
    /// jumping backwards), not a rollback.</summary>
    public static readonly TimeSpan RollbackTolerance = TimeSpan.FromHours(24);

    /// <param name="nowUtc">The current time.</param>
    /// <param name="lastSeenUtc">The latest time any session has observed - the trial's
    /// high-water clock. A rollback reads the clock earlier than it.</param>
    public static bool IsClockRollback(DateTime nowUtc, DateTime lastSeenUtc) =>
        lastSeenUtc - nowUtc > RollbackTolerance;

    /// <param name="lastSeenUtc">The previous watermark, or null when there is none yet;
    /// the later of it and <paramref name="nowUtc"/> is kept.</param>
    public static DateTime NextLastSeen(DateTime nowUtc, DateTime? lastSeenUtc) =>
        lastSeenUtc is { } last && last > nowUtc ? last : nowUtc;

    /// <summary>
    /// The decoded form of the clock watermark trial-seen.dat holds.
    /// </summary>
    /// <remarks>
    /// Four values rather than one because a wrong stamp has to be forgotten, not
    /// just remembered: see <see cref="EvaluateClock"/>.
    /// </remarks>
    public readonly record struct ClockState(
        DateTime? LastSeen,
        DateTime? PrevSeen,
        DateTime? JumpAt,
        bool DiscardUsed);

    /// <summary>
    /// The verdict of one trial-clock evaluation: the clock state to persist, whether the
    /// clock was rolled back, and the stamp it was rolled back against.
    /// </summary>
    /// <param name="RolledBack">True when the clock reads more than
    /// <see cref="RollbackTolerance"/> earlier than the watermark and no discard applies.
    /// The trial stays locked until the clock is corrected.</param>
    /// <param name="Next">The clock state to persist.</param>
    /// <param name="Recovered">True when a one-off future stamp was discarded as a wrong
    /// clock (once per trial).</param>
    /// <param name="RollbackAgainst">The watermark a rollback was detected against, or
    /// null when there was none.</param>
    public readonly record struct ClockVerdict(
        bool RolledBack,
        ClockState Next,
        bool Recovered,
        DateTime? RollbackAgainst);

    /// <summary>
    /// Decides the next step in the clock-watermark state machine.
    /// </summary>
    /// <remarks>
    /// A forward jump of more than <see cref="RollbackTolerance"/> records the stamp before
    /// the jump in <see cref="ClockState.PrevSeen"/> and the jump time in
    /// <see cref="ClockState.JumpAt"/>. If the clock later comes back before the jump, that
    /// jump is discarded once per trial; otherwise it is a rollback. Once the jump is more than
    /// <see cref="RollbackTolerance"/> old it is forgotten.
    /// </remarks>
    public static ClockVerdict EvaluateClock(DateTime nowUtc, ClockState s)
    {
        // With no watermark there is nothing to compare against, so the current time becomes the
        // first one.
        if (s.LastSeen is not { } lastSeen)
            return new(false, s with { LastSeen = nowUtc }, false, null);

        if (IsClockRollback(nowUtc, lastSeen))
        {
            // Recovery needs the clock to be back near the stamp before the jump, e.g. a jump from
            // March 1 to March 20 and then back to March 1 is forgiven once and restarts the
            // watermark from March 1.
            if (s is { DiscardUsed: false, PrevSeen: { } prev } && !IsClockRollback(nowUtc, prev))
                return new(false,
                    new ClockState(NextLastSeen(nowUtc, prev), null, null, DiscardUsed: true),
                    Recovered: true,
                    null);

            // State is returned unchanged, so the lock holds until the clock moves forward again.
            return new(true, s, false, lastSeen);
        }

        // A forward jump of more than a day is remembered, so a later return to the earlier time
        // can be forgiven rather than locking the trial.
        if (nowUtc - lastSeen > RollbackTolerance)
        {
            var jumped = s with { LastSeen = nowUtc, PrevSeen = lastSeen, JumpAt = nowUtc };
            return new(false, jumped, false, null);
        }

        // Small backward wobbles within tolerance keep the higher watermark instead of lowering
        // it.
        var advanced = s with { LastSeen = NextLastSeen(nowUtc, lastSeen) };

        // After a day past the jump the new time is accepted and the stamp from before it can no
        // longer be used for recovery.
        if (s.JumpAt is { } jumpAt && nowUtc - jumpAt > RollbackTolerance)
            advanced = advanced with { PrevSeen = null, JumpAt = null };

        return new(false, advanced, false, null);
    }

    /// <summary>
    /// Pipe-separated, null-safe round trip.
    /// </summary>
    /// <remarks>
    /// Fields missing from a shorter stored value (such as the bare tick count written
    /// when the trial starts) read as null or false.
    /// </remarks>
    public static ClockState ParseClockState(string? stored)
    {
        // A missing value and an unparsable first field both give an all-null state with
        // DiscardUsed false.
        if (string.IsNullOrEmpty(stored)) return default;
        var p = stored.Split('|');
        // Every other field depends on LastSeen, so a bad first field throws away the whole state.
        if (ParseTicks(p[0]) is not { } last) return default;
        return new(last,
                   p.Length > 1 ? ParseTicks(p[1]) : null,
                   p.Length > 2 ? ParseTicks(p[2]) : null,
                   p.Length > 3 && p[3] == "1");
    }

    /// <summary>
    /// Always writes four fields, empty for nulls, e.g. "638000000000000000|||0".
    /// </summary>
    public static string FormatClockState(ClockState s) =>
        string.Join('|', FormatTicks(s.LastSeen), FormatTicks(s.PrevSeen), FormatTicks(s.JumpAt), s.DiscardUsed ? "1" : "0");

    // An empty or unparsable field reads as no stamp.
    private static DateTime? ParseTicks(string p) =>
        long.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var t) && t <= DateTime.MaxValue.Ticks
            ? new DateTime(t, DateTimeKind.Utc)
            : null;

    private static string FormatTicks(DateTime? d) => d?.Ticks.ToString(CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Active when a trial has started, the clock was not rolled back, and less than
    /// the trial length has elapsed since the start.
    /// </summary>
    public static bool IsTrialActive(DateTime? startUtc, DateTime nowUtc, bool clockRolledBack)
        => startUtc is { } start && !clockRolledBack && (nowUtc - start) < TrialLength;
}
