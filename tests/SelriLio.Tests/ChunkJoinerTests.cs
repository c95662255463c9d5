/*
 * Each row joins chunks with single spaces. A chunk starting mid-sentence is lowered ("Brown"
 * after "The quick"), while sentence starts, "I", NASA, O'Brien and IPhone keep their case, and an
 * empty chunk adds nothing.
 */
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class ChunkJoinerTests
{
    [Theory]
    [InlineData(new[] { "The quick", "Brown fox.", "It ran." }, "The quick brown fox. It ran.")]
    [InlineData(new[] { "Call", "NASA and", "I think", "O'Brien", "" }, "Call NASA and I think O'Brien")]
    [InlineData(new[] { "Buy an", "IPhone", "Don't" }, "Buy an IPhone don't")]
    public void ChunksContinueASentenceInLowerCaseButKeepNamesAndAcronyms(string[] chunks, string expected) =>
        Assert.Equal(expected, ChunkJoiner.Join(chunks));
}
