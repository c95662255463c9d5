/*
 * Loads and saves the app's user settings as one camelCase JSON file under the app data folder.
 * The constructor calls Load once, which deserializes the file, runs ValidateAndClamp, and writes
 * the file back only if validation changed something. After that, every public property reads from
 * or writes to the single in-memory SettingsData. Every setter then calls Save, which serializes
 * the whole object under a lock and writes it through a temp file. A load failure falls back to
 * defaults, and a save failure is only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SelriLio.Data;
using SelriLio.Models;
using SelriLio.State;

namespace SelriLio.Services;

public sealed class SettingsService
{
    /// <summary>
    /// Static, so it is computed once when the class is first used; a later change to
    /// AppState.AppDataPath does not move this file.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AppState.AppDataPath, "settings.json");

    /// <summary>
    /// Writes use these options directly and Load copies them, so property names round-trip in
    /// camelCase both ways.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // Custom start/stop/cancel sound files: only allow audio extensions and cap
    // file size so a hand-edited settings.json can't point the player at an
    // arbitrary path (or a multi-GB file that hangs the open).
    private static readonly HashSet<string> AllowedSoundExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".mp3", ".m4a"
    };

    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes, compared against FileInfo.Length; the L suffix keeps
    /// the product in 64-bit arithmetic.
    /// </summary>
    private const long MaxCustomSoundBytes = 10L * 1024 * 1024; // 10 MB

    /// <summary>
    /// Held only around serialize-and-write in Save, so two setters saving at once cannot write the
    /// same .tmp file together.
    /// </summary>
    private readonly object _saveLock = new();
    /// <summary>
    /// The only copy of the settings; getters read it and setters change it before Save serializes
    /// the whole object.
    /// </summary>
    private SettingsData _data;

    public SettingsService()
    {
        // Load catches its own exceptions, so construction yields either the file's validated data
        // or a fresh default object.
        _data = Load();
    }

    public HotkeyType PrimaryHotkey
    {
        get => _data.PrimaryHotkey;
        // Every setter follows this assign-then-Save pattern, so each assignment rewrites the
        // whole file; setting five properties in a row causes five writes.
        set { _data.PrimaryHotkey = value; Save(); }
    }

    public HotkeyType SecondaryHotkey
    {
        get => _data.SecondaryHotkey;
        set { _data.SecondaryHotkey = value; Save(); }
    }

    public string SelectedModelName
    {
        get => _data.SelectedModelName;
        set { _data.SelectedModelName = value; Save(); }
    }

    public string Language
    {
        get => _data.Language;
        set { _data.Language = value; Save(); }
    }

    public bool AutoPasteEnabled
    {
        get => _data.AutoPasteEnabled;
        set { _data.AutoPasteEnabled = value; Save(); }
    }

    public bool FillerRemovalEnabled
    {
        get => _data.FillerRemovalEnabled;
        set { _data.FillerRemovalEnabled = value; Save(); }
    }

    public bool TextFormattingEnabled
    {
        get => _data.TextFormattingEnabled;
        set { _data.TextFormattingEnabled = value; Save(); }
    }

    public bool SkipInternalSilenceEnabled
    {
        get => _data.SkipInternalSilenceEnabled;
        set { _data.SkipInternalSilenceEnabled = value; Save(); }
    }

    public bool PerfAutoTuneEnabled
    {
        get => _data.PerfAutoTuneEnabled;
        set { _data.PerfAutoTuneEnabled = value; Save(); }
    }

    public bool StreamingTranscriptionEnabled
    {
        get => _data.StreamingTranscriptionEnabled;
        set { _data.StreamingTranscriptionEnabled = value; Save(); }
    }

    public int RetentionDays
    {
        get => _data.RetentionDays;
        // The setter stores any value; HistoryRetention.OnLoad only applies its rules on the next
        // load.
        set { _data.RetentionDays = value; Save(); }
    }

    public int RecordingWarnMinutes
    {
        get => _data.RecordingWarnMinutes;
        set { _data.RecordingWarnMinutes = value; Save(); }
    }

    public int RecordingMaxMinutes
    {
        get => _data.RecordingMaxMinutes;
        // Neither recording limit is checked in ValidateAndClamp, so a value set here or edited in
        // the file is kept as is.
        set { _data.RecordingMaxMinutes = value; Save(); }
    }

    public bool HasCompletedOnboarding
    {
        get => _data.HasCompletedOnboarding;
        set { _data.HasCompletedOnboarding = value; Save(); }
    }

    public bool ParakeetOfferDismissed
    {
        get => _data.ParakeetOfferDismissed;
        set { _data.ParakeetOfferDismissed = value; Save(); }
    }

    // Set once the Pro trial has ever started.
    public bool TrialEverStarted
    {
        get => _data.TrialEverStarted;
        set { _data.TrialEverStarted = value; Save(); }
    }

    public bool LaunchAtLogin
    {
        get => _data.LaunchAtLogin;
        set { _data.LaunchAtLogin = value; Save(); }
    }

    public string? SelectedDeviceId
    {
        get => _data.SelectedDeviceId;
        set { _data.SelectedDeviceId = value; Save(); }
    }

    public string TranscriptionPrompt
    {
        get => _data.TranscriptionPrompt;
        // A prompt equal to LegacyDefaultPrompt is replaced with DefaultPrompt on the next load;
        // any other text is left untouched.
        set { _data.TranscriptionPrompt = value; Save(); }
    }

    public bool SoundEffectsEnabled
    {
        get => _data.SoundEffectsEnabled;
        set { _data.SoundEffectsEnabled = value; Save(); }
    }

    public bool MediaPauseEnabled
    {
        get => _data.MediaPauseEnabled;
        set { _data.MediaPauseEnabled = value; Save(); }
    }

    public string SoundTheme
    {
        get => _data.SoundTheme;
        set { _data.SoundTheme = value; Save(); }
    }

    public float SoundVolume
    {
        get => _data.SoundVolume;
        // Any float is stored here; the 0 to 2 range is applied only on load, so a saved 3.5 comes
        // back as 2.
        set { _data.SoundVolume = value; Save(); }
    }

    public bool SuccessSoundEnabled
    {
        get => _data.SuccessSoundEnabled;
        set { _data.SuccessSoundEnabled = value; Save(); }
    }

    // CustomHotkey settings
    public int CustomHotkeyVkCode
    {
        get => _data.CustomHotkeyVkCode;
        set { _data.CustomHotkeyVkCode = value; Save(); }
    }

    public string? CustomHotkeyName
    {
        get => _data.CustomHotkeyName;
        set { _data.CustomHotkeyName = value; Save(); }
    }

    public int CustomHotkeyModifiers
    {
        get => _data.CustomHotkeyModifiers;
        set { _data.CustomHotkeyModifiers = value; Save(); }
    }

    public int SecondaryHotkeyVkCode
    {
        get => _data.SecondaryHotkeyVkCode;
        set { _data.SecondaryHotkeyVkCode = value; Save(); }
    }

    public int SecondaryHotkeyModifiers
    {
        get => _data.SecondaryHotkeyModifiers;
        set { _data.SecondaryHotkeyModifiers = value; Save(); }
    }

    public string? SecondaryHotkeyName
    {
        get => _data.SecondaryHotkeyName;
        set { _data.SecondaryHotkeyName = value; Save(); }
    }

    public int PasteLastVkCode
    {
        get => _data.PasteLastVkCode;
        set { _data.PasteLastVkCode = value; Save(); }
    }

    public int PasteLastModifiers
    {
        get => _data.PasteLastModifiers;
        set { _data.PasteLastModifiers = value; Save(); }
    }

    public int RetryLastVkCode
    {
        get => _data.RetryLastVkCode;
        set { _data.RetryLastVkCode = value; Save(); }
    }

    public int RetryLastModifiers
    {
        get => _data.RetryLastModifiers;
        set { _data.RetryLastModifiers = value; Save(); }
    }

    public int OpenHistoryVkCode
    {
        get => _data.OpenHistoryVkCode;
        set { _data.OpenHistoryVkCode = value; Save(); }
    }

    public int OpenHistoryModifiers
    {
        get => _data.OpenHistoryModifiers;
        set { _data.OpenHistoryModifiers = value; Save(); }
    }

    public bool HandsFreeEnabled
    {
        get => _data.HandsFreeEnabled;
        set { _data.HandsFreeEnabled = value; Save(); }
    }

    public bool AutoLearnCorrectionsEnabled
    {
        get => _data.AutoLearnCorrectionsEnabled;
        set { _data.AutoLearnCorrectionsEnabled = value; Save(); }
    }

    // Middle Click
    public bool IsMiddleClickEnabled
    {
        get => _data.IsMiddleClickEnabled;
        set { _data.IsMiddleClickEnabled = value; Save(); }
    }

    public int MiddleClickDelayMs
    {
        get => _data.MiddleClickDelayMs;
        // Stored unchecked; on the next load 20 becomes 50 and 9000 becomes 5000.
        set { _data.MiddleClickDelayMs = value; Save(); }
    }

    // Custom Sounds (rebased to the live AppDataPath: a per-user sound choice must
    // not move with the install/update directory).
    public string? CustomSoundStartPath
    {
        // The getter and the loader's check rebase; the setter stores the value as given, and Save
        // writes that stored value.
        get => DataPaths.Rebase(_data.CustomSoundStartPath);
        set { _data.CustomSoundStartPath = value; Save(); }
    }

    public string? CustomSoundStopPath
    {
        // Same rebase-on-read pattern as the start sound path.
        get => DataPaths.Rebase(_data.CustomSoundStopPath);
        set { _data.CustomSoundStopPath = value; Save(); }
    }

    public string? CustomSoundCancelPath
    {
        get => DataPaths.Rebase(_data.CustomSoundCancelPath);
        set { _data.CustomSoundCancelPath = value; Save(); }
    }

    // Mini Recorder
    public bool MiniRecorderEnabled
    {
        get => _data.MiniRecorderEnabled;
        set
        {
            _data.MiniRecorderEnabled = value;
            Save();
        }
    }

    public int MiniRecorderX
    {
        get => _data.MiniRecorderX;
        set { _data.MiniRecorderX = value; Save(); }
    }

    public int MiniRecorderY
    {
        get => _data.MiniRecorderY;
        set { _data.MiniRecorderY = value; Save(); }
    }

    // Theme
    public string AppTheme
    {
        get => _data.AppTheme;
        set { _data.AppTheme = value; Save(); }
    }

    public bool HasShownTrayToast
    {
        get => _data.HasShownTrayToast;
        set { _data.HasShownTrayToast = value; Save(); }
    }

    private void Save()
    {
        lock (_saveLock)
        {
            try
            {
                // Serializes the whole object, not just the changed field.
                var json = JsonSerializer.Serialize(_data, JsonOptions);
                // WriteJsonAtomic rethrows on failure; the catch below then leaves the new value
                // in memory while the file keeps its old content.
                WriteJsonAtomic(SettingsPath, json);
            }
            catch (Exception ex)
            {
                // The caller is not told; the setter returns normally either way.
                Serilog.Log.Warning(ex, "Failed to save settings");
            }
        }
    }

    // Atomic settings write: a crash / power-loss must never
    // leave settings.json truncated or half-written.
    private static void WriteJsonAtomic(string path, string json)
    {
        // The temp file sits next to the target, in the same directory, which File.Replace and
        // File.Move need to swap it into place.
        var temp = path + ".tmp";
        try
        {
            // The full content is written before the real file is touched, so a crash here can
            // only leave a partial .tmp behind.
            File.WriteAllText(temp, json);
            if (File.Exists(path))
            {
                // Swaps the temp file in for the existing one; null means no backup copy is kept.
                File.Replace(temp, path, null);
            }
            else
            {
                // First save on a machine: File.Replace requires an existing destination, so a
                // plain move is used instead.
                File.Move(temp, path);
            }
        }
        catch
        {
            try
            {
                // Removes a leftover temp file so the next attempt starts clean; any error from
                // this cleanup is ignored.
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch { /* best effort cleanup */ }
            // Rethrows the original exception so Save or Load can log it.
            throw;
        }
    }

    private static SettingsData Load()
    {
        try
        {
            // A missing file skips to the defaults below.
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // The copy keeps the naming policy and adds a nesting limit of 32 for reading
                // only.
                var readOptions = new JsonSerializerOptions(JsonOptions) { MaxDepth = 32 };
                // Keys missing from the file keep SettingsData's initializer values; a file
                // containing the JSON literal null gives null and falls through to defaults.
                var data = JsonSerializer.Deserialize<SettingsData>(json, readOptions);
                if (data != null)
                {
                    Serilog.Log.Information("Settings loaded from {Path}", SettingsPath);
                    // Serializing before and after with the same options turns any change made by
                    // ValidateAndClamp into a plain string difference.
                    var before = JsonSerializer.Serialize(data, JsonOptions);
                    ValidateAndClamp(data);
                    var after = JsonSerializer.Serialize(data, JsonOptions);
                    // ValidateAndClamp can auto-correct fields to defaults.
                    // Persist the corrected values back so they stick across
                    // restarts instead of silently re-correcting on every boot.
                    if (before != after)
                    {
                        try
                        {
                            // Runs while the constructor is still inside Load, so no setter on
                            // this instance can be calling Save at the same time.
                            WriteJsonAtomic(SettingsPath, after);
                            Serilog.Log.Information("Settings auto-corrected and persisted");
                        }
                        catch (Exception saveEx)
                        {
                            Serilog.Log.Warning(saveEx, "Failed to persist auto-corrected settings");
                        }
                    }

                    // The corrected data is returned even if writing it back failed.
                    return data;
                }
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON or an I/O error ends up here; the bad file stays on disk until the
            // next setter's Save overwrites it with defaults.
            Serilog.Log.Warning(ex, "Failed to load settings, using defaults");
        }

        // Reached when there is no file, when reading it failed, or when the file deserialized to
        // null; in each case the new object is marked as already migrated for retention.
        Serilog.Log.Information("Using default settings");
        // Brand-new install: nothing to migrate.
        return new SettingsData { RetentionDefaultMigrated = true };
    }

    /// <summary>
    /// Validates loaded settings and clamps values to safe ranges.
    /// </summary>
    private static void ValidateAndClamp(SettingsData data)
    {
        // Transition: replace the old seeded exact-match default on disk,
        // but never touch a custom prompt.
        if (data.TranscriptionPrompt == SettingsData.LegacyDefaultPrompt)
            data.TranscriptionPrompt = SettingsData.DefaultPrompt;

        // Retention: centralized rules, see HistoryRetention.
        (data.RetentionDays, data.RetentionDefaultMigrated) =
            HistoryRetention.OnLoad(data.RetentionDays, data.RetentionDefaultMigrated);

        // For example, -0.5 becomes 0 and 2.4 becomes 2.
        data.SoundVolume = Math.Clamp(data.SoundVolume, 0f, 2f);

        // For example, 10 becomes 50 and 9000 becomes 5000.
        data.MiddleClickDelayMs = Math.Clamp(data.MiddleClickDelayMs, 50, 5000);

        // Validate SoundTheme
        if (!SoundManager.AvailableThemes.Contains(data.SoundTheme))
        {
            // Any name not in SoundManager.AvailableThemes, including null, is reset.
            Serilog.Log.Warning("Unknown SoundTheme '{Theme}', resetting to Taps", data.SoundTheme);
            data.SoundTheme = "Taps";
        }

        // Validate AppTheme
        if (data.AppTheme is not ("System" or "Light" or "Dark"))
        {
            // The pattern compares exact, case-sensitive strings, so "dark" or null is reset to
            // "System".
            Serilog.Log.Warning("Unknown AppTheme '{Theme}', resetting to System", data.AppTheme);
            data.AppTheme = "System";
        }

        // Validate custom sound paths: if files were deleted or the path was
        // tampered to point somewhere unexpected (wrong extension, giant file),
        // clear the reference.
        data.CustomSoundStartPath  = ValidateCustomSoundPath(DataPaths.Rebase(data.CustomSoundStartPath), nameof(data.CustomSoundStartPath));
        // Each path is rebased before it is checked, so the field afterwards holds the rebased
        // path or null; either change shows up in the before/after compare and gets persisted.
        data.CustomSoundStopPath   = ValidateCustomSoundPath(DataPaths.Rebase(data.CustomSoundStopPath), nameof(data.CustomSoundStopPath));
        data.CustomSoundCancelPath = ValidateCustomSoundPath(DataPaths.Rebase(data.CustomSoundCancelPath), nameof(data.CustomSoundCancelPath));
    }

    private static string? ValidateCustomSoundPath(string? path, string fieldName)
    {
        // An empty string becomes null, which changes the serialized JSON and so also triggers a
        // write-back.
        if (string.IsNullOrEmpty(path)) return null;
        if (!File.Exists(path))
        {
            Serilog.Log.Warning("{Field}: file not found at '{Path}', clearing", fieldName, path);
            return null;
        }

        // The extension includes the dot and keeps its case, for example "chime.WAV" gives ".WAV";
        // the set's comparer ignores case, so it passes.
        var ext = Path.GetExtension(path);
        if (!AllowedSoundExtensions.Contains(ext))
        {
            Serilog.Log.Warning("{Field}: extension '{Ext}' not allowed (must be .wav/.mp3/.m4a), clearing", fieldName, ext);
            return null;
        }

        try
        {
            var info = new FileInfo(path);
            // A 12 MB file is 12,582,912 bytes, which is over the limit, so it is cleared; the log
            // uses integer division, so a 10.5 MB file is logged as 10.
            if (info.Length > MaxCustomSoundBytes)
            {
                Serilog.Log.Warning("{Field}: file too large ({MB} MB), clearing", fieldName, info.Length / (1024 * 1024));
                return null;
            }
        }
        catch (Exception ex)
        {
            // Reading Length can throw, for example if the file is removed after the Exists check;
            // the reference is cleared then too.
            Serilog.Log.Warning(ex, "{Field}: could not stat file, clearing", fieldName);
            return null;
        }

        // Returns the rebased path, which then replaces the stored value.
        return path;
    }
}

