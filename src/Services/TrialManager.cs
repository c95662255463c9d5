using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using SelriLio.State;
using Serilog;

namespace SelriLio.Services;

/// <summary>
/// Manages the 14-day free trial. The trial date is stored encrypted
/// (DPAPI, scoped to current user), backed by a sentinel file and a registry sentinel.
/// </summary>
public sealed class TrialManager
{
    private static readonly string TrialDir = AppState.AppDataPath;
    private static readonly string TrialFile = Path.Combine(TrialDir, "trial.dat");
    private static readonly string LastSeenFile = Path.Combine(TrialDir, "trial-seen.dat");
    private static readonly string SentinelFile = Path.Combine(TrialDir, "trial-started.dat");

    /// <summary>
    /// Built once per process; the constructor loads the trial state from disk, so Initialize must
    /// run before BeginTrialIfNeeded for the settings flag to count.
    /// </summary>
    public static readonly TrialManager Shared = new();

    private const int TrialDays = 14;

    // The registry sentinel lives outside the app data folder, so clearing that
    // folder does not reset the trial.
    private const string RegistryKeyPath = @"Software\SelriLio";
    private const string RegistrySentinelName = "ts";

    public DateTime? TrialStartDate { get; private set; }
    public bool TrialExpired { get; private set; }

    public bool IsTrialActive
    {
        get
        {
            DateTime? start = TrialStartDate;
            // The rollback flag is recomputed from the clock at each read, so a locked trial
            // unlocks once the clock returns to within a day of the watermark.
            return TrialPolicy.IsTrialActive(
                start,
                DateTime.UtcNow,
                clockRolledBack: _rollbackAgainst is { } rollbackAgainst && TrialPolicy.IsClockRollback(DateTime.UtcNow, rollbackAgainst));
        }
    }

    /// <summary>Set by LoadTrialStart to the watermark a clock rollback was detected
    /// against. Checked by IsTrialActive to lock the trial even if TrialStartDate is
    /// technically still valid. Re-evaluated on every LoadTrialStart.</summary>
    private DateTime? _rollbackAgainst;

    /// <summary>
    /// Rounds up, so 13.2 days left shows as 14 and any remaining fraction shows as 1 until the
    /// full 14 days have passed; no start yet reports the full 14.
    /// </summary>
    public int DaysRemaining
    {
        get
        {
            if (!TrialStartDate.HasValue) return TrialDays;
            var elapsed = DateTime.UtcNow - TrialStartDate.Value;
            var remaining = TimeSpan.FromDays(TrialDays) - elapsed;
            return Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
        }
    }

    private SettingsService? _settings;

    private TrialManager()
    {
        LoadTrialStart();
    }

