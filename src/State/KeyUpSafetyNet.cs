namespace SelriLio.State;

/// <summary>
/// Which recordings the lost-key-up safety net may auto-stop: only a hold-hotkey take, where a
/// released key means the user is done. In hands-free mode the key is up by design, and a
/// middle-click or app-command take never had the hotkey held.
/// </summary>
public static class KeyUpSafetyNet
{
    public static bool AppliesTo(RecordingStartSource source, bool handsFree) =>
        source == RecordingStartSource.HotkeyKey && !handsFree;
}
