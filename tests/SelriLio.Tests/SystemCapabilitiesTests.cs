/*
 * Checks SystemCapabilities.Rankings with models whose RAM use is set as a share of this machine's
 * total RAM, so the outcome does not depend on the hardware. It also checks FreeDiskBytes with and
 * without a path.
 */
using SelriLio.Models;
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class SystemCapabilitiesTests
{
    private static WhisperModel Model(string name, double ramShare, float accuracy) => new()
    {
        Name = name,
        DisplayName = name,
        DownloadUrl = "https://huggingface.co/" + name,
        RamUsageGb = (float)(SystemCapabilities.TotalRamGb * ramShare),
        AccuracyScore = accuracy,
    };

    [Fact]
    public void RankingPutsComfortableModelsFirstThenLightSlowOnesAndBlocksTooLargeOnes()
    {
        // Traced: the 5% models rank first by accuracy. The 20% and 30% models follow as slow,
        // lighter first. The model needing all RAM ranks last, requires more RAM, and is the only
        // one not downloadable.
        var rankings = SystemCapabilities.Rankings(
        [
            Model("huge", 1, 1f), Model("slow-heavy", 0.3, 1f), Model("slow-light", 0.2, 0.5f),
            Model("good", 0.05, 0.8f), Model("best", 0.05, 0.9f),
        ]);

        Assert.Equal(["best", "good", "slow-light", "slow-heavy", "huge"], rankings.OrderBy(r => r.Value.Rank).Select(r => r.Key));
        Assert.Equal(ModelRecommendation.BestMatch, rankings["best"].Recommendation);
        Assert.Equal(ModelRecommendation.GreatChoice, rankings["good"].Recommendation);
        Assert.Equal(ModelRecommendation.Slow, rankings["slow-light"].Recommendation);
        Assert.Null(rankings["slow-light"].BadgeText);
        Assert.Equal(ModelRecommendation.RequiresMoreRAM, rankings["huge"].Recommendation);
        Assert.Equal(["huge"], rankings.Where(r => !r.Value.IsDownloadable).Select(r => r.Key));
    }

    [Fact]
    public void FreeDiskIsUnknownWithoutAPath()
    {
        Assert.Equal(0, SystemCapabilities.FreeDiskBytes(null));
        Assert.True(SystemCapabilities.FreeDiskBytes(Path.GetTempPath()) > 0);
    }
}
