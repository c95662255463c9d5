/*
 * Checks the predefined model catalogue. It covers which models the automatic choice may pick, how
 * a model name becomes a file name, which engine a file path routes to, the language support of an
 * English-only model, and which saved model names are swapped for a replacement.
 */
using SelriLio.Models;

namespace SelriLio.Tests;

public sealed class ModelCatalogueTests
{
    [Fact]
    public void AutomaticChoiceLeavesOutOptInAndHiddenModels()
    {
        // The default is itself a candidate, no candidate is opt-in or a hidden fallback, and the
        // full catalogue holds at least one opt-in model.
        Assert.Contains(PredefinedModels.Default, PredefinedModels.DefaultCandidates);
        Assert.All(PredefinedModels.DefaultCandidates, m => Assert.False(m.IsOptIn || m.IsHiddenFallback));
        Assert.Contains(PredefinedModels.All, m => m.IsOptIn);
    }

    [Theory]
    [InlineData("ggml-small", "ggml-small.bin")]
    [InlineData("ggml-small.bin", "ggml-small.bin")]
    [InlineData(PredefinedModels.ParakeetModelName, "parakeet-unified-en-0.6b-Q8_0.gguf")]
    public void FileNameForAppendsBinOnceOrUsesTheCatalogueName(string name, string expected)
        => Assert.Equal(expected, PredefinedModels.FileNameFor(name));

    [Theory]
    [InlineData("/m/PARAKEET-unified-en-0.6b-Q8_0.gguf", ModelEngine.Parakeet)]
    [InlineData("/m/own-model.gguf", ModelEngine.Parakeet)]
    [InlineData("/m/ggml-small.bin", ModelEngine.Whisper)]
    [InlineData(null, ModelEngine.Whisper)]
    public void EngineForModelFileRoutesByCatalogueThenExtension(string? path, ModelEngine expected)
        => Assert.Equal(expected, PredefinedModels.EngineForModelFile(path));

    [Theory]
    [InlineData(null, true)]
    [InlineData("auto", true)]
    [InlineData("en-US", true)]
    [InlineData("english", false)]
    [InlineData("fr", false)]
    public void EnglishOnlyModelRefusesOtherLanguages(string? language, bool expected)
        => Assert.Equal(expected, PredefinedModels.SupportsLanguage(PredefinedModels.FindByName("ggml-small.en")!, language));

    [Theory]
    [InlineData("", "ggml-large-v3-turbo-q5_0")]
    [InlineData("GGML-BASE", "ggml-large-v3-turbo-q5_0")]
    [InlineData("no-such-model", "ggml-large-v3-turbo-q5_0")]
    [InlineData("ggml-small", "ggml-large-v3-turbo-q5_0")]
    [InlineData("ggml-large-v3-turbo", null)]
    public void SavedModelIsReplacedWhenEmptyRetiredUnknownOrHidden(string saved, string? expected)
        => Assert.Equal(expected, PredefinedModels.ResolveReplacementFor(saved));
}
