/*
 * Tests DataRootMigration.Run, which moves the app's data from a legacy root to a new one and
 * returns an Outcome, the active data path and notes. Each test works in its own temporary folder.
 * The static CopyHook, MoveHook and ListHook replace file copy, move and folder listing to inject
 * faults, and Dispose resets them. The new root counts as done only when its marker file exists:
 * runs that stay on legacy, refuse or defer leave no marker, while fresh, migrated and re-marked
 * runs write one.
 */
using SelriLio.Services;
using static SelriLio.Services.DataRootMigration.Outcome;

namespace SelriLio.Tests;

public sealed class DataRootMigrationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("selrilio-dataroot-").FullName;
    private string Legacy => Path.Combine(_root, "legacy");
    private string New => Path.Combine(_root, "new");
    private string Marker => Path.Combine(New, DataRootMigration.MarkerFileName);

    /// <summary>
    /// The hooks are static, so one left set would change later tests.
    /// </summary>
    public void Dispose()
    {
        DataRootMigration.CopyHook = null;
        DataRootMigration.MoveHook = null;
        DataRootMigration.ListHook = null;
        Directory.Delete(_root, true);
    }

    private void Put(string root, string relative, string content = "x")
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Copies with overwrite and reports success, the contract a CopyHook keeps.
    /// </summary>
    private static bool RealCopy(string source, string destination)
    {
        File.Copy(source, destination, true);
        return true;
    }

    [Theory]
    [InlineData("legacy")]
    [InlineData("gone/deeper/legacy")] // absent parents are followed up to one that exists
    public void Run_WithNoLegacyRoot_StartsFreshAndMarksTheNewRoot(string legacy)
    {
        // With no legacy root there is nothing to copy: the new root becomes active and gets a
        // marker with its creation time.
        var result = DataRootMigration.Run(Path.Combine(_root, legacy), New);
        Assert.Equal((FreshInstall, New), (result.Outcome, result.ActiveDataPath));
        Assert.True(File.Exists(Marker));
        Assert.NotNull(result.MarkerCreatedUtc);
    }

    [Fact]
    public void Run_CopiesFilesLeavingTheOriginals_MovesFolders_AndNeverCopiesAgain()
    {
        // Loose files sit in the root; Recordings and WhisperModels are folders.
        Put(Legacy, "data.db", "db");
        Put(Legacy, "settings.json", "{}");
        Put(Legacy, "notes.txt");
        Put(Legacy, "Recordings/a.wav");
        Put(Legacy, "WhisperModels/sub/m.bin");

        var result = DataRootMigration.Run(Legacy, New);

        Assert.Equal((Migrated, New, false), (result.Outcome, result.ActiveDataPath, result.OldRootUsedAfterMigration));
        Assert.Empty(result.BulkLeftInLegacy);
        Assert.Equal("db", File.ReadAllText(Path.Combine(New, "data.db")));
        Assert.True(File.Exists(Path.Combine(New, "notes.txt")));
        // Files are copied, so the original data.db stays in legacy.
        Assert.True(File.Exists(Path.Combine(Legacy, "data.db")));
        Assert.True(File.Exists(Path.Combine(New, "WhisperModels/sub/m.bin")));
        // Folders are moved, not copied: Recordings is gone from legacy.
        Assert.False(Directory.Exists(Path.Combine(Legacy, "Recordings")));
        // No staging .partial file is left in the new root.
        Assert.Empty(Directory.GetFiles(New, "*.partial"));

        // Once the marker exists, a later change to the legacy settings is not copied again. The
        // run reports the old files that remain instead.
        File.WriteAllText(Path.Combine(Legacy, "settings.json"), "changed");
        var again = DataRootMigration.Run(Legacy, New);
        Assert.Equal(AlreadyMigrated, again.Outcome);
        Assert.Equal("{}", File.ReadAllText(Path.Combine(New, "settings.json")));
        Assert.Contains(again.Notes, n => n.Contains("old file(s)"));
    }

    [Theory]
    [InlineData("fail", "could not copy settings.json")]
    [InlineData("short", "wrong size")]
    [InlineData("altered", "SHA-256")]
    public void Run_WhenACoreFileDoesNotArriveIntact_StaysOnLegacyAndCleansUp_ThenRetries(string fault, string note)
    {
        Put(Legacy, "data.db");
        Put(Legacy, "settings.json", "ab");
        // Every other file copies normally. For settings.json the hook writes "a", one byte short
        // of "ab", or "zz", same size but different content. For "fail" it also returns false.
        DataRootMigration.CopyHook = (source, destination) =>
        {
            if (Path.GetFileName(source) != "settings.json")
                return RealCopy(source, destination);
            File.WriteAllText(destination, fault == "short" ? "a" : "zz");
            return fault != "fail";
        };

        var result = DataRootMigration.Run(Legacy, New);

        Assert.Equal((StayedOnLegacy, Legacy), (result.Outcome, result.ActiveDataPath));
        Assert.Contains(result.Notes, n => n.Contains(note));
        // A failed migration leaves the new root empty, so the later run starts clean.
        Assert.Empty(Directory.EnumerateFileSystemEntries(New));

        // With the hook cleared, the next run migrates.
        DataRootMigration.CopyHook = null;
        Assert.Equal(Migrated, DataRootMigration.Run(Legacy, New).Outcome);
    }

    [Fact]
    public void Run_SkipsAnOptionalFileThatFailsToCopy_AndStillMarks()
    {
        Put(Legacy, "data.db");
        Put(Legacy, "notes.txt");
        // The copy of notes.txt returns false without writing anything; every other file copies
        // normally.
        DataRootMigration.CopyHook = (source, destination) => Path.GetFileName(source) != "notes.txt" && RealCopy(source, destination);

        var result = DataRootMigration.Run(Legacy, New);

        Assert.Equal(Migrated, result.Outcome);
        Assert.Contains(result.Notes, n => n.Contains("could not copy notes.txt (not needed"));
        Assert.False(File.Exists(Path.Combine(New, "notes.txt")));
        Assert.True(File.Exists(Marker));
    }

    [Fact]
    public void Run_DiscardsUnverifiedLeftoversOfAnEarlierAttempt()
    {
        // Stale settings.json, data.db.partial and the temporary marker are the three leftovers.
        // The stale settings.json is replaced by the fresh copy from legacy.
        Put(Legacy, "settings.json", "fresh");
        Put(New, "settings.json", "stale");
        Put(New, "data.db.partial");
        Put(New, DataRootMigration.MarkerFileName + ".tmp");

        var result = DataRootMigration.Run(Legacy, New);

        Assert.Equal(Migrated, result.Outcome);
        Assert.Contains(result.Notes, n => n.Contains("discarded 3"));
        Assert.Equal("fresh", File.ReadAllText(Path.Combine(New, "settings.json")));
        Assert.False(File.Exists(Path.Combine(New, "data.db.partial")));
    }

    /// <summary>
    /// The new root has its own entries but no marker. When its data.db is newer than legacy's or
    /// equally old, it is adopted and marked. When it is older or missing, neither root is touched
    /// and legacy stays active.
    /// </summary>
    [Theory]
    [InlineData(1, Remarked)]          // the new root's data.db is newer: it was in use
    [InlineData(0, Remarked)]          // equal times favour the new root
    [InlineData(-1, RefusedConflict)]
    [InlineData(null, RefusedConflict)] // own entries but no data.db
    public void Run_WithAnUnmarkedNewRootInUse_ReMarksItOrRefusesToTouchEither(int? newDbHoursNewer, DataRootMigration.Outcome expected)
    {
        Put(Legacy, "data.db", "old");
        Put(Legacy, "Recordings/a.wav");
        Put(New, "mine.txt");
        // Legacy's data.db gets a fixed write time so the new root's copy can be set hours apart
        // from it.
        var legacyTime = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Path.Combine(Legacy, "data.db"), legacyTime);
        if (newDbHoursNewer is { } hours)
        {
            Put(New, "data.db", "new");
            File.SetLastWriteTimeUtc(Path.Combine(New, "data.db"), legacyTime.AddHours(hours));
        }

        var result = DataRootMigration.Run(Legacy, New);

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(expected == Remarked ? New : Legacy, result.ActiveDataPath);
        Assert.Equal(expected == Remarked, File.Exists(Marker));
        Assert.Equal(expected == Remarked, result.OldRootUsedAfterMigration); // a re-marked root pulls no folders
        // In every case the legacy recordings stay where they were.
        Assert.True(File.Exists(Path.Combine(Legacy, "Recordings/a.wav")));
        Assert.Equal(newDbHoursNewer.HasValue, File.Exists(Path.Combine(New, "data.db")));
    }

    [Fact]
    public void Run_LeavesFoldersInLegacy_WhenAnOlderVersionWroteTheOldDatabaseAfterTheMove()
    {
        // The first run migrates. Then legacy's data.db changes and a new recording appears in
        // legacy after the marker was written.
        Put(Legacy, "data.db", "db");
        DataRootMigration.Run(Legacy, New);
        Put(Legacy, "data.db", "db grown by an older version");
        Put(Legacy, "Recordings/b.wav");

        var result = DataRootMigration.Run(Legacy, New);

        // The run reports the old root as used after migration and moves no folders: b.wav stays
        // in legacy.
        Assert.Equal((AlreadyMigrated, true), (result.Outcome, result.OldRootUsedAfterMigration));
        Assert.True(File.Exists(Path.Combine(Legacy, "Recordings/b.wav")));
        Assert.False(Directory.Exists(Path.Combine(New, "Recordings")));
    }

    [Fact]
    public void Run_MergesIntoAnExistingFolder_WithoutOverwritingWhatTheNewRootHas()
    {
        Put(Legacy, "data.db");
        // After a first migration, the new root gains Recordings/a.wav, while legacy holds its own
        // a.wav and a b.wav.
        DataRootMigration.Run(Legacy, New);
        Put(New, "Recordings/a.wav", "new");
        Put(Legacy, "Recordings/a.wav", "old");
        Put(Legacy, "Recordings/b.wav", "b");

        var result = DataRootMigration.Run(Legacy, New);

        Assert.Empty(result.BulkLeftInLegacy);
        // b.wav is merged in. The new root's a.wav is kept, and legacy's a.wav stays where it was.
        Assert.Contains(result.Notes, n => n.Contains("Recordings: merged 1 entr(ies) into the new data root, kept 1"));
        Assert.Equal("new", File.ReadAllText(Path.Combine(New, "Recordings/a.wav")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(New, "Recordings/b.wav")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(Legacy, "Recordings/a.wav")));
    }

    [Fact]
    public void Run_ReportsFoldersThatCouldNotBeMoved_AndLeavesThemInLegacy()
    {
        Put(Legacy, "data.db");
        Put(Legacy, "Recordings/a.wav");
        // Refuses every move whose source is not a .partial file, so the Recordings folder cannot
        // be moved.
        DataRootMigration.MoveHook = (source, destination) =>
        {
            if (!source.EndsWith(".partial"))
                return false;
            File.Move(source, destination);
            return true;
        };

        var result = DataRootMigration.Run(Legacy, New);

        // A folder that could not move does not fail the migration. It is listed in
        // BulkLeftInLegacy and stays in legacy.
        Assert.Equal((Migrated, New), (result.Outcome, result.ActiveDataPath));
        Assert.Equal(new[] { "Recordings" }, result.BulkLeftInLegacy);
        Assert.Contains(result.Notes, n => n.Contains("could not be moved yet"));
        Assert.True(File.Exists(Path.Combine(Legacy, "Recordings/a.wav")));
    }

    [Theory]
    [InlineData("legacy is a file")]   // present but unreadable as a folder
    [InlineData("listing fails")]
    [InlineData("new root is a file")] // an unexpected exception
    public void Run_DefersToLegacyWithoutAMarker_WhenTheRootsCannotBeRead(string fault)
    {
        // Three faults: the legacy path is a file, listing throws, or the new root path is a file.
        // Each must end Deferred on legacy with no marker written.
        if (fault == "legacy is a file")
            File.WriteAllText(Legacy, "");
        else
            Put(Legacy, "data.db");
        if (fault == "listing fails")
            DataRootMigration.ListHook = _ => throw new IOException("unreadable");
        if (fault == "new root is a file")
            File.WriteAllText(New, "");

        var result = DataRootMigration.Run(Legacy, New);

        Assert.Equal((Deferred, Legacy), (result.Outcome, result.ActiveDataPath));
        Assert.False(File.Exists(Marker));
    }
}
