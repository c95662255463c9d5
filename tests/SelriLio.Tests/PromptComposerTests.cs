/*
 * Checks how PromptComposer builds the prompt sent with a transcription. SelectTerms filters and
 * ranks replacement rows into vocabulary terms, and Compose appends those terms to the style text.
 * The cases cover the filters, ranking by source, case-insensitive dedupe, the character budget
 * and the term cap.
 */
using SelriLio.Data;
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class PromptComposerTests
{
    /// <summary>
    /// Row defaults to a manual row whose original differs from its replacement, so passing only a
    /// replacement gives a row that the filters let through.
    /// </summary>
    private static WordReplacement Row(string replacement, string source = "manual", string original = "heard") =>
        new() { Original = original, Replacement = replacement, Source = source };

    [Theory]
    [InlineData("Be concise.  ", "Kubernetes", "Be concise. Vocabulary: Kubernetes.")]
    [InlineData("  ", "Kubernetes", "Vocabulary: Kubernetes.")]
    [InlineData("  Be concise. ", null, "  Be concise. ")] // no terms: the prompt passes through
    public void Compose_AppendsTheVocabularyToTheStylePrompt(string style, string? term, string expected)
    {
        // A null term means no rows at all, and the style prompt then passes through with its
        // spaces intact.
        var composed = PromptComposer.Compose(style, term is null ? [] : [Row(term)]);
        Assert.Equal((expected, style), (composed.FullPrompt, composed.StylePrompt));
    }

    /// <summary>
    /// Traced: shortcut rows, blank text, identity mappings, addresses, links, multi-line text and
    /// over-long text are refused. Three words pass but four do not, and 40 characters pass but 41
    /// do not.
    /// </summary>
    [Theory]
    [InlineData("Kubernetes", "manual", "kuber netties", true)]
    [InlineData("be right back", "shortcut", "brb", false)]
    [InlineData("  ", "manual", "x", false)]
    [InlineData(" grpc", "manual", "GRPC ", false)] // identity mapping
    [InlineData("me@example.com", "manual", "x", false)]
    [InlineData("https://example.com", "manual", "x", false)]
    [InlineData("two\nlines", "manual", "x", false)]
    [InlineData("New York City Hall", "manual", "x", false)]
    [InlineData("New York City", "manual", "x", true)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "manual", "x", false)] // 41 characters
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "manual", "x", true)]
    public void SelectTerms_TakesOnlyGenuineMishearsThatDoNotLookLikeData(string replacement, string source, string original, bool taken) =>
        Assert.Equal(taken, PromptComposer.SelectTerms([Row(replacement, source, original)]).Length == 1);

    /// <summary>
    /// The autoLearned "Alpha " ranks first and is trimmed, so the manual "ALPHA" is dropped as its
    /// duplicate. Manual Beta and Zeta follow in input order, then the pack row, then the preset
    /// row.
    /// </summary>
    [Fact]
    public void SelectTerms_RanksBySource_KeepsInputOrderWithinARank_AndDedupesCaseInsensitively() =>
        Assert.Equal(new[] { "Alpha", "Beta", "Zeta", "Gamma", "Delta" }, PromptComposer.SelectTerms(
        [
            Row("Delta", "preset:x"), Row("Gamma", "pack:med"), Row("Beta"), Row("ALPHA", "manual"),
            Row("Zeta"), Row("Alpha ", "autoLearned"),
        ]));

    [Fact]
    public void SelectTerms_StopsAtTheFirstTermOverTheCharacterBudget()
    {
        // 15 terms of 38 characters use exactly the 600-character budget (40 each).
        var rows = Enumerable.Range(0, 16).Select(i => Row($"t{i:00}" + new string('x', 35))).Append(Row("ab")).ToList();
        var terms = PromptComposer.SelectTerms(rows);
        // A sixteenth long term would need 640 characters, so selection ends after fifteen.
        Assert.Equal(15, terms.Length);
        Assert.DoesNotContain("ab", terms); // a shorter later term is never tried
    }

    /// <summary>
    /// Forty-five short distinct rows stay far under 600 characters, so only MaxTerms limits the
    /// count.
    /// </summary>
    [Fact]
    public void SelectTerms_CapsAtFortyTerms() =>
        Assert.Equal(PromptComposer.MaxTerms, PromptComposer.SelectTerms(Enumerable.Range(0, 45).Select(i => Row($"w{i}"))).Length);
}
