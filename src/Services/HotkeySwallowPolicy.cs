/*
 * Decides whether a hotkey press is swallowed: not for key code 0, not when modifier bit 0x4 is
 * set, not when the key itself is a Shift, Control or Windows key, and yes for any other key.
 */
using static SelriLio.Models.HotkeyTypeExtensions;

namespace SelriLio.Services;

public static class HotkeySwallowPolicy
{
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;

    public static bool ShouldSwallow(int hotkeyVk, int hotkeyModifiers)
    {
        if (hotkeyVk == 0)
            return false;

        if ((hotkeyModifiers & 0x4) != 0)
            return false;

        return hotkeyVk switch
        {
            VK_SHIFT or VK_LSHIFT or VK_RSHIFT => false,
            VK_CONTROL or VK_LCONTROL or VK_RCONTROL => false,
            VK_LWIN or VK_RWIN => false,
            _ => true
        };
    }
}
