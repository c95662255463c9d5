/*
 * Four recording states; Idle is the zero value, so default(RecordingState) is Idle.
 */
namespace SelriLio.Models;

public enum RecordingState
{
    Idle,
    Recording,
    Transcribing,
    Busy
}
