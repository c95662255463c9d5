/*
 * Exercises the transcription store in a shared test data folder: records are saved and reopened,
 * history is rated and deleted along with its audio files, and old records are purged by age while
 * lifetime totals stay. Each test gets its store from TestDataRoot and disposes it through using.
 * The DataPaths collection keeps these tests from running in parallel with other tests in that
 * collection that use the same data location.
 */
using SelriLio.Data;
using SelriLio.Services;

namespace SelriLio.Tests;

[Collection("DataPaths")]
public sealed class DataStoreTests
{
    [Fact]
    public void WithoutDpapiTheStoreOpensUnencryptedAndKeepsItsData()
    {
        var keyFile = Path.Combine(TestDataRoot.Root, "dpapi-test.key");
        // The test expects an empty key back and no key file written at the path it gave.
        Assert.Equal("", DatabaseKeyManager.GetOrCreateKey(keyFile));
        Assert.False(File.Exists(keyFile));

        // The first store is disposed before the second one opens, so the reopened store has to
        // read the record back from the data location.
        using (var store = TestDataRoot.NewDataStore())
            store.SaveTranscription(new TranscriptionRecord { Text = "kept", WordCount = 1 });
        using var reopened = new DataStore();
        Assert.Equal("kept", Assert.Single(reopened.GetAllTranscriptions()).Text);
    }

    [Fact]
    public void HistoryRatesAndDeletesOneOrAllWithTheirAudioFiles()
    {
        using var store = TestDataRoot.NewDataStore();
        var wav = TestDataRoot.AudioFile("first.wav");
        var m4a = TestDataRoot.AudioFile("first.m4a");
        var second = TestDataRoot.AudioFile("second.m4a");
        // This record is dated a minute back so that it sorts after "second" in the recent list,
        // which is newest first.
        var first = new TranscriptionRecord { Text = "first", WordCount = 1, AudioFilePath = wav, Timestamp = DateTime.Now.AddMinutes(-1) };
        store.SaveTranscription(first);
        store.SaveTranscription(new TranscriptionRecord { Text = "second", WordCount = 1, AudioFilePath = second });

        // The rated record comes back with rating 4, and the unrated one stays at 0.
        store.UpdateQualityRating(first.Id, 4);
        Assert.Equal(new[] { ("second", 0), ("first", 4) }, store.GetRecentTranscriptions().Select(r => (r.Text, r.QualityRating)));

        // Only the wav path was stored, yet the m4a beside it is removed too. A second delete of
        // the same id finds nothing and returns false.
        Assert.True(store.DeleteTranscription(first.Id));
        Assert.False(File.Exists(wav) || File.Exists(m4a));
        Assert.False(store.DeleteTranscription(first.Id));
        // A user delete lowers the cumulative totals, unlike the retention purge tested below.
        Assert.Equal(1, store.GetCumulativeStats().TotalTranscriptions);

        store.DeleteAllTranscriptions();
        Assert.False(File.Exists(second));
        Assert.Equal(0, store.GetTranscriptionCount());
        // Delete-all removes the remaining audio file and zeroes the word total along with the
        // count.
        Assert.Equal(0, store.GetCumulativeStats().TotalWords);
    }

    [Fact]
    public void RetentionPurgeDropsOldRecordsAndAudioButKeepsLifetimeStats()
    {
        using var store = TestDataRoot.NewDataStore();
        var oldAudio = TestDataRoot.AudioFile("old.wav");
        store.SaveTranscription(new TranscriptionRecord { Text = "old", WordCount = 3, Timestamp = DateTime.Now.AddDays(-10), AudioFilePath = oldAudio });
        store.SaveTranscription(new TranscriptionRecord { Text = "new", WordCount = 2 });

        // Forever retention purges nothing, and a 7-day window drops only the 10-day-old record
        // and its audio.
        Assert.Equal(0, store.PurgeOldTranscriptions(HistoryRetention.Forever));
        Assert.Equal(1, store.PurgeOldTranscriptions(7));
        Assert.False(File.Exists(oldAudio));
        Assert.Equal("new", Assert.Single(store.GetAllTranscriptions()).Text);
        // The totals still count 3 + 2 = 5 words after the purge.
        Assert.Equal(5, store.GetCumulativeStats().TotalWords);
    }
}
