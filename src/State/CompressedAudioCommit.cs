using Serilog;

namespace SelriLio.State;

/// <summary>
/// Swaps a recording's WAV for its compressed copy. The record is retargeted first and the WAV
/// deleted only after that, so a failure at any step leaves a record that points at a file that
/// exists; an unreferenced leftover is removed by the orphan sweep.
/// </summary>
public static class CompressedAudioCommit
{
    public static void Commit(string wavPath, string compressedPath, Action<string> updateRecordPath)
    {
        // A throw here leaves the WAV and the record's link to it untouched.
        updateRecordPath(compressedPath);
        try
        {
            File.Delete(wavPath);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Record now points at {Compressed}, but the WAV could not be deleted: {Path}", compressedPath, wavPath);
        }
    }
}
