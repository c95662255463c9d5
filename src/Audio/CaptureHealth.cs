namespace SelriLio.Audio;

/// <summary>
/// Detects degraded capture that no error event reports: a hotkey hold that ran for several
/// seconds produced only a fraction of that time as audio, because WASAPI silently handed back
/// fewer bytes than real time. The check is cause-agnostic.
///
/// Pure so it is testable without audio hardware: the caller measures wall time and audio
/// length, this decides.
/// </summary>
public static class CaptureHealth
{
    /// <summary>
    /// A held recording is expected to yield at least this fraction of real time as audio.
    /// WASAPI on a healthy device delivers within a few percent of real time, so 0.7 leaves
    /// generous room for scheduler jitter.
    /// </summary>
    public const double HealthyRatio = 0.7;

    /// <summary>Holds shorter than this are exempt: a quick tap says nothing about capture health.</summary>
    public const double MinWallSeconds = 1.0;

    public static bool IsDegraded(double wallSeconds, double audioSeconds)
    {
        // A tap under one second is never flagged, even if it produced no audio at all.
        if (wallSeconds < MinWallSeconds)
            return false;
        // A hold of a second or more that produced no audio, or a negative length, is always
        // degraded.
        if (audioSeconds <= 0)
            return true;
        // Example: a 10 s hold needs at least 7 s of audio; 6.9 s is flagged.
        return audioSeconds < wallSeconds * HealthyRatio;
    }
}
