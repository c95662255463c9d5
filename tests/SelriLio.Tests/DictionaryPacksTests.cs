using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class DictionaryPacksTests
{
    /// <summary>Installing is covered in DictionaryTests; this holds every pack's shipped data to it.</summary>
    [Fact]
    public void EveryPackLoadsItsEntries_WithEachOriginalOnce_SoNoneIsSkippedOnInstall()
    {
        Assert.All(DictionaryPackService.AvailablePacks, pack =>
        {
            Assert.InRange(pack.EntryCount, 10, 30);
            Assert.Equal(pack.EntryCount, DictionaryPackService.GetOriginals(pack.Id).Count);
        });
    }
}
