using System;

namespace SelriLio.Data;

/// <summary>
/// Transcription-history retention rules, deliberately platform-free so the policy is
/// testable without a UI host.
///
/// <c>retention = 0</c> is "Forever". Every positive window means rows past the cutoff are
/// DELETED from the database, and their audio files become orphans for the caller to reap.
/// </summary>
public static class HistoryRetention
{
    /// <summary>The largest retention window honoured; larger stored values are clamped to it.</summary>
    public const int MaxDays = 3650;

    /// <summary>Retention value meaning nothing is ever purged.</summary>
    public const int Forever = 0;

    /// <summary>Seeds Forever: nothing is ever purged unless the user deliberately asks for a window.</summary>
    public const int DefaultDays = 0;

    /// <summary>Earlier default: a seven-day purge.</summary>
    public const int LegacyDefaultDays = 7;

    /// <summary>How often a running app re-runs the purge.</summary>
    public static readonly TimeSpan AutoPurgeInterval = TimeSpan.FromDays(1);

    /// <summary>
    /// Load-time migration, pure so it is testable without JSON I/O. Installs that were never
    /// migrated and still carry the old seven-day default are upgraded to Forever once. A
    /// migrated user's explicit choice, including Last 7 days, is kept as is.
    /// </summary>
    public static (int Days, bool Migrated) OnLoad(int storedDays, bool migrated)
    {
        // Stored values outside 0..MaxDays are pulled into range first, so a negative value
        // becomes Forever and 9999 becomes 3650 before the legacy check runs.
        var days = Math.Clamp(storedDays, 0, MaxDays);
        // Only an unmigrated 7 is treated as the old default; once the flag is true, a 7 is the
        // user's own choice and stays.
        if (!migrated && days == LegacyDefaultDays)
            days = DefaultDays;
        // The flag is always returned true, so the upgrade runs at most once per install as long
        // as the caller saves it.
        return (days, true);
    }

    /// <summary>The purge cutoff, or false for Forever. Zero or negative values mean Forever;
    /// absurd values from a corrupted settings file are clamped to <see cref="MaxDays"/> so the
    /// date maths never overflows. Local time on purpose: the stored Timestamps are local and
    /// the user's "last week" is their local week.</summary>
    public static bool TryGetCutoff(int retentionDays, DateTime now, out DateTime cutoff)
    {
        cutoff = default;
        if (retentionDays <= 0) return false;
        // MaxDays also caps the window here: 5000 behaves as 3650, so now.AddDays(-3650) stays far
        // from DateTime.MinValue.
        cutoff = now.AddDays(-Math.Min(retentionDays, MaxDays));
        return true;
    }
}
