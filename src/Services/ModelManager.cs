using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using SelriLio.Models;
using Serilog;

namespace SelriLio.Services;

/// <summary>
/// Downloads, tracks, and manages whisper model files.
/// </summary>
public sealed partial class ModelManager : ObservableObject
{
    /// <summary>
    /// One shared client for the process, so pooled connections are reused across downloads instead
    /// of exhausting sockets.
    /// </summary>
    private static readonly HttpClient HttpClient = BuildHttpClient();

    private static HttpClient BuildHttpClient()
    {
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10), // recycle stale conns but keep reuse
            ConnectTimeout = TimeSpan.FromSeconds(20),             // fail fast on unresponsive servers
        };
        // Model downloads can legitimately run minutes on slow links — never cap the
        // whole request. The 20 s ConnectTimeout above still fails fast when a server
        // is genuinely unresponsive.
        return new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    private CancellationTokenSource? _downloadCts;

    [ObservableProperty]
    private string _selectedModelName;

    [ObservableProperty]
    private double _downloadProgress;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private string? _downloadingModelName;

    public ModelManager()
    {
        Directory.CreateDirectory(ModelsDirectory);
        // The default is picked before the scan, so the first RefreshDownloadedStatus already sees
        // a selected name; it is not checked for being downloaded here.
        _selectedModelName = SelectBestDefaultModel();
        RefreshDownloadedStatus();
    }

    /// <summary>
    /// Picks the best-ranked downloadable default candidate for this machine, falling back
    /// to the predefined default when none of the candidates is downloadable.
    /// </summary>
    private static string SelectBestDefaultModel()
    {
        // A candidate missing from the rankings is skipped rather than ranked, so an unranked
        // model never becomes the default.
        var rankings = SystemCapabilities.Rankings(PredefinedModels.DefaultCandidates);
        var best = PredefinedModels.DefaultCandidates
            .Where(m => rankings.TryGetValue(m.Name, out var r) && r.IsDownloadable)
            .OrderBy(m => rankings[m.Name].Rank)
            .FirstOrDefault();
        return best?.Name ?? PredefinedModels.Default.Name;
    }

    public static string ModelsDirectory => DataPaths.Models;

    /// <summary>
    /// SPDX license texts next to Parakeet model files. The NVIDIA Open Model License permits
    /// redistribution only while the licence text is disclosed, so this ships it along (the
    /// files are bundled in the installer too; this covers models downloaded later).
    /// </summary>
    internal static readonly string[] ParakeetLicenseFiles =
        { "nvidia-open-model-license.txt", "NOTICE-parakeet.txt" };

    /// <summary>
    /// Scans the models folder (and the legacy pre-rebrand folder, via GetModelPath) to
    /// update IsDownloaded and LocalPath for all file-based models.
    /// </summary>
    public void RefreshDownloadedStatus()
    {
        foreach (var model in PredefinedModels.All)
        {
            // Native providers (Windows dictation) have no file on disk, so their
            // availability is checked by the provider itself - leave them alone here.
            if (model.IsNativeProvider)
                continue;

            var path = GetModelPath(model.Name);
            if (!File.Exists(path))
            {
                model.IsDownloaded = false;
                model.LocalPath = null;
                continue;
            }

            // File-size sanity check: a truncated/corrupt model file can still exist on disk.
            // If size differs from expected by >5%, treat as not downloaded.
            var fileInfo = new FileInfo(path);
            long actualBytes = fileInfo.Length;
            // A positive SizeBytes gets the 5% band; zero or less falls back to the 1 MB floor
            // below.
            if (model.SizeBytes > 0)
            {
                // Relative difference from the expected size, e.g. expected 100 MB and 94 MB on
                // disk gives 0.06, which is over the limit and marks the file as not downloaded.
                double ratio = (double)Math.Abs(actualBytes - model.SizeBytes) / model.SizeBytes;
                if (ratio > 0.05)
                {
                    Log.Warning(
                        "Model {Name} file size mismatch: expected ~{Expected} bytes, got {Actual} bytes ({DiffPct:F1}% off) — marking as not downloaded",
                        model.Name, model.SizeBytes, actualBytes, ratio * 100);
                    model.IsDownloaded = false;
                    model.LocalPath = null;
                    continue;
                }
            }
            else if (actualBytes < 1_000_000)
            {
                // File exists but is less than 1 MB — clearly not a valid model
                Log.Warning("Model file {Name} is too small ({Bytes} bytes) — treating as corrupt/incomplete",
                    model.Name, actualBytes);
                model.IsDownloaded = false;
                model.LocalPath = null;
                continue;
            }

            // Only files that pass the size checks reach this point, so LocalPath is set only for
            // plausible models.
            model.IsDownloaded = true;
            model.LocalPath = path;

            // Restores the licence files if they were removed while the model stayed, so every
            // scan keeps them next to the weights.
            if (model.Engine == ModelEngine.Parakeet &&
                ParakeetLicenseFiles.Any(f => !File.Exists(Path.Combine(ModelsDirectory, f))))
                WriteModelLicenseFiles(model);
        }
    }

    /// <summary>
    /// Gets the full path for a model file, resolving a pre-rebrand file from its
    /// legacy data folder when the current folder doesn't have one. Missing everywhere -> the
    /// current-folder path, so the download destination is unchanged.
    /// </summary>
    public static string GetModelPath(string modelName)
    {
        return DataPaths.ResolveModelFile(
            ModelsDirectory, DataPaths.LegacyModelsFallback,
            PredefinedModels.FileNameFor(modelName), File.Exists);
    }

    /// <summary>
    /// The transcription language currently in effect, for offering and selecting models.
    /// Null (the default) is treated as "supports everything", which keeps standalone and
    /// in-service uses unchanged; the app wires this to its settings.
    /// </summary>
    public Func<string?>? LanguageProvider { get; set; }

    /// <summary>True when the model can transcribe the current language.</summary>
    public bool SupportsCurrentLanguage(WhisperModel model)
        => PredefinedModels.SupportsLanguage(model, LanguageProvider?.Invoke());

    /// <summary>
    /// Writes the NVIDIA Open Model License + NOTICE next to a Parakeet model file (their
    /// redistribution condition is that the notice travels with the weights). Overwriting on
    /// re-download is fine. Never fails the calling flow: a missing source file just logs.
    /// </summary>
    private static void WriteModelLicenseFiles(WhisperModel model)
    {
        // Guard repeated here so callers can pass any model; only Parakeet models get the files.
        if (model.Engine != ModelEngine.Parakeet)
            return;

        foreach (var file in ParakeetLicenseFiles)
        {
            try
            {
                var source = Path.Combine(AppContext.BaseDirectory, "Assets", "licenses", file);
                var dest = Path.Combine(ModelsDirectory, file);
                if (File.Exists(source))
                    File.Copy(source, dest, overwrite: true);
                else
                    Log.Warning("License file missing from the app folder: {File}", source);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not write {File} next to the model", file);
            }
        }
    }

    private static void DeleteModelLicenseFiles(WhisperModel model)
    {
        if (model.Engine != ModelEngine.Parakeet)
            return;

        foreach (var file in ParakeetLicenseFiles)
        {
            // The licence files are shared across Parakeet models, so deleting one Parakeet model
            // removes them for any other installed one until the next refresh rewrites them.
            try { File.Delete(Path.Combine(ModelsDirectory, file)); }
            catch (Exception ex) { Log.Debug(ex, "Could not delete {File}", file); }
        }
    }

    /// <summary>
    /// Returns the currently selected model if it is downloaded (or a native provider), otherwise null.
    /// </summary>
    public WhisperModel? GetSelectedModel()
    {
        var selected = PredefinedModels.FindByName(SelectedModelName);
        if (selected is null)
            return null;

        // Native providers are always "selectable" - their availability is checked
        // by the provider when transcription is asked for.
        if (selected.IsNativeProvider)
            return selected;

        // A known but not downloaded file model yields null, so callers must handle "selected but
        // unusable".
        return selected.IsDownloaded ? selected : null;
    }

    /// <summary>
    /// Downloads a model file from its sources (mirror first, then Hugging Face) with progress reporting.
    /// Downloads to a temp file first, then moves it to the final path to prevent corrupt files on crash.
    /// </summary>
    /// <param name="model">The model to download.</param>
    /// <param name="progress">Optional progress callback (0.0 to 1.0).</param>
    /// <returns>True if the download succeeded, false if cancelled or failed.</returns>
    public async Task<bool> DownloadModelAsync(WhisperModel model, IProgress<double>? progress = null)
    {
        if (model.IsDownloaded)
        {
            Log.Information("Model {Name} already downloaded", model.Name);
            return true;
        }

        // Only one download at a time, because _downloadCts and the progress properties are single
        // slots.
        if (IsDownloading)
        {
            Log.Warning("Download already in progress for {Name}", DownloadingModelName);
            return false;
        }

        // Refuse to download a model without a hash — an unverifiable model file is
        // blocked before any network/disk activity.
        if (string.IsNullOrEmpty(model.Sha256))
        {
            Log.Error("Model {Name} has no SHA-256 hash configured — download blocked for safety", model.Name);
            return false;
        }

        // State is set before any await, so a second call arriving during this download sees
        // IsDownloading and is refused.
        IsDownloading = true;
        DownloadingModelName = model.Name;
        DownloadProgress = 0.0;
        _downloadCts = new CancellationTokenSource();

        var destPath = GetModelPath(model.Name);

        // Cleanup stale temp files from interrupted downloads
        CleanupStaleTempFiles(destPath);

        try
        {
            // Sources are tried in order; the first verified success wins and the later sources
            // are not contacted.
            foreach (var url in ModelSources.For(model))
            {
                if (await TryDownloadFromAsync(model, url, destPath, progress, _downloadCts.Token))
                    return true;

                Log.Warning("Model {Name} could not be downloaded from {Url} - trying the next source",
                    model.Name, url);
            }

            Log.Error("Model {Name} could not be downloaded from any source", model.Name);
            return false;
        }
        catch (OperationCanceledException)
        {
            Log.Information("Download cancelled: {Name}", model.Name);
            return false;
        }
        finally
        {
            // Always reset, including after cancellation or an unexpected exception, so a later
            // download is not blocked.
            IsDownloading = false;
            DownloadingModelName = null;
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    /// <summary>
    /// Downloads, verifies (length, minimum size, SHA-256) and installs a model from one
    /// specific URL. Returns false on any failure so the caller can try the next source;
    /// a cancellation is rethrown.
    /// </summary>
    private async Task<bool> TryDownloadFromAsync(
        WhisperModel model,
        string url,
        string destPath,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // Models are only ever fetched from our mirror or Hugging Face.
        // Anything else is refused before a socket is opened.
        if (!ModelSources.IsTrusted(url))
        {
            Log.Error("Refusing model download from untrusted URL: {Url}", url);
            return false;
        }

        // A unique temp name per attempt keeps each failed source's partial file apart from the
        // next, and it still matches the ".*.tmp" cleanup pattern.
        var tempPath = destPath + $".{Guid.NewGuid():N}.tmp";
        try
        {
            Log.Information("Starting download: {Name} from {Url}", model.Name, url);
            // ResponseHeadersRead streams the body instead of buffering a multi-hundred-MB model
            // in memory.
            using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // Without Content-Length the configured size estimates progress; if both are zero,
            // progress stays at 0.
            var totalBytes = response.Content.Headers.ContentLength ?? model.SizeBytes;
            long downloadedBytes = 0;
            var lastProgressUpdate = DateTime.MinValue;
            double lastProgressValue = 0;

            DownloadProgress = 0;

            await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
            await using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write,
                FileShare.None, bufferSize: 81920))
            {
                var buffer = new byte[81920];
                int bytesRead;

                while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    downloadedBytes += bytesRead;

                    var currentProgress = totalBytes > 0 ? (double)downloadedBytes / totalBytes : 0;

                    // Throttle UI updates: only when >= 0.5s elapsed AND >= 1% progress change
                    var now = DateTime.UtcNow;
                    // Both conditions must hold; e.g. 0.6 s after the last update but only 0.4%
                    // further on, no update is sent.
                    if ((now - lastProgressUpdate).TotalSeconds >= 0.5 &&
                        Math.Abs(currentProgress - lastProgressValue) >= 0.01)
                    {
                        DownloadProgress = Math.Round(currentProgress, 2);
                        progress?.Report(DownloadProgress);
                        lastProgressUpdate = now;
                        lastProgressValue = currentProgress;
                    }
                }

                // The file stream is closed by the end of this block, so the length check and
                // hashing below see the complete file and no open writer.
                await fileStream.FlushAsync(ct);
            }

            // Only checked when the server sent a length; without one, the hash check below still
            // catches truncation.
            if (response.Content.Headers.ContentLength is long expectedBytes &&
                new FileInfo(tempPath).Length != expectedBytes)
            {
                // The file on disk must match the length the server announced.
                Log.Error("Model {Name} download truncated: expected {Expected} bytes, got {Actual}",
                    model.Name, expectedBytes, new FileInfo(tempPath).Length);
                return false;
            }

            // Verify file size on disk
            var tempInfo = new FileInfo(tempPath);
            // Same 1 MB floor as RefreshDownloadedStatus, so a file accepted here is not rejected
            // on the next scan for size alone.
            if (tempInfo.Length < 1_000_000)
            {
                Log.Error("Downloaded file too small ({Bytes} bytes), expected model > {Min} bytes",
                    tempInfo.Length, 1_000_000L);
                return false;
            }

            // Compute SHA-256
            var sha256Hex = await ComputeSha256Async(tempPath);

            // The comparison ignores case, so a pinned hash in upper or lower case both match the
            // lowercase hex computed here.
            if (!string.Equals(sha256Hex, model.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Log.Error("SHA-256 mismatch for {Name} from {Url}: expected {Expected}, got {Actual}",
                    model.Name, url, model.Sha256, sha256Hex);
                return false;
            }

            Log.Information("SHA-256 verified for {Name}", model.Name);

            // Move to final location (with retry for locked files)
            await MoveFileWithRetryAsync(tempPath, destPath);

            model.IsDownloaded = true;
            model.LocalPath = destPath;
            DownloadProgress = 1.0;
            // Runs after the model is marked downloaded; failures inside only log, so a missing
            // licence file never turns success into failure.
            WriteModelLicenseFiles(model);
            Log.Information("Download complete: {Name} ({Bytes} bytes) from {Url}",
                model.Name, downloadedBytes, url);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // Rethrow so the outer handler logs "Download cancelled" instead of trying the next URL.
        }
        catch (Exception ex) // system-boundary: an unreachable mirror must fail over, not fail the download.
        {
            Log.Warning(ex, "Download attempt failed: {Name} from {Url}", model.Name, url);
            return false;
        }
        finally
        {
            // Clean up temp file on failure/cancel
            CleanupTempFile(tempPath);
        }
    }

    /// <summary>
    /// Cancels an in-progress download.
    /// </summary>
    public void CancelDownload()
    {
        if (!IsDownloading)
            return;

        Log.Information("Cancelling download of {Name}", DownloadingModelName);
        // Only signals the token; the download loop observes it, and the outer finally disposes
        // the source.
        _downloadCts?.Cancel();
    }

    /// <summary>
    /// Deletes a downloaded model file from disk.
    /// </summary>
    public bool DeleteModel(WhisperModel model)
    {
        // A model whose file is gone but still flagged needs a RefreshDownloadedStatus first; this
        // only trusts the flags.
        if (!model.IsDownloaded || model.LocalPath is null)
            return false;

        try
        {
            File.Delete(model.LocalPath);
            // Licence files go only after the model file deleted successfully; if File.Delete
            // throws, the model stays marked as downloaded.
            DeleteModelLicenseFiles(model);
            model.IsDownloaded = false;
            model.LocalPath = null;
            Log.Information("Deleted model: {Name}", model.Name);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to delete model: {Name}", model.Name);
            return false;
        }
    }

    /// <summary>
    /// Fires after the selected model actually changes (not when the same model is chosen
    /// again) so language constraints can be re-applied in one place instead of at every
    /// UI code path that picks a model.
    /// </summary>
    public event Action<string>? SelectedModelChanged;

    /// <summary>
    /// Sets the selected model by name. Returns false if the model is unknown, not downloaded,
    /// not user-selectable, or cannot transcribe the current language.
    /// </summary>
    public bool SelectModel(string modelName)
    {
        var model = PredefinedModels.FindByName(modelName);
        if (model is null)
        {
            Log.Warning("Model not found: {Name}", modelName);
            return false;
        }

        // Native providers are always selectable; files must be downloaded.
        if (!model.IsDownloaded && !model.IsNativeProvider)
        {
            Log.Warning("Model not downloaded: {Name}", modelName);
            return false;
        }

        // Checked after the download check, so a retired model that is not downloaded is logged as
        // "not downloaded".
        if (!PredefinedModels.IsUserSelectable(model))
        {
            Log.Warning("Model is retired and cannot be selected: {Name}", modelName);
            return false;
        }

        // Models that cannot transcribe the current language are refused.
        if (!SupportsCurrentLanguage(model))
        {
            Log.Warning("Model {Name} is English only and the language is set to {Lang} - not selecting it",
                modelName, LanguageProvider?.Invoke());
            return false;
        }

        // Computed before the assignment so re-selecting the current model logs but does not raise
        // SelectedModelChanged.
        var changed = SelectedModelName != modelName;
        SelectedModelName = modelName;
        Log.Information("Selected model: {Name}", modelName);
        if (changed)
        {
            // A throwing subscriber is logged and ignored, so selection still returns true.
            try { SelectedModelChanged?.Invoke(modelName); }
            catch (Exception ex) { Log.Warning(ex, "SelectedModelChanged subscriber threw"); }
        }
        return true;
    }

    private static async Task<string> ComputeSha256Async(string filePath)
    {
        using var sha256 = SHA256.Create();
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
            FileShare.Read, bufferSize: 81920, useAsync: true);
        var hashBytes = await sha256.ComputeHashAsync(stream);
        // Lowercase hex keeps logged hashes in one consistent form.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    private static void CleanupTempFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Non-critical cleanup failure
        }
    }

    /// <summary>
    /// Removes stale {model}.*.tmp files left behind by interrupted downloads.
    /// </summary>
    private static void CleanupStaleTempFiles(string destPath)
    {
        try
        {
            var dir = Path.GetDirectoryName(destPath);
            var baseName = Path.GetFileName(destPath); // e.g. "ggml-base.bin"

            if (dir is null)
                return;

            // E.g. "ggml-base.bin" gives "ggml-base.bin.*.tmp", which matches only this model's
            // temp files, not other models'.
            var pattern = baseName + ".*.tmp";
            foreach (var staleFile in Directory.GetFiles(dir, pattern))
            {
                try
                {
                    File.Delete(staleFile);
                    Log.Debug("Cleaned up stale temp file: {File}", staleFile);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Could not delete stale temp file: {File}", staleFile);
                }
            }
        }
        catch
        {
            // Ignore cleanup errors
        }
    }

    /// <summary>
    /// Moves a file with retry logic to handle antivirus scanner locks and similar transient
    /// issues. Only actual IOException instances are retried — unrelated bugs (ArgumentException,
    /// UnauthorizedAccessException, etc.) should surface immediately.
    /// </summary>
    private static async Task MoveFileWithRetryAsync(string source, string dest, int maxRetries = 3)
    {
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                // Delete destination first in case it exists (from partial or previous download)
                if (File.Exists(dest))
                    File.Delete(dest);

                File.Move(source, dest);
                return;
            }
            catch (IOException) when (attempt < maxRetries - 1)
            {
                // File may still be locked by AV scanner - wait and retry
                Log.Debug("File.Move retry {Attempt}/{Max} — waiting for lock release", attempt + 1, maxRetries);
                // Linear back-off: 500 ms after the first failure, 1000 ms after the second; the
                // third failure is rethrown.
                await Task.Delay(500 * (attempt + 1));
            }
            catch (IOException ex)
            {
                // Exhausted retries — rethrow the IOException after logging.
                // The model download succeeded; only the install step hit OS-level contention,
                // usually an antivirus scanner briefly locking the freshly-downloaded file.
                Log.Error(ex,
                    "File.Move failed after {Max} attempts moving {Source} -> {Dest}. " +
                    "An antivirus scanner may be locking the file. The download succeeded; " +
                    "retrying the install (not the download) usually resolves it.",
                    maxRetries, source, dest);
                throw;
            }
        }
    }

    /// <summary>
    /// Gets the total disk usage of all downloaded model files (.bin whisper.cpp AND
    /// .gguf Parakeet) in bytes.
    /// </summary>
    public long GetTotalDiskUsage()
    {
        if (!Directory.Exists(ModelsDirectory))
            return 0;

        // Count both extensions so the readout reflects all downloaded files.
        var dirInfo = new DirectoryInfo(ModelsDirectory);
        // Only these two extensions count; temp files and licence texts are excluded.
        return dirInfo.EnumerateFiles("*.bin").Sum(f => f.Length)
             + dirInfo.EnumerateFiles("*.gguf").Sum(f => f.Length);
    }
}
