using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SelriLio.Services;

/// <summary>
/// One-way, launch-time move of the app's data from the legacy data root into
/// the new data root.
///
/// It works in two steps:
/// <list type="number">
///   <item><description>
///   Every file at the top of the legacy root is copied under a temporary
///   name, core files (<see cref="CoreFiles"/>) first. Each copy is read back
///   byte for byte (length plus SHA-256) and only then renamed into place. If
///   a core file cannot be copied, everything copied so far is discarded, the
///   app keeps using the legacy root and the next launch retries. The
///   originals are left in place. Once all copies are done the marker is
///   written.
///   </description></item>
///   <item><description>
///   With the marker in place, the folders of the legacy root (recordings,
///   models, ...) are moved into the new root. A folder that already exists
///   there is merged entry by entry; nothing the new root already has is
///   overwritten. Whatever could not be moved stays in the legacy root, is
///   reported and is retried on the next launch.
///   </description></item>
/// </list>
/// If the legacy <c>data.db</c> changed after the marker was written - an
/// older version of the app used the old location again - the folders are
/// left untouched there.
/// </summary>
public static class DataRootMigration
{
    /// <summary>
    /// Written into the new data root when the core files have been copied.
    /// A root carrying the marker is never copied into again.
    /// </summary>
    public const string MarkerFileName = ".data-root-migrated";

    /// <summary>
    /// The files the app itself reads and writes. They are copied first, with
    /// verification, and must all arrive intact before the new root is marked.
    /// </summary>
    public static readonly IReadOnlyList<string> CoreFiles =
    [
        "data.db",
        "data-log.db",
        ".dbkey",
        "settings.json",
        "trial.dat",
        "trial-seen.dat",
        "trial-started.dat",
        "app-profiles.json",
    ];

