/*
 * Checks the hotkey enum's default value, the fixed virtual-key codes, the display names built
 * from a key code plus a modifier bitmask, and the decisions taken while capturing a new hotkey.
 */
using SelriLio.Models;
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class HotkeyTests
{
    [Fact]
    public void NewSettingsStartOnRightCtrl() => Assert.Equal(HotkeyType.RightCtrl, default(HotkeyType));

    [Theory]
    [InlineData(HotkeyType.RightCtrl, 163)]
    [InlineData(HotkeyType.F13, 124)]
    [InlineData(HotkeyType.Custom, 0)]
    [InlineData(HotkeyType.None, 0)]
    public void FixedKeysMapToTheirVirtualKey(HotkeyType type, int vkCode)
        => Assert.Equal(vkCode, type.ToVirtualKeyCode());

    [Theory]
    [InlineData(65, 5, "Ctrl+Alt+A")]
    [InlineData(123, 0, "F12")]
    [InlineData(99, 6, "Shift+Alt+Numpad 3")]
    [InlineData(255, 2, "Shift+Key 0xFF")]
    public void ComboNamesListModifiersInFixedOrder(int vkCode, int modifiers, string expected)
        => Assert.Equal(expected, HotkeyTypeExtensions.ComboDisplayName(vkCode, modifiers));

    [Theory]
    [InlineData(KeyCapturePolicy.VK_ESCAPE, 0, KeyCaptureDecision.Cancel)]
    [InlineData(KeyCapturePolicy.VK_ESCAPE, HotkeyTypeExtensions.ModCtrl, KeyCaptureDecision.Capture)]
    [InlineData(HotkeyTypeExtensions.VK_LCONTROL, 0, KeyCaptureDecision.Ignore)]
    [InlineData(HotkeyTypeExtensions.VK_SHIFT, HotkeyTypeExtensions.ModCtrl, KeyCaptureDecision.Capture)]
    [InlineData(65, 0, KeyCaptureDecision.Capture)]
    public void KeyCaptureCancelsOnBareEscapeAndWaitsPastBareModifiers(int vkCode, int modifiers, KeyCaptureDecision expected)
        => Assert.Equal(expected, KeyCapturePolicy.Decide(vkCode, modifiers));
}
