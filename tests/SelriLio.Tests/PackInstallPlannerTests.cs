/*
 * Checks the planner that turns pack rows into entries to add, given the originals the user
 * already has and a pack source tag.
 */
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class PackInstallPlannerTests
{
    [Fact]
    public void Plan_NeverEditsWhatTheUserHas_AndKeepsTheFirstOfDuplicateRows()
    {
        var (added, skipped) = PackInstallPlanner.Plan(
            ["teh"],
            [("Teh", "THE"), ("recieve", "receive"), ("RECIEVE", "other"), ("adn", "and")],
            "pack:spelling");

        // "Teh" clashes with the user's "teh" and "RECIEVE" repeats "recieve", so two rows are
        // skipped. The remaining rows keep their order and carry the pack source.
        Assert.Equal(2, skipped);
        Assert.Equal(new[] { ("recieve", "receive", "pack:spelling"), ("adn", "and", "pack:spelling") },
            added.Select(r => (r.Original, r.Replacement, r.Source)));
    }
}
