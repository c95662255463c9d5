using SelriLio.Audio;

namespace SelriLio.Tests;

public sealed class StreamingChunkerTests
{
    /// <summary>Feeds a pattern such as "L1000 Q300": loud (speech) or quiet runs, in milliseconds.</summary>
    private static StreamingChunker Fed(string pattern)
    {
        var chunker = new StreamingChunker();
        foreach (var run in pattern.Split(' '))
        {
            var samples = new float[int.Parse(run[1..]) * StreamingChunker.SampleRate / 1000];
            if (run[0] == 'L')
                Array.Fill(samples, 0.1f);
            chunker.Feed(samples, samples.Length);
        }
        return chunker;
    }

    [Theory]
    [InlineData("L11000 Q500", 0)]               // under the 12 s minimum
    [InlineData("L12000 Q300", 0)]               // six quiet windows are not yet a pause
    [InlineData("L12000 Q300 Q49", 0)]           // the seventh window is still partial (Q49 = 784 samples)
    [InlineData("L12000 Q1000", 192_000 + 4800)] // the cut keeps 0.3 s of the pause as tail
    public void TryEmitChunk_CutsAtAPauseOnlyPastTheMinimum(string pattern, int expectedLength) =>
        Assert.Equal(expectedLength, Fed(pattern).TryEmitChunk()?.Length ?? 0);

    [Fact]
    public void TryEmitChunk_ForcesACutAtTheMaximumWithoutAPause()
    {
        Assert.Null(Fed("L27950").TryEmitChunk());
        var chunker = Fed("L28000");
        Assert.Equal(28 * 16000, chunker.TryEmitChunk()?.Length);
        // The next chunk starts with the last 0.2 s of this one as overlap.
        Assert.Equal(StreamingChunker.PreRollSeconds, chunker.BufferedSeconds);
    }

    [Fact]
    public void TryEmitChunk_KeepsThePreRollBeforeAPauseCutAndAllAfterIt()
    {
        var chunker = Fed("L12000 Q1000");
        Assert.Equal(192_000 + 4800, chunker.TryEmitChunk()?.Length);
        // 0.2 s before the cut plus the 0.7 s of the pause after it.
        Assert.Equal(0.9, chunker.BufferedSeconds, 6);
    }

    [Fact]
    public void TryEmitChunk_DropsSilenceInsteadOfEmittingIt()
    {
        var chunker = Fed("Q13000");
        Assert.Null(chunker.TryEmitChunk());
        Assert.True(chunker.BufferedSeconds <= StreamingChunker.PreRollSeconds);
    }

    [Theory]
    [InlineData("L1000", 0.0, 16000)]
    [InlineData("L1000", 0.4, 16000)]         // no two quiet windows: the whole buffer
    [InlineData("L200 Q100", 0.4, 4800)]      // post-roll longer than the buffer
    [InlineData("L1000 Q300", 0.4, 16800)]    // first quiet pair after the speech, one window kept
    [InlineData("L1000 Q1000", 0.4, 26400)]   // the scan starts one post-roll from the end
    [InlineData("L1000 Q150 L100 Q150", 0.4, 20800)] // a last word after a brief pause is kept
    [InlineData("Q700 L300", 0.4, 16000)]     // speech up to the end: no cut before it
    [InlineData("Q1000", 0.0, 0)]
    public void Drain_KeepsPostRollPastTheLastSpeech_AndDropsSilentRemainders(string pattern, double postRoll, int expectedLength) =>
        Assert.Equal(expectedLength, Fed(pattern).Drain(postRoll)?.Length ?? 0);

    [Fact]
    public void Drain_EmptiesTheBufferAndItsAnalysis()
    {
        var chunker = Fed("L1000");
        chunker.Drain();
        Assert.Equal(0, chunker.BufferedSeconds);
        chunker.Feed(new float[16000], 16000);
        Assert.Null(chunker.Drain()); // the earlier speech no longer counts
    }
}
