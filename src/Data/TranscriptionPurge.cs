using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;

namespace SelriLio.Data;

// Deletes transcription records older than a cutoff. Caller owns the LiteDatabase.
public static class TranscriptionPurge
{
    public const string Collection = "transcriptions";

    /// <summary>
    /// Deletes records with <c>Timestamp &lt; cutoff</c> (strictly older) and returns the deleted
    /// records so the caller can also reap their audio files - deleting rows leaves the WAV
    /// orphaned on disk.
    /// </summary>
    public static List<TranscriptionRecord> DeleteOlderThan(LiteDatabase db, DateTime cutoff)
    {
        var col = db.GetCollection<TranscriptionRecord>(Collection);
        // The matching rows are read before deleting because the caller needs their AudioFilePath
        // values to remove the files.
        var old = col.Find(x => x.Timestamp < cutoff).ToList();
        // When nothing is older than the cutoff, the delete is skipped and an empty list is
        // returned.
        if (old.Count > 0)
            col.DeleteMany(x => x.Timestamp < cutoff);
        return old;
    }
}
