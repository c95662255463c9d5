namespace SelriLio.Services;

/// <summary>Outcome of presenting one physical key event to the capture step.</summary>
public enum KeyCaptureDecision
{
    /// <summary>A repeat of the key still held from the event that opened the capture — swallow it.</summary>
    Ignore,

    /// <summary>Escape cancelled the capture — the previous hotkey stays active.</summary>
    Cancel,

    /// <summary>Modifier + a real key — commit it as the new hotkey.</summary>
    Capture,
}
