namespace SelriLio.Data;

/// <summary>
/// Lifetime-accumulated stats.
/// </summary>
public sealed class CumulativeStats
{
    public long TotalWords { get; init; }
    public double TotalDurationSeconds { get; init; }
    public int TotalTranscriptions { get; init; }
    public double LongestSessionSeconds { get; init; }
    /// <summary>
    /// Defaults to the construction time, so a fresh instance reports one day tracked.
    /// </summary>
    public DateTime TrackingStartDate { get; init; } = DateTime.Now;
    /// <summary>Calendar days since tracking started (at least 1).</summary>
    public int DaysTracked => Math.Max(1, (int)(DateTime.Now - TrackingStartDate).TotalDays);

    /// <summary>Typing-equivalent seconds (assumes 35 WPM) — what you would have spent typing what you dictated.</summary>
    public double TypingTimeEquivalent => TotalWords / 35.0 * 60.0;
    /// <summary>
    /// Goes negative when dictation took longer than typing would have.
    /// </summary>
    public double TimeSavedSeconds => TypingTimeEquivalent - TotalDurationSeconds;
    /// <summary>Multiplier: typing time / dictation time. Guards against division-by-zero on cold start.</summary>
    public double SpeedMultiplier => TotalDurationSeconds > 0 ? TypingTimeEquivalent / TotalDurationSeconds : 0;
    /// <summary>Lifetime WPM while actually speaking (duration-weighted, not per-session).</summary>
    public double AverageWPM => TotalDurationSeconds > 0 ? TotalWords / (TotalDurationSeconds / 60.0) : 0;
    /// <summary>
    /// Zero transcriptions reports 0 rather than dividing by zero.
    /// </summary>
    public double AverageSessionSeconds => TotalTranscriptions > 0 ? TotalDurationSeconds / TotalTranscriptions : 0;
    /// <summary>Approximate keystrokes avoided: 6 per word (5 chars + space) that no longer have to be typed.</summary>
    public long KeystrokesSaved => TotalWords * 6;
    public int CurrentStreak { get; init; }
    public int BestStreak { get; init; }
    public int BestSessionWords { get; init; }
}

/// <summary>One row of the daily-history table.</summary>
public sealed class DailyStatEntry
{
    public DateTime Date { get; init; }
    public double VoiceMinutes { get; init; }
    public double TimeSavedMinutes { get; init; }
}
