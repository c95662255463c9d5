namespace SelriLio.Tests;

public sealed class SmokeTests
{
    [Fact]
    public void Loads() => Assert.NotNull(typeof(SelriLio.Audio.LookbackRingBuffer));
}
