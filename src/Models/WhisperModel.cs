namespace SelriLio.Models;

/// <summary>
/// Catalog row plus mutable download state; IsDownloaded and LocalPath are the only settable
/// members.
/// </summary>
public class WhisperModel
{
    public required string Name { get; init; }
    public required string DisplayName { get; init; }
    public long SizeBytes { get; init; }
    public string SizeDisplay => FormatSize(SizeBytes);
    public float SpeedScore { get; init; }         // 0-1, higher = faster
    public float AccuracyScore { get; init; }      // 0-1, higher = more accurate
    public float RamUsageGb { get; init; }
    public bool IsMultilingual { get; init; }
    public required string DownloadUrl { get; init; }
    public bool IsDownloaded { get; set; }
    public string? LocalPath { get; set; }
    public string Description { get; init; } = "";
    public bool IsDefault { get; init; }
    // Provider-managed local engine: the provider owns download/activation.
    public bool IsNativeProvider { get; init; }

    /// <summary>
    /// Pinned SHA-256 of the model file; null when no pin is known.
    /// </summary>
    public string? Sha256 { get; init; }

    /// <summary>
    /// Hidden fallback / speed-rescue candidates (Small EN/ML): kept in the catalog
    /// but never shown in the picker.
    /// </summary>
    public bool IsHiddenFallback { get; init; }

    /// <summary>
    /// Inference family for non-Whisper native engines (a .gguf), or ModelEngine.Whisper
    /// for ggml whisper files.
    /// </summary>
    public ModelEngine Engine { get; init; } = ModelEngine.Whisper;

    /// <summary>
    /// On-disk file name for non-Whisper engines (e.g. "parakeet-….gguf"); when null the
    /// file name is Name + ".bin".
    /// </summary>
    public string? FileName { get; init; }

    /// <summary>
    /// Visible in the picker for manual choice but never selected automatically.
    /// </summary>
    public bool IsOptIn { get; init; }

    /// <summary>
    /// Integer division truncates KB and MB; 574,041,195 bytes shows "547 MB", 1,624,555,275 shows
    /// "1.5 GB". Zero or negative size shows "System", for rows with no downloadable file.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "System";
        if (bytes < 1_048_576) return $"{bytes / 1024} KB";
        if (bytes < 1_073_741_824) return $"{bytes / 1_048_576} MB";
        return $"{bytes / 1_073_741_824.0:F1} GB";
    }
}
