/*
 * Checks how SettingsService loads a settings.json written into the shared test root. Legacy
 * prompt and retention values are rewritten on the first load, and a later choice persists across
 * new instances. A custom sound path saved under the legacy root is mapped to the same place under
 * the active root.
 */
using SelriLio.Data;
using SelriLio.Services;

namespace SelriLio.Tests;

[Collection("DataPaths")]
public sealed class SettingsServiceTests
{
    [Fact]
    public void LegacyPromptAndRetentionAreMigratedOnceAndAChoiceSurvivesAReload()
    {
        File.WriteAllText(Path.Combine(TestDataRoot.Root, "settings.json"), """
            {"transcriptionPrompt": "Use numerals: 3 items, 15 people, $200, 5:00 PM, 25%. Proper punctuation and capitalization.",
             "retentionDays": 7}
            """);

        var settings = new SettingsService();
        // The legacy prompt loses its numeral instructions and keeps only the punctuation
        // sentence.
        Assert.Equal("Proper punctuation and capitalization.", settings.TranscriptionPrompt);
        Assert.Equal(HistoryRetention.Forever, settings.RetentionDays);

        // A 7 chosen after migration must survive a fresh load, so the upgrade to Forever does not
        // run again.
        settings.RetentionDays = 7;
        Assert.Equal(7, new SettingsService().RetentionDays);
    }

    [Fact]
    public void ACustomSoundSavedUnderTheLegacyRootIsKeptAtItsPlaceUnderTheActiveRoot()
    {
        DataPaths.Active = TestDataRoot.Root;
        var moved = Path.Combine(TestDataRoot.Root, "CustomSounds", "start.wav");
        Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
        File.WriteAllText(moved, "");
        var saved = Path.Combine(DataPaths.LegacyDataRoot, "CustomSounds", "start.wav");
        File.WriteAllText(Path.Combine(TestDataRoot.Root, "settings.json"),
            System.Text.Json.JsonSerializer.Serialize(new { customSoundStartPath = saved }));

        Assert.Equal(moved, new SettingsService().CustomSoundStartPath);
    }
}
