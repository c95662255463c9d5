using SelriLio.Models;

namespace SelriLio.State;

/// <summary>
/// What an Esc press does. Only a live recording is cancelled; a take already being transcribed
/// is left alone. Esc with the hotkey still held (Esc+Ctrl with the default key) or in our own
/// window is a deliberate cancel and discards; a plain Esc elsewhere may have been meant for
/// that app, so the audio is kept for Retry.
/// </summary>
public static class EscapeCancelPolicy
{
    public static EscapeAction Decide(RecordingState state, bool hotkeyHeld, bool pressedInOurApp)
    {
        if (state != RecordingState.Recording)
            return EscapeAction.Ignore;
        return hotkeyHeld || pressedInOurApp ? EscapeAction.CancelAndDiscard : EscapeAction.CancelKeepAudio;
    }
}
