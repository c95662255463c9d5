using SelriLio.Models;

namespace SelriLio.Services;

public static class KeyCapturePolicy
{
    public const int VK_ESCAPE = 0x1B;

    /// <summary>
    /// A bare modifier press is ignored so that capture keeps waiting for the main key of the
    /// combination.
    /// </summary>
    public static KeyCaptureDecision Decide(int vkCode, int modifiers)
    {
        // Only a bare Esc cancels; Esc with modifiers is a normal combo.
        if (vkCode == VK_ESCAPE && modifiers == 0)
            return KeyCaptureDecision.Cancel;

        if (HotkeyTypeExtensions.IsModifierKey(vkCode) && modifiers == 0)
            return KeyCaptureDecision.Ignore;

        return KeyCaptureDecision.Capture;
    }
}
