using SelriLio.Models;

namespace SelriLio.Services;

/// <summary>
/// Where each pinned model file can be downloaded from, in the order to try them.
///
/// Whisper model files are also mirrored on our own download host, which is tried first;
/// a download that fails there falls through to Hugging Face rather than failing outright -
/// see ModelManager.TryDownloadFromAsync, which tries these in order and refuses any URL
/// that is not trusted here. Every file is still verified against its pinned SHA-256.
/// </summary>
public static class ModelSources
{
    /// <summary>Our CDN root. Files live directly in it, named as downloaded from upstream.</summary>
    public const string MirrorBaseUrl = "https://downloads.speech-mirror.example/windows/models/";

    /// <summary>
    /// URLs to try for <paramref name="model"/>, best first. The pinned Hugging Face URL is
    /// always the last resort, so a mirror outage degrades to the old behaviour rather than
    /// to a failed download.
    /// </summary>
    public static IReadOnlyList<string> For(WhisperModel model)
    {
        var urls = new List<string>();

        // The mirror uses the upstream file name, so the last path segment of the pinned URL is
        // reused as is.
        var fileName = Path.GetFileName(new Uri(model.DownloadUrl).AbsolutePath);
        // The mirror holds whisper.cpp weights only; other engines go straight to
        // their pinned URL.
        if (IsMirrored(model) && !string.IsNullOrEmpty(fileName))
            urls.Add(MirrorBaseUrl + fileName);

        // The pinned URL is always added last, even when the mirror entry is skipped.
        urls.Add(model.DownloadUrl);
        return urls;
    }

    /// <summary>True when the mirror is expected to carry this file.</summary>
    public static bool IsMirrored(WhisperModel model) => model.Engine == ModelEngine.Whisper;

    /// <summary>
    /// Only ours and Hugging Face, over TLS. ModelManager refuses any other URL, so a bad
    /// URL cannot point the app at an arbitrary server pretending the bytes are a model.
    /// </summary>
    public static bool IsTrusted(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps
           && TrustedModelHosts.Any(h => uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Exact host match, so subdomains of these hosts are not trusted.
    /// </summary>
    private static readonly string[] TrustedModelHosts =
        { "downloads.speech-mirror.example", "huggingface.co" };
}
