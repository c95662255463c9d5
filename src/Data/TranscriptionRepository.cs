using System;
using System.IO;
using LiteDB;

namespace SelriLio.Data;

/// <summary>
/// A dictated transcription. Plain POCO so it serializes to clean
/// JSON inside LiteDB (no LiteDB-specific attributes).
/// </summary>
public class TranscriptionRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text { get; set; } = "";
    /// <summary>
    /// Local time, matching the local cutoff that HistoryRetention builds; mixing in UTC values
    /// would shift the purge boundary by the UTC offset.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>e.g. "tiny", "tiny.en", "large-v3", etc.</summary>
    public string ModelName { get; set; } = "";
    /// <summary>Recording length in seconds (0 if unknown).</summary>
    public double DurationSeconds { get; set; }

    /// <summary>Path of the captured audio file, or null when the record has none.</summary>
    public string? AudioFilePath { get; set; }

    /// <summary>0..5 star quality rating: 0 = unrated, 1-5 = explicit user rating.</summary>
    public int QualityRating { get; set; }

    /// <summary>Word count (stored for performance).</summary>
    public int WordCount { get; set; }
}

/// <summary>
/// A custom phrase replacement rule.
/// Replaces occurrences of <see cref="Original"/> with <see cref="Replacement"/>
/// after Whisper produces initial transcription.
/// </summary>
public class WordReplacement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Original { get; set; } = "";
    public string Replacement { get; set; } = "";

    /// <summary>"manual" or "auto-learned".</summary>
    public string Source { get; set; } = "manual";
}
