/*
 * Turns hotkey choices and Windows virtual-key codes, with a modifier bitmask, into key codes and
 * user-facing labels. ToVirtualKeyCode and ToDisplayName translate the fixed HotkeyType choices.
 * ComboDisplayName joins a modifier prefix from ModifiersToDisplayPrefix with a key label from
 * VkCodeToDisplayName to label a custom combination. IsModifierKey tells whether a code is itself
 * a Shift, Ctrl or Alt key. No state is kept, so the methods can be called in any order.
 */
namespace SelriLio.Models;

public static class HotkeyTypeExtensions
{
    public const int VK_RCONTROL = 163;
    public const int VK_RMENU = 165;
    public const int VK_RSHIFT = 161;
    public const int VK_SCROLL = 145;
    public const int VK_F5 = 116;
    public const int VK_F6 = 117;
    public const int VK_F7 = 118;
    public const int VK_F8 = 119;
    public const int VK_F9 = 120;
    public const int VK_F10 = 121;
    public const int VK_F11 = 122;
    public const int VK_F12 = 123;
    public const int VK_F13 = 124;
    public const int VK_PAUSE = 19;
    public const int VK_INSERT = 45;
    /// <summary>
    /// Modifier values are single bits, so they combine with OR; 3 means Ctrl+Shift.
    /// </summary>
    public const int ModCtrl = 1;
    public const int ModShift = 2;
    public const int ModAlt = 4;
    public const int VK_CONTROL = 17;
    public const int VK_SHIFT = 16;
    public const int VK_MENU = 18;
    public const int VK_LCONTROL = 162;
    public const int VK_LSHIFT = 160;
    public const int VK_LMENU = 164;

    /// <summary>
    /// Custom, None and any other value fall to 0, so a result of 0 means the type has no fixed
    /// key.
    /// </summary>
    public static int ToVirtualKeyCode(this HotkeyType type) => type switch
    {
        HotkeyType.RightCtrl => VK_RCONTROL,
        HotkeyType.RightAlt => VK_RMENU,
        HotkeyType.RightShift => VK_RSHIFT,
        HotkeyType.ScrollLock => VK_SCROLL,
        HotkeyType.F5 => VK_F5,
        HotkeyType.F6 => VK_F6,
        HotkeyType.F7 => VK_F7,
        HotkeyType.F8 => VK_F8,
        HotkeyType.F9 => VK_F9,
        HotkeyType.F10 => VK_F10,
        HotkeyType.F11 => VK_F11,
        HotkeyType.F12 => VK_F12,
        HotkeyType.F13 => VK_F13,
        HotkeyType.Pause => VK_PAUSE,
        HotkeyType.Insert => VK_INSERT,
        _ => 0
    };

    public static string ToDisplayName(this HotkeyType type) => type switch
    {
        HotkeyType.RightCtrl => "Right Ctrl",
        HotkeyType.RightAlt => "Right Alt",
        HotkeyType.RightShift => "Right Shift",
        HotkeyType.ScrollLock => "Scroll Lock",
        HotkeyType.F5 => "F5",
        HotkeyType.F6 => "F6",
        HotkeyType.F7 => "F7",
        HotkeyType.F8 => "F8",
        HotkeyType.F9 => "F9",
        HotkeyType.F10 => "F10",
        HotkeyType.F11 => "F11",
        HotkeyType.F12 => "F12",
        HotkeyType.F13 => "F13",
        HotkeyType.Pause => "Pause/Break",
        HotkeyType.Insert => "Insert",
        HotkeyType.Custom => "Custom",
        HotkeyType.None => "None",
        _ => "Unknown"
    };

    /// <summary>
    /// Labels always come out in the order Ctrl, Shift, Alt, and bits other than 1, 2 and 4 are
    /// ignored. For example, 6 gives "Shift+Alt+" and 0 gives "".
    /// </summary>
    public static string ModifiersToDisplayPrefix(int modifiers)
    {
        var parts = new List<string>();
        if ((modifiers & ModCtrl) != 0)
        {
            parts.Add("Ctrl");
        }
        if ((modifiers & ModShift) != 0)
        {
            parts.Add("Shift");
        }
        if ((modifiers & ModAlt) != 0)
        {
            parts.Add("Alt");
        }
        // The trailing "+" lets ComboDisplayName append the key label directly, so 1 with key 120
        // gives "Ctrl+F9".
        return parts.Count > 0 ? string.Join("+", parts) + "+" : "";
    }

    public static string ComboDisplayName(int vkCode, int modifiers) =>
        ModifiersToDisplayPrefix(modifiers) + VkCodeToDisplayName(vkCode);

    /// <summary>
    /// Covers both the generic codes and the left and right codes for Shift, Ctrl and Alt.
    /// </summary>
    public static bool IsModifierKey(int vkCode) =>
        vkCode is VK_SHIFT or VK_CONTROL or VK_MENU
            or VK_LSHIFT or VK_RSHIFT
            or VK_LCONTROL or VK_RCONTROL
            or VK_LMENU or VK_RMENU;

    /// <summary>
    /// Digit codes 48–57 and letter codes 65–90 equal their characters, so the cast yields "0"–"9"
    /// and "A"–"Z". Codes 96–105 become "Numpad 0"–"Numpad 9", and 112–135 become F1–F24, so 120
    /// gives "F9". Any code not listed falls back to hex, so 255 gives "Key 0xFF".
    /// </summary>
    public static string VkCodeToDisplayName(int vkCode) => vkCode switch
    {
        20 => "Caps Lock",
        VK_PAUSE => "Pause/Break",
        VK_INSERT => "Insert",
        46 => "Delete",
        36 => "Home",
        35 => "End",
        33 => "Page Up",
        34 => "Page Down",
        32 => "Space",
        9 => "Tab",
        27 => "Escape",
        >= 48 and <= 57 => ((char)vkCode).ToString(),
        >= 65 and <= 90 => ((char)vkCode).ToString(),
        >= 96 and <= 105 => $"Numpad {vkCode - 96}",
        106 => "Numpad *",
        107 => "Numpad +",
        109 => "Numpad -",
        110 => "Numpad .",
        111 => "Numpad /",
        >= 112 and <= 135 => $"F{vkCode - 112 + 1}",
        144 => "Num Lock",
        VK_SCROLL => "Scroll Lock",
        VK_LSHIFT => "Left Shift",
        VK_RSHIFT => "Right Shift",
        VK_LCONTROL => "Left Ctrl",
        VK_RCONTROL => "Right Ctrl",
        VK_LMENU => "Left Alt",
        VK_RMENU => "Right Alt",
        186 => "; (Semicolon)",
        187 => "= (Equals)",
        188 => ", (Comma)",
        189 => "- (Minus)",
        190 => ". (Period)",
        191 => "/ (Slash)",
        192 => "` (Backtick)",
        219 => "[ (Left Bracket)",
        220 => "\\ (Backslash)",
        221 => "] (Right Bracket)",
        222 => "' (Quote)",
        _ => $"Key 0x{vkCode:X2}"
    };
}
