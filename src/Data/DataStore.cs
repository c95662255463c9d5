using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using LiteDB;
using SelriLio.Services;
using SelriLio.State;
using Serilog;

namespace SelriLio.Data;

/// <summary>
/// Single owner of the LiteDB file. Every method that touches _db takes _dbLock, and methods named
/// "...Locked" assume the caller already holds it.
/// </summary>
public sealed class DataStore : IDisposable
{
    private readonly LiteDatabase _db;
    private bool _disposed;
    private const string StatsId = "cumulative_stats";

    // LiteDB 5.x's LiteDatabase is thread-safe for concurrent operations (its docs explicitly
    // support multi-threaded reads and writes, each operation queued/serialized internally).
    // But multi-step operations touching multiple collections aren't atomic without this lock.
    private readonly object _dbLock = new();

    public DataStore()
    {
        var dbPath = Path.Combine(AppState.AppDataPath, "data.db");

        // Get or create encryption key for at-rest database protection
        var key = DatabaseKeyManager.GetOrCreateKey(
            Path.Combine(AppState.AppDataPath, ".dbkey"));

        // Runs before any locking because the database is not yet shared. Opening may move,
        // migrate or replace the file on disk.
        _db = OpenDatabase(dbPath, key);

        // Index creation runs under the lock so no other method can touch the collections before
        // the indexes exist.
        lock (_dbLock)
        {
            _db.GetCollection<TranscriptionRecord>("transcriptions")
                .EnsureIndex(x => x.Timestamp);

            _db.GetCollection<WordReplacement>("word_replacements")
                .EnsureIndex(x => x.Original);
        }

        // An empty key means OpenDatabase took its no-password path, so the log shows whether the
        // data on disk is protected.
        var mode = string.IsNullOrEmpty(key) ? "unencrypted (key unavailable)" : "encrypted";
        Log.Information("DataStore initialized ({Status}): {Path}", mode, dbPath);
    }

    /// <summary>
    /// Probes by opening read-only with no password. Any exception, including one from a corrupt or
    /// locked file, is read as "encrypted", and callers treat it the same way.
    /// </summary>
    private static bool IsLiteDatabaseEncrypted(string dbPath)
    {
        if (!File.Exists(dbPath)) return false;
        try
        {
            var connStr = $"Filename={dbPath}" +
                ";Connection=direct;ReadOnly=true";
            using var db = new LiteDatabase(connStr);
            // Opening the database alone may not read the file. Listing collections forces a read,
            // so a password-protected file fails here.
            var _ = db.GetCollectionNames().ToList(); // Triggers file read
            return false; // Opened without password = not encrypted
        }
        catch
        {
            return true; // Failed without password = encrypted
        }
    }

    /// <summary>
    /// Opens (or creates) the LiteDB database. Handles three cases:
    /// 1. No key available → open without encryption (unsecured fallback)
    /// 2. Database exists and is encrypted → open with password
    /// 3. Database exists and is unencrypted + key now available → migrate to encrypted
    /// </summary>
    private static LiteDatabase OpenDatabase(string dbPath, string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            // Key not configured on this machine. If an existing (encrypted) DB is present,
            // back it up and rebuild unencrypted. Deleting in place destroyed user data
            // when a DPAPI key was lost; preserve it instead.
            if (IsLiteDatabaseEncrypted(dbPath))
            {
                // The second-resolution local timestamp in the name keeps repeated failures from
                // colliding, unless two happen within the same second.
                var backupPath = $"{dbPath}.locked_" +
                    $"{DateTime.Now:yyyyMMddHHmmss}.bak";
                try
                {
                    File.Move(dbPath, backupPath);
                    Log.Error("Database is encrypted but no key is available (DPAPI unavailable). " +
                        "Preserved the old file at {Backup} and starting with a fresh " +
                        "unencrypted database. The old data is recoverable if the original " +
                        "key/profile is restored.", backupPath);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Could not move undecryptable database aside; creating fresh DB anyway");
                    // Deletion is the last resort when the rename fails, because a fresh
                    // unencrypted database cannot be created over an encrypted file.
                    try { File.Delete(dbPath); } catch { /* ignore */ }
                }
            }
            var connStr = $"Filename={dbPath}" +
                ";Connection=direct";
            return new LiteDatabase(connStr);
        }

        // LiteDB 5.x: Password embedded in ConnectionString (not LiteDBOptions)
        var encConnStr = $"Filename={dbPath}" +
            $";Password={password}" +
            ";Connection=direct";

        // Case 1: No existing database — create encrypted from scratch
        if (!File.Exists(dbPath))
            return new LiteDatabase(encConnStr);