    public void Initialize(SettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Starts the 14-day trial. Refuses if the persisted flag, a prior sentinel
    /// file or the registry sentinel says the trial started in a previous session - guards
    /// against the "wipe-and-restart" loophole where a user deletes the trial files to get
    /// another 14 days.
    /// </summary>
    public void BeginTrialIfNeeded()
    {
        // An already-running or already-loaded trial is never restarted or re-gated.
        if (TrialStartDate != null) return;

        // The checks run from the least to the most persistent marker; any one of them is enough
        // to refuse a fresh trial.
        if (_settings?.TrialEverStarted == true)
        {
            Log.Warning("Trial files missing but TrialEverStarted flag set - treating as expired");
            TrialExpired = true;
            return;
        }

        if (SentinelFileExists())
        {
            Log.Warning("Trial sentinel file exists but other markers cleared - treating as expired");
            TrialExpired = true;
            return;
        }

        if (RegistrySentinelExists())
        {
            Log.Warning("Trial registry sentinel exists but file markers cleared - treating as expired");
            TrialExpired = true;
            return;
        }

        var now = DateTime.UtcNow;
        TrialStartDate = now;
        TrialExpired = false;
        // Only the tick count is written; a later load reads this bare value as a watermark with
        // no jump recorded.
        SaveProtected(TrialFile, now.Ticks.ToString());
        // Forward-edge watermark, so a clock rollback is detected from the first launch.
        SaveProtected(LastSeenFile, now.Ticks.ToString());
        // Failures in these writes are only logged, so a trial can start with some markers
        // missing.
        SaveProtected(SentinelFile, "started");
        WriteRegistrySentinel();

        if (_settings != null)
            _settings.TrialEverStarted = true;

        Log.Information("Free trial started - {Days} days from now", TrialDays);
    }

    /// <summary>
    /// Re-reads the trial from disk without re-evaluating BeginTrial gating.
    /// </summary>
    public void Refresh()
    {
        LoadTrialStart();
    }

    private void LoadTrialStart()
    {
        // An unreadable or undecryptable file reads as null here and is treated the same as a
        // missing one.
        var protected_ = ReadProtected(TrialFile);
        if (string.IsNullOrEmpty(protected_) || !long.TryParse(protected_, out var ticks))
        {
            // If the trial marker is missing but a sentinel file exists, the user
            // has cleared their trial state without uninstalling - honour the
            // sentinel by locking the app rather than starting a fresh trial.
            if (SentinelFileExists())
            {
                Log.Warning("trial.dat missing but sentinel exists - treating as expired");
                TrialExpired = true;
                return;
            }

            // Neither the trial file nor the sentinel file exists, so this is a first run and
            // BeginTrialIfNeeded may still start the trial.
            TrialStartDate = null;
            TrialExpired = false;
            return;
        }

        // Ticks are taken as UTC because they were written from DateTime.UtcNow.
        var startDate = new DateTime(ticks, DateTimeKind.Utc);
        TrialStartDate = startDate;
        // Reset the rollback marker for this run - the clock state is re-evaluated
        // on every load.
        _rollbackAgainst = null;

        var now = DateTime.UtcNow;
        // A missing or corrupt trial-seen.dat parses to an empty state, which just takes the
        // current time as the first watermark.
        var verdict = TrialPolicy.EvaluateClock(now, TrialPolicy.ParseClockState(ReadProtected(LastSeenFile)));
        if (verdict.RolledBack)
        {
            Log.Warning("Clock rollback detected (now {Now:u}, last seen {LastSeen:u}) - trial blocked until the clock is corrected", now, verdict.RollbackAgainst);
            _rollbackAgainst = verdict.RollbackAgainst;
            // Returns before saving, so the watermark that caused the rollback is kept and still
            // applies on the next load.
            TrialExpired = true;
            return;
        }

        if (verdict.Recovered)
        {
            Log.Warning("Clock is back before a one-off future stamp - treating that stamp as a wrong clock and discarding it (once per trial)");
        }

        // Persisted on every load, not just at trial start, so the watermark keeps up
        // with the clock.
        SaveProtected(LastSeenFile, TrialPolicy.FormatClockState(verdict.Next));
        // Runs after the save and after _rollbackAgainst is cleared, so it reflects only elapsed
        // time since the start.
        TrialExpired = !IsTrialActive;
    }

    /// <summary>
    /// File sentinel: trial-started.dat in the app data folder with the
    /// literal content "started". Catches partial state where the main trial
    /// file got deleted but the rest of the folder is intact.
    /// </summary>
    private static bool SentinelFileExists() => ReadProtected(SentinelFile) == "started";

    /// <summary>
    /// Registry sentinel: HKCU\Software\SelriLio\ts = "started".
    /// Survives removal of the app data folder, so a later start still sees
    /// the trial was already used.
    /// </summary>
    private static bool RegistrySentinelExists()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
            // Any other value type or text counts as absent.
            return key?.GetValue(RegistrySentinelName) is string s && s == "started";
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "TrialManager: registry sentinel read failed");
            // Read failures count as no sentinel, so an unreadable registry never blocks a new
            // trial.
            return false;
        }
    }

    private static void WriteRegistrySentinel()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            key?.SetValue(RegistrySentinelName, "started");
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "TrialManager: registry sentinel write failed");
        }
    }

    private static void SaveProtected(string path, string value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var bytes = Encoding.UTF8.GetBytes(value);
            // CurrentUser scope means the files decrypt only for the same Windows user; copied to
            // another account they read as null.
            var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(path, protectedBytes);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "TrialManager: failed to save {File}", path);
        }
    }

    private static string? ReadProtected(string path)
    {
        try
        {
            // A missing file returns null without logging; only read or decrypt failures are
            // logged.
            if (!File.Exists(path)) return null;
            var protectedBytes = File.ReadAllBytes(path);
            var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "TrialManager: failed to read {File}", path);
            return null;
        }
    }
}
