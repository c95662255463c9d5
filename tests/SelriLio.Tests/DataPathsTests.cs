/*
 * Tests DataPaths' path rules: finding a model in the current folder before the legacy one,
 * rebasing paths under earlier roots onto the active root, and when an orphan file may be deleted.
 */
using SelriLio.Services;

namespace SelriLio.Tests;

[Collection("DataPaths")]
public sealed class DataPathsTests
{
    [Theory]
    [InlineData(true, true, "current")]
    [InlineData(false, true, "legacy")]
    [InlineData(false, false, "current")]
    public void ModelFileIsFoundInTheCurrentThenTheLegacyFolder(bool inCurrent, bool inLegacy, string expectedDir)
    {
        // The fake existence check answers inCurrent for the current path and inLegacy for any
        // other. When neither exists, the current path is still returned.
        var path = DataPaths.ResolveModelFile("current", "legacy", "m.bin",
            p => p == Path.Combine("current", "m.bin") ? inCurrent : inLegacy);
        Assert.Equal(Path.Combine(expectedDir, "m.bin"), path);
    }

    [Fact]
    public void RebaseMovesEarlierRootsUnderTheActiveRoot()
    {
        // Sets the shared static, so this class shares the "DataPaths" collection with the profile
        // tests.
        DataPaths.Active = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var file = Path.Combine("Recordings", "a.wav");

        Assert.Equal(Path.Combine(DataPaths.Active, file), DataPaths.Rebase(Path.Combine(DataPaths.LegacyDataRoot, file)));
        Assert.Equal(Path.Combine(DataPaths.Active, file), DataPaths.Rebase(Path.Combine(DataPaths.DataRoot, file)));
        // A path under neither earlier root is returned unchanged, and null maps to null.
        Assert.Equal("/elsewhere/a.wav", DataPaths.Rebase("/elsewhere/a.wav"));
        Assert.Null(DataPaths.Rebase(null));
    }

    [Theory]
    [InlineData(-2, null, true)]
    [InlineData(1, null, false)]
    [InlineData(-2, -3, true)]
    [InlineData(-2, 0, false)]
    public void OrphanIsDeletedOnlyWhenItAndTheRootPredateTheCutoff(int writtenDaysFromCutoff, int? rootDaysFromCutoff, bool expected)
    {
        // Offsets are in days from the cutoff. A file written 2 days before it may go when no root
        // time is given or the root time is 3 days before. It may not go when written after the
        // cutoff, or when the root time is exactly at the cutoff.
        var cutoff = new DateTime(2026, 1, 10, 0, 0, 0, DateTimeKind.Utc);
        Assert.Equal(expected, DataPaths.MayDeleteOrphan(
            cutoff.AddDays(writtenDaysFromCutoff), cutoff, rootDaysFromCutoff is int d ? cutoff.AddDays(d) : null));
    }
}
