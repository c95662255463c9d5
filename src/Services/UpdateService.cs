/*
 * Checks a web release feed for a newer version of the installed app with Velopack, downloads it,
 * and lets the caller apply it at once or after this process exits. CheckForUpdatesAsync funnels
 * startup, timer and user calls into one shared in-flight task under a lock. CheckCoreAsync
 * creates the UpdateManager lazily and, after a finished download, stores the UpdateInfo, sets
 * PendingVersion and raises UpdateReady. ScheduleSilentApplyOnExit and ApplyAndRestart read that
 * stored manager and update, so before a download they return false or log a warning. All HTTP
 * goes through the nested downloader, which shares one HttpClient and applies per-call timeouts
 * through linked cancellation tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Velopack;
using Velopack.Sources;

namespace SelriLio.Services
{
    public sealed class UpdateService
    {
        private const string UpdateUrl = "https://downloads.example/windows";
        private const int CheckDelaySeconds = 5;
        /// <summary>
        /// Guards only the read and replacement of _inFlight, so two simultaneous callers cannot
        /// both see no running check and start two downloads.
        /// </summary>
        private readonly object _checkGate = new();
        private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(2);

        private UpdateManager? _mgr;
        private UpdateInfo? _downloadedUpdate;
        /// <summary>
        /// Holds the most recently started check; once it completes, the next call replaces it with
        /// a fresh check instead of returning the old result.
        /// </summary>
        private Task<UpdateCheckResult>? _inFlight;
        private System.Threading.Timer? _recheckTimer;

        public event Action<string>? UpdateReady;

        public string? PendingVersion { get; private set; }

        /// <summary>
        /// Adds a background re-check after the startup one, so a session that stays open
        /// for days eventually learns about releases shipped after launch. Roughly one
        /// request per interval. A failed check is logged and retried on the next tick.
        /// </summary>
        public void StartPeriodicChecks()
        {
            // Calling this again does nothing; the field holds the one timer, whose first tick
            // comes after one interval, not immediately.
            if (_recheckTimer != null) return;
            // The callback discards the task; CheckCoreAsync turns manager exceptions into a
            // Failed result, and timer-driven checks still wait the startup delay.
            _recheckTimer = new System.Threading.Timer(
                _ => _ = CheckForUpdatesAsync(),
                null,
                RecheckInterval,
                RecheckInterval);
        }

        /// <summary>
        /// Checks for updates and returns what happened. Safe to call concurrently: while
        /// a check is in flight, callers join it instead of starting another download.
        /// </summary>
        public Task<UpdateCheckResult> CheckForUpdatesAsync(bool userInitiated = false)
        {
            lock (_checkGate)
            {
                // A caller joining a running check gets that check's result, including its delay,
                // even if this call was user-initiated.
                if (_inFlight is { IsCompleted: false })
                    return _inFlight;

                _inFlight = CheckCoreAsync(userInitiated);
                return _inFlight;
            }
        }

        /// <summary>
        /// Exceptions from the manager or download are caught and become a Failed result, so
        /// callers awaiting this task see an outcome rather than an exception.
        /// </summary>
        private async Task<UpdateCheckResult> CheckCoreAsync(bool userInitiated)
        {
            // A small delay at app startup so updates do not compete with settings and model load
            if (!userInitiated)
                await Task.Delay(TimeSpan.FromSeconds(CheckDelaySeconds));

            try
            {
                // A UserAgentDownloader rather than the library's default downloader,
                // so every request carries the app's User-Agent
                _mgr ??= new UpdateManager(new SimpleWebSource(UpdateUrl, new UserAgentDownloader()));
                // False when the process was not launched from a Velopack install, so no network
                // request is made; the created manager is kept for later calls.
                if (!_mgr.IsInstalled)
                {
                    Log.Debug("UpdateService: not running from Velopack install - skipping update check");
                    return new UpdateCheckResult(UpdateCheckOutcome.NotInstalled);
                }

                var update = await _mgr.CheckForUpdatesAsync();
                // Null means the feed lists no release newer than the running one.
                if (update == null)
                {
                    Log.Information("UpdateService: app is up to date");
                    return new UpdateCheckResult(UpdateCheckOutcome.UpToDate);
                }

                Log.Information("UpdateService: new version {Version} available, downloading...", update.TargetFullRelease.Version);
                await _mgr.DownloadUpdatesAsync(update);
                // Stored only after the download finishes, so the apply methods never see a
                // partial update; a failed download leaves the earlier value in place.
                _downloadedUpdate = update;

                Log.Information("UpdateService: download complete, ready to apply");
                PendingVersion = update.TargetFullRelease.Version.ToString();
                // Handlers run on whichever thread finishes the check, which for timer-driven
                // checks is a thread-pool thread rather than the UI thread.
                UpdateReady?.Invoke(PendingVersion);
                return new UpdateCheckResult(UpdateCheckOutcome.UpdateReady, PendingVersion);
            }
            catch (Exception ex)
            {
                // Update failures are non-fatal - the user can always update manually
                Log.Warning(ex, "UpdateService: update check failed (non-fatal)");
                return new UpdateCheckResult(UpdateCheckOutcome.Failed);
            }
        }

        /// <summary>
        /// Schedules the downloaded update to be applied silently once this process exits,
        /// restarting the app minimized afterwards
        /// </summary>
        public bool ScheduleSilentApplyOnExit()
        {
            // Returns false until a check has downloaded an update.
            if (_mgr == null || _downloadedUpdate == null) return false;
            try
            {
                // The restart arguments are passed to the relaunched app so it starts minimized.
                _mgr.WaitExitThenApplyUpdates(
                    _downloadedUpdate.TargetFullRelease,
                    silent: true,
                    restart: true,
                    restartArgs: new[] { "--minimized" });
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "UpdateService: could not schedule the silent update");
                return false;
            }
        }

        public void ApplyAndRestart()
        {
            try
            {
                if (_mgr == null || _downloadedUpdate == null)
                {
                    Log.Warning("UpdateService: no downloaded update available to apply");
                    return;
                }
                _mgr.ApplyUpdatesAndRestart(_downloadedUpdate);
            }
            catch (Exception ex)
            {
                // Failures are logged, not rethrown, so the current process keeps running on the
                // old version.
                Log.Error(ex, "UpdateService: failed to apply update");
            }
        }

        /// <summary>
        /// File downloader that sends the app's User-Agent on every download path,
        /// including the releases feed
        /// </summary>
        private sealed class UserAgentDownloader : IFileDownloader
        {
            private static HttpClient CreateClient()
            {
                var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
                // The client-wide timeout is disabled so it cannot cut off a long download; each
                // call instead gets its own CancellationTokenSource from TimeoutCts.
                client.Timeout = Timeout.InfiniteTimeSpan; // per-request cancellation applies
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", AppVersionInfo.UserAgent);
                return client;
            }

            /// <summary>
            /// One static client serves every download made through this class.
            /// </summary>
            private static readonly HttpClient Client = CreateClient();

            private static HttpRequestMessage Request(string url, IDictionary<string, string>? headers)
            {
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (headers != null)
                    foreach (var (k, v) in headers)
                        req.Headers.TryAddWithoutValidation(k, v);
                return req;
            }

            /// <summary>
            /// A timeout of zero or less leaves only the outer token; 30 cancels the request after
            /// thirty minutes or when the outer token fires, whichever comes first.
            /// </summary>
            private static CancellationTokenSource TimeoutCts(double timeoutMinutes, CancellationToken outer)
            {
                var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
                if (timeoutMinutes > 0)
                    cts.CancelAfter(TimeSpan.FromMinutes(timeoutMinutes));
                return cts;
            }

            public async Task DownloadFile(string url, string targetFile, Action<int>? progress,
                IDictionary<string, string>? headers, double timeout, CancellationToken cancelToken)
            {
                using var cts = TimeoutCts(timeout, cancelToken);
                using var req = Request(url, headers);
                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // rather than buffered in memory.
                using var resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                resp.EnsureSuccessStatusCode();

                // -1 when the server sends no Content-Length; then no intermediate progress is
                // reported, only the final 100.
                var total = resp.Content.Headers.ContentLength ?? -1L;
                await using var src = await resp.Content.ReadAsStreamAsync(cts.Token);
                await using var dst = File.Create(targetFile);

                var buffer = new byte[81920];
                long done = 0;
                int lastPct = -1;
                int read;
                while ((read = await src.ReadAsync(buffer, cts.Token)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                    done += read;
                    if (total > 0)
                    {
                        // The long product avoids overflow for large files; 40,960 of 81,920 bytes
                        // gives 50, and a value is reported only when it changes.
                        var pct = (int)(done * 100 / total);
                        if (pct != lastPct)
                        {
                            lastPct = pct;
                            progress?.Invoke(pct);
                        }
                    }
                }
                // Always reported at the end, even when the length was unknown or 100 was already
                // sent.
                progress?.Invoke(100);
            }

            public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers, double timeout)
            {
                // These calls take no caller token, so only the timeout can cancel them.
                using var cts = TimeoutCts(timeout, CancellationToken.None);
                using var req = Request(url, headers);
                // The default completion option buffers the whole body before returning.
                using var resp = await Client.SendAsync(req, cts.Token);
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsByteArrayAsync(cts.Token);
            }

            public async Task<string> DownloadString(string url, IDictionary<string, string>? headers, double timeout)
            {
                using var cts = TimeoutCts(timeout, CancellationToken.None);
                using var req = Request(url, headers);
                using var resp = await Client.SendAsync(req, cts.Token);
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsStringAsync(cts.Token);
            }
        }
    }
}
