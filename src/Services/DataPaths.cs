namespace SelriLio.Services;

/// <summary>
/// Where the program and its data live. The data root in use (<see cref="Active"/>) is decided once at
/// launch by <see cref="DataRootMigration"/> (AppState.MigrateDataRoot) before anything opens a file;
/// every folder below is derived from it, so tests can point the whole app at a temporary directory.
/// </summary>
public static class DataPaths
{
    private static readonly string LocalAppData =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>The folder the program runs from. Older versions kept their data here.</summary>
    public static string InstallRoot { get; } = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

    /// <summary>The data root of earlier versions, inside the installer's own folder, which an uninstall removes.</summary>
    public static string LegacyDataRoot { get; } = Path.Combine(LocalAppData, "SelriLio", "Data");

    /// <summary>The data root outside the installer's folder, so data survives a reinstall.</summary>
    public static string DataRoot { get; } = Path.Combine(LocalAppData, "SelriLioData");

    /// <summary>The data root in use for this process.</summary>
    public static string Active { get; set; } = DataRoot;

    /// <summary>When the active root was created by the migration; null when the legacy root is in use.</summary>
    public static DateTime? RootCreatedUtc { get; set; }

    public static string Recordings => Folder("Recordings");
    public static string Logs => Folder("Logs");
    public static string Models => Folder("WhisperModels");

    /// <summary>Models that a migration could not move stay in the legacy root and are still used from there.</summary>
    public static string LegacyModelsFallback => Path.Combine(LegacyDataRoot, "WhisperModels");

    public static string Folder(string name) => Path.Combine(Active, name);

    /// <summary>
    /// The model file in the current folder, else in the legacy folder; missing everywhere gives the
    /// current-folder path, where a download lands.
    /// </summary>
    public static string ResolveModelFile(string modelsDir, string legacyFallback, string fileName, Func<string, bool> exists)
    {
        var current = Path.Combine(modelsDir, fileName);
        if (exists(current))
            return current;
        var legacy = Path.Combine(legacyFallback, fileName);
        return exists(legacy) ? legacy : current;
    }

    /// <summary>
    /// Re-points a stored absolute path that lies under an earlier data location (the legacy root, the new
    /// root or the install folder) to the same place under the active root. Other paths are returned as they are.
    /// </summary>
    public static string? Rebase(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return path;
        foreach (var root in new[] { LegacyDataRoot, DataRoot, InstallRoot })
        {
            if (string.Equals(root, Active, StringComparison.OrdinalIgnoreCase))
                continue;
            var prefix = root + Path.DirectorySeparatorChar;
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(Active, path[prefix.Length..]);
        }
        return path;
    }

    /// <summary>
    /// An orphan recording may be deleted only when it was last written before the sweep's cutoff and the
    /// data root itself is older than that cutoff: files moved in by a recent migration are left alone
    /// until the records pointing at them have been re-pointed.
    /// </summary>
    public static bool MayDeleteOrphan(DateTime lastWriteUtc, DateTime cutoffUtc, DateTime? rootCreatedUtc)
        => lastWriteUtc < cutoffUtc && (rootCreatedUtc is null || rootCreatedUtc < cutoffUtc);
}
