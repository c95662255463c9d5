/*
 * Checks the list of URLs tried when downloading a model and the host check applied to each URL.
 */
using SelriLio.Models;
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class ModelSourcesTests
{
    [Fact]
    public void For_TriesTheMirrorFirstForWhisperFiles_AndAlwaysEndsWithThePinnedUrl()
    {
        var whisper = PredefinedModels.FindByName("ggml-large-v3-turbo")!;
        Assert.Equal(new[] { ModelSources.MirrorBaseUrl + "ggml-large-v3-turbo.bin", whisper.DownloadUrl }, ModelSources.For(whisper));
        var parakeet = PredefinedModels.FindByName(PredefinedModels.ParakeetModelName)!;
        Assert.Equal(new[] { parakeet.DownloadUrl }, ModelSources.For(parakeet));
        var noFileName = new WhisperModel { Name = "n", DisplayName = "n", DownloadUrl = "https://huggingface.co/" };
        Assert.Equal(new[] { "https://huggingface.co/" }, ModelSources.For(noFileName));
    }

    [Fact]
    public void Every_CatalogueSource_IsTrusted() =>
        Assert.All(PredefinedModels.All.SelectMany(ModelSources.For), url => Assert.True(ModelSources.IsTrusted(url), url));

    [Theory]
    [InlineData("https://HuggingFace.co/x.bin", true)]
    [InlineData("http://huggingface.co/x.bin", false)]
    [InlineData("https://cdn.huggingface.co/x.bin", false)]
    [InlineData("https://huggingface.co.evil.example/x.bin", false)]
    [InlineData("https://evil.example/huggingface.co/x.bin", false)]
    [InlineData("/models/x.bin", false)]
    public void IsTrusted_OnlyTheExactHostsOverTls(string url, bool trusted) =>
        Assert.Equal(trusted, ModelSources.IsTrusted(url));
}
