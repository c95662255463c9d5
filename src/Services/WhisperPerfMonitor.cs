using System.Collections.Generic;
using System.Linq;

namespace SelriLio.Services;

/// <summary>
/// Watches rolling performance of the active Whisper model so the caller can switch to
/// another model when the active one is too slow.
///
/// Tracks Real-Time Factor (RTF) over the last <see cref="WindowSize"/> transcriptions.
/// A short clip can produce a spuriously high RTF purely from fixed per-call overhead, so
/// clips shorter than <see cref="MinAudioSeconds"/> are ignored entirely — they say nothing
/// reliable about the model's steady-state capability.
/// </summary>
public sealed class WhisperPerfMonitor
{
    /// <summary>
    /// Returns the model to switch to when the current one proves too slow, or null when
    /// there is none. The language is currently not consulted.
    /// </summary>
    public static string? StepDownTargetFor(string currentModelName, string language)
    {
        // Both large models and base step to the quantized turbo, which has no further target.
        return currentModelName switch
        {
            "ggml-large-v3" or "ggml-large-v3-turbo" => "ggml-large-v3-turbo-q5_0",
            "ggml-large-v3-turbo-q5_0" => null,
            "ggml-base" or "ggml-base.en" => "ggml-large-v3-turbo-q5_0",
            _ => null,
        };
    }

    /// <summary>
    /// Holds at most WindowSize RTF values, oldest first.
    /// </summary>
    private readonly Queue<double> _rtfs = new();

    /// <summary>
    /// Clips under this duration are ignored entirely: their RTF is dominated by fixed per-call
    /// overhead (kernel warm-up, mutex handoff, model swap wait) and says nothing reliable about
    /// the model's steady-state inference capability.
    /// </summary>
    public const double MinAudioSeconds = 2.0;
    /// <summary>
    /// Minimum number of accepted samples before any too-slow verdict is given.
    /// </summary>
    public const int MinSamples = 3;
    public const int WindowSize = 8;
    /// <summary>
    /// An RTF of 0.5 means one second of audio takes half a second to transcribe.
    /// </summary>
    public const double SlowRtfThreshold = 0.5;

    /// <summary>
    /// Stricter bound applied when already on ggml-large-v3-turbo-q5_0, which has no further
    /// step-down target, so a model that runs but too slowly is still reported.
    /// </summary>
    public const double FloorRescueRtfThreshold = 0.2;

    public int SampleCount => _rtfs.Count;

    public void AddSample(double audioSeconds, long inferenceMs)
    {
        // Non-positive timings are dropped as well as short clips, so no zero or negative RTF
        // enters the window.
        if (audioSeconds < MinAudioSeconds || inferenceMs <= 0) return;
        // Example: 3,000 ms for 6 s of audio gives an RTF of 0.5.
        _rtfs.Enqueue((inferenceMs / 1000.0) / audioSeconds);
        while (_rtfs.Count > WindowSize)
            _rtfs.Dequeue();
    }

    public double MedianRtf
    {
        get
        {
            if (_rtfs.Count == 0) return 0;
            var sorted = _rtfs.OrderBy(x => x).ToArray();
            var mid = sorted.Length / 2;
            // With an even count, the two middle values are averaged: {0.2,0.4,0.6,0.8} gives 0.5.
            return sorted.Length % 2 == 0 ? (sorted[mid - 1] + sorted[mid]) / 2.0 : sorted[mid];
        }
    }

    public bool IsTooSlowForHardware => IsTooSlowFor(SlowRtfThreshold);

    /// <summary>
    /// Strictly greater, so a median exactly at the threshold is not reported as too slow.
    /// </summary>
    public bool IsTooSlowFor(double rtfThreshold) => SampleCount >= MinSamples && MedianRtf > rtfThreshold;

    /// <summary>
    /// Threshold to apply when deciding whether the current model is too slow:
    /// <see cref="FloorRescueRtfThreshold"/> on <c>ggml-large-v3-turbo-q5_0</c>,
    /// <see cref="SlowRtfThreshold"/> otherwise.
    /// </summary>
    public static double ThresholdFor(string currentModelName) =>
        currentModelName == "ggml-large-v3-turbo-q5_0"
            ? FloorRescueRtfThreshold
            : SlowRtfThreshold;

    /// <summary>
    /// Call this after switching models so the old model's samples do not judge the new one.
    /// </summary>
    public void Reset() => _rtfs.Clear();
}
