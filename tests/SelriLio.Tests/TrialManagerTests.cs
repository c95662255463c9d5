/*
 * Checks that TrialManager.Shared starts a 14-day trial once and records that in SettingsService.
 * After its trial files in the test root are deleted and it refreshes, it refuses a new trial and
 * reports the trial expired.
 */
using SelriLio.Services;

namespace SelriLio.Tests;

[Collection("DataPaths")]
public sealed class TrialManagerTests
{
    [Fact]
    public void TrialStartsOnceAndItsSettingsFlagRefusesAFreshStartAfterAWipe()
    {
        var settings = new SettingsService();
        TrialManager.Shared.Initialize(settings);

        TrialManager.Shared.BeginTrialIfNeeded();
        Assert.True(TrialManager.Shared.IsTrialActive);
        Assert.Equal(14, TrialManager.Shared.DaysRemaining);
        Assert.True(settings.TrialEverStarted);

        foreach (var file in new[] { "trial.dat", "trial-seen.dat", "trial-started.dat" })
            File.Delete(Path.Combine(TestDataRoot.Root, file));
        TrialManager.Shared.Refresh();
        TrialManager.Shared.BeginTrialIfNeeded();
        Assert.False(TrialManager.Shared.IsTrialActive);
        Assert.True(TrialManager.Shared.TrialExpired);
    }
}
