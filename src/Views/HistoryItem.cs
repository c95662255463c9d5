using System;
using Microsoft.UI.Xaml;

namespace SelriLio.Views;

/// <summary>
/// View model for a single history entry.
/// </summary>
public class HistoryItem
{
    /// <summary>Unique identifier of the entry.</summary>
    public Guid Id { get; set; }

    /// <summary>Full transcribed text for this entry.</summary>
    public string Text { get; set; } = "";

    /// <summary>Timestamp as shown to the user.</summary>
    public string TimestampDisplay { get; set; } = "";

    /// <summary>Duration as shown to the user.</summary>
    public string DurationDisplay { get; set; } = "";

    /// <summary>Name of the model used for transcription.</summary>
    public string ModelName { get; set; } = "";

    /// <summary>Word count as shown to the user.</summary>
    public string WordCountDisplay { get; set; } = "";

    /// <summary>Date group heading ("Today", "Yesterday", …).</summary>
    public string DateGroup { get; set; } = "";

    /// <summary>Raw duration in seconds.</summary>
    public double DurationSeconds { get; set; }

    /// <summary>Word count as an integer.</summary>
    public int WordCount { get; set; }

    /// <summary>Raw timestamp of the entry.</summary>
    public DateTime Timestamp { get; set; }

    /// <summary>Path to the audio file saved for this entry, if any.</summary>
    public string? AudioFilePath { get; set; }

    /// <summary>True when the entry is currently marked for bulk selection.</summary>
    public bool IsSelected { get; set; }

    /// <summary>Visibility hint for bulk-selection rendering.</summary>
    public Visibility BulkModeVisible { get; set; } = Visibility.Collapsed;

    /// <summary>User quality rating.</summary>
    public int QualityRating { get; set; }

    /// <summary>
    /// Groups a timestamp into a human-readable bucket.
    /// </summary>
    public static string GetDateGroup(DateTime timestamp)
    {
        // Read once so every comparison below uses the same local date, even if the clock passes
        // midnight during the call. Time of day is dropped on both sides, so 23:59 and 00:01 fall
        // into different groups.
        var today = DateTime.Today;
        if (timestamp.Date == today) return "Today";
        if (timestamp.Date == today.AddDays(-1)) return "Yesterday";
        // The order of checks matters: this branch only sees dates that are neither today nor
        // yesterday. It is a rolling window, not a calendar week. With today as the 10th, the 3rd
        // through the 8th give "This Week" and the 2nd gives "Older". Future dates also land here.
        if (timestamp.Date >= today.AddDays(-7)) return "This Week";
        return "Older";
    }
}
