using SelriLio.Models;

namespace SelriLio.Services;

/// <summary>
/// The Parakeet rollout decisions in one place, so first install, existing-user
/// recommendation and the graceful fallback all agree on exactly who gets the new
/// default and who gets told about it.
/// </summary>
public static class ParakeetRollout
{
    /// <summary>Shown when the dependency fails mid-first-run and the user keeps Whisper.</summary>
    public const string FallbackNotice =
        "The fast English engine couldn't be set up on this PC, so we're using Whisper Lite instead.";

    public static WhisperModel? Parakeet =>
        PredefinedModels.FindByName("parakeet-unified-en-0.6b-q8");

    /// <summary>English as "en" or any "en-" region code. Absent or blank settings
    /// do not count as English.</summary>
    public static bool IsEnglish(string? language) =>
        !string.IsNullOrWhiteSpace(language)
        && language.Trim() is var l
        && l.Equals("en", StringComparison.OrdinalIgnoreCase)
        || (!string.IsNullOrWhiteSpace(language)
            && language!.Trim().StartsWith("en-", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The model a brand-new install is offered: Parakeet in English when the runtime is
    /// here, the previous recommendation otherwise (graceful degradation).
    /// </summary>
    public static WhisperModel FirstModelForNewInstall(
        string? language, WhisperModel whisperDefault, bool parakeetRuntimePresent)
    {
        // The null-forgiving operator assumes the catalogue contains this name; if it does not, a
        // null is returned despite the non-null type.
        return IsEnglish(language) && parakeetRuntimePresent ? Parakeet! : whisperDefault;
    }

    /// <summary>
    /// Downloads and loads the chosen first model. If Parakeet was chosen but the
    /// runtime asset or the model download fails, falls back to the Whisper default —
    /// bounded, no retry storm — and reports the switch so onboarding can say so.
    /// Returns the model to install plus whether the fallback happened.
    /// </summary>
    public static async Task<SetupResult> SetUpFirstModelAsync(
        WhisperModel first,
        WhisperModel whisperFallback,
        Func<WhisperModel, Task<bool>> downloadAndLoad)
    {
        bool ok;
        // A throwing download is treated as a plain failure so the fallback path still runs.
        try { ok = await downloadAndLoad(first); }
        catch { ok = false; }

        if (ok)
            return new SetupResult(first, FellBackFromParakeet: false, Notice: null);

        // Only a Parakeet failure falls back; a failed Whisper first model returns no model and no
        // notice.
        if (first.Engine != ModelEngine.Parakeet)
            return new SetupResult(null, FellBackFromParakeet: false, Notice: null);

        bool fallbackOk;
        try { fallbackOk = await downloadAndLoad(whisperFallback); }
        catch { fallbackOk = false; }

        // The notice is set even when the fallback also failed, with Model null, so callers must
        // check Model.
        return new SetupResult(fallbackOk ? whisperFallback : null,
            FellBackFromParakeet: true,
            Notice: FallbackNotice);
    }

    public sealed record SetupResult(WhisperModel? Model, bool FellBackFromParakeet, string? Notice);

    /// <summary>
    /// Whether an existing user should see the one-time migration recommendation:
    /// finished onboarding, dependency present, English, not dismissed,
    /// not already on Parakeet. Pure.
    /// </summary>
    public static bool ShouldOfferToExistingUser(
        bool hasCompletedOnboarding, string? language, string? selectedModelName,
        bool dismissed, bool parakeetRuntimePresent) =>
        hasCompletedOnboarding
        && !dismissed
        && parakeetRuntimePresent
        && IsEnglish(language)
        && !string.Equals(selectedModelName, "parakeet-unified-en-0.6b-q8",
            StringComparison.Ordinal);
}
