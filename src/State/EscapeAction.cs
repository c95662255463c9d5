namespace SelriLio.State;

/// <summary>
/// Resolution of an Esc press while recording: either discard the recording
/// (Esc+Ctrl) or cancel but keep the audio as a Missed recording (Esc).
/// </summary>
public enum EscapeAction
{
    /// <summary>
    /// The Esc press does not affect the recording.
    /// </summary>
    Ignore,
    CancelAndDiscard,
    CancelKeepAudio,
}