    /// <summary>
    /// Case-insensitive to match file name comparisons on case-insensitive file systems.
    /// </summary>
    private static readonly HashSet<string> CoreSet =
        new(CoreFiles, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Suffix given to every in-progress copy so a partial file can never be
    /// mistaken for real data.
    /// </summary>
    private const string PartialSuffix = ".partial";

    /// <summary>Outcome of one migration attempt.</summary>
    public enum Outcome
    {
        /// <summary>The marker was already in place.</summary>
        AlreadyMigrated = 0,

        /// <summary>Fresh install - no old data existed, the marker was written.</summary>
        FreshInstall = 1,

        /// <summary>The files were copied and verified this run.</summary>
        Migrated = 2,

        /// <summary>
        /// A core file could not be copied or verified. No marker was written;
        /// the legacy root stays active and the next launch retries.
        /// </summary>
        StayedOnLegacy = 3,

        /// <summary>
        /// The legacy root could not be read. No marker was written; the
        /// legacy root stays active and the next launch retries.
        /// </summary>
        Deferred = 4,

        /// <summary>
        /// The new root holds entries of its own but no marker, and the legacy
        /// data.db is newer. Nothing was touched; the legacy root stays active.
        /// </summary>
        RefusedConflict = 5,

        /// <summary>
        /// The new root was in use but had lost its marker; its data.db is not
        /// older than the legacy one, so it was re-marked and nothing else
        /// changed.
        /// </summary>
        Remarked = 6,
    }

    private enum Presence
    {
        Present = 0,
        Absent = 1,
        Unknown = 2,
    }

    /// <summary>Result of <see cref="Run"/>. <see cref="BulkLeftInLegacy"/> lists top-level entries that could not be fully moved and are still served from the legacy root.</summary>
    public sealed record Result(
        Outcome Outcome,
        string ActiveDataPath,
        IReadOnlyList<string> Notes,
        IReadOnlyList<string> BulkLeftInLegacy,
        bool OldRootUsedAfterMigration = false,
        DateTime? MarkerCreatedUtc = null);

    private sealed record MarkerInfo(DateTime? CreatedUtc, string? OldDbFingerprint);

    /// <summary>
    /// Test seam: counts the durable flushes of copies and marker writes.
    /// </summary>
    internal static int FlushCount;

    // Test seams, null in production: MoveHook replaces every rename and
    // CopyHook every copy, so a test can force the failure paths.
    internal static Func<string, string, bool>? MoveHook = null;
    internal static Func<string, string, bool>? CopyHook = null;

    // Test seam, null in production: runs before the legacy root is listed
    // (and replaces the parent listing in Probe), so a test can make the
    // listing fault or stall.
    internal static Func<string, IEnumerable<string>>? ListHook = null;

    /// <summary>
    /// Runs the launch-time move from <paramref name="legacyDataRoot"/> into
    /// <paramref name="newDataRoot"/>. Never throws; a failure is reported in
    /// the result's notes.
    /// </summary>
    public static Result Run(string legacyDataRoot, string newDataRoot)
    {
        var notes = new List<string>();
        var marker = Path.Combine(newDataRoot, MarkerFileName);
        try
        {
            if (!File.Exists(marker))
            {
                var outcome = CopyCore(legacyDataRoot, newDataRoot, marker, notes);
                // Only the outcomes that wrote a marker go on to move folders. Every other outcome
                // keeps the legacy root active and reports nothing left behind.
                if (outcome is not (Outcome.FreshInstall or Outcome.Migrated or Outcome.Remarked))
                {
                    return new Result(outcome, legacyDataRoot, notes, Array.Empty<string>());
                }
                return Bulk(outcome, legacyDataRoot, newDataRoot, marker, notes);
            }

            // A marker already exists, so legacy files are only counted for the notes and never
            // copied again.
            NoteOldCoreFiles(legacyDataRoot, notes);
            return Bulk(Outcome.AlreadyMigrated, legacyDataRoot, newDataRoot, marker, notes);
        }
        catch (Exception ex)
        {
            notes.Add("migration stopped: " + ex.GetType().Name + ": " + ex.Message);
            // After an exception the marker decides the outcome: if it was written before the
            // failure, the new root is active; otherwise the legacy root stays active.
            var marked = File.Exists(marker);
            return new Result(
                marked ? Outcome.AlreadyMigrated : Outcome.Deferred,
                marked ? newDataRoot : legacyDataRoot,
                notes,
                Array.Empty<string>(),
                false,
                marked ? ReadMarker(marker).CreatedUtc : null);
        }
    }

    private static Result Bulk(Outcome outcome, string legacy, string newRoot, string marker, List<string> notes)
    {
        var info = ReadMarker(marker);
        if (OldDatabaseChangedSince(legacy, info))
        {
            notes.Add("an older version of the app used the old data location after the move - its history and recordings were left there untouched, nothing was moved or deleted");
            return new Result(outcome, newRoot, notes, Array.Empty<string>(), true, info.CreatedUtc);
        }

        var leftInLegacy = MoveBulk(legacy, newRoot, notes);
        return new Result(outcome, newRoot, notes, leftInLegacy, false, info.CreatedUtc);
    }

    private static Outcome CopyCore(string legacy, string newRoot, string marker, List<string> notes)
    {
        var presence = Probe(legacy);
        // Unknown means the path may exist but could not be read. Copying from it could wrongly
        // look like a fresh install, so the attempt is deferred.
        if (presence == Presence.Unknown)
        {
            notes.Add("could not read the old data location - using it as before this launch, will retry");
            return Outcome.Deferred;
        }

        List<string> files;
        bool hasDirectories;
        if (presence == Presence.Absent)
        {
            files = new List<string>();
            hasDirectories = false;
        }
        else
        {
            try
            {
                if (ListHook is { } listHook)
                {
                    // The hook's result is discarded; it only runs, and may throw or stall, before
                    // the real listing.
                    _ = listHook(legacy).ToList();
                }
                files = Directory.EnumerateFiles(legacy).ToList();
                hasDirectories = Directory.EnumerateDirectories(legacy).Any();
            }
            catch (Exception ex)
            {
                notes.Add("could not list the old data location (" + ex.GetType().Name + ") - using it as before, will retry");
                return Outcome.Deferred;
            }
        }

        Directory.CreateDirectory(newRoot);
        var copyNames = new HashSet<string>(files.Select(f => Path.GetFileName(f)), StringComparer.OrdinalIgnoreCase);
        // Core names are added even when the legacy root lacks them. A core file found in the new
        // root without a marker is then treated as a leftover of an earlier attempt, not as the
        // new root's own data.
        copyNames.UnionWith(CoreSet);

        var unmarked = HandleUnmarkedNewRoot(legacy, newRoot, marker, copyNames, notes);
        if (unmarked.HasValue)
        {
            return unmarked.Value;
        }

        // An empty legacy root, or one that does not exist, still gets a fingerprint of "none" or
        // of its data.db. Legacy files that appear later are not copied, because a marked root is
        // never copied into again.
        if (files.Count == 0 && !hasDirectories)
        {
            WriteMarker(marker, legacy, "fresh", true);
            notes.Add("no data in the old location - starting in the new data root");
            return Outcome.FreshInstall;
        }

        long bytes = 0;
        var coreCount = 0;
        var otherCount = 0;
        // Core files sort first, so a core failure stops the loop before any optional file is
        // copied. The sort is stable, so the listing order is kept within each group.
        foreach (var file in files.OrderBy(f => CoreSet.Contains(Path.GetFileName(f)) ? 0 : 1))
        {
            var name = Path.GetFileName(file);
            var isCore = CoreSet.Contains(name);
            var partial = Path.Combine(newRoot, name + PartialSuffix);
            var target = Path.Combine(newRoot, name);
            bool copied;
            try
            {
                // The checks short-circuit in order: copy to ".partial", verify against the
                // source, then rename. The real name only ever appears once its length and hash
                // have matched, so a crash mid-copy leaves nothing but a .partial file.
                copied = Copy(file, partial) && Verify(file, partial, notes) && Move(partial, target);
            }
            catch
            {
                copied = false;
            }

            if (copied)
            {
                // Counts the size of the file now in place, which equals the source because it
                // passed verification.
                bytes += new FileInfo(target).Length;
                if (isCore)
                {
                    coreCount++;
                }
                else
                {
                    otherCount++;
                }
            }
            else
            {
                TryDelete(partial);
                if (!isCore)
                {
                    // An optional file that fails is simply skipped. The marker is still written,
                    // and this file is never copied on a later launch.
                    notes.Add("could not copy " + name + " (not needed by the app) - left in the old location");
                }
                else
                {
                    notes.Add("could not copy " + name + " into the new data root - using the old location as before this launch, will retry");
                    // Removes every name this run could have produced, including core names absent
                    // from the legacy root. The next attempt then finds the new root free of
                    // entries of its own and copies again instead of reporting a conflict.
                    DeleteLeftovers(newRoot, copyNames);
                    return Outcome.StayedOnLegacy;
                }
            }
        }

        WriteMarker(marker, legacy, $"core-files={coreCount} other-files={otherCount} bytes={bytes}", true);
        notes.Add($"copied and verified {coreCount} core and {otherCount} other file(s), {bytes} bytes, into the new data root; the originals are left in place");
        return Outcome.Migrated;
    }

    private static Outcome? HandleUnmarkedNewRoot(string legacy, string newRoot, string marker, HashSet<string> copyNames, List<string> notes)
    {
        // Any directory, and any file whose name this run would not produce, counts as the new
        // root's own data. If there is none, stale leftovers are deleted and copying proceeds.
        var ownEntries = Directory.EnumerateFileSystemEntries(newRoot).ToList()
            .Where(e => !IsLeftover(e, copyNames))
            .ToList();
        if (ownEntries.Count == 0)
        {
            var discarded = DeleteLeftovers(newRoot, copyNames);
            if (discarded > 0)
            {
                notes.Add($"discarded {discarded} unverified leftover(s) from an earlier attempt");
            }
            return null;
        }

        var newDb = Path.Combine(newRoot, "data.db");
        var oldDb = Path.Combine(legacy, "data.db");
        // The new root wins only if it has a data.db no older than the legacy one, or the legacy
        // root has none. Equal write times favour the new root.
        if (File.Exists(newDb) &&
            (!File.Exists(oldDb) || File.GetLastWriteTimeUtc(newDb) >= File.GetLastWriteTimeUtc(oldDb)))
        {
            WriteMarker(marker, legacy, "re-marked after the marker was lost", false);
            notes.Add($"the new data root was in use but had lost its marker ({ownEntries.Count} item(s) of its own) - " +
                "re-marked it and changed nothing");
            return Outcome.Remarked;
        }

        notes.Add($"CONFLICT: the new data root holds {ownEntries.Count} item(s) of its own but no marker, and the old " +
            "location's history is newer - touching neither, using the old location; needs a manual look");
        return Outcome.RefusedConflict;
    }

    private static bool IsLeftover(string entry, HashSet<string> copyNames)
    {
        if (Directory.Exists(entry))
        {
            return false;
        }
        var name = Path.GetFileName(entry);
        if (name.EndsWith(PartialSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (string.Equals(name, MarkerFileName + ".tmp", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return copyNames.Contains(name);
    }

    private static int DeleteLeftovers(string newRoot, HashSet<string> copyNames)
    {
        var count = 0;
        foreach (var entry in Directory.EnumerateFileSystemEntries(newRoot).ToList())
        {
            if (IsLeftover(entry, copyNames))
            {
                TryDelete(entry);
                count++;
            }
        }
        return count;
    }

    private static void WriteMarker(string marker, string legacy, string detail, bool fingerprintOldDb = true)
    {
        var oldDb = Path.Combine(legacy, "data.db");
        // Re-marking passes false, so the fingerprint becomes "unknown". Bulk then treats any
        // legacy data.db as changed, and a re-marked root never pulls folders from the legacy
        // root.
        var oldDbFingerprint = !fingerprintOldDb ? "unknown" : File.Exists(oldDb) ? Fingerprint(oldDb) : "none";
        var content = $"created={DateTime.UtcNow:O}\nolddb={oldDbFingerprint}\ndetail={detail}\n";
        var temp = marker + ".tmp";
        // The marker is written to a temporary file, flushed to disk and only then renamed over
        // the real name. A crash can leave the .tmp file behind but never a half-written marker,
        // and IsLeftover treats that .tmp file as discardable.
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(Encoding.UTF8.GetBytes(content));
            stream.Flush(true);
            FlushCount++;
        }
        File.Move(temp, marker, true);
    }

    private static MarkerInfo ReadMarker(string marker)
    {
        DateTime? created = null;
        string? oldDb = null;
        try
        {
            foreach (var line in File.ReadAllLines(marker))
            {
                if (line.StartsWith("created=") &&
                    DateTime.TryParse(line["created=".Length..], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                {
                    // The value was written with the round-trip "O" format in UTC, so the
                    // conversion normally leaves it unchanged.
                    created = parsed.ToUniversalTime();
                    continue;
                }
                if (line.StartsWith("olddb="))
                {
                    oldDb = line["olddb=".Length..];
                }
            }
            // Falls back to the file's creation time when no parseable "created=" line exists. Any
            // read error leaves created null and the fingerprint null, so the legacy database is
            // treated as changed.
            created ??= File.GetCreationTimeUtc(marker);
        }
        catch
        {
            // An unreadable marker still counts as present.
        }
        return new MarkerInfo(created, oldDb);
    }

    private static string Fingerprint(string path)
    {
        var file = new FileInfo(path);
        return $"{file.Length}|{file.LastWriteTimeUtc.Ticks}|{Sha256(path)}";
    }

    private static bool OldDatabaseChangedSince(string legacy, MarkerInfo info)
    {
        var oldDb = Path.Combine(legacy, "data.db");
        if (!File.Exists(oldDb))
        {
            return false;
        }
        // A marker with no usable fingerprint counts as changed: "none" or "unknown" means there
        // was no baseline to compare with, so the folders are left in the legacy root rather than
        // risk moving data an older build may still be writing.
        if (info.OldDbFingerprint is null or "none" or "unknown")
        {
            return true;
        }
        var parts = info.OldDbFingerprint.Split('|');
        if (parts.Length != 3)
        {
            return true;
        }
        var file = new FileInfo(oldDb);
        // Only the length and the write time are compared here; the third part of the fingerprint
        // is the SHA-256 recorded when the marker was written. For example,
        // "4096|638000000000000000|AB12..." splits into three parts, and a legacy data.db of 4096
        // bytes with those exact ticks counts as unchanged.
        if (file.Length.ToString(CultureInfo.InvariantCulture) != parts[0])
        {
            return true;
        }
        if (file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) != parts[1])
        {
            return true;
        }
        return false;
    }

    private static List<string> MoveBulk(string legacy, string newRoot, List<string> notes)
    {
        var leftInLegacy = new List<string>();
        List<string> directories;
        try
        {
            if (!Directory.Exists(legacy))
            {
                return leftInLegacy;
            }
            directories = Directory.EnumerateDirectories(legacy).ToList();
        }
        catch
        {
            notes.Add("could not list the old data location for folders - will retry next launch");
            return leftInLegacy;
        }

        foreach (var directory in directories)
        {
            var name = Path.GetFileName(directory);
            var target = Path.Combine(newRoot, name);
            // An existing target, or a failed rename, falls back to merging entry by entry. A
            // target that is a file makes Merge's CreateDirectory fail, which counts as one
            // failure.
            if (Directory.Exists(target) || File.Exists(target) || !Move(directory, target))
            {
                var (moved, kept, failed) = Merge(directory, target);
                if (moved > 0 || kept > 0)
                {
                    notes.Add($"{name}: merged {moved} entr(ies) into the new data root, kept {kept} the new root already had");
                }
                if (failed > 0)
                {
                    leftInLegacy.Add(name);
                    notes.Add($"{name}: {SizeOf(directory)} bytes could not be moved yet - still used from the old location, will retry next launch");
                }
                // Removes the legacy folder only when the merge emptied it. Entries the new root
                // already had ("kept") stay in the legacy folder, so it remains.
                TryDeleteEmptyDir(directory);
            }
        }
        return leftInLegacy;
    }

    private static (int Moved, int Kept, int Failed) Merge(string src, string dst)
    {
        var moved = 0;
        var kept = 0;
        var failed = 0;
        try
        {
            Directory.CreateDirectory(dst);
        }
        catch
        {
            // One failure is enough for the caller to list the folder as left in the legacy root.
            return (0, 0, 1);
        }

        foreach (var entry in Directory.EnumerateFileSystemEntries(src).ToList())
        {
            var target = Path.Combine(dst, Path.GetFileName(entry));
            // Only directory-onto-directory recurses. A name clash between a file and a directory,
            // in either direction, keeps the existing target and counts as kept.
            if (Directory.Exists(entry) && Directory.Exists(target))
            {
                var (subMoved, subKept, subFailed) = Merge(entry, target);
                moved += subMoved;
                kept += subKept;
                failed += subFailed;
                TryDeleteEmptyDir(entry);
            }
            else if (File.Exists(target) || Directory.Exists(target))
            {
                kept++;
            }
            else if (Move(entry, target))
            {
                moved++;
            }
            else if (Directory.Exists(entry))
            {
                // A folder that can't be renamed, as across volumes, is merged entry by entry.
                var (subMoved, subKept, subFailed) = Merge(entry, target);
                moved += subMoved;
                kept += subKept;
                failed += subFailed;
                TryDeleteEmptyDir(entry);
            }
            else
            {
                failed++;
            }
        }
        return (moved, kept, failed);
    }

    private static bool Move(string src, string dst)
    {
        if (MoveHook != null)
        {
            return MoveHook(src, dst);
        }
        try
        {
            if (Directory.Exists(src))
            {
                Directory.Move(src, dst);
            }
            else
            {
                File.Move(src, dst);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool Copy(string src, string dst)
    {
        if (CopyHook != null)
        {
            return CopyHook(src, dst);
        }
        try
        {
            // The source may be open elsewhere, so sharing is allowed for reading, writing and
            // deleting. Verify re-reads the source afterwards, so a change during the copy fails
            // the hash check.
            using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var output = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None);
            input.CopyTo(output);
            output.Flush(true);
            FlushCount++;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool Verify(string src, string dst, List<string> notes)
    {
        var name = Path.GetFileName(src);
        // Length is checked first because it is cheap. The hash is computed only when the lengths
        // match.
        if (!File.Exists(dst) || new FileInfo(src).Length != new FileInfo(dst).Length)
        {
            notes.Add("copy of " + name + " has the wrong size");
            return false;
        }
        if (Sha256(src) != Sha256(dst))
        {
            notes.Add("copy of " + name + " failed its SHA-256 check");
            return false;
        }
        return true;
    }

    private static string Sha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static Presence Probe(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                return Presence.Present;
            }
            var parent = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(parent))
            {
                return Presence.Unknown;
            }
            if (!Directory.Exists(parent))
            {
                // A missing parent makes the path absent only if the parent itself is provably
                // absent, checked recursively up to the root. Anything unreadable on the way
                // yields Unknown.
                return Probe(parent) == Presence.Absent ? Presence.Absent : Presence.Unknown;
            }
            var name = Path.GetFileName(path);
            // Listed but not seen as a folder: it exists but cannot be read.
            return (ListHook?.Invoke(parent) ?? Directory.EnumerateFileSystemEntries(parent))
                .Any(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase))
                ? Presence.Unknown
                : Presence.Absent;
        }
        catch
        {
            return Presence.Unknown;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort.
        }
    }

    private static void TryDeleteEmptyDir(string path)
    {
        try
        {
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
        catch
        {
            // Best effort.
        }
    }

    private static void NoteOldCoreFiles(string legacy, List<string> notes)
    {
        try
        {
            if (!Directory.Exists(legacy))
            {
                return;
            }
            var files = Directory.EnumerateFiles(legacy).ToList();
            if (files.Count > 0)
            {
                notes.Add($"{files.Count} old file(s), {files.Sum(f => new FileInfo(f).Length)} bytes, remain in the old data location; not used (the new root is authoritative)");
            }
        }
        catch
        {
            // Informational only.
        }
    }

    /// <summary>
    /// Used only for a note; any error reports 0.
    /// </summary>
    private static long SizeOf(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                return new FileInfo(path).Length;
            }
            if (!Directory.Exists(path))
            {
                return 0;
            }
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length);
        }
        catch
        {
            return 0;
        }
    }
}
