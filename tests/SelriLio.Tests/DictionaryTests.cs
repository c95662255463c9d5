/*
 * Checks the word-replacement dictionary from storage to applied text. Entries saved in the store
 * reach WordReplacementService through RefreshCache and are then applied to dictated text. The
 * tests cover migrating shortcut triggers to an insert prefix, installing and uninstalling packs
 * and presets by source tag, and turning corrections accepted from word diffs into auto-learned
 * entries. Tests that save directly call RefreshCache before applying, while CommitSuggestions is
 * handed the service itself.
 */
using SelriLio.Data;
using SelriLio.Models;
using SelriLio.Services;

namespace SelriLio.Tests;

[Collection("DataPaths")]
public sealed class DictionaryTests
{
    [Fact]
    public void ReplacementsMatchWholeWordsInAnyCaseLongestFirst()
    {
        using var store = TestDataRoot.NewDataStore();
        store.SaveReplacement(new WordReplacement { Original = "cube", Replacement = "Kube" });
        store.SaveReplacement(new WordReplacement { Original = "cube ernest", Replacement = "Kubernetes" });
        var service = new WordReplacementService(store);
        service.RefreshCache();

        // "CUBE  Ernest", with two spaces and upper case, still matches the two-word entry, and
        // the longer entry wins over "cube". "cube," keeps its comma, and "cubes" stays as it is
        // because only whole words match.
        Assert.Equal("Kubernetes and Kube, not cubes", service.ApplyReplacements("CUBE  Ernest and cube, not cubes"));
    }

    [Fact]
    public void MyShortcutsGainTheInsertPrefixOnceAndExpandWhenSaid()
    {
        using var store = TestDataRoot.NewDataStore();
        // Both shortcuts are saved as the user typed them; only the second already starts with
        // "insert".
        store.SaveReplacement(new WordReplacement { Original = "my email", Replacement = "me@example.com", Source = "shortcut" });
        store.SaveReplacement(new WordReplacement { Original = "insert my phone", Replacement = "555 0100", Source = "shortcut" });

        // Only "my email" lacks the prefix, so the first migration changes 1 entry and a rerun
        // changes none.
        Assert.Equal(1, store.MigrateShortcutTriggersToInsertPrefix());
        Assert.Equal(0, store.MigrateShortcutTriggersToInsertPrefix());
        var service = new WordReplacementService(store);
        service.RefreshCache();
        // "Insert my phone" matches in any case, while the closing "my email" without the prefix
        // stays literal.
        Assert.Equal("Mail me@example.com or call 555 0100 about my email.",
            service.ApplyReplacements("Mail insert my email or call Insert my phone about my email."));
    }

    [Fact]
    public void PacksInstallBesideTheUsersEntriesAndUninstallOnlyTheirOwn()
    {
        using var store = TestDataRoot.NewDataStore();
        var pack = DictionaryPackService.FindById("software")!;
        // A pack original stored upper-cased as the user's own entry shows that the clash is found
        // regardless of case.
        var taken = DictionaryPackService.GetOriginals("software").First();
        store.SaveReplacement(new WordReplacement { Original = taken.ToUpperInvariant(), Replacement = "mine" });

        var installed = DictionaryPackService.InstallPack("software", store);
        // One pack entry collides with the user's, so the install adds EntryCount - 1 and skips 1.
        // A reinstall reports the same counts rather than skipping everything, unlike the preset
        // below.
        Assert.Equal((pack.EntryCount - 1, 1), installed);
        Assert.Equal(installed, DictionaryPackService.InstallPack("software", store));
        Assert.Equal(new[] { "pack:software" }, DictionaryPackService.InstalledPackSources(store));

        // Uninstall removes exactly the entries it added and leaves the user's upper-cased entry
        // with its "mine" replacement.
        Assert.Equal(installed.added, DictionaryPackService.UninstallPack("software", store));
        Assert.Equal("mine", Assert.Single(store.GetAllReplacements()).Replacement);
    }

    [Fact]
    public void PresetInstallsAsManualEntriesAndSkipsThemTheSecondTime()
    {
        using var store = TestDataRoot.NewDataStore();
        var preset = DictionaryPresets.SoftwareTech;

        // Added plus skipped accounts for every preset row, and every stored entry carries the
        // "manual" source.
        var (added, skipped) = store.InstallReplacements("manual", preset.Replacements, false);
        Assert.Equal(preset.Replacements.Length, added + skipped);
        Assert.All(store.GetAllReplacements(), r => Assert.Equal("manual", r.Source));
        // A second install of the same preset skips every row.
        Assert.Equal((0, preset.Replacements.Length), store.InstallReplacements("manual", preset.Replacements, false));
    }

    [Fact]
    public void AcceptedCorrectionsAreLearnedOnceAndApplied()
    {
        using var store = TestDataRoot.NewDataStore();
        var service = new WordReplacementService(store);
        // There are three diffs: a spelling correction with trailing commas, a change of case
        // only, and a swap of one word for another.
        List<WordDiff> diffs = [new("kubernetis,", "Kubernetes,"), new("Hello", "hello"), new("a", "the")];

        var suggestions = DictionaryLearningService.BuildSuggestions(diffs, store);
        // Only the spelling correction is committed; the case-only change and the "a" to "the"
        // swap are not learned.
        Assert.Equal(1, DictionaryLearningService.CommitSuggestions(suggestions, store, service));
        // The learned entry matches "Kubernetis." without regard to case or the comma, and it
        // keeps the period.
        Assert.Equal("Use Kubernetes.", service.ApplyReplacements("Use Kubernetis."));
        Assert.Equal("autoLearned", Assert.Single(store.GetAllReplacements()).Source);

        // Rebuilding from the same diffs flags the suggestion as already existing, and committing
        // the earlier suggestions again adds nothing.
        Assert.True(Assert.Single(DictionaryLearningService.BuildSuggestions(diffs, store)).AlreadyExists);
        Assert.Equal(0, DictionaryLearningService.CommitSuggestions(suggestions, store, service));
    }
}
