/*
 * Runs a five-step first-run flow whose panels Step0 to Step4 are shown one at a time by ShowStep,
 * with matching progress dots. Initialize takes the shared AppState, settings and an optional data
 * store, and must run first, since most handlers return early while AppState is null. Entering
 * step 2 picks, downloads and selects a first transcription model, then moves to step 3 by itself.
 * Step 3 listens to AppState for a transcription to show the user. Get Started saves the
 * shortcuts, marks onboarding done and raises Completed, and Unloaded stops both timers and drops
 * the AppState subscription.
 */
using SelriLio.Data;
using SelriLio.Models;
using SelriLio.Services;
using SelriLio.Services.Parakeet;
using SelriLio.State;
using Serilog;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace SelriLio.Views;

public sealed partial class OnboardingPage : Page
{
    private AppState? _appState;
    private SettingsService? _settings;
    private DataStore? _dataStore;
    /// <summary>
    /// Index of the visible step, 0 to 4, matching the Step panels and Dot shapes.
    /// </summary>
    private int _currentStep;
    /// <summary>
    /// Created on each call to StartModelDownloadAsync and rotates EducationTips while a model
    /// downloads.
    /// </summary>
    private DispatcherQueueTimer? _tipTimer;
    private DispatcherQueueTimer? _cursorBlinkTimer;
    private int _tipIndex;

    private static readonly string[] EducationTips = new[]
    {
        "Hold your recording key to record. Let go when you're finished talking.",
        "Your voice never leaves your PC. No cloud, no account needed.",
        "Customize formatting and vocabulary in Settings.",
        "Works fully offline once the model is downloaded.",
    };

    /// <summary>
    /// Raised from OnGetStartedClicked only after HasCompletedOnboarding has been set.
    /// </summary>
    public event Action? Completed;

    public OnboardingPage()
    {
        InitializeComponent();
        // The AppState event holds a reference to this page's handler, so it is removed here along
        // with stopping the timers, or it would keep firing after the page is gone.
        Unloaded += (_, _) =>
        {
            _tipTimer?.Stop();
            _cursorBlinkTimer?.Stop();
            if (_appState != null)
                _appState.PropertyChanged -= OnTryItPropertyChanged;
        };
    }

    public void Initialize(AppState appState, SettingsService settings, DataStore? dataStore = null)
    {
        // The fields are assigned before the hotkey name and the language picker are built,
        // because both read them.
        _appState = appState;
        _settings = settings;
        _dataStore = dataStore;

        var displayName = GetHotkeyDisplayName();
        AnimationView.HotkeyName = displayName;
        HotkeyDisplay.Text = displayName;
        TryItKeycap.Text = displayName;

        PopulateLanguagePicker();

        ShowStep(0);
    }

    /// <summary>
    /// Falls back to "Right Ctrl" without AppState; a Custom hotkey shows its key combination only
    /// when a key code is set, otherwise the type's own display name is used.
    /// </summary>
    private string GetHotkeyDisplayName()
    {
        if (_appState == null) return "Right Ctrl";
        var hotkeyType = _appState.HotkeyManager.PrimaryHotkey;
        if (hotkeyType == HotkeyType.Custom && _appState.HotkeyManager.CustomVkCode != 0)
            return HotkeyTypeExtensions.ComboDisplayName(_appState.HotkeyManager.CustomVkCode, _appState.HotkeyManager.CustomModifiers);
        return hotkeyType.ToDisplayName();
    }

    private void ShowStep(int step)
    {
        _currentStep = step;

        Step0.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
        Step1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        Step4.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;

        // Past steps get the accent brush at half opacity, the current step full accent, and later
        // steps gray at 0.25; for step 2, Dot0 and Dot1 are 0.5, Dot2 is 1.0, and Dot3 and Dot4
        // are gray.
        var dots = new[] { Dot0, Dot1, Dot2, Dot3, Dot4 };
        for (int i = 0; i < dots.Length; i++)
        {
            if (i == step)
            {
                dots[i].Fill = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
                dots[i].Opacity = 1.0;
            }
            else if (i < step)
            {
                dots[i].Fill = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
                dots[i].Opacity = 0.5;
            }
            else
            {
                dots[i].Fill = new SolidColorBrush(Colors.Gray);
                dots[i].Opacity = 0.25;
            }
        }

        if (step == 2)
        {
            // Not awaited, so ShowStep returns at once; the download later moves on to step 3
            // itself.
            _ = StartModelDownloadAsync();
        }

        // Always unsubscribing first keeps repeated visits to step 3 from adding the handler
        // twice, and ensures only step 3 listens.
        if (_appState != null)
            _appState.PropertyChanged -= OnTryItPropertyChanged;

        if (step == 3 && _appState != null)
        {
            _appState.PropertyChanged += OnTryItPropertyChanged;
            StartCursorBlink();
        }
        else
        {
            _cursorBlinkTimer?.Stop();
        }
    }

