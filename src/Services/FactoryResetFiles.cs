namespace SelriLio.Services;

/// <summary>
/// Enumerates the user-data paths the Factory Reset feature deletes.
/// Deletion is best-effort: anything that cannot be deleted is simply left
/// behind and reported.
/// </summary>
public static class FactoryResetFiles
{
    /// <summary>Files under the user-data directory.</summary>
    public static readonly string[] Files = ["settings.json", "data.db", "data-log.db"];

    /// <summary>Subdirectories under the user-data directory.</summary>
    public static readonly string[] Directories = ["WhisperModels", "Recordings", "Logs"];

    /// <summary>
    /// Deletes the user-data files and subdirectories under
    /// <paramref name="dataPath"/> and removes the legacy data folder, if
    /// supplied. Returns the names of anything that could not be deleted, so
    /// the caller can tell the user to finish manually.
    /// </summary>
    public static List<string> DeleteAll(string dataPath, string? legacyDataPath = null)
    {
        // Existence is checked again after each delete, so only what is really still there gets
        // reported.
        List<string> remaining = new();

        // The legacy folder is skipped when it resolves to the current data folder; deleting it
        // recursively would also remove paths the loops below still need to report on.
        if (!string.IsNullOrEmpty(legacyDataPath) &&
            !string.Equals(Path.GetFullPath(legacyDataPath), Path.GetFullPath(dataPath),
                           StringComparison.OrdinalIgnoreCase))
        {
            // Errors are swallowed; the check after it decides whether the folder is reported.
            try { if (Directory.Exists(legacyDataPath)) Directory.Delete(legacyDataPath, recursive: true); }
            catch { }
            if (Directory.Exists(legacyDataPath)) remaining.Add("old data folder " + legacyDataPath);
        }

        // Files and directories are attempted independently, so one locked item does not stop the
        // rest.
        foreach (string file in Files)
        {
            string path = Path.Combine(dataPath, file);
            try { if (File.Exists(path)) File.Delete(path); } catch { }
            if (File.Exists(path)) remaining.Add(file);
        }
        foreach (string directory in Directories)
        {
            string path = Path.Combine(dataPath, directory);
            // Recursive delete can partly succeed; the folder is reported only if it still exists.
            try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
            if (Directory.Exists(path)) remaining.Add(directory);
        }

        return remaining;
    }
}
