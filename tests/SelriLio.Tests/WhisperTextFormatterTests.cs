using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class WhisperTextFormatterTests
{
    /// <summary>"30 21" is a sentence of 30 words then one of 21; '|' marks a paragraph break.</summary>
    private static string Text(string spec) => string.Join("\n\n", spec.Split('|').Select(paragraph =>
        string.Join(" ", paragraph.Split(' ').Select(n => string.Join(" ", Enumerable.Repeat("word", int.Parse(n))) + "."))));

    [Theory]
    [InlineData("30 20", "30 20")]          // exactly fifty words stay together
    [InlineData("30 21", "30|21")]
    [InlineData("60 5", "60|5")]            // a longer sentence is a paragraph of its own
    [InlineData("4 4 4 4 4", "4 4 4 4|4")]  // at most four significant sentences
    [InlineData("4 4 4 4 3", "4 4 4 4 3")]  // a short filler sentence does not count
    public void Format_BreaksParagraphsAtFiftyWordsOrFourSignificantSentences(string input, string expected) =>
        Assert.Equal(Text(expected), WhisperTextFormatter.Format(Text(input)));

    [Theory]
    [InlineData("", "")]
    [InlineData(" \n ", " \n ")]
    [InlineData("  Is it on?  Yes!\tGood. ", "Is it on? Yes! Good.")]
    public void Format_LeavesBlankTextAlone_AndOnlyNormalisesSpacingBetweenSentences(string input, string expected) =>
        Assert.Equal(expected, WhisperTextFormatter.Format(input));
}
