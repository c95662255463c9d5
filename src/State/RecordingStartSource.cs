namespace SelriLio.State;

/// <summary>
/// Which trigger started the current recording. Lets the two "press to stop" triggers coexist
/// without stopping each other: a hold-hotkey recording is left alone by a stray MiddleClick,
/// mirroring how a MiddleClick recording ignores the hotkey's release.
/// </summary>
public enum RecordingStartSource
{
    /// <summary>
    /// No recording in progress, or its trigger is not recorded.
    /// </summary>
    None,

    /// <summary>Hold-hotkey (keyboard) trigger.</summary>
    HotkeyKey,

    /// <summary>Middle-click (mouse) trigger.</summary>
    MiddleClick,

    /// <summary>App-command trigger — a mouse side button or the play/pause media key.</summary>
    AppCommand,
}
