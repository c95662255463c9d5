/*
 * Checks the fixed-size byte ring that keeps the most recent audio. Its capacity is sized in whole
 * frames, writes overwrite the oldest bytes, and Flush and Reset both empty it.
 */
using SelriLio.Audio;

namespace SelriLio.Tests;

public sealed class LookbackRingBufferTests
{
    [Theory]
    [InlineData(192000, 4, 5000, 960000)]
    [InlineData(192000, 4, 20000, 3840000)] // the product overflows int before the divide
    [InlineData(44100, 4, 333, 14684)]      // 14685 rounded down to whole 4-byte frames
    [InlineData(44100, 1, 333, 14685)]
    public void FrameAlignedCapacity_RoundsDownToWholeFrames(int bytesPerSecond, int blockAlign, int ms, int expected) =>
        Assert.Equal(expected, LookbackRingBuffer.FrameAlignedCapacity(bytesPerSecond, blockAlign, ms));

    [Fact]
    public void Flush_ReturnsOldestFirst_AndEmptiesTheBuffer()
    {
        var ring = new LookbackRingBuffer(8);
        // Writes take an offset and a count, so the leading 9 never enters the ring.
        ring.Write([9, 1, 2, 3], 1, 3);
        Assert.Equal(new byte[] { 1, 2, 3 }, ring.Flush());
        Assert.Empty(ring.Flush());
    }

    [Fact]
    public void Write_KeepsOnlyTheLastWindow_AcrossWrapsAndFlushes()
    {
        var ring = new LookbackRingBuffer(4);
        ring.Write([1, 2, 3], 0, 3);
        ring.Write([4, 5, 6], 0, 3);
        // Six bytes written into a capacity of 4 leave only the last four, 3 through 6, in
        // oldest-first order.
        Assert.Equal(new byte[] { 3, 4, 5, 6 }, ring.Flush());
        ring.Write([7, 8, 9, 10, 11, 12, 13], 0, 7); // longer than the capacity
        Assert.Equal(new byte[] { 10, 11, 12, 13 }, ring.Flush());
        ring.Write([14, 15], 0, 2); // the head kept its place after the flush
        Assert.Equal(new byte[] { 14, 15 }, ring.Flush());
    }

    [Fact]
    public void Reset_DropsBufferedAudio()
    {
        var ring = new LookbackRingBuffer(4);
        ring.Write([1, 2, 3], 0, 3);
        // After Reset the ring is empty, and later writes still flush correctly.
        ring.Reset();
        Assert.Empty(ring.Flush());
        ring.Write([4], 0, 1);
        Assert.Equal(new byte[] { 4 }, ring.Flush());
    }
}