        // Case 2: Existing database — check encryption state
        var isEncrypted = IsLiteDatabaseEncrypted(dbPath);

        if (isEncrypted)
        {
            // Already encrypted — open normally
            LiteDatabase? db = null;
            try
            {
                // The database handle is created before the read check so a wrong password
                // surfaces as an exception here and not on the first real query.
                db = new LiteDatabase(encConnStr);
                // Verify it can read (ToList triggers actual file access)
                var _ = db.GetCollectionNames().ToList();
                Log.Debug("Opened existing encrypted database");
                return db;
            }
            catch (Exception ex)
            {
                // The failed handle is closed first, so the file can be moved aside.
                db?.Dispose();
                // Back up before recreating — never destroy an encrypted DB in place when
                // the key may have changed (moved support data, DPAPI profile mismatch).

                var backupPath = $"{dbPath}.locked_" +
                    $"{DateTime.Now:yyyyMMddHHmmss}.bak";
                try
                {
                    File.Move(dbPath, backupPath);
                    Log.Error(ex, "Encrypted database could not be decrypted (key mismatch). Preserved the old file at {Backup} and starting with a fresh database. The old data is recoverable if the original key is restored.", backupPath);
                }
                catch (Exception moveEx)
                {
                    Log.Error(moveEx, "Could not move undecryptable database aside; creating fresh DB anyway");
                    try { File.Delete(dbPath); } catch { /* ignore */ }
                }
                // The caller gets a new empty encrypted database under the current key after the
                // old file has been moved or deleted.
                return new LiteDatabase(encConnStr);
            }
        }
        else
        {
            // Unencrypted database + key available → migrate to encrypted
            return MigrateToEncrypted(dbPath, password);
        }
    }

    /// <summary>
    /// Atomic migration from unencrypted to encrypted database.
    /// 1. Open unencrypted, create encrypted temp, copy all data
    /// 2. Swap files atomically using File.Replace()
    /// 3. Open fresh encrypted DB, delete backup
    /// </summary>
    private static LiteDatabase MigrateToEncrypted(string dbPath, string password)
    {
        var tempPath = dbPath + ".encrypted_migration";
        var backupPath = dbPath + ".unencrypted_backup";

        try
        {
            // Step 1: Open unencrypted source
            var unencConnStr = $"Filename={dbPath}" +
                ";Connection=direct";
            using var sourceDb = new LiteDatabase(unencConnStr);

            // Step 2: Create encrypted temp DB
            var encConnStr = $"Filename={tempPath};" +
                $"Password={password};" +
                "Connection=direct";
            using var tempDb = new LiteDatabase(encConnStr);

            // Step 3: Copy all collections
            foreach (var collName in sourceDb.GetCollectionNames())
            {
                var sourceCol = sourceDb.GetCollection(collName);
                var tempCol = tempDb.GetCollection(collName);

                // Every document of each collection is copied as a raw BsonDocument, so types and
                // _id values carry over without mapping through model classes. The whole
                // collection is held in memory during the copy.
                var docs = sourceCol.FindAll().ToList();
                // InsertBulk is skipped for empty collections. GetCollection on tempDb does not by
                // itself write the collection to disk.
                if (docs.Count > 0)
                {
                    tempCol.InsertBulk(docs);
                }

                Log.Debug(
                    "Migrated collection '{Collection}': {Count} documents",
                    collName, docs.Count);
            }

            // Step 4: Flush temp DB to ensure all data is written
            tempDb.Checkpoint();

            Log.Information("Database migration to encrypted format complete");
        }
        catch (Exception ex)
        {
            // Any failure while copying leaves dbPath untouched. Only the partial temp file is
            // removed, and the original is reopened without a password.
            Log.Error(ex,
                "Database migration failed - falling back to unencrypted original");
            TryDelete(tempPath);
            var fallbackConnStr = $"Filename={dbPath}" +
                ";Connection=direct";
            return new LiteDatabase(fallbackConnStr);
        }

        // Step 5: Atomic file swap
        try
        {
            // File.Replace moves the encrypted temp file over dbPath and keeps the old unencrypted
            // file at backupPath. Both database handles from the copy step are disposed by their
            // using declarations before this point, so neither file is still open.
            File.Replace(tempPath, dbPath, backupPath);
            Log.Information(
                "Database files swapped atomically - " +
                "encrypted DB is now active. Backup at {Backup}",
                backupPath);
        }
        catch (Exception ex)
        {
            // The swap failed, so dbPath is still the unencrypted original. Reopening it without a
            // password keeps the data usable and leaves migration to a later launch.
            Log.Error(ex,
                "File swap failed during migration - " +
                "falling back to unencrypted original");
            TryDelete(tempPath);
            var fallbackConnStr = $"Filename={dbPath}" +
                ";Connection=direct";
            return new LiteDatabase(fallbackConnStr);
        }

        // Step 6: Open the encrypted DB and verify
        LiteDatabase? db = null;
        try
        {
            var verifyConnStr = $"Filename={dbPath};" +
                $"Password={password};" +
                "Connection=direct";
            db = new LiteDatabase(verifyConnStr);
            var _ = db.GetCollectionNames().ToList(); // Verify it works

            // Clean up backup — migration succeeded
            TryDelete(backupPath);
            Log.Information(
                "Encryption migration complete - unencrypted backup removed");
            return db;
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to open post-migration encrypted database - " +
                "restoring backup");
            // The failed handle is closed first, so the backup can be moved back over the file.
            db?.Dispose();
            // If the swapped-in file cannot be opened, the unencrypted backup is moved back over
            // it so the fallback below opens the original plaintext data.
            try { File.Move(backupPath, dbPath, overwrite: true); } catch { /* ignore */ }
            var fallbackConnStr = $"Filename={dbPath}" +
                ";Connection=direct";
            return new LiteDatabase(fallbackConnStr);
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not delete temp file: {Path}", path);
        }
    }

    // ── Transcriptions ──

    public void SaveTranscription(TranscriptionRecord record)
    {
        lock (_dbLock)
        {
            var transcriptions = _db.GetCollection<TranscriptionRecord>("transcriptions");
            transcriptions.Insert(record);

            // The insert and the stats update share one lock, so readers never see a record
            // without its stats contribution. They are not one LiteDB transaction, though: a crash
            // in between leaves stats one record short.
            UpdateCumulativeStatsLocked(record.WordCount, record.DurationSeconds);
        }
    }

    /// <summary>
    /// Re-points all stored <see cref="TranscriptionRecord.AudioFilePath"/> values using the
    /// given <paramref name="rebase"/> mapping. Records for which the mapping returns null or
    /// the same path are left unchanged. Does not move any files — only updates DB references.
    /// </summary>
    /// <returns>Number of records updated.</returns>
    public int RebaseAudioFilePaths(Func<string, string?> rebase)
    {
        int updated = 0;
        lock (_dbLock)
        {
            var col = _db.GetCollection<TranscriptionRecord>("transcriptions");
            // The result is materialised with ToList before any Update, so the loop never modifies
            // the collection it is still enumerating. The rebase callback runs while the lock is
            // held and must not call back into this store.
            foreach (var record in col.FindAll().Where(r => r.AudioFilePath != null).ToList())
            {
                var newPath = rebase(record.AudioFilePath!);
                // An ordinal comparison means a change in case alone counts as a new path and is
                // written.
                if (newPath != null && !string.Equals(newPath, record.AudioFilePath, StringComparison.Ordinal))
                {
                    record.AudioFilePath = newPath;
                    col.Update(record);
                    updated++;
                }
            }
        }
        if (updated > 0)
            Log.Information("Re-pointed {Count} History audio path(s) to the new data root", updated);
        return updated;
    }

    /// <summary>
    /// Updates the audio file path for a specific transcription.
    /// Used by format migration to point records to the new file.
    /// </summary>
    public void UpdateAudioFilePath(Guid id, string newPath)
    {
        lock (_dbLock)
        {
            var col = _db.GetCollection<TranscriptionRecord>("transcriptions");
            var doc = col.FindById(id);
            // An unknown id is silently ignored. Callers get no signal that nothing was updated.
            if (doc == null) return;
            doc.AudioFilePath = newPath;
            col.Update(doc);
        }
    }

    public List<TranscriptionRecord> GetRecentTranscriptions(int limit = 50)
    {
        lock (_dbLock)
        {
            return _db.GetCollection<TranscriptionRecord>("transcriptions")
                .Query()
                .OrderByDescending(x => x.Timestamp)
                .Limit(limit)
                .ToList();
        }
    }

    public bool DeleteTranscription(Guid id)
    {
        TranscriptionRecord? record;
        lock (_dbLock)
        {
            var transcriptions = _db.GetCollection<TranscriptionRecord>("transcriptions");
            record = transcriptions.FindById(id);
            if (record == null) return false;

            // Stats are decremented only when the delete actually removed the row, so a concurrent
            // delete of the same id cannot subtract twice.
            bool deleted = transcriptions.Delete(id);
            if (deleted)
                DecrementCumulativeStatsLocked(record.WordCount, record.DurationSeconds, 1);
            if (!deleted) return false;
        }

        // Audio files are deleted outside the lock so slow file I/O does not block other database
        // callers. This happens only after the record is gone.
        DeleteAudioFiles(record.AudioFilePath);
        return true;
    }

    public void DeleteAllTranscriptions()
    {
        List<string?> audioPaths;
        lock (_dbLock)
        {
            // Paths are captured before DeleteAll, because once the rows are gone there is no way
            // to find their audio files.
            audioPaths = _db.GetCollection<TranscriptionRecord>("transcriptions")
                .FindAll()
                .Select(r => r.AudioFilePath)
                .ToList();
            _db.GetCollection<TranscriptionRecord>("transcriptions").DeleteAll();

            // Reset cumulative stats so they aren't stuck at all-time values
            _db.GetCollection("stats").Delete(StatsId);
            Log.Information("All transcriptions deleted; cumulative stats reset");
        }

        // File deletion happens after releasing the lock. A null or empty path is ignored by
        // DeleteAudioFiles.
        foreach (var path in audioPaths)
            DeleteAudioFiles(path);
    }

    public void UpdateQualityRating(Guid id, int rating)
    {
        lock (_dbLock)
        {
            var col = _db.GetCollection<TranscriptionRecord>("transcriptions");
            var doc = col.FindById(id);
            if (doc != null)
            {
                doc.QualityRating = rating;
                col.Update(doc);
            }
        }
    }

    public List<TranscriptionRecord> GetAllTranscriptions()
    {
        lock (_dbLock)
        {
            return _db.GetCollection<TranscriptionRecord>("transcriptions")
                .Query()
                .OrderByDescending(x => x.Timestamp)
                .ToList();
        }
    }

    public string ExportAsTxt()
    {
        var all = GetAllTranscriptions();
        // Records come newest first, from GetAllTranscriptions, and are separated by a blank line.
        return string.Join("\n\n", all.Select(r =>
            $"[{r.Timestamp:yyyy-MM-dd HH:mm}] {r.Text}"));
    }

    public string ExportAsCsv()
    {
        var all = GetAllTranscriptions();
        var header = "Date,Duration,Words,Text";
        var rows = all.Select(r =>
        {
            // Escape quotes first, then neutralize spreadsheet formula injection (CWE-1236):
            // a leading apostrophe makes spreadsheets treat the cell as plain text
            var text = r.Text.Replace("\"", "\"\"").Replace("\r\n", " ").Replace("\n", " ");
            // Only the first character matters for formula detection. Example: "=SUM(A1)" is
            // written as "'=SUM(A1)". An empty text gets no prefix.
            if (text.Length > 0 && "=+-@\t\r".Contains(text[0]))
                text = "'" + text;
            // Duration uses the invariant culture so the decimal separator is always "." and never
            // clashes with the comma delimiter.
            return $"\"{r.Timestamp:yyyy-MM-dd HH:mm}\"," +
                $"{r.DurationSeconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}," +
                $"{r.WordCount}," +
                $"\"{text}\"";
        });
        // Rows are joined with "\n" only, so the output has LF line endings even on Windows.
        return string.Join("\n", new[] { header }.Concat(rows));
    }

    /// <summary>
    /// Returns the number of stored transcriptions.
    /// </summary>
    public int GetTranscriptionCount()
    {
        lock (_dbLock)
        {
            return _db.GetCollection<TranscriptionRecord>("transcriptions").Count();
        }
    }

    // ── Daily Stats ──

    public List<DailyStatEntry> GetDailyStats(int days)
    {
        // The window includes today. Example: days = 7 starts six days before today, giving seven
        // entries. A days value of 0 or less yields an empty list.
        var startDate = DateTime.Today.AddDays(-(days - 1));
        List<TranscriptionRecord> allRecords;

        lock (_dbLock)
        {
            allRecords = _db.GetCollection<TranscriptionRecord>("transcriptions")
                .Query()
                .Where(x => x.Timestamp >= startDate)
                .ToList();
        }

        // Group by local date
        var grouped = allRecords
            .GroupBy(r => r.Timestamp.Date)
            .ToDictionary(g => g.Key, g => g.ToList());

        var result = new List<DailyStatEntry>();

        // One entry is produced for every day in the window, with zeros for days without records,
        // so charts get a continuous series.
        for (var i = 0; i < days; i++)
        {
            var date = startDate.AddDays(i);
            // Summed seconds; the division below turns them into minutes.
            double voiceSeconds = 0;
            int words = 0;

            if (grouped.TryGetValue(date, out var dayRecords))
            {
                voiceSeconds = dayRecords.Sum(r => r.DurationSeconds);
                words = dayRecords.Sum(r => r.WordCount);
            }

            // Time saved = estimated typing time - actual voice time
            // Average typing speed ~35 WPM
            var typingSeconds = (words / 35.0) * 60;
            // Clamped so that slow dictation never shows negative savings.
            var saved = Math.Max(0, typingSeconds - voiceSeconds);  // voice is the same or faster

            result.Add(new DailyStatEntry
            {
                Date = date,
                VoiceMinutes = voiceSeconds / 60.0,
                TimeSavedMinutes = saved / 60.0
            });
        }

        return result;
    }

    // ── History retention ──

    /// <summary>
    /// Deletes transcription records (and their audio files) older than the history retention window.
    /// Lifetime stats are preserved. Returns the number of records deleted.
    /// </summary>
    public int PurgeOldTranscriptions(int retentionDays)
    {
        // A retention value that yields no cutoff disables purging, and nothing is deleted.
        if (!HistoryRetention.TryGetCutoff(retentionDays, DateTime.Now, out var cutoff))
            return 0;

        List<TranscriptionRecord> deleted;
        lock (_dbLock)
        {
            // The helper returns the deleted rows so their audio paths are still known after the
            // database delete.
            deleted = TranscriptionPurge.DeleteOlderThan(_db, cutoff);
        }
        if (deleted.Count == 0) return 0;

        Log.Information("PurgeOldTranscriptions: removed {Count} records (lifetime stats kept)",
            deleted.Count);
        // Cumulative stats are deliberately left alone here. Only the rows and their files go.
        foreach (var record in deleted)
            DeleteAudioFiles(record.AudioFilePath);
        return deleted.Count;
    }

    // ── Word Replacements ──

    public List<WordReplacement> GetAllReplacements()
    {
        lock (_dbLock)
        {
            return _db.GetCollection<WordReplacement>("word_replacements")
                .FindAll()
                .ToList();
        }
    }

    public void SaveReplacement(WordReplacement replacement)
    {
        lock (_dbLock)
        {
            _db.GetCollection<WordReplacement>("word_replacements")
                .Upsert(replacement);
        }
    }

    public bool DeleteReplacement(Guid id)
    {
        lock (_dbLock)
        {
            return _db.GetCollection<WordReplacement>("word_replacements")
                .Delete(id);
        }
    }

    /// <summary>
    /// Atomically installs pack-derived replacements with source <paramref name="source"/>.
    /// Only <c>Source == source</c> rows are ever deleted; user/community rows are untouched.
    /// A pack (<paramref name="replaceSource"/> = true) re-delivered by the server or by the
    /// migration sync can never land on top of its own predecessor.
    /// </summary>
    /// <returns>(installed, skipped-conflict) counts.</returns>
    public (int Installed, int SkippedConflict) InstallReplacements(
        string source,
        IReadOnlyList<(string Original, string Replacement)> entries,
        bool replaceSource)
    {
        lock (_dbLock)
        {
            var col = _db.GetCollection<WordReplacement>("word_replacements");
            // The delete of old pack rows and the insert of new ones commit together, so a failure
            // never leaves a pack half removed.
            _db.BeginTrans();
            try
            {
                // The predecessor rows are removed before existing originals are read, so a
                // re-delivered pack does not conflict with its own old entries.
                if (replaceSource)
                    col.DeleteMany(x => x.Source == source);

                // Conflict rule is the same one the editor's free-text import uses
                var existingOriginals = col.FindAll().Select(r => r.Original).ToList();
                var (toInsert, skippedConflict) = PackInstallPlanner.Plan(
                    existingOriginals, entries, source);

                if (toInsert.Count > 0)
                    col.InsertBulk(toInsert, 5000);

                _db.Commit();
                return (toInsert.Count, skippedConflict);
            }
            catch
            {
                // The rollback restores the deleted rows, and the exception is rethrown so the
                // caller sees the failure.
                _db.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// One-shot migration: shortcut-pack triggers starting with "my " get the "insert "
    /// voice prefix. Idempotent; runs on each launch until nothing needs it.
    /// </summary>
    /// <returns>Number of rows updated this call.</returns>
    public int MigrateShortcutTriggersToInsertPrefix()
    {
        lock (_dbLock)
        {
            var col = _db.GetCollection<WordReplacement>("word_replacements");
            var changed = 0;

            // The explicit skip and limit return every matching row. ToList ends the query before
            // any Upsert runs.
            foreach (var r in col.Find(x => x.Source == "shortcut", 0, int.MaxValue).ToList())
            {
                var trimmed = r.Original.TrimStart();

                // Only "my ..." triggers that aren't already "insert ..." are migrated
                if (trimmed.StartsWith("insert ", StringComparison.OrdinalIgnoreCase)
                    || !trimmed.StartsWith("my ", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                r.Original = "insert " + trimmed;
                col.Upsert(r);
                changed++;
            }

            if (changed > 0)
            {
                Log.Information(
                    "Migrated {Count} shortcut trigger(s) to 'insert ...' prefix", changed);
            }

            return changed;
        }
    }

    // ── Cumulative Stats ──

    public CumulativeStats GetCumulativeStats()
    {
        lock (_dbLock)
        {
            var col = _db.GetCollection("stats");
            var doc = col.FindById(StatsId);
            if (doc == null) return new CumulativeStats();

            return MapStats(doc);
        }
    }

    /// <summary>
    /// Fields added over time fall back to defaults when absent. totalWords and totalDuration are
    /// required and throw if missing.
    /// </summary>
    private static CumulativeStats MapStats(BsonDocument doc) => new()
    {
        TotalWords = doc["totalWords"].AsInt64,
        TotalDurationSeconds = doc["totalDuration"].AsDouble,
        TotalTranscriptions = doc.ContainsKey("totalTranscriptions") ? doc["totalTranscriptions"].AsInt32 : 0,
        LongestSessionSeconds = doc.ContainsKey("longestSession") ? doc["longestSession"].AsDouble : 0,
        TrackingStartDate = doc.ContainsKey("trackingStartDate") ? doc["trackingStartDate"].AsDateTime : DateTime.Now,
        CurrentStreak = doc.ContainsKey("currentStreak") ? doc["currentStreak"].AsInt32 : 0,
        BestStreak = doc.ContainsKey("bestStreak") ? doc["bestStreak"].AsInt32 : 0,
        BestSessionWords = doc.ContainsKey("bestSessionWords") ? doc["bestSessionWords"].AsInt32 : 0,
    };

    /// <summary>
    /// Rebuilds cumulative stats by scanning all transcription records.
    /// Use this to fix inflated counts from repeated additive writes.
    /// </summary>
    public void RebuildCumulativeStats()
    {
        lock (_dbLock)
        {
            // Stats are read before the rebuild only for the log line below.
            var before = GetCumulativeStatsLocked();

            var all = _db.GetCollection<TranscriptionRecord>("transcriptions").FindAll().ToList();
            long words = 0;
            double duration = 0;
            double longest = 0;
            int bestSession = 0;
            // Starts at now, so any record lowers it. With no records, the existing start date is
            // kept on update.
            var firstTimestamp = DateTime.Now;

            foreach (var r in all)
            {
                words += r.WordCount;
                duration += r.DurationSeconds;
                if (r.DurationSeconds > longest) longest = r.DurationSeconds;
                if (r.WordCount > bestSession) bestSession = r.WordCount;
                if (r.Timestamp < firstTimestamp) firstTimestamp = r.Timestamp;
            }

            var col = _db.GetCollection("stats");
            var doc = col.FindById(StatsId);
            if (doc == null)
            {
                doc = new BsonDocument
                {
                    ["_id"] = StatsId,
                    ["totalWords"] = words,
                    ["totalDuration"] = duration,
                    ["totalTranscriptions"] = all.Count,
                    ["longestSession"] = longest,
                    ["bestSessionWords"] = bestSession,
                    ["trackingStartDate"] = all.Count > 0 ? firstTimestamp : DateTime.Now
                };
                col.Insert(doc);
            }
            else
            {
                // Streak fields are not recomputed. They keep their stored values because records
                // alone cannot rebuild day-by-day history.
                doc["totalWords"] = words;
                doc["totalDuration"] = duration;
                doc["totalTranscriptions"] = all.Count;
                doc["longestSession"] = longest;
                doc["bestSessionWords"] = bestSession;
                // An empty table keeps the previous tracking start date instead of resetting it to
                // now.
                if (all.Count > 0)
                {
                    doc["trackingStartDate"] = firstTimestamp;
                }
                col.Update(doc);
            }

            Log.Information(
                "RebuildCumulativeStats: before=({BeforeWords} words, {BeforeCount} transcriptions) " +
                "after=({AfterWords} words, {AfterCount} transcriptions)",
                before.TotalWords, before.TotalTranscriptions, words, all.Count);
        }
    }

    /// <summary>Lock-free read of current cumulative stats. Caller must hold _dbLock.</summary>
    private CumulativeStats GetCumulativeStatsLocked()
    {
        var col = _db.GetCollection("stats");
        var doc = col.FindById(StatsId);
        if (doc == null) return new CumulativeStats();
        return MapStats(doc);
    }

    public void ResetStats()
    {
        lock (_dbLock)
        {
            // A zeroed record, not none: BootstrapStatsIfNeeded rebuilds a missing one from History at the next start.
            _db.GetCollection("stats").Upsert(new BsonDocument
            {
                ["_id"] = StatsId,
                ["totalWords"] = 0L,
                ["totalDuration"] = 0.0,
                ["totalTranscriptions"] = 0,
                ["longestSession"] = 0.0,
                ["trackingStartDate"] = DateTime.Now
            });
            Log.Information("Cumulative stats reset");
        }
    }

    /// <summary>
    /// Initializes stats from existing transcriptions if the stats document is missing
    /// or doesn't have the new fields yet. Safe to call multiple times.
    /// </summary>
    public void BootstrapStatsIfNeeded()
    {
        lock (_dbLock)
        {
            var col = _db.GetCollection("stats");
            var doc = col.FindById(StatsId);
            
            // Already bootstrapped
            if (doc != null && doc.ContainsKey("totalTranscriptions"))
                return;

            var all = _db.GetCollection<TranscriptionRecord>("transcriptions").FindAll().ToList();
            // With no records and no document, nothing is written. The first save creates the
            // stats document.
            if (all.Count == 0 && doc == null)
                return; // Nothing to bootstrap

            // Compute from existing data
            long words = 0;
            double duration = 0;
            double longest = 0;
            var firstTimestamp = DateTime.Now;
            foreach (var r in all)
            {
                words += r.WordCount;
                duration += r.DurationSeconds;
                if (r.DurationSeconds > longest) longest = r.DurationSeconds;
                if (r.Timestamp < firstTimestamp) firstTimestamp = r.Timestamp;
            }

            if (doc == null)
            {
                doc = new BsonDocument
                {
                    ["_id"] = StatsId,
                    ["totalWords"] = words,
                    ["totalDuration"] = duration,
                    ["totalTranscriptions"] = all.Count,
                    ["longestSession"] = longest,
                    ["trackingStartDate"] = firstTimestamp
                };
                col.Insert(doc);
            }
            else
            {
                // Only fields missing from older documents are filled in. The existing totalWords
                // and totalDuration are kept as they are.
                doc["totalTranscriptions"] = all.Count;
                doc["longestSession"] = longest;
                doc["trackingStartDate"] = firstTimestamp;
                col.Update(doc);
            }

            Log.Information("Stats bootstrapped from {Count} existing transcriptions", all.Count);
        }
    }

    private void UpdateCumulativeStatsLocked(int additionalWords, double additionalDuration)
    {
        var col = _db.GetCollection("stats");
        var doc = col.FindById(StatsId);

        if (doc == null)
        {
            // The first document starts both streaks at 1 and marks today active, because this
            // call itself is a session.
            doc = new BsonDocument
            {
                ["_id"] = StatsId,
                ["totalWords"] = (long)additionalWords,
                ["totalDuration"] = additionalDuration,
                ["totalTranscriptions"] = 1,
                ["longestSession"] = additionalDuration,
                ["trackingStartDate"] = DateTime.Now,
                ["currentStreak"] = 1,
                ["bestStreak"] = 1,
                ["bestSessionWords"] = additionalWords,
                ["lastActiveDay"] = DateTime.Today.ToString("yyyy-MM-dd")
            };
            col.Insert(doc);
        }
        else
        {
            // totalWords is stored as a 64-bit value so long-running totals do not overflow int.
            doc["totalWords"] = doc["totalWords"].AsInt64 + additionalWords;
            doc["totalDuration"] = doc["totalDuration"].AsDouble + additionalDuration;
            doc["totalTranscriptions"] = (doc.ContainsKey("totalTranscriptions") ? doc["totalTranscriptions"].AsInt32 : 0) + 1;

            // Update longest session
            var currentLongest = doc.ContainsKey("longestSession") ? doc["longestSession"].AsDouble : 0.0;
            if (additionalDuration > currentLongest)
                doc["longestSession"] = additionalDuration;

            // Set tracking start date if not present (first session or migration)
            if (!doc.ContainsKey("trackingStartDate"))
                doc["trackingStartDate"] = DateTime.Now;

            // Update best session words
            var bestSession = doc.ContainsKey("bestSessionWords") ? doc["bestSessionWords"].AsInt32 : 0;
            if (additionalWords > bestSession)
                doc["bestSessionWords"] = additionalWords;

            // Update streak
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            var lastDay = doc.ContainsKey("lastActiveDay") ? doc["lastActiveDay"].AsString : "";

            // Several sessions on the same local day leave the streak and lastActiveDay unchanged,
            // so the streak counts days, not transcriptions.
            if (lastDay != today)
            {
                var yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
                var currentStreak = doc.ContainsKey("currentStreak") ? doc["currentStreak"].AsInt32 : 0;
                currentStreak = (lastDay == yesterday) ? currentStreak + 1 : 1;
                // Streak arithmetic compares "yyyy-MM-dd" strings for local days: last active
                // yesterday extends the streak by one, and any older or missing day restarts it at
                // 1. Example: last day 2 days ago with streak 5 gives 1; last day yesterday with
                // streak 5 gives 6.
                doc["currentStreak"] = currentStreak;
                doc["lastActiveDay"] = today;

                var best = doc.ContainsKey("bestStreak") ? doc["bestStreak"].AsInt32 : 0;
                if (currentStreak > best)
                    doc["bestStreak"] = currentStreak;
            }

            col.Update(doc);
        }
    }

    /// <summary>
    /// Decrements cumulative stats when a transcription is deleted.
    /// Protected by _dbLock, clamped to zero.
    /// </summary>
    private void DecrementCumulativeStatsLocked(int words, double duration, int count)
    {
        var col = _db.GetCollection("stats");
        var doc = col.FindById(StatsId);
        // With no stats document there is nothing to decrement, and it is not created here.
        if (doc == null) return;

        // Each total is clamped at zero, so deleting records that predate tracking cannot make it
        // negative. Longest-session and best-words records are not lowered.
        doc["totalWords"] = Math.Max(0, doc["totalWords"].AsInt64 - words);
        doc["totalDuration"] = Math.Max(0, doc["totalDuration"].AsDouble - duration);
        var currentCount = doc.ContainsKey("totalTranscriptions")
            ? doc["totalTranscriptions"].AsInt32 : 0;
        doc["totalTranscriptions"] = Math.Max(0, currentCount - count);

        col.Update(doc);
    }

    // ── Cleanup ──

    private static void DeleteAudioFiles(string? primaryPath)
    {
        if (string.IsNullOrEmpty(primaryPath)) return;

        var candidates = new List<string> { primaryPath };
        // The extension comparison is lowercased, so ".WAV" also pulls in the ".m4a" sibling.
        var ext = Path.GetExtension(primaryPath).ToLowerInvariant();
        // Also delete the alternate format (WAV↔M4A) in case format migration ran
        if (ext == ".wav")
            candidates.Add(Path.ChangeExtension(primaryPath, ".m4a"));
        else if (ext == ".m4a")
            candidates.Add(Path.ChangeExtension(primaryPath, ".wav"));

        foreach (var path in candidates)
        {
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                    Log.Debug("Deleted audio file: {Path}", path);
                }
                catch (Exception ex)
                {
                    // A failed delete is logged and skipped, so one locked file does not stop the
                    // rest.
                    Log.Warning(ex, "Failed to delete audio file: {Path}", path);
                }
            }
        }
    }

    public void CleanupOrphanRecordings(string recordingsPath)
    {
        // The whole sweep is best effort: any failure is logged and swallowed so startup
        // continues.
        try
        {
            if (!Directory.Exists(recordingsPath)) return;

            HashSet<string> knownPaths;
            lock (_dbLock)
            {
                knownPaths = _db.GetCollection<TranscriptionRecord>("transcriptions")
                    .FindAll()
                    .Where(r => r.AudioFilePath != null)
                    .Select(r => r.AudioFilePath!)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            // Also build a set of known filenames (migration may have changed extensions)
            var knownFilenames = knownPaths
                .Select(Path.GetFileName)
                .Where(n => !string.IsNullOrEmpty(n))
                .Select(n => n!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Files modified within the last 24 hours are never orphaned, which protects
            // recordings not yet saved as records.
            var cutoff = DateTime.Now.AddHours(-24);
            var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".wav", ".m4a" };
            var files = Directory.EnumerateFiles(recordingsPath)
                .Where(f => extensions.Contains(Path.GetExtension(f)))
                .ToList();

            int deleted = 0;
            foreach (var file in files)
            {
                var filename = Path.GetFileName(file);
                if (!knownPaths.Contains(file) && !knownFilenames.Contains(filename))
                {
                    try
                    {
                        // Race guard: never delete a file written after this sweep's cutoff
                        if (!DataPaths.MayDeleteOrphan(
                            File.GetLastWriteTimeUtc(file),
                            cutoff.ToUniversalTime(),
                            DataPaths.RootCreatedUtc))
                        {
                            continue;
                        }

                        File.Delete(file);
                        deleted++;
                        Log.Debug("Deleted orphan recording: {File}", file);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Failed to delete orphan recording: {File}", file);
                    }
                }
            }

            if (deleted > 0)
                Log.Information("Orphan recording cleanup: deleted {Count} file(s)", deleted);
            else
                Log.Debug("Orphan recording cleanup: no files to delete");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Orphan recording cleanup failed");
        }
    }

    // ── Dispose ──

    public void Dispose()
    {
        // A second Dispose call is a no-op.
        if (_disposed) return;
        _disposed = true;
        _db.Dispose();
    }
}
