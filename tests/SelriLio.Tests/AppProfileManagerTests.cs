/*
 * Tests how AppProfileManager reads per-app profiles from app-profiles.json in the active data
 * root. Each test builds a manager through Load on a fresh temporary root, then looks profiles up
 * by process name.
 */
using SelriLio.Services;

namespace SelriLio.Tests;

[Collection("DataPaths")]
public sealed class AppProfileManagerTests
{
    private static AppProfileManager Load(string? json)
    {
        // Points the shared static DataPaths.Active at a new empty folder, so the manager sees
        // only the file this test writes. The "DataPaths" collection keeps xUnit from running this
        // alongside other tests that set the same static.
        DataPaths.Active = Directory.CreateTempSubdirectory().FullName;
        if (json is not null)
            File.WriteAllText(Path.Combine(DataPaths.Active, "app-profiles.json"), json);
        return new AppProfileManager();
    }

    [Fact]
    public void ReadsProfilesByProcessNameIgnoringCase()
    {
        var manager = Load("""{ "Slack": { "trailingSpace": false }, "notepad": {} }""");

        // The file's key is "Slack", so this lookup passes only if matching ignores case.
        Assert.False(manager.GetProfile("slack")!.TrailingSpace);
        // A profile that leaves the setting out keeps the trailing space.
        Assert.True(manager.GetProfile("NOTEPAD")!.TrailingSpace);
        // A process with no entry gives null, not a default profile.
        Assert.Null(manager.GetProfile("code"));
    }

    /// <summary>
    /// A null row writes no file and the other writes malformed JSON. Neither may throw; both must
    /// give no profile.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void MissingOrBrokenFileMeansNoProfiles(string? json) =>
        Assert.Null(Load(json).GetProfile("slack"));
}
