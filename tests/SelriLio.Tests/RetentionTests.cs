/*
 * Tests the retention rules. HistoryRetention.OnLoad fixes up a stored day count. TryGetCutoff
 * turns a day count into a purge cutoff, or reports none. TranscriptionPurge.DeleteOlderThan
 * removes records older than that cutoff from an in-memory LiteDB database.
 */
using LiteDB;
using SelriLio.Data;

namespace SelriLio.Tests;

public sealed class RetentionTests
{
    /// <summary>
    /// OnLoad returns the days to use and a flag that is true in every case here. 0 means forever,
    /// and stored values are clamped to 0 through 3650.
    /// </summary>
    [Theory]
    [InlineData(7, false, 0)]     // the old seven-day default becomes Forever once
    [InlineData(7, true, 7)]      // a migrated user's own choice stays
    [InlineData(-5, false, 0)]
    [InlineData(9999, false, 3650)]
    [InlineData(30, false, 30)]
    public void OnLoad_UpgradesTheLegacyDefaultOnce_AndClampsIntoRange(int stored, bool migrated, int expectedDays) =>
        Assert.Equal((expectedDays, true), HistoryRetention.OnLoad(stored, migrated));

    [Theory]
    [InlineData(0, null)]
    [InlineData(-1, null)]
    [InlineData(7, 7)]
    [InlineData(5000, 3650)] // absurd windows are capped
    public void TryGetCutoff_IsForeverForNonPositiveWindows_AndCapsLongOnes(int days, int? expectedDaysBack)
    {
        var now = new DateTime(2025, 6, 15, 12, 0, 0);
        var found = HistoryRetention.TryGetCutoff(days, now, out var cutoff);
        Assert.Equal(expectedDaysBack.HasValue, found);
        if (found)
            Assert.Equal(now.AddDays(-expectedDaysBack!.Value), cutoff);
    }

    [Fact]
    public void Purge_DeletesOnlyStrictlyOlderRecords_AndReturnsThem()
    {
        // A database on a MemoryStream leaves no file behind.
        using var db = new LiteDatabase(new MemoryStream());
        var cutoff = new DateTime(2025, 6, 1, 12, 0, 0);
        var col = db.GetCollection<TranscriptionRecord>(TranscriptionPurge.Collection);
        // Records sit one second before, exactly at, and after the cutoff. Only the earlier one is
        // deleted, so the comparison is strict, and a second purge finds nothing left.
        foreach (var (text, offset) in new[] { ("old", -1), ("at", 0), ("new", 1) })
            col.Insert(new TranscriptionRecord { Text = text, Timestamp = cutoff.AddSeconds(offset), AudioFilePath = text + ".wav" });

        var deleted = TranscriptionPurge.DeleteOlderThan(db, cutoff);

        Assert.Equal("old.wav", Assert.Single(deleted).AudioFilePath);
        Assert.Equal(new[] { "at", "new" }, col.FindAll().Select(r => r.Text).OrderBy(t => t));
        Assert.Empty(TranscriptionPurge.DeleteOlderThan(db, cutoff));
    }
}
