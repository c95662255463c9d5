/*
 * Exercises DataStore history and statistics, using a fresh store per test. A dictation cleaned by
 * TranscriptionPipeline and then saved must appear in recent history, the cumulative totals and
 * the daily series. A reset must survive the bootstrap, and a rebuild must recount from history.
 */
using SelriLio.Data;
using SelriLio.Services;

namespace SelriLio.Tests;

[Collection("DataPaths")]
public sealed class StatsTests
{
    [Fact]
    public void DictationThroughThePipelineLandsInHistoryAndTheStats()
    {
        using var store = TestDataRoot.NewDataStore();
        var text = new TranscriptionPipeline(store).Process("um the report is done");
        // As AppState saves a finished dictation.
        store.SaveTranscription(new TranscriptionRecord
        {
            Text = text,
            DurationSeconds = 6,
            WordCount = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length,
        });

        Assert.Equal("the report is done", Assert.Single(store.GetRecentTranscriptions()).Text);
        var stats = store.GetCumulativeStats();
        // Removing "um" leaves four words, so total and best-session words are both 4, and the
        // 6-second session is the longest.
        Assert.Equal((4L, 1, 6.0, 1, 4), (stats.TotalWords, stats.TotalTranscriptions, stats.LongestSessionSeconds, stats.CurrentStreak, stats.BestSessionWords));
        var days = store.GetDailyStats(7);
        Assert.Equal((7, DateTime.Today), (days.Count, days[^1].Date));
        // Six seconds is 0.1 voice minutes, counted on today's entry, which is the last of the
        // seven. The oldest day has none.
        Assert.Equal(0.1, days[^1].VoiceMinutes, 6);
        Assert.Equal(0, days[0].VoiceMinutes);
    }

    [Fact]
    public void ResetClearsTheStatsForGoodAndRebuildRecountsThemFromHistory()
    {
        using var store = TestDataRoot.NewDataStore();
        store.SaveTranscription(new TranscriptionRecord { Text = "a", WordCount = 10, DurationSeconds = 5 });
        store.SaveTranscription(new TranscriptionRecord { Text = "b", WordCount = 20, DurationSeconds = 8 });

        store.ResetStats();
        // The start-up bootstrap must not bring the reset totals back from History.
        store.BootstrapStatsIfNeeded();
        Assert.Equal(0, store.GetCumulativeStats().TotalTranscriptions);

        store.RebuildCumulativeStats();
        var stats = store.GetCumulativeStats();
        // The rebuild recounts both saved records: 10+20 words, 5+8 seconds, 8 seconds as the
        // longest session and 20 as the best.
        Assert.Equal((30L, 13.0, 2, 8.0, 20), (stats.TotalWords, stats.TotalDurationSeconds, stats.TotalTranscriptions, stats.LongestSessionSeconds, stats.BestSessionWords));
    }
}
