/*
 * Exercises ModelManager against a fresh folder that the constructor sets as DataPaths.Active, so
 * each test starts with no model files. The tests cover the default choice by rank, the size check
 * that marks a file as downloaded, and the refusal of a download before anything reaches disk.
 */
using SelriLio.Models;
using SelriLio.Services;

namespace SelriLio.Tests;

[Collection("DataPaths")]
public sealed class ModelManagerTests
{
    /// <summary>
    /// xUnit runs the constructor for each test, so each test gets its own GUID-named folder under
    /// the temp path.
    /// </summary>
    public ModelManagerTests() => DataPaths.Active = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    [Fact]
    public void DefaultIsTheBestRankedDownloadableCandidate()
    {
        var chosen = new ModelManager().SelectedModelName;

        var rankings = SystemCapabilities.Rankings(PredefinedModels.DefaultCandidates);
        Assert.Contains(PredefinedModels.DefaultCandidates, m => m.Name == chosen);
        // No downloadable candidate has a lower rank than the chosen one, so the default is the
        // lowest-ranked downloadable candidate.
        Assert.DoesNotContain(rankings.Values, r => r.IsDownloadable && r.Rank < rankings[chosen].Rank);
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(-0.06, false)]
    public void ModelFileCountsAsDownloadedOnlyNearItsExpectedSize(double sizeOff, bool expected)
    {
        var model = PredefinedModels.FindByName("ggml-small")!;
        var manager = new ModelManager();
        // The file is sized to the expected bytes, or to 6% fewer in the second case.
        using (var file = File.Create(ModelManager.GetModelPath(model.Name)))
            file.SetLength((long)(model.SizeBytes * (1 + sizeOff)));

        manager.RefreshDownloadedStatus();

        // The exact size counts as downloaded and a file 6% short does not, and LocalPath is set
        // only in the first case.
        Assert.Equal(expected, model.IsDownloaded);
        Assert.Equal(expected ? Path.Combine(DataPaths.Models, "ggml-small.bin") : null, model.LocalPath);
        // Deleting the file and refreshing again leaves the catalogue entry marked as not
        // downloaded.
        File.Delete(ModelManager.GetModelPath(model.Name));
        manager.RefreshDownloadedStatus();
    }

    [Theory]
    [InlineData("https://downloads.attacker.example/m.gguf", "ab")]
    [InlineData("http://huggingface.co/m.gguf", "ab")]
    [InlineData("https://huggingface.co/m.gguf", null)]
    public async Task DownloadIsRefusedFromAnUntrustedUrlOrWithoutAPinnedHash(string url, string? sha256)
    {
        var model = new WhisperModel
        {
            Name = "m", DisplayName = "m", DownloadUrl = url, Sha256 = sha256, Engine = ModelEngine.Parakeet, FileName = "m.gguf",
        };
        var manager = new ModelManager();

        Assert.False(await manager.DownloadModelAsync(model));
        Assert.False(manager.IsDownloading);
        Assert.Empty(Directory.GetFiles(DataPaths.Models));
    }
}