/// <summary>
/// Plain property bag that System.Text.Json fills and writes. The property initializers are the
/// defaults both for a new install and for any key an older file lacks.
/// </summary>
internal class SettingsData
{
    /// <summary>
    /// No initializer, so this starts at the enum's zero value.
    /// </summary>
    public HotkeyType PrimaryHotkey { get; set; }
    public HotkeyType SecondaryHotkey { get; set; } = HotkeyType.None;
    public string SelectedModelName { get; set; } = PredefinedModels.Default.Name;
    public string Language { get; set; } = "en";
    public bool AutoPasteEnabled { get; set; } = true;
    public bool FillerRemovalEnabled { get; set; } = true;
    public bool TextFormattingEnabled { get; set; } = true;
    public bool SkipInternalSilenceEnabled { get; set; } = true;
    public bool PerfAutoTuneEnabled { get; set; } = true;
    public bool StreamingTranscriptionEnabled { get; set; } = true;
    /// <summary>
    /// Both default to 0 and false; an older file missing these keys loads that way, and
    /// HistoryRetention.OnLoad decides what to do with them.
    /// </summary>
    public int RetentionDays { get; set; }
    public bool RetentionDefaultMigrated { get; set; }
    public int RecordingWarnMinutes { get; set; } = 3;
    public int RecordingMaxMinutes { get; set; } = 15;
    public bool HasCompletedOnboarding { get; set; }
    public bool ParakeetOfferDismissed { get; set; }
    public bool LaunchAtLogin { get; set; }
    public string? SelectedDeviceId { get; set; }
    /// <summary>
    /// Constants are not properties, so neither prompt constant is written to the JSON.
    /// </summary>
    public const string DefaultPrompt = "Proper punctuation and capitalization.";
    // The old seeded default. Replaced only in ValidateAndClamp.
    public const string LegacyDefaultPrompt = "Use numerals: 3 items, 15 people, $200, 5:00 PM, 25%. Proper punctuation and capitalization.";
    public string TranscriptionPrompt { get; set; } = DefaultPrompt;
    public bool SoundEffectsEnabled { get; set; } = true;
    public bool MediaPauseEnabled { get; set; } = true;
    public string SoundTheme { get; set; } = "Taps";
    public float SoundVolume { get; set; } = 1.0f;
    public bool SuccessSoundEnabled { get; set; }