    private void PopulateLanguagePicker()
    {
        OnboardingLanguageComboBox.Items.Clear();
        // Uses "en" when there are no settings; each item's Tag holds the language code read back
        // in OnOnboardingLanguageChanged.
        var currentCode = _settings?.Language ?? "en";
        foreach (var (code, label) in LanguageDefaults.Options)
        {
            var item = new ComboBoxItem { Content = label, Tag = code };
            OnboardingLanguageComboBox.Items.Add(item);
            if (code == currentCode)
                OnboardingLanguageComboBox.SelectedItem = item;
        }
    }

    private void OnOnboardingLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_appState == null || _settings == null) return;
        // Setting SelectedItem while populating can raise this handler; the equality check skips
        // that case, so only a real change is written to settings and to the live transcription
        // service.
        if (OnboardingLanguageComboBox.SelectedItem is ComboBoxItem item && item.Tag is string code
            && code != _settings.Language)
        {
            _settings.Language = code;
            _appState.TranscriptionService.Language = code;
            Log.Information("Onboarding: dictation language set to {Code}", code);
        }
    }

    private void OnContinueClicked(object sender, RoutedEventArgs e)
    {
        ShowStep(_currentStep + 1);
    }

    private async Task StartModelDownloadAsync()
    {
        if (_appState == null) return;

        _tipIndex = 0;
        _tipTimer = DispatcherQueue.CreateTimer();
        _tipTimer.Interval = TimeSpan.FromSeconds(5);
        _tipTimer.Tick += (_, _) =>
        {
            // Wraps around the tips: with four tips, index 3 goes back to 0.
            _tipIndex = (_tipIndex + 1) % EducationTips.Length;
            EducationTip.Text = EducationTips[_tipIndex];
        };
        _tipTimer.Start();

        // The downloaded status is refreshed from disk first, so an already installed model is
        // detected and kept instead of being downloaded again.
        _appState.ModelManager.RefreshDownloadedStatus();
        var existing = _appState.ModelManager.GetSelectedModel();
        if (existing is { IsDownloaded: true })
        {
            Log.Information("Onboarding: keeping user's existing model {Model}", existing.DisplayName);
            _appState.ModelManager.SelectModel(existing.Name);
            if (_settings != null) _settings.SelectedModelName = existing.Name;
            DownloadModelName.Text = $"{existing.DisplayName} - {existing.SizeDisplay}";
            await ShowModelReadyAsync(1500);
            return;
        }

        // Among the default candidates that the ranking marks downloadable, the one with the
        // lowest Rank wins; if none qualify, PredefinedModels.Default is used.
        var rankings = SystemCapabilities.Rankings(PredefinedModels.DefaultCandidates);
        var firstChoice = PredefinedModels.DefaultCandidates
            .Where(m => rankings.TryGetValue(m.Name, out var rank) && rank.IsDownloadable)
            .OrderBy(m => rankings[m.Name].Rank)
            .FirstOrDefault() ?? PredefinedModels.Default;
        // The model actually installed first is decided by ParakeetRollout from the chosen
        // language, the ranked choice and whether the Parakeet native files are present.
        var firstModel = ParakeetRollout.FirstModelForNewInstall(
            _settings?.Language, firstChoice, ParakeetEngine.NativeFilesPresent(null));
        Log.Information("Onboarding: first model {Model} (language {Lang}, {Ram:F1}GB RAM on {Total:F0}GB system)",
            firstModel.DisplayName, _settings?.Language, firstModel.RamUsageGb, SystemCapabilities.TotalRamGb);

        // Progress arrives as a fraction and is shown as a percentage, so 0.42 sets the bar to 42
        // and the text to "Downloading... 42%".
        var progress = new Progress<double>(p =>
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                DownloadProgressBar.Value = p * 100;
                DownloadStatusText.Text = $"Downloading... {p * 100:F0}%";
            });
        });

        // Parakeet installs get a Whisper fallback when their download fails
        // or their engine can't start.
        var setup = await ParakeetRollout.SetUpFirstModelAsync(
            firstModel, firstChoice,
            m => DownloadSelectAndLoadAsync(m, progress));

        // Stopped after setup whether a model came out of it or not.
        _tipTimer.Stop();

        if (setup.FellBackFromParakeet && _settings != null)
            _settings.ParakeetOfferDismissed = true;

        if (setup.Model != null)
        {
            Log.Information("Onboarding: model ready {Model} (fell back from Parakeet: {FellBack})",
                setup.Model.DisplayName, setup.FellBackFromParakeet);
            // A fallback notice is held on screen for 5 seconds instead of 2 so it can be read.
            await ShowModelReadyAsync(setup.Notice != null ? 5000 : 2000, setup.Notice);
        }
        else
        {
            // With no usable model, the page stays on step 2 and adds a button that jumps to step
            // 3.
            DownloadStatusText.Text = setup.Notice != null
                ? $"{setup.Notice} Its download failed too - you can download a model later from Models."
                : "Download failed. You can download later from Models.";
            var continueBtn = new Button
            {
                Content = "Continue Anyway",
                HorizontalAlignment = HorizontalAlignment.Center,
                Width = 180,
                Height = 40
            };
            continueBtn.Click += (_, _) => ShowStep(3);
            Step2.Children.Add(continueBtn);
        }
    }

    // Downloads, selects and (for Parakeet) loads a model; false means the model could not be set up.
    private async Task<bool> DownloadSelectAndLoadAsync(WhisperModel model, IProgress<double> progress)
    {
        if (_appState == null) return false;

        DownloadModelName.Text = $"{model.DisplayName} - {model.SizeDisplay}";
        DownloadStatusText.Text = "Downloading...";
        DownloadProgressBar.Value = 0;

        // An already downloaded model skips the download; a failed download returns false so the
        // caller can fall back.
        if (!model.IsDownloaded && !await _appState.ModelManager.DownloadModelAsync(model, progress))
        {
            Log.Warning("Onboarding: {Model} download failed", model.DisplayName);
            return false;
        }

        if (model.Engine == ModelEngine.Parakeet)
        {
            DownloadStatusText.Text = "Starting the engine...";
            // Only Parakeet models are loaded here, on a worker thread; a load failure returns
            // false just like a failed download.
            try { await Task.Run(() => _appState.TranscriptionService.LoadModelAsync(model.LocalPath)); }
            catch (Exception ex)
            {
                Log.Warning(ex, "Onboarding: {Model} downloaded but the engine could not load it", model.DisplayName);
                return false;
            }
        }

        // The model name is stored in settings only after the selection succeeds.
        if (!_appState.ModelManager.SelectModel(model.Name)) return false;
        if (_settings != null) _settings.SelectedModelName = model.Name;
        return true;
    }

    private async Task ShowModelReadyAsync(int holdMs, string? notice = null)
    {
        // A notice from the setup is shown before "Model ready!".
        DownloadStatusText.Text = notice == null ? "Model ready!" : $"{notice} Model ready!";
        DownloadIcon.Glyph = "\uE73E";
        DownloadProgressBar.Value = 100;
        _tipTimer?.Stop();
        await Task.Delay(holdMs);
        ShowStep(3);
    }

    /// <summary>
    /// Any earlier timer is stopped before a new one is made, so re-entering step 3 never runs two;
    /// each 530 ms tick flips the cursor between visible and hidden.
    /// </summary>
    private void StartCursorBlink()
    {
        _cursorBlinkTimer?.Stop();
        _cursorBlinkTimer = DispatcherQueue.CreateTimer();
        _cursorBlinkTimer.Interval = TimeSpan.FromMilliseconds(530);
        _cursorBlinkTimer.Tick += (_, _) =>
        {
            TryItCursor.Opacity = TryItCursor.Opacity > 0.5 ? 0.0 : 1.0;
        };
        TryItCursor.Opacity = 1;
        _cursorBlinkTimer.Start();
    }

    private void OnTryItPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a non-empty LastTranscription replaces the placeholder; other property changes and
        // empty results are ignored.
        if (e.PropertyName != nameof(AppState.LastTranscription)) return;
        if (string.IsNullOrEmpty(_appState?.LastTranscription)) return;

        // Queued onto the page's dispatcher so the controls are updated on its thread, whichever
        // thread raised the event.
        DispatcherQueue.TryEnqueue(() =>
        {
            _cursorBlinkTimer?.Stop();
            TryItCursor.Opacity = 0;
            TryItResult.Text = _appState!.LastTranscription;
            // The text colour follows the page's actual theme so the result stays readable on
            // either background.
            TryItResult.Foreground = new SolidColorBrush(ActualTheme == ElementTheme.Dark ? Colors.White : Colors.Black);
        });
    }

    private void OnGetStartedClicked(object sender, RoutedEventArgs e)
    {
        // Unsubscribed before completing, so a later transcription no longer updates this page.
        if (_appState != null)
            _appState.PropertyChanged -= OnTryItPropertyChanged;

        SaveOnboardingShortcuts();

        if (_settings != null)
            _settings.HasCompletedOnboarding = true;
        Log.Information("Onboarding completed");
        Completed?.Invoke();
    }

    private void SaveOnboardingShortcuts()
    {
        // Three fixed trigger phrases map to the user's entries; blank entries are skipped and the
        // rest are trimmed and saved as replacements with Source "shortcut".
        var shortcuts = new (string Trigger, string Value)[]
        {
            ("insert my email", ShortcutEmail.Text),
            ("insert my phone", ShortcutPhone.Text),
            ("insert my address", ShortcutAddress.Text),
        };

        foreach (var (trigger, value) in shortcuts)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                var replacement = new WordReplacement
                {
                    Original = trigger,
                    Replacement = value.Trim(),
                    Source = "shortcut"
                };
                _dataStore?.SaveReplacement(replacement);
                Log.Information("Onboarding shortcut saved: '{Trigger}'", trigger);
            }
        }
    }
}
