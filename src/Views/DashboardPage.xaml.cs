/*
 * Runs the dashboard page for recording and transcription, once the host calls Initialize with the
 * shared AppState, the DataStore and optional settings. After that, a 30 fps dispatcher timer
 * polls recorder levels, runs the AppState hotkey check, animates a 17-bar waveform and updates
 * the recording clock. AppState property changes are moved onto the UI thread, where they restyle
 * the record controls, show errors, refresh the stats and the last-transcription card, and may
 * trigger milestone confetti. Loaded starts the timer and subscribes to AppState once, Unloaded
 * only stops the timer, and Teardown stops it and unsubscribes. If Loaded fires before Initialize,
 * neither the timer nor the subscription starts until the next Loaded.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using SelriLio.Data;
using SelriLio.Models;
using SelriLio.State;
using SelriLio.Services;
using Serilog;
using System.ComponentModel;

namespace SelriLio.Views;

public sealed partial class DashboardPage : Page
{
    /// <summary>
    /// Null until Initialize runs, so every handler that touches it checks for null first.
    /// </summary>
    private AppState? _appState;
    private DataStore? _dataStore;
    /// <summary>
    /// Created in Initialize but not started there; Loaded starts it, and Unloaded and Teardown
    /// stop it.
    /// </summary>
    private DispatcherQueueTimer? _uiTimer;
    /// <summary>
    /// Seventeen bars 4 px wide with 3 px gaps span 17 * 7 - 3 = 116 px; heights range from 4 px up
    /// to 4 + 40 = 44 px in AnimateWaveform.
    /// </summary>
    private const int WaveformBarCount = 17;
    private const double BarWidth = 4;
    private const double BarSpacing = 3;
    private const double BarMinHeight = 4;
    private const double BarMaxHeight = 44;
    /// <summary>
    /// Animation clock in seconds that drives the sine phases; it grows by a fixed 1/30 on every
    /// tick.
    /// </summary>
    private double _waveformTime;
    private bool _waveformInitialized;
    private SettingsService? _settings;
    /// <summary>
    /// Loaded can fire each time the page re-enters the tree, so this flag keeps the
    /// PropertyChanged handler from being attached twice.
    /// </summary>
    private bool _propertyChangedSubscribed;
    /// <summary>
    /// Set while LoadMicLevel writes the slider, so the ValueChanged handler does not push that
    /// same value back to the device.
    /// </summary>
    private bool _micLevelLoading;
    /// <summary>
    /// Highest milestone already celebrated by this page instance; it starts at 0, so a fresh page
    /// celebrates the highest milestone already reached on the next transcription.
    /// </summary>
    private int _lastCelebratedMilestone;
    private readonly Rectangle[] _waveformBars = new Rectangle[WaveformBarCount];

    public DashboardPage()
    {
        InitializeComponent();
        // Timer start and event subscription wait for Loaded, because Initialize may run before
        // the page is in the tree.
        Loaded += OnPageLoaded;
        Unloaded += OnPageUnloaded;
    }

    /// <summary>
    /// The fields are set before UpdateParakeetOffer, which closes the offer bar while _settings or
    /// _appState is null; settings may be omitted, and then the offer never shows.
    /// </summary>
    public void Initialize(AppState appState, DataStore dataStore, SettingsService? settings = null)
    {
        _appState = appState;
        _dataStore = dataStore;
        _settings = settings;

        UpdateParakeetOffer();

        // Start UI refresh timer (30fps)
        _uiTimer = DispatcherQueue.CreateTimer();
        // 1000 / 30 gives an interval of about 33.3 ms.
        _uiTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / 30);
        _uiTimer.Tick += OnUiTimerTick;

        // The bars must exist before the first tick, because AnimateWaveform returns early until
        // _waveformInitialized is set.
        InitializeWaveformBars();
        RefreshStats();
        LoadMicLevel();
        UpdateTrialBanner();
        RefreshDashLastTranscription();

        // Set initial hero prompt with actual hotkey name
        if (string.IsNullOrEmpty(_appState.LastTranscription))
        {
            // A Custom hotkey is shown as its key combination only when a virtual-key code is set;
            // otherwise the enum's display name is used.
            var hk = _appState.HotkeyManager.PrimaryHotkey;
            var hkName = hk == HotkeyType.Custom && _appState.HotkeyManager.CustomVkCode != 0
                ? HotkeyTypeExtensions.ComboDisplayName(_appState.HotkeyManager.CustomVkCode, _appState.HotkeyManager.CustomModifiers)
                : hk.ToDisplayName();
            TranscriptionText.Text = $"Press {hkName} to start recording...";
        }
    }

    private void InitializeWaveformBars()
    {
        // Guards against adding a second set of bars if Initialize is called again.
        if (_waveformInitialized) return;

        // Horizontal positions are fixed here: with an unmeasured canvas the 300 px fallback gives
        // startX = 150 - 58 = 92, and later resizes do not move the bars.
        var totalWidth = WaveformBarCount * (BarWidth + BarSpacing) - BarSpacing;
        var startX = (WaveformCanvas.ActualWidth > 0 ? WaveformCanvas.ActualWidth : 300) / 2 - totalWidth / 2;

        for (int i = 0; i < WaveformBarCount; i++)
        {
            var bar = new Rectangle
            {
                Width = BarWidth,
                Height = BarMinHeight,
                RadiusX = 2,
                RadiusY = 2,
                Fill = new SolidColorBrush(Colors.Gray),
                Opacity = 0.3
            };

            Canvas.SetLeft(bar, startX + i * (BarWidth + BarSpacing));
            Canvas.SetTop(bar, 22); // vertically centered: (48 - 4) / 2 = 22
            WaveformCanvas.Children.Add(bar);
            _waveformBars[i] = bar;
        }

        _waveformInitialized = true;
    }

    /// <summary>
    /// Recomputes the offer only while the bar still has Informational severity, so a Success or
    /// Warning message left by the accept handler survives navigation back to the page.
    /// </summary>
    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        _uiTimer?.Start();
        if (ParakeetOfferBar.Severity == InfoBarSeverity.Informational) UpdateParakeetOffer();
        if (!_propertyChangedSubscribed && _appState != null)
        {
            _appState.PropertyChanged += OnAppStatePropertyChanged;
            _propertyChangedSubscribed = true;
        }
    }

    /// <summary>
    /// Only pauses the timer; the AppState subscription stays until Teardown.
    /// </summary>
    private void OnPageUnloaded(object sender, RoutedEventArgs e)
    {
        _uiTimer?.Stop();
    }

    /// <summary>
    /// Stops animation and detaches from AppState; the flag is cleared so a later Loaded can
    /// subscribe again.
    /// </summary>
    public void Teardown()
    {
        _uiTimer?.Stop();
        if (_propertyChangedSubscribed && _appState != null)
            _appState.PropertyChanged -= OnAppStatePropertyChanged;
        _propertyChangedSubscribed = false;
    }

    // MARK: - Parakeet rollout offer

    private void UpdateParakeetOffer()
    {
        // Without settings or state there is nothing to evaluate, so the bar is closed.
        if (_settings == null || _appState == null) { ParakeetOfferBar.IsOpen = false; return; }

        // The rollout rule decides from onboarding status, language, the current model, prior
        // dismissal and whether the native engine files are present.
        ParakeetOfferBar.IsOpen = ParakeetRollout.ShouldOfferToExistingUser(
            _settings.HasCompletedOnboarding,
            _settings.Language,
            _appState.ModelManager.SelectedModelName,
            _settings.ParakeetOfferDismissed,
            Services.Parakeet.ParakeetEngine.NativeFilesPresent());
    }

    /// <summary>
    /// Only the close button counts as a dismissal; other close reasons leave the flag unset, so
    /// the offer can return.
    /// </summary>
    private void OnParakeetOfferClosed(InfoBar sender, InfoBarClosedEventArgs args)
    {
        if (args.Reason == InfoBarCloseReason.CloseButton && _settings != null)
        {
            _settings.ParakeetOfferDismissed = true;
            Log.Information("Parakeet offer dismissed");
        }
    }

    /// <summary>
    /// The async void handler catches all exceptions itself, because an exception escaping here
    /// would not return to any caller.
    /// </summary>
    private async void OnParakeetOfferAccepted(object sender, RoutedEventArgs e)
    {
        if (_appState == null || _settings == null) return;
        var parakeet = ParakeetRollout.Parakeet;

        ParakeetOfferButton.IsEnabled = false;
        ParakeetOfferBar.IsClosable = false; // busy state — no escape while a download/select is in flight
        try
        {
            // Progress reports a fraction, e.g. 0.42 becomes "42%"; the update is queued onto the
            // dispatcher so the InfoBar is written on the UI thread.
            var progress = new Progress<double>(p => DispatcherQueue.TryEnqueue(() =>
                ParakeetOfferBar.Message = $"Downloading Parakeet (Fast)... {p * 100:F0}%"));
            // An already downloaded model skips the download and goes straight to selection.
            var ready = parakeet.IsDownloaded;
            if (!ready)
                ready = await _appState.ModelManager.DownloadModelAsync(parakeet, progress);

            // Selection is attempted only after a successful download, and a failed selection
            // falls into the same warning branch as a failed download.
            if (ready && _appState.ModelManager.SelectModel(parakeet.Name))
            {
                _settings.SelectedModelName = parakeet.Name;
                _settings.ParakeetOfferDismissed = true;
                Log.Information("Parakeet offer accepted - model selected");
                ParakeetOfferBar.Severity = InfoBarSeverity.Success;
                ParakeetOfferBar.Message = "Parakeet (Fast) is ready. Your next dictation uses it. You can switch back on the Models page.";
                // Removing the action button keeps the accept flow from being started again once
                // the model is in use.
                ParakeetOfferBar.ActionButton = null;
            }
            else
            {
                ParakeetOfferBar.Severity = InfoBarSeverity.Warning;
                ParakeetOfferBar.Message = "The download didn't finish. You're still on Whisper. Try again, or use the Models page.";
                // Re-enabled so the user can try the offer again.
                ParakeetOfferButton.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Parakeet offer: download/select failed");
            ParakeetOfferBar.Severity = InfoBarSeverity.Warning;
            ParakeetOfferBar.Message = "The download didn't finish. You're still on Whisper. Try again, or use the Models page.";
            ParakeetOfferButton.IsEnabled = true;
        }
        finally
        {
            ParakeetOfferBar.IsClosable = true; // restore dismissibility
        }
    }

    // MARK: - Trial Banner

    private void UpdateTrialBanner()
    {
        // Builds the trial banner from the license and trial singletons on each call; it runs once
        // from Initialize.
        var trial = TrialManager.Shared;
        var license = Services.LicenseManager.Shared;

        // Diagnostics: log the state the banner is computed from so a field log
        // shows exactly which branch hid it (IsActivated / expired / IsTrialActive).
        Log.Information("Trial banner check: IsActivated={Activated}, IsTrialActive={TrialActive}, DaysRemaining={Days}, TrialExpired={Expired}, TrialStart={Start}",
            license.IsActivated, trial.IsTrialActive, trial.DaysRemaining, trial.TrialExpired, trial.TrialStartDate);

        // An activated license hides the banner entirely, whatever the trial state.
        if (license.IsActivated)
        {
            TrialBanner.Visibility = Visibility.Collapsed;
            return;
        }

        // Always show so the Activate License button is reachable (even past expiry).
        TrialBanner.Visibility = Visibility.Visible;

        // The first and last branches produce the same text, e.g. 1 gives "1 day remaining in
        // trial" and 7 gives "7 days remaining in trial".
        if (trial.IsTrialActive)
        {
            var days = trial.DaysRemaining;
            TrialDaysText.Text = days == 1 ? "1 day remaining in trial" : $"{days} days remaining in trial";
        }
        else if (trial.TrialExpired)
        {
            TrialDaysText.Text = "Trial expired";
        }
        else
        {
            // Not activated and no trial started yet.
            var days = trial.DaysRemaining;
            TrialDaysText.Text = days == 1 ? "1 day remaining in trial" : $"{days} days remaining in trial";
        }
    }

    private void OnActivateLicenseClicked(object sender, RoutedEventArgs e)
    {
        // Frame is null when the page is not hosted in a Frame, and then the click does nothing.
        if (Frame != null)
            Frame.Navigate(typeof(LicenseActivationPage));
    }

    // MARK: - Stats

    public void RefreshStats()
    {
        // Totals come from the data store, so the figures include past sessions and not just the
        // current run.
        if (_dataStore == null) return;

        var stats = _dataStore.GetCumulativeStats();
        TotalWordsText.Text = stats.TotalWords.ToString("N0");
        var t = TimeSpan.FromSeconds(stats.TotalDurationSeconds);
        // Under an hour the display is minutes:seconds (125 s gives "2:05"); from an hour on it is
        // hours:minutes (3725 s gives "1:02").
        TotalTimeText.Text = t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:D2}" : $"{t.Minutes}:{t.Seconds:D2}";
        TotalRecordingsText.Text = stats.TotalTranscriptions.ToString();

        // Story banner
        if (stats.TotalWords > 0)
        {
            StoryBanner.Visibility = Visibility.Visible;
            BannerWordsText.Text = stats.TotalWords.ToString("N0");

            // Time saved
            if (stats.TimeSavedSeconds > 0)
            {
                var saved = TimeSpan.FromSeconds(stats.TimeSavedSeconds);
                // Units shrink with size: 4000 s gives "1h 6m", 90 s gives "1m 30s" and 45 s gives
                // "45s".
                if (saved.TotalHours >= 1)
                    BannerTimeSavedText.Text = $"{(int)saved.TotalHours}h {saved.Minutes}m saved vs typing";
                else if (saved.TotalMinutes >= 1)
                    BannerTimeSavedText.Text = $"{(int)saved.TotalMinutes}m {saved.Seconds}s saved vs typing";
                else
                    BannerTimeSavedText.Text = $"{saved.Seconds}s saved vs typing";
            }
            else
            {
                BannerTimeSavedText.Text = "";
            }

            // Speed multiplier
            BannerSpeedText.Text = stats.SpeedMultiplier >= 1.1
                ? $"{stats.SpeedMultiplier:F1}×"
                : "";
        }
        else
        {
            StoryBanner.Visibility = Visibility.Collapsed;
        }
    }

    // MARK: - State Machine

    private async void OnRecordClicked(object sender, RoutedEventArgs e)
    {
        // Any exception from toggling is shown in the error bar instead of escaping the async void
        // handler.
        if (_appState == null) return;
        try { await _appState.ToggleRecordAsync(); }
        catch (Exception ex)
        {
            // Showing the error can fail too, so that failure is caught and logged with the
            // original exception.
            try { ErrorInfoBar.Message = ex.Message; ErrorInfoBar.IsOpen = true; }
            catch { Log.Warning(ex, "Failed to display recording error"); }
        }
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        _appState?.CancelRecording();
    }

    /// <summary>
    /// AppState may raise PropertyChanged off the UI thread, so the handler queues the work onto
    /// the dispatcher; the queued code reads AppState's values when it runs, not when the event
    /// fired.
    /// </summary>
    private void OnAppStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            switch (e.PropertyName)
            {
                // The Transcribing status text depends on IsLoadingModel, so a change to either
                // property re-renders the state visuals.
                case nameof(AppState.CurrentState):
                case nameof(AppState.IsLoadingModel):
                    UpdateStateUI();
                    break;
                case nameof(AppState.LastError):
                    // A null or empty error closes the bar, so clearing LastError also hides a
                    // message still on screen.
                    var err = _appState?.LastError ?? "";
                    if (!string.IsNullOrEmpty(err))
                    {
                        ErrorInfoBar.Message = err;
                        ErrorInfoBar.IsOpen = true;
                    }
                    else
                        ErrorInfoBar.IsOpen = false;
                    break;
                case nameof(AppState.LastTranscription):
                    // An empty transcription is ignored, so the previous text and buttons stay as
                    // they were.
                    if (!string.IsNullOrEmpty(_appState?.LastTranscription))
                    {
                        TranscriptionText.Text = _appState.LastTranscription;
                        // The text color comes from the theme at the moment of the update and is
                        // not changed on later theme switches.
                        TranscriptionText.Foreground = new SolidColorBrush(
                            ActualTheme == ElementTheme.Dark ? Colors.White : Colors.Black);
                        CopyButton.Visibility = Visibility.Visible;
                        RePasteButton.Visibility = Visibility.Visible;
                        RetryButton.Visibility = Visibility.Visible;
                        // Stats refresh before the milestone check; both read the data store and
                        // do not depend on each other's output.
                        RefreshStats();
                        RefreshDashLastTranscription();
                        CheckMilestone();
                    }
                    break;
            }
        });
    }

    /// <summary>
    /// Maps each of four recording states to the LED, labels, button enablement and icon; any other
    /// state value leaves the visuals unchanged.
    /// </summary>
    private void UpdateStateUI()
    {
        if (_appState == null) return;

        switch (_appState.CurrentState)
        {
            case RecordingState.Idle:
                StatusLed.Fill = new SolidColorBrush(Colors.Gray);
                StatusText.Text = "Idle — Ready to record";
                RecordButtonText.Text = "Record";
                RecordButton.IsEnabled = true;
                CancelButton.IsEnabled = false;
                DurationText.Foreground = new SolidColorBrush(Colors.Gray);
                RecordButtonRing.Stroke = new SolidColorBrush(Colors.Gray);
                // In Idle the record button shows the filled circle; Recording swaps it for the
                // stop square.
                RecordButtonInnerCircle.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                RecordButtonInnerCircle.Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 229, 57, 53));
                RecordButtonInnerSquare.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                break;
            case RecordingState.Recording:
                StatusLed.Fill = new SolidColorBrush(Colors.Red);
                StatusText.Text = "Recording...";
                RecordButtonText.Text = "Stop";
                RecordButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                DurationText.Foreground = new SolidColorBrush(Colors.Red);
                RecordButtonRing.Stroke = new SolidColorBrush(Colors.Red);
                RecordButtonInnerCircle.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                RecordButtonInnerSquare.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                break;
            case RecordingState.Transcribing:
                StatusLed.Fill = new SolidColorBrush(Colors.Orange);
                // Transcribing covers model loading as well, and only the status line tells the
                // two apart.
                StatusText.Text = _appState?.IsLoadingModel == true ? "Loading model..." : "Transcribing...";
                RecordButtonText.Text = "Transcribing...";
                RecordButton.IsEnabled = false;
                CancelButton.IsEnabled = false;
                RecordButtonRing.Stroke = new SolidColorBrush(Colors.Orange);
                RecordButtonInnerCircle.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                RecordButtonInnerCircle.Fill = new SolidColorBrush(Colors.Orange);
                RecordButtonInnerSquare.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                break;
            case RecordingState.Busy:
                StatusLed.Fill = new SolidColorBrush(Colors.Yellow);
                StatusText.Text = "Busy...";
                RecordButtonText.Text = "Busy...";
                RecordButton.IsEnabled = false;
                CancelButton.IsEnabled = false;
                RecordButtonRing.Stroke = new SolidColorBrush(Colors.Yellow);
                RecordButtonInnerCircle.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                RecordButtonInnerCircle.Fill = new SolidColorBrush(Colors.Yellow);
                RecordButtonInnerSquare.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                break;
        }
    }

    private void OnCopyClicked(object sender, RoutedEventArgs e)
    {
        // Uses AppState's last transcription, which can differ from the stored record shown on the
        // card.
        if (string.IsNullOrEmpty(_appState?.LastTranscription)) return;
        ClipboardManager.SetText(_appState.LastTranscription);
    }

    // Shared last transcription card
    private void RefreshDashLastTranscription()
    {
        // The card reads the newest persisted record rather than AppState.LastTranscription, so it
        // also has content straight after startup.
        if (_dataStore == null) return;
        var records = _dataStore.GetRecentTranscriptions(1);
        if (records.Count == 0)
        {
            DashTranscriptionText.Text = "No transcriptions yet. Press your hotkey to start.";
            DashTranscriptionText.Foreground = new SolidColorBrush(Colors.Gray);
            DashTranscriptionMeta.Text = "";
            DashCopyLink.Visibility = Visibility.Collapsed;
            DashViewHistoryLink.Visibility = Visibility.Collapsed;
            return;
        }
        var last = records[0];
        DashTranscriptionText.Text = last.Text;
        DashTranscriptionText.Foreground = new SolidColorBrush(
            ActualTheme == ElementTheme.Dark ? Colors.White : Colors.Black);
        // Age buckets truncate, so 30 s gives "just now", 90 min gives "1h ago" and 50 h gives "2d
        // ago".
        var age = DateTime.Now - last.Timestamp;
        DashTranscriptionMeta.Text = age.TotalMinutes < 1 ? "just now"
            : age.TotalHours < 1 ? $"{(int)age.TotalMinutes}m ago"
            : age.TotalDays < 1 ? $"{(int)age.TotalHours}h ago"
            : $"{(int)age.TotalDays}d ago";
        // Words are counted by splitting on spaces only: "hello  world" counts 2, but "a\nb"
        // counts 1.
        var wc = last.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        DashTranscriptionMeta.Text += $"  {wc} words";
        DashCopyLink.Visibility = Visibility.Visible;
        DashViewHistoryLink.Visibility = Visibility.Visible;
    }

    private void OnDashCopyClicked(object sender, RoutedEventArgs e)
    {
        if (_dataStore == null) return;
        // Fetches the newest record again instead of caching it, so the copy matches what is
        // stored right now.
        var records = _dataStore.GetRecentTranscriptions(1);
        if (records.Count > 0) ClipboardManager.SetText(records[0].Text);
    }

    private void OnDashViewHistoryClicked(object sender, RoutedEventArgs e)
    {
        // Walk up to the hosting MainPage and show the History page
        var parent = this.Parent;
        // Walks up the visual tree to the first MainPage ancestor; if there is none, the click
        // does nothing.
        while (parent is not null)
        {
            if (parent is MainPage mainPage) { mainPage.NavigateToHistory(); return; }
            parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent);
        }
    }

    private async void OnRePasteClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_appState?.LastTranscription)) return;
        // Pastes the in-memory last transcription, not the stored record shown on the card.
        await CursorPaster.PasteTextAsync(_appState.LastTranscription);
    }

    private async void OnRetryClicked(object sender, RoutedEventArgs e)
    {
        if (_appState == null) return;
        try
        {
            // The button stays disabled during the retry and is re-enabled in finally whether the
            // retry succeeds or fails.
            RetryButton.IsEnabled = false;
            await _appState.RetryLastTranscriptionAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Retry failed");
            ErrorInfoBar.Message = ex.Message;
            ErrorInfoBar.IsOpen = true;
        }
        finally
        {
            RetryButton.IsEnabled = true;
        }
    }

    // MARK: - UI Timer (30fps)

    private void OnUiTimerTick(DispatcherQueueTimer sender, object args)
    {
        // Each tick polls levels first so AnimateWaveform reads the current AudioMeterLevel, then
        // runs the hotkey check, then draws.
        if (_appState == null) return;

        // Poll audio levels (must happen on UI thread to sync with RMS calc)
        _appState.PollRecorderLevels();

        // Periodic hotkey safety net + recording watchdog
        _appState.CheckHotkeySafety();

        // Update waveform bars
        AnimateWaveform();

        // Update recording timer
        if (_appState.CurrentState == RecordingState.Recording && _appState.RecordingStartTime.HasValue)
        {
            // Minutes are not wrapped and the last digit is tenths of a second: 75.34 s shows
            // "01:15.3".
            var elapsed = DateTime.Now - _appState.RecordingStartTime.Value;
            DurationText.Text = $"{(int)elapsed.TotalMinutes:D2}:{elapsed.Seconds:D2}.{elapsed.Milliseconds / 100}";
        }
    }

    private void AnimateWaveform()
    {
        // Does nothing until the bars exist and state is set.
        if (!_waveformInitialized || _appState == null) return;

        _waveformTime += 1.0 / 30; // ~30fps

        // Index 8 is the middle of the bars 0 to 16, so dist runs from 0 at the center to 1 at
        // either end.
        double center = 8.0; // center of 17 bars
        double level = _appState.AudioMeterLevel;
        var state = _appState.CurrentState;

        SolidColorBrush waveformColor;
        // With 0.6 dimming, edge bars reach 40% of the center height, e.g. i = 4 gives dist 0.5
        // and edgeMul 0.7.
        double baseEdgeDim = 0.60;

        // Only Recording uses the live meter; Transcribing uses a synthetic pulse, and Idle and
        // Busy fall through to the flat gray branch.
        if (state == RecordingState.Recording)
        {
            waveformColor = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 120, 212));
        }
        else if (state == RecordingState.Transcribing)
        {
            waveformColor = new SolidColorBrush(Colors.Orange);
            // The pulse keeps level between 0.15 and 0.45, above the 0.01 threshold, so the bars
            // keep moving.
            level = 0.3 + Math.Sin(_waveformTime * 2) * 0.15; // gentle pulse
        }
        else
        {
            // Idle — flat waveform
            waveformColor = new SolidColorBrush(Colors.Gray);
            level = 0;
        }

        for (int i = 0; i < WaveformBarCount; i++)
        {
            var bar = _waveformBars[i];
            double dist = Math.Abs(i - center) / center;
            double edgeMul = 1.0 - dist * baseEdgeDim;

            double targetHeight;
            double opacity;

            // Levels at or below 0.01 draw every bar flat at 4 px with 0.3 opacity.
            if (level > 0.01)
            {
                // Stereo Mix style: base amplitude driven by level
                // Each bar gets its own sine wave offset, but all are
                // driven by the same overall volume level — creating
                // the effect of the mountain rising and falling together
                var baseAmp = level;
                // Each bar's phase is 0.4 rad behind the previous one, so the crest travels across
                // the row at 8 rad/s.
                var barWave = Math.Sin(_waveformTime * 8 + i * 0.4) * 0.5 + 0.5; // 0-1

                // Height: base on level + per-bar wave variation
                targetHeight = BarMinHeight + Math.Pow(baseAmp, 0.7) * barWave * edgeMul * 40;

                // Opacity: louder = more visible, all bars dim when quiet
                opacity = 0.5 + baseAmp * 0.5 - dist * 0.15;
            }
            else
            {
                targetHeight = BarMinHeight;
                opacity = 0.3;
            }

            bar.Height = targetHeight;
            // A single brush created this tick is shared by all bars.
            bar.Fill = waveformColor;
            bar.Opacity = Math.Clamp(opacity, 0.15, 1.0);
            // Re-centers each bar in the 48 px canvas: a 28.6 px bar gets top 9.7.
            Canvas.SetTop(bar, (48 - targetHeight) / 2);
        }
    }

    // MARK: - Card Hover Effects

    private void OnCardPointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
    }

    private void OnCardPointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
    }

    /// <summary>
    /// The device volume is a 0 to 1 fraction shown as a percentage, e.g. 0.65 sets the slider to
    /// 65 and the label to "65%".
    /// </summary>
    private void LoadMicLevel()
    {
        if (_appState == null) return;
        _micLevelLoading = true;
        var level = _appState.DeviceManager.GetInputVolume();
        MicLevelSlider.Value = level * 100;
        MicLevelText.Text = $"{(int)(level * 100)}%";
        _micLevelLoading = false;
    }

    private void OnMicLevelChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Skips writes caused by LoadMicLevel setting the slider, and any writes before
        // Initialize.
        if (_appState == null || _micLevelLoading) return;
        // The slider's 0 to 100 range is scaled back to the 0 to 1 volume, so 40 sends 0.4f.
        var vol = (float)(e.NewValue / 100.0);
        _appState.DeviceManager.SetInputVolume(vol);
        MicLevelText.Text = $"{(int)e.NewValue}%";
    }

    // MARK: - Milestone Confetti

    private static readonly int[] Milestones = { 100, 500, 1000, 5000, 10000, 50000, 100000 };

    /// <summary>
    /// Counts transcriptions, not words; LastOrDefault over the ascending list returns the highest
    /// milestone reached, e.g. 742 gives 500 and 50 gives 0, which never celebrates.
    /// </summary>
    private void CheckMilestone()
    {
        if (_dataStore == null) return;
        var stats = _dataStore.GetCumulativeStats();
        int total = stats.TotalTranscriptions;
        int milestone = Milestones.LastOrDefault(m => total >= m);
        // Confetti fires only when a higher milestone is first reached, so later transcriptions at
        // the same tier do nothing.
        if (milestone > _lastCelebratedMilestone && milestone > 0)
        {
            _lastCelebratedMilestone = milestone;
            ShowConfetti();
        }
    }

    /// <summary>
    /// Drops 40 random pieces from 20 to 219 px above the top down to 50 px past the bottom,
    /// drifting up to 50 px sideways while fading out.
    /// </summary>
    private async void ShowConfetti()
    {
        ConfettiCanvas.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        // Clears pieces left over from an earlier burst before adding new ones.
        ConfettiCanvas.Children.Clear();
        var rng = new Random();
        var colors = new[] { Colors.DodgerBlue, Colors.LimeGreen, Colors.Gold, Colors.HotPink, Colors.Cyan, Colors.Orange };

        // 800 px and 600 px are the fallback sizes when the canvas has not been measured.
        double canvasW = ConfettiCanvas.ActualWidth > 0 ? ConfettiCanvas.ActualWidth : 800;

        for (int i = 0; i < 40; i++)
        {
            var rect = new Rectangle
            {
                Width = 6 + rng.Next(4),
                Height = 10 + rng.Next(6),
                Fill = new SolidColorBrush(colors[rng.Next(colors.Length)]),
                RadiusX = 2,
                RadiusY = 2,
                Opacity = 0.8,
            };
            double startX = rng.NextDouble() * canvasW;
            int startY = -20 - rng.Next(200);
            Canvas.SetLeft(rect, startX);
            Canvas.SetTop(rect, startY);
            ConfettiCanvas.Children.Add(rect);

            double targetY = (ConfettiCanvas.ActualHeight > 0 ? ConfettiCanvas.ActualHeight : 600) + 50;
            double drift = (rng.NextDouble() - 0.5) * 100;
            // The longest piece ends at 0.4 s delay plus 2.5 s duration, which is 2.9 s and within
            // the 3 s wait before the canvas is cleared.
            double duration = 1.5 + rng.NextDouble() * 1.0;
            double delay = rng.NextDouble() * 0.4;

            var fallAnim = new DoubleAnimation
            {
                From = startY, To = targetY,
                Duration = TimeSpan.FromSeconds(duration),
                BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            var driftAnim = new DoubleAnimation
            {
                From = startX, To = startX + drift,
                Duration = TimeSpan.FromSeconds(duration),
                BeginTime = TimeSpan.FromSeconds(delay),
            };
            var fadeAnim = new DoubleAnimation
            {
                From = 0.8, To = 0.0,
                Duration = TimeSpan.FromSeconds(duration),
                BeginTime = TimeSpan.FromSeconds(delay),
            };

            var storyboard = new Storyboard();
            // Each piece gets its own storyboard that animates the Canvas.Top and Canvas.Left
            // attached properties plus Opacity together.
            Storyboard.SetTarget(fallAnim, rect);
            Storyboard.SetTargetProperty(fallAnim, "(Canvas.Top)");
            Storyboard.SetTarget(driftAnim, rect);
            Storyboard.SetTargetProperty(driftAnim, "(Canvas.Left)");
            Storyboard.SetTarget(fadeAnim, rect);
            Storyboard.SetTargetProperty(fadeAnim, nameof(Rectangle.Opacity));

            storyboard.Children.Add(fallAnim);
            storyboard.Children.Add(driftAnim);
            storyboard.Children.Add(fadeAnim);
            storyboard.Begin();
        }

        // After the wait the canvas is hidden and emptied, which also removes pieces whose
        // animations have ended.
        await Task.Delay(3000);
        ConfettiCanvas.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ConfettiCanvas.Children.Clear();
    }
}