    // CustomHotkey settings
    public int CustomHotkeyVkCode { get; set; }
    public string? CustomHotkeyName { get; set; }
    public int CustomHotkeyModifiers { get; set; }

    // Cancel/secondary hotkey
    public int SecondaryHotkeyVkCode { get; set; }
    public int SecondaryHotkeyModifiers { get; set; }
    public string? SecondaryHotkeyName { get; set; }

    // Paste Last Transcript hotkey
    public int PasteLastVkCode { get; set; }
    public int PasteLastModifiers { get; set; }

    // Retry Last Recording hotkey
    public int RetryLastVkCode { get; set; }
    public int RetryLastModifiers { get; set; }

    // Open History hotkey
    public int OpenHistoryVkCode { get; set; }
    public int OpenHistoryModifiers { get; set; }

    // Hands-free mode
    public bool HandsFreeEnabled { get; set; } = true;

    // Auto-learn post-transcribe corrections.
    public bool AutoLearnCorrectionsEnabled { get; set; } = true;

    // Middle Click
    public bool IsMiddleClickEnabled { get; set; } = false;
    public int MiddleClickDelayMs { get; set; } = 150;

    // Custom Sounds
    public string? CustomSoundStartPath { get; set; }
    public string? CustomSoundStopPath { get; set; }
    public string? CustomSoundCancelPath { get; set; }

    // Mini Recorder
    public bool MiniRecorderEnabled { get; set; } = true;
    public int MiniRecorderX { get; set; } = -1;
    public int MiniRecorderY { get; set; } = -1;

    // Theme
    public string AppTheme { get; set; } = "System";

    public bool HasShownTrayToast { get; set; }

    // See SettingsService.TrialEverStarted. Plain bool, default false ⇒ old
    // settings.json without this key deserializes to false.
    public bool TrialEverStarted { get; set; }
}
