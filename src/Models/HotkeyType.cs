namespace SelriLio.Models;

/// <summary>
/// The key that starts a dictation. settings.json stores it as a number and a new PrimaryHotkey takes the
/// zero value, so Right Ctrl, the default key, comes first.
/// </summary>
public enum HotkeyType
{
    RightCtrl,
    RightAlt,
    RightShift,
    ScrollLock,
    F5,
    F6,
    F7,
    F8,
    F9,
    F10,
    F11,
    F12,
    F13,
    Pause,
    Insert,
    /// <summary>A key combination the user recorded (vk code plus modifier flags).</summary>
    Custom,
    /// <summary>No key: the secondary hotkey's default.</summary>
    None,
}
