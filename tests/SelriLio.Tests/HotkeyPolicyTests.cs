using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class HotkeyPolicyTests
{
    [Theory]
    [InlineData(0x00, 0, false)] // no hotkey set
    [InlineData(0x91, 0, true)]  // Scroll Lock
    [InlineData(0xA5, 0, true)]  // Right Alt is swallowed
    [InlineData(0x91, 0x4, false)]
    [InlineData(0x91, 0x3, true)]
    [InlineData(0x10, 0, false)]
    [InlineData(0xA1, 0, false)]
    [InlineData(0x11, 0, false)]
    [InlineData(0xA3, 0, false)]
    [InlineData(0x5B, 0, false)]
    [InlineData(0x5C, 0, false)]
    public void ShouldSwallow_PassesBareShiftCtrlWinAndShiftedHotkeysThrough(int vk, int modifiers, bool swallow) =>
        Assert.Equal(swallow, HotkeySwallowPolicy.ShouldSwallow(vk, modifiers));

    [Theory]
    [InlineData(0, 2000, true)]            // nothing held: true at once
    [InlineData(3, 2000, true)]            // released after a few polls
    [InlineData(int.MaxValue, 60, false)]  // still held at the deadline
    public async Task WaitAsync_ReportsWhetherTheModifiersWereReleasedInTime(int heldPolls, int timeoutMs, bool released)
    {
        var polls = 0;
        Assert.Equal(released, await ModifierRelease.WaitAsync(() => polls++ < heldPolls, timeoutMs));
    }
}
