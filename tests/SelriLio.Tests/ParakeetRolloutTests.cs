/*
 * Checks when the Parakeet model is chosen or offered: English detection, the first model on a new
 * install, the fallback to Whisper when setting up Parakeet fails, and the offer to existing
 * users. Setup runs through a stub installer that records each model it is given and then
 * succeeds, fails or throws as each case requires.
 */
using SelriLio.Models;
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class ParakeetRolloutTests
{
    private static readonly WhisperModel Whisper = PredefinedModels.Default;

    [Theory]
    [InlineData("en", true)]
    [InlineData(" EN-gb ", true)]
    [InlineData("english", false)]
    [InlineData("de-en", false)]
    [InlineData(" ", false)]
    [InlineData(null, false)]
    public void IsEnglish_AcceptsEnAndItsRegions(string? language, bool english) =>
        Assert.Equal(english, ParakeetRollout.IsEnglish(language));

    [Theory]
    [InlineData("en-US", true, true)]
    [InlineData("en-US", false, false)]
    [InlineData("fr", true, false)]
    public void FirstModelForNewInstall_IsParakeetOnlyInEnglishWithTheRuntime(string language, bool runtime, bool parakeet) =>
        Assert.Equal(parakeet ? PredefinedModels.ParakeetModelName : Whisper.Name,
            ParakeetRollout.FirstModelForNewInstall(language, Whisper, runtime).Name);

    [Theory]
    [InlineData(true, "ok", "ok", "first", false)]
    [InlineData(false, "fail", "ok", null, false)]  // a failed Whisper first model does not fall back
    [InlineData(true, "fail", "ok", "fallback", true)]
    [InlineData(true, "throw", "throw", null, true)] // the notice stands even when both fail
    public async Task SetUpFirstModel_FallsBackToWhisperOnlyWhenParakeetFails(
        bool firstIsParakeet, string firstOutcome, string fallbackOutcome, string? expectedModel, bool fellBack)
    {
        var first = firstIsParakeet ? ParakeetRollout.Parakeet! : PredefinedModels.FindByName("ggml-large-v3-turbo")!;
        var tried = new List<string>();
        // The stub returns true for "ok" and false for "fail", and it throws IOException for
        // "throw".
        var result = await ParakeetRollout.SetUpFirstModelAsync(first, Whisper, model =>
        {
            tried.Add(model.Name);
            var outcome = model == first ? firstOutcome : fallbackOutcome;
            return outcome == "throw" ? throw new IOException() : Task.FromResult(outcome == "ok");
        });

        // Model is the first model, the Whisper default, or null when no setup succeeded.
        Assert.Equal(expectedModel switch { "first" => first, "fallback" => Whisper, _ => null }, result.Model);
        Assert.Equal(fellBack, result.FellBackFromParakeet);
        Assert.Equal(fellBack ? ParakeetRollout.FallbackNotice : null, result.Notice);
        // Two attempts happen only when a Parakeet first model failed and the Whisper default was
        // tried next.
        Assert.Equal(fellBack ? 2 : 1, tried.Count);
    }

    [Theory]
    [InlineData(true, "en", "ggml-large-v3-turbo", false, true, true)]
    [InlineData(false, "en", "ggml-large-v3-turbo", false, true, false)]
    [InlineData(true, "de", "ggml-large-v3-turbo", false, true, false)]
    [InlineData(true, "en", "parakeet-unified-en-0.6b-q8", false, true, false)]
    [InlineData(true, "en", "ggml-large-v3-turbo", true, true, false)]
    [InlineData(true, "en", "ggml-large-v3-turbo", false, false, false)]
    public void ShouldOfferToExistingUser_NeedsEveryCondition(bool onboarded, string language, string model, bool dismissed, bool runtime, bool offer) =>
        Assert.Equal(offer, ParakeetRollout.ShouldOfferToExistingUser(onboarded, language, model, dismissed, runtime));
}
