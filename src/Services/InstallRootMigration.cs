/*
 * Moves known data files and folders left in the install root into the app-data folder, one item
 * at a time. A file is moved only when app-data has no file of that name; otherwise the
 * install-root copy goes to a rescue subfolder, so the app-data file is never overwritten. A
 * folder is moved whole when app-data lacks it, and is otherwise merged file by file with existing
 * files kept. A failure on one item is logged and skipped, so the remaining items still run.
 */
using System;
using System.IO;
using System.Linq;
using Serilog;

namespace SelriLio.Services;

public static class InstallRootMigration
{
    public const string RescueFolderName = "recovered-from-install-root";

    private static readonly string[] FilesToMigrate =
    {
        "data.db", "data-log.db", ".dbkey", "settings.json",
        "trial.dat", "trial-seen.dat", "trial-started.dat", "app-profiles.json"
    };

    private static readonly string[] DirsToMigrate = { "Recordings", "WhisperModels", "Logs" };

    public static void Run(string installRoot, string appDataPath)
    {
        var rescueFolder = Path.Combine(appDataPath, RescueFolderName);
        // Created first so the moves below have a target; the rescue folder is only created when a
        // conflict needs it.
        Directory.CreateDirectory(appDataPath);

        foreach (var file in FilesToMigrate)
        {
            var source = Path.Combine(installRoot, file);
            if (!File.Exists(source))
                continue;

            var destination = Path.Combine(appDataPath, file);
            try
            {
                if (!File.Exists(destination))
                {
                    File.Move(source, destination);
                    Log.Information("Migrated {File} to Data/", file);
                }
                else
                {
                    Directory.CreateDirectory(rescueFolder);
                    var rescued = Path.Combine(rescueFolder, file);
                    // File.Move without overwrite throws if the target exists, so an older rescued
                    // copy is deleted first and the latest conflicting copy wins.
                    if (File.Exists(rescued))
                        File.Delete(rescued);
                    File.Move(source, rescued);
                    Log.Warning("Rescued orphaned legacy {File} to {Folder}/ (a newer file already existed in Data/; not overwriting it)", file, RescueFolderName);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to migrate/rescue {File}", file);
            }
        }

        foreach (var dir in DirsToMigrate)
        {
            var source = Path.Combine(installRoot, dir);
            if (!Directory.Exists(source))
                continue;

            var destination = Path.Combine(appDataPath, dir);
            try
            {
                if (!Directory.Exists(destination))
                {
                    Directory.Move(source, destination);
                    Log.Information("Migrated {Dir}/ to Data/", dir);
                }
                else
                {
                    MergeDirectoryInto(source, destination, dir);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to migrate/merge {Dir}/", dir);
            }
        }
    }

    /// <summary>
    /// Moves each file from src whose name is free in dst, leaves clashing files in src, recurses
    /// into subfolders, and then removes src only if it ended up empty. A file kept in a child
    /// folder keeps every ancestor non-empty, so those folders stay too. Each recursion level logs
    /// its own moved count under the same label.
    /// </summary>
    private static void MergeDirectoryInto(string src, string dst, string label)
    {
        Directory.CreateDirectory(dst);
        var moved = 0;

        foreach (var file in Directory.EnumerateFiles(src))
        {
            var destFile = Path.Combine(dst, Path.GetFileName(file));
            if (File.Exists(destFile))
                continue;

            try
            {
                File.Move(file, destFile);
                moved++;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Merge skip {File}", file);
            }
        }

        foreach (var subDir in Directory.EnumerateDirectories(src))
            MergeDirectoryInto(subDir, Path.Combine(dst, Path.GetFileName(subDir)), label);

        try
        {
            // Deletion failures are ignored and leave the folder in place.
            if (!Directory.EnumerateFileSystemEntries(src).Any())
                Directory.Delete(src);
        }
        catch
        {
        }

        if (moved > 0)
            Log.Information("Merged {Count} orphaned file(s) from install-root {Dir}/ into Data/", moved, label);
    }
}
