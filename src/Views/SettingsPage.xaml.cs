/*
 * Binds the settings controls to two stores at once. Each change handler writes the new value to
 * the live services reached through AppState and also saves it through SettingsService, while
 * DataStore serves the history and statistics actions. Initialize must be called after
 * construction; until then the three fields are null and nearly every handler returns early, so
 * control events raised while the XAML loads change nothing. LoadSettings copies saved values into
 * the controls, and setting those values can raise the matching change handlers, which write the
 * same values back. Key capture for the primary, secondary and three extra shortcuts shares one
 * HotkeyManager capture session, armed by BeginKeyCapture and torn down by StopKeyCapture, and
 * captured keys are handed back to the UI thread through the dispatcher.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using SelriLio.Data;
using SelriLio.Models;
using SelriLio.Services;
using SelriLio.State;
using Serilog;
using Windows.Foundation;
using Windows.System;

namespace SelriLio.Views;

/// <summary>
/// Settings page with hotkey, audio, and output configuration.
/// </summary>
public partial class SettingsPage : Page
{
    /// <summary>
    /// Set together by Initialize; all three stay null until then, and that null state is what the
    /// guards at the top of the handlers test.
    /// </summary>
    private AppState? _appState;
    private SettingsService? _settings;
    private DataStore? _dataStore;
    /// <summary>
    /// Tells OnExtraKeyCaptured which of the three extra shortcuts to write. StartExtraCapture sets
    /// it; StopKeyCapture and a completed capture put it back to None.
    /// </summary>
    private ExtraCaptureTarget _extraCaptureTarget = ExtraCaptureTarget.None;

    /// <summary>
    /// Creates the settings page.
    /// </summary>
    public SettingsPage()
    {
        this.InitializeComponent();
        // The device and window subscriptions made in OnPageLoaded are released in OnPageUnloaded,
        // so each load is paired with an unload.
        this.Loaded += OnPageLoaded;
        this.Unloaded += OnPageUnloaded;
    }

    /// <summary>
    /// Initializes the page with application state.
    /// </summary>
    public void Initialize(AppState appState, SettingsService settings, DataStore dataStore)
    {
        // The fields are assigned before LoadSettings so that the change handlers LoadSettings
        // triggers see non-null state and actually run.
        _appState = appState;
        _settings = settings;
        _dataStore = dataStore;
        LoadSettings();
        // The device list is built separately because it is also rebuilt whenever the device
        // manager reports a change.
        RefreshDeviceList();
    }

    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        if (_appState is not null)
        {
            // Only subscribes if Initialize has already run; a load that comes first gets no
            // device updates until the page loads again.
            _appState.DeviceManager.DevicesChanged += OnDevicesChanged;
        }

        // Stop key capture if the window loses focus (e.g. an async dialog pops up)
        if (Application.Current is App app && app.MainWindow is { } window)
        {
            // Removing before adding keeps a single subscription if Loaded fires again before an
            // Unloaded.
            window.Activated -= OnWindowActivated;
            window.Activated += OnWindowActivated;
        }

        // Language dropdown needs the model manager populated to know selected model;
        // safe to call here regardless of whether the user is currently on this page.
        if (_settings is not null)
        {
            PopulateLanguageDropdown();
        }
    }

    private void OnPageUnloaded(object sender, RoutedEventArgs e)
    {
        if (_appState is not null)
        {
            _appState.DeviceManager.DevicesChanged -= OnDevicesChanged;
        }
        if (Application.Current is App app && app.MainWindow is { } window)
        {
            window.Activated -= OnWindowActivated;
        }
        // Any capture still armed is cancelled, so a keypress after the page goes away does not
        // reach a hidden handler.
        StopKeyCapture();
    }

    private void OnDevicesChanged()
    {
        // The rebuild runs on the page's UI thread through the dispatcher, whichever thread raised
        // DevicesChanged; TryEnqueue returns false and runs nothing if the queue cannot take work.
        DispatcherQueue.TryEnqueue(RefreshDeviceList);
    }

    private void LoadSettings()
    {
        // Both are needed; with either one missing, nothing is loaded and the controls keep their
        // XAML defaults.
        if (_settings is null || _appState is null)
        {
            return;
        }

        // Dropdowns
        PopulateHotkeyDropdown();
        UpdateSecondaryCaptureLabel();
        PopulateLanguageDropdown();

        // Toggles
        HandsFreeToggle.IsOn = _settings.HandsFreeEnabled;
        AutoPasteToggle.IsOn = _settings.AutoPasteEnabled;
        FillerRemovalToggle.IsOn = _settings.FillerRemovalEnabled;
        TextFormattingToggle.IsOn = _settings.TextFormattingEnabled;
        SkipInternalSilenceToggle.IsOn = _settings.SkipInternalSilenceEnabled;
        AutoLearnToggle.IsOn = _settings.AutoLearnCorrectionsEnabled;
        // Read from LaunchAtLoginManager rather than from the saved LaunchAtLogin value, so the
        // toggle shows what that manager reports.
        LaunchAtLoginToggle.IsOn = LaunchAtLoginManager.IsEnabled;
        SoundEffectsToggle.IsOn = _settings.SoundEffectsEnabled;
        MediaPauseToggle.IsOn = _settings.MediaPauseEnabled;

        // Sound settings
        PopulateSoundThemeDropdown();
        // Settings keep volume as a fraction and the slider shows percent. For example, 0.35
        // becomes 35 here, and OnSoundVolumeChanged divides by 100 on the way back.
        SoundVolumeSlider.Value = _settings.SoundVolume * 100;
        SoundThemePanel.Visibility = _settings.SoundEffectsEnabled ? Visibility.Visible : Visibility.Collapsed;
        SuccessSoundToggle.IsOn = _settings.SuccessSoundEnabled;

        // Privacy & History
        var prompt = _settings.TranscriptionPrompt ?? "";
        PromptTextBox.Text = prompt;
        // Called directly because the preset highlight depends only on the prompt text.
        UpdatePromptPresetHighlight(prompt);
        RetentionDaysBox.Value = _settings.RetentionDays;

        // Recording time limits
        RecordingWarnMinutesBox.Value = _settings.RecordingWarnMinutes;
        RecordingMaxMinutesBox.Value = _settings.RecordingMaxMinutes;

        // Additional shortcuts
        UpdateExtraShortcutLabels();

        // Middle-click fallback
        MiddleClickToggle.IsOn = _settings.IsMiddleClickEnabled;
        MiddleClickDelaySlider.Value = _settings.MiddleClickDelayMs;
        // The label is written here because the slider's change handler only runs when the value
        // actually changes.
        MiddleClickDelayLabel.Text = $"{_settings.MiddleClickDelayMs} ms";
        MiddleClickDelayPanel.Visibility = _settings.IsMiddleClickEnabled
            ? Visibility.Visible : Visibility.Collapsed;

        // Mini-recorder
        MiniRecorderToggle.IsOn = _settings.MiniRecorderEnabled;
        // The reset-position button is shown only while the mini recorder is enabled, the same
        // rule OnMiniRecorderToggled applies.
        MiniRecorderResetButton.Visibility = _settings.MiniRecorderEnabled
            ? Visibility.Visible : Visibility.Collapsed;

        // Appearance
        PopulateThemeDropdown();

        // Version display
        var infoVersion = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var ver = Assembly.GetExecutingAssembly().GetName().Version;
        if (infoVersion is not null)
        {
            // Format: "2.0.0-alpha.1+build.5" → "v2.0.0-alpha.1 (build 5)"
            var parts = infoVersion.Split('+');
            var main = parts[0];
            // Only the text after the first '+' is kept, and only "build." is reworded. For
            // example, "1.0.0+abc" shows "v1.0.0 (abc)", and with a second '+' only the middle
            // segment survives.
            var meta = parts.Length > 1 ? parts[1].Replace("build.", "build ") : null;
            VersionText.Text = meta is not null ? $"v{main} ({meta})" : $"v{main}";
        }
        else if (ver is not null)
        {
            VersionText.Text = $"v{ver.Major}.{ver.Minor}.{ver.Build} (build {ver.Revision})";
        }
    }

    private void PopulateHotkeyDropdown()
    {
        // Rebuilt on each call, so the custom item's label always reflects the current custom
        // combo.
        HotkeyComboBox.Items.Clear();

        // If custom hotkey is saved, show its name
        var customDisplay = "Custom — Press a key...";
        // A zero virtual-key code means no custom key has been captured yet; the label then asks
        // for a capture instead of naming a combo.
        if (_appState!.HotkeyManager.PrimaryHotkey == HotkeyType.Custom && _appState.HotkeyManager.CustomVkCode != 0)
        {
            customDisplay = $"Custom: {HotkeyTypeExtensions.ComboDisplayName(_appState.HotkeyManager.CustomVkCode, _appState.HotkeyManager.CustomModifiers)}";
        }
        // The custom item goes first. Every item's Tag holds the HotkeyType that OnHotkeyChanged
        // reads back.
        var customItem = new ComboBoxItem { Content = customDisplay, Tag = HotkeyType.Custom };
        HotkeyComboBox.Items.Add(customItem);

        // Add preset options
        var presetOptions = new[] { HotkeyType.RightCtrl, HotkeyType.F9, HotkeyType.F10, HotkeyType.Pause, HotkeyType.RightShift };
        foreach (var hotkey in presetOptions)
        {
            var item = new ComboBoxItem
            {
                Content = hotkey.ToDisplayName(),
                Tag = hotkey
            };
            HotkeyComboBox.Items.Add(item);

            // Selecting an item raises OnHotkeyChanged, which writes the same hotkey back to
            // HotkeyManager and settings. If the primary hotkey is neither one of these five
            // presets nor Custom, no item ends up selected.
            if (hotkey == _appState.HotkeyManager.PrimaryHotkey)
            {
                HotkeyComboBox.SelectedItem = item;
            }
        }

        // If custom was active, select it
        if (_appState.HotkeyManager.PrimaryHotkey == HotkeyType.Custom)
        {
            // This selection replaces any preset match. If Custom has no key yet, the
            // OnHotkeyChanged it raises starts a key capture at once.
            HotkeyComboBox.SelectedItem = customItem;
            CaptureKeyButton.Visibility = Visibility.Visible;
            UpdateCaptureButtonLabel();
        }

        UpdateHotkeyHelpText();
    }

    private void RefreshDeviceList()
    {
        if (_appState is null)
        {
            return;
        }

        // Clearing empties the selection; OnDeviceChanged then sees no item and does nothing.
        DeviceComboBox.Items.Clear();

        foreach (var device in _appState.DeviceManager.AvailableDevices)
        {
            var item = new ComboBoxItem
            {
                Content = device.Name + (device.IsDefault ? " (Default)" : ""),
                Tag = device.Id
            };
            DeviceComboBox.Items.Add(item);

            // Matching is by Id, so if the current device is not in the list, nothing is selected.
            if (_appState.DeviceManager.CurrentDevice?.Id == device.Id)
            {
                DeviceComboBox.SelectedItem = item;
            }
        }
    }

    private void OnHotkeyChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }

        // A cleared selection or an item without a HotkeyType tag is ignored.
        if (HotkeyComboBox.SelectedItem is ComboBoxItem item && item.Tag is HotkeyType hotkey)
        {
            // The runtime hotkey and the saved hotkey change together.
            _appState.HotkeyManager.PrimaryHotkey = hotkey;
            _settings.PrimaryHotkey = hotkey;
            if (hotkey == HotkeyType.Custom)
            {
                CaptureKeyButton.Visibility = Visibility.Visible;
                UpdateCaptureButtonLabel();
                // Auto-start capture if no custom key is set yet
                if (_appState.HotkeyManager.CustomVkCode == 0)
                {
                    // When a key is already stored, the user must click the capture button to
                    // change it.
                    StartKeyCapture();
                }
            }
            else
            {
                CaptureKeyButton.Visibility = Visibility.Collapsed;
                // Switching to a preset cancels any capture in progress, including one started for
                // another shortcut, because every capture shares the one session that
                // StopKeyCapture tears down.
                StopKeyCapture();
            }
            UpdateHotkeyHelpText();
        }
    }

    private void UpdateHotkeyHelpText()
    {
        if (_appState is null)
        {
            return;
        }

        var hotkey = _appState.HotkeyManager.PrimaryHotkey;
        // Same rule as the dropdown: Custom without a captured key falls back to the type's own
        // display name.
        var displayName = hotkey == HotkeyType.Custom && _appState.HotkeyManager.CustomVkCode != 0
            ? HotkeyTypeExtensions.ComboDisplayName(_appState.HotkeyManager.CustomVkCode, _appState.HotkeyManager.CustomModifiers)
            : hotkey.ToDisplayName();
        HotkeyHelpText.Text = $"Hold {displayName} to record. Release to transcribe and paste.";
    }

    private void UpdateCaptureButtonLabel()
    {
        if (_appState is null)
        {
            return;
        }

        if (_appState.HotkeyManager.CustomVkCode != 0)
        {
            var comboName = HotkeyTypeExtensions.ComboDisplayName(_appState.HotkeyManager.CustomVkCode, _appState.HotkeyManager.CustomModifiers);
            CaptureKeyButton.Content = $"Current: {comboName} — Click to change";
        }
        else
        {
            CaptureKeyButton.Content = "Click here, then press any key or combo...";
        }
    }

    private void OnCaptureKeyClicked(object sender, RoutedEventArgs e)
    {
        StartKeyCapture();
    }

    private void StartKeyCapture()
    {
        if (_appState is null || _settings is null)
        {
            return;
        }

        BeginKeyCapture(OnKeyCaptured);
        // Set after BeginKeyCapture because that call runs StopKeyCapture, which rewrites this
        // label.
        CaptureKeyButton.Content = ">>> Press any key now <<<";
    }

    /// <summary>
    /// Arms one capture session with a one-shot handler. Every start path comes through here, so at
    /// most one of the three KeyCaptured handlers is attached at a time.
    /// </summary>
    private void BeginKeyCapture(System.Action<int, int> handler)
    {
        if (_appState is null)
        {
            return;
        }

        // Detach any stale subscription before re-arming so we never double-attach.
        StopKeyCapture();

        // The handler detaches itself once a key arrives; the cancel subscription stays until the
        // next StopKeyCapture.
        _appState.HotkeyManager.KeyCaptured += handler;
        _appState.HotkeyManager.KeyCaptureCancelled += OnKeyCaptureCancelled;
        // Subscriptions are made before capture starts, so a key captured right away is not
        // missed.
        _appState.HotkeyManager.StartKeyCapture();
    }

    /// <summary>
    /// Cancels the HotkeyManager session and detaches all three capture handlers; removing a
    /// handler that is not attached is a no-op for C# events. It then clears the extra target and
    /// restores every capture label, so an abandoned capture leaves no "Press any key now" text
    /// behind.
    /// </summary>
    private void StopKeyCapture()
    {
        if (_appState is null)
        {
            return;
        }

        _appState.HotkeyManager.CancelKeyCapture();
        _appState.HotkeyManager.KeyCaptured -= OnKeyCaptured;
        _appState.HotkeyManager.KeyCaptured -= OnSecondaryKeyCaptured;
        _appState.HotkeyManager.KeyCaptured -= OnExtraKeyCaptured;
        _appState.HotkeyManager.KeyCaptureCancelled -= OnKeyCaptureCancelled;
        _extraCaptureTarget = ExtraCaptureTarget.None;
        UpdateCaptureButtonLabel();
        UpdateSecondaryCaptureLabel();
        UpdateExtraShortcutLabels();
    }

    private void OnKeyCaptureCancelled()
    {
        // StopKeyCapture touches controls, so it is queued onto the page's dispatcher.
        DispatcherQueue.TryEnqueue(StopKeyCapture);
    }

    private void OnWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        // Only deactivation stops a capture; other activation states leave it running.
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            StopKeyCapture();
        }
    }

    private void OnKeyCaptured(int vkCode, int modifiers)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }

        // One-shot: detached before the UI work is queued, so a further KeyCaptured event does not
        // run this handler again.
        _appState.HotkeyManager.KeyCaptured -= OnKeyCaptured;

        DispatcherQueue.TryEnqueue(() =>
        {
            var name = HotkeyTypeExtensions.ComboDisplayName(vkCode, modifiers);
            Log.Information("Custom hotkey captured: 0x{Code:X2} mods={Mods} ({Name})", vkCode, modifiers, name);

            // The runtime copy and the saved copy are both updated, along with the display name
            // built from them.
            _appState.HotkeyManager.CustomVkCode = vkCode;
            _appState.HotkeyManager.CustomModifiers = modifiers;
            _settings.CustomHotkeyVkCode = vkCode;
            _settings.CustomHotkeyModifiers = modifiers;
            _settings.CustomHotkeyName = name;

            // Update the custom option label in the dropdown
            if (HotkeyComboBox.SelectedItem is ComboBoxItem { Tag: HotkeyType.Custom } item)
            {
                item.Content = $"Custom: {name}";
            }

            UpdateCaptureButtonLabel();
            UpdateHotkeyHelpText();
        });
    }

    // --- Secondary Hotkey Capture ---

    private void UpdateSecondaryCaptureLabel()
    {
        if (_appState is null)
        {
            return;
        }

        var vk = _appState.HotkeyManager.SecondaryCustomVkCode;
        // Zero means no secondary hotkey; in that case the clear button is hidden.
        if (vk != 0)
        {
            var display = HotkeyTypeExtensions.ComboDisplayName(vk, _appState.HotkeyManager.SecondaryCustomModifiers);
            SecondaryCaptureButton.Content = $"Current: {display} — Click to change";
            SecondaryClearButton.Visibility = Visibility.Visible;
        }
        else
        {
            SecondaryCaptureButton.Content = "Click to assign...";
            SecondaryClearButton.Visibility = Visibility.Collapsed;
        }
    }

    private void OnSecondaryCaptureClicked(object sender, RoutedEventArgs e)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }

        // Same order as StartKeyCapture: arm first, then set the label, since arming resets all
        // labels.
        BeginKeyCapture(OnSecondaryKeyCaptured);
        SecondaryCaptureButton.Content = ">>> Press any key now <<<";
    }

    private void OnSecondaryKeyCaptured(int vkCode, int modifiers)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }

        // One-shot, like the primary capture handler.
        _appState.HotkeyManager.KeyCaptured -= OnSecondaryKeyCaptured;

        DispatcherQueue.TryEnqueue(() =>
        {
            var name = HotkeyTypeExtensions.ComboDisplayName(vkCode, modifiers);
            Log.Information("Secondary hotkey captured: 0x{Code:X2} mods={Mods} ({Name})", vkCode, modifiers, name);

            _appState.HotkeyManager.SecondaryCustomVkCode = vkCode;
            _appState.HotkeyManager.SecondaryCustomModifiers = modifiers;
            _settings.SecondaryHotkeyVkCode = vkCode;
            _settings.SecondaryHotkeyModifiers = modifiers;
            _settings.SecondaryHotkeyName = name;

            UpdateSecondaryCaptureLabel();
        });
    }

    private void OnSecondaryClearClicked(object sender, RoutedEventArgs e)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }

        // Zero is the same value UpdateSecondaryCaptureLabel treats as unassigned; the saved name
        // is cleared to null.
        _appState.HotkeyManager.SecondaryCustomVkCode = 0;
        _appState.HotkeyManager.SecondaryCustomModifiers = 0;
        _settings.SecondaryHotkeyVkCode = 0;
        _settings.SecondaryHotkeyModifiers = 0;
        _settings.SecondaryHotkeyName = null;

        UpdateSecondaryCaptureLabel();
        Log.Information("Secondary hotkey cleared");
    }

    // Language codes and display names offered in the language dropdown.
    private static (string Code, string DisplayName)[] Languages =>
        LanguageDefaults.Options;

    private void PopulateLanguageDropdown()
    {
        // Rebuilt every time because the selected model, and with it the lock, may have changed.
        LanguageComboBox.Items.Clear();

        // Force EN for English-only models and lock the dropdown
        var selectedModel = _appState!.ModelManager.GetSelectedModel();
        // With no selected model, the dropdown stays unlocked.
        var isEnglishOnly = selectedModel is not null && !selectedModel.IsMultilingual;

        foreach (var (code, name) in Languages)
        {
            var item = new ComboBoxItem { Content = name, Tag = code };
            LanguageComboBox.Items.Add(item);

            // Selects the saved language; if it is not among the options, nothing is selected
            // here.
            if (code == _settings!.Language)
            {
                LanguageComboBox.SelectedItem = item;
            }
        }

        // Selecting "en" here raises OnLanguageChanged. The dropdown is locked first, so that
        // handler gives "en" to the transcription service but keeps the saved language.
        if (isEnglishOnly)
        {
            LanguageComboBox.IsEnabled = false;
            // Stops at the first "en" item; if there is none, the locked dropdown keeps the
            // saved-language selection.
            foreach (ComboBoxItem item in LanguageComboBox.Items)
            {
                if ((string?)item.Tag == "en")
                {
                    LanguageComboBox.SelectedItem = item;
                    break;
                }
            }
        }
        else
        {
            // Unlocking comes after the saved selection, so that selection's OnLanguageChanged ran
            // under the previous enabled state.
            LanguageComboBox.IsEnabled = true;
        }
    }

    /// <summary>
    /// Saves the language, unless the dropdown is locked, and applies it to the transcription
    /// service at the same moment.
    /// </summary>
    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }

        if (LanguageComboBox.SelectedItem is ComboBoxItem item && item.Tag is string lang)
        {
            // A dropdown locked to English for an English-only model leaves the saved language.
            if (LanguageComboBox.IsEnabled)
                _settings.Language = lang;
            // Applied even when the dropdown is locked, so an English-only model transcribes in
            // "en" while settings keep the user's choice for multilingual models.
            _appState.TranscriptionService.Language = lang;
        }
    }

    private void OnDeviceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }

        if (DeviceComboBox.SelectedItem is ComboBoxItem item && item.Tag is string deviceId)
        {
            // The live device is switched before the Id is saved.
            _appState.DeviceManager.SetDevice(deviceId);
            _settings.SelectedDeviceId = deviceId;
        }
    }

    private void OnAutoPasteToggled(object sender, RoutedEventArgs e)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }

        // The runtime flag and the saved setting are both taken from the same IsOn value, the
        // pattern the toggle handlers below follow.
        _appState.AutoPasteEnabled = AutoPasteToggle.IsOn;
        _settings.AutoPasteEnabled = AutoPasteToggle.IsOn;
    }

    private void OnFillerRemovalToggled(object sender, RoutedEventArgs e)
    {
        if (_settings is null || _appState is null)
        {
            return;
        }

        _settings.FillerRemovalEnabled = FillerRemovalToggle.IsOn;
        _appState.Pipeline.IsFillerRemovalEnabled = FillerRemovalToggle.IsOn;
    }

    private void OnTextFormattingToggled(object sender, RoutedEventArgs e)
    {
        if (_settings is null || _appState is null)
        {
            return;
        }

        _settings.TextFormattingEnabled = TextFormattingToggle.IsOn;
        _appState.Pipeline.IsFormattingEnabled = TextFormattingToggle.IsOn;
    }

    private void OnSkipInternalSilenceToggled(object sender, RoutedEventArgs e)
    {
        if (_settings is null || _appState is null)
        {
            return;
        }

        _settings.SkipInternalSilenceEnabled = SkipInternalSilenceToggle.IsOn;
        _appState.TranscriptionService.SkipInternalSilence = SkipInternalSilenceToggle.IsOn;
    }

    private void OnAutoLearnToggled(object sender, RoutedEventArgs e)
    {
        if (_settings is null || _appState is null)
        {
            return;
        }

        _settings.AutoLearnCorrectionsEnabled = AutoLearnToggle.IsOn;
        _appState.AutoLearnCorrectionsEnabled = AutoLearnToggle.IsOn;
    }

    private void OnLaunchAtLoginToggled(object sender, RoutedEventArgs e)
    {
        // LaunchAtLoginManager is updated without any guard, even before Initialize; the saved
        // flag follows only once settings exist.
        LaunchAtLoginManager.SetEnabled(LaunchAtLoginToggle.IsOn);
        if (_settings is not null)
        {
            _settings.LaunchAtLogin = LaunchAtLoginToggle.IsOn;
        }
    }

    private void OnSoundEffectsToggled(object sender, RoutedEventArgs e)
    {
        // No early return here; each target is null-checked on its own, so one missing dependency
        // does not block the others.
        if (_appState?.SoundManager is not null)
        {
            _appState.SoundManager.IsEnabled = SoundEffectsToggle.IsOn;
        }
        if (_settings is not null)
        {
            _settings.SoundEffectsEnabled = SoundEffectsToggle.IsOn;
        }
        if (SoundThemePanel is not null)
        {
            SoundThemePanel.Visibility = SoundEffectsToggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void OnMediaPauseToggled(object sender, RoutedEventArgs e)
    {
        if (_appState?.MediaController is not null)
        {
            _appState.MediaController.IsEnabled = MediaPauseToggle.IsOn;
        }
        if (_settings is not null)
        {
            _settings.MediaPauseEnabled = MediaPauseToggle.IsOn;
        }
    }

    // Preset values for the transcription prompt, keyed by their button Tag.
    private static readonly Dictionary<string, string> PromptPresets = new()
    {
        { "Default", "Proper punctuation and capitalization." },
        { "Email",   "Format as a professional email. Use paragraph breaks between ideas. Proper punctuation and capitalization." },
        { "Notes",   "Use short, concise sentences. Proper punctuation. No filler." },
        { "Code",    "Preserve technical terms exactly. Use camelCase for identifiers. Use numerals for all numbers." },
        { "Casual",  "Casual conversational tone. Standard punctuation. Use contractions naturally." },
        { "Custom",  "" },
    };

    private void OnPromptPresetClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag })
        {
            return;
        }
        if (_settings is null)
        {
            return;
        }

        // An unknown tag falls back to an empty prompt, the same value the Custom preset holds.
        var value = PromptPresets.TryGetValue(tag, out var preset) ? preset : "";
        PromptTextBox.Text = value;
        _settings.TranscriptionPrompt = value;
        // The prompt is saved and applied to the app state with the same value.
        _appState?.SetTranscriptionPrompt(value);
        // For Custom the text is empty, so no preset button ends up highlighted.
        UpdatePromptPresetHighlight(value);
    }

    private void OnPromptTextChanged(object sender, TextChangedEventArgs e)
    {
        // The highlight is updated before the guard, so it follows typing even before Initialize.
        UpdatePromptPresetHighlight(PromptTextBox.Text);
        if (_settings is null)
        {
            return;
        }

        var text = PromptTextBox.Text; // raw — keep trailing space mid-typing
        // Saved on every change; OnPromptLostFocus later replaces this with a trimmed value.
        _settings.TranscriptionPrompt = text;
        _appState?.SetTranscriptionPrompt(text);
    }

    private void UpdatePromptPresetHighlight(string currentText)
    {
        // The keys match the PromptPresets keys, so a matched preset name picks its button.
        var buttons = new Dictionary<string, Button>
        {
            { "Default", PresetDefaultButton },
            { "Email",   PresetEmailButton },
            { "Notes",   PresetNotesButton },
            { "Code",    PresetCodeButton },
            { "Casual",  PresetCasualButton },
            { "Custom",  PresetCustomButton },
        };

        string? match = null;
        foreach (var (name, value) in PromptPresets)
        {
            if (name == "Custom")
            {
                continue; // Custom is the fallback, not a value match
            }
            // The text is trimmed but the preset is not, and the comparison is ordinal. For
            // example, "Use short, concise sentences. Proper punctuation. No filler.  " matches
            // Notes, but different inner spacing or letter case does not.
            if (string.Equals(currentText.Trim(), value, StringComparison.Ordinal))
            {
                match = name;
                break;
            }
        }

        // Any other non-blank text → Custom.
        if (match is null && !string.IsNullOrWhiteSpace(currentText))
        {
            // Blank or whitespace-only text leaves match null, so every button, Custom included,
            // gets the default style.
            match = "Custom";
        }

        var accentStyle = (Style?)Application.Current.Resources["AccentButtonStyle"];
        var defaultStyle = (Style?)Application.Current.Resources["DefaultButtonStyle"];

        foreach (var (name, button) in buttons)
        {
            // At most one button gets the accent style; all others are reset to the default.
            button.Style = name == match ? accentStyle : defaultStyle;
        }
    }

    private void OnPromptLostFocus(object sender, RoutedEventArgs e)
    {
        // Final save on focus loss — trim outer whitespace for cleanliness
        if (_settings is null)
        {
            return;
        }

        // The trimmed value replaces the raw text saved while typing; the text box itself keeps
        // its untrimmed text.
        var text = PromptTextBox.Text.Trim();
        _settings.TranscriptionPrompt = text;
        _appState?.SetTranscriptionPrompt(text);
    }

    private void OnRetentionDaysChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_settings is null)
        {
            return;
        }

        // A cleared NumberBox reports NaN, which leaves the saved value alone. The cast truncates,
        // so 7.9 becomes 7.
        if (!double.IsNaN(args.NewValue))
        {
            _settings.RetentionDays = (int)args.NewValue;
        }
    }

    private void OnRecordingWarnMinutesChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_settings is null || double.IsNaN(args.NewValue))
        {
            return;
        }

        // Same NaN and truncation rule; each handler saves its own value and then applies both
        // limits.
        _settings.RecordingWarnMinutes = (int)args.NewValue;
        ApplyRecordingLimits();
    }

    private void OnRecordingMaxMinutesChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_settings is null || double.IsNaN(args.NewValue))
        {
            return;
        }

        _settings.RecordingMaxMinutes = (int)args.NewValue;
        ApplyRecordingLimits();
    }

    private void ApplyRecordingLimits()
    {
        if (_settings is null)
        {
            return;
        }

        // Both limits are read back from settings, so changing one re-applies the other's saved
        // value unchanged.
        _appState?.ApplyRecordingLimits(_settings.RecordingWarnMinutes, _settings.RecordingMaxMinutes);
    }

    private void OnPurgeClicked(object sender, RoutedEventArgs e)
    {
        if (_dataStore is null || _settings is null)
        {
            return;
        }

        // Uses the saved retention, which OnRetentionDaysChanged keeps in step with the box; the
        // returned count is only logged.
        var deleted = _dataStore.PurgeOldTranscriptions(_settings.RetentionDays);
        Log.Information("Purged {Count} old transcriptions", deleted);
    }

    private async void OnRebuildStatsClicked(object sender, RoutedEventArgs e)
    {
        if (_dataStore is null)
        {
            return;
        }

        // The cast expects this handler to be attached to a Button.
        var btn = (Button)sender;
        var originalContent = btn.Content;
        // The button is disabled while the rebuild runs, so a second click cannot start a parallel
        // rebuild.
        btn.IsEnabled = false;
        btn.Content = "Rebuilding...";
        try
        {
            // Task.Run keeps the rebuild off the UI thread; the await resumes on the UI thread,
            // where the finally block touches the button.
            await Task.Run(() => _dataStore.RebuildCumulativeStats());
            Log.Information("Cumulative stats rebuild complete");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to rebuild cumulative stats");
        }
        finally
        {
            // Restored on success and on failure alike.
            btn.IsEnabled = true;
            btn.Content = originalContent;
        }
    }

    private void OnResetStatsClicked(object sender, RoutedEventArgs e)
    {
        if (_dataStore is null)
        {
            return;
        }

        // Runs synchronously on the UI thread, unlike the rebuild.
        _dataStore.ResetStats();
        Log.Information("Cumulative stats reset from Settings");
    }

    // --- Sound Theme ---

    private void PopulateSoundThemeDropdown()
    {
        SoundThemeComboBox.Items.Clear();

        foreach (var theme in SoundManager.AvailableThemes)
        {
            // The theme name serves as both display text and Tag; selecting the saved theme raises
            // OnSoundThemeChanged.
            var item = new ComboBoxItem { Content = theme, Tag = theme };
            SoundThemeComboBox.Items.Add(item);
            if (theme == _settings!.SoundTheme)
            {
                SoundThemeComboBox.SelectedItem = item;
            }
        }

        // Labels are filled last. This path can only show the custom panel, never hide it; hiding
        // is left to OnSoundThemeChanged.
        UpdateCustomSoundLabels();
    }

    private void OnSoundThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_appState?.SoundManager is null || _settings is null)
        {
            return;
        }

        if (SoundThemeComboBox.SelectedItem is ComboBoxItem item && item.Tag is string theme)
        {
            _appState.SoundManager.ThemeName = theme;
            _settings.SoundTheme = theme;

            if (CustomSoundPanel is not null)
            {
                // The custom panel is hidden for every theme except "Custom".
                CustomSoundPanel.Visibility = theme == "Custom" ? Visibility.Visible : Visibility.Collapsed;
            }

            if (theme == "Custom")
            {
                // All three saved paths are passed, including empty ones for sounds never picked.
                _appState.SoundManager.LoadCustomSounds(
                    _settings.CustomSoundStartPath,
                    _settings.CustomSoundStopPath,
                    _settings.CustomSoundCancelPath);
            }
        }
    }

    private void OnPreviewSoundClicked(object sender, RoutedEventArgs e)
    {
        if (_appState?.SoundManager is null)
        {
            return;
        }

        if (SoundThemeComboBox.SelectedItem is ComboBoxItem item && item.Tag is string theme)
        {
            _appState.SoundManager.PreviewTheme(theme);
        }
    }

    private void OnSuccessSoundToggled(object sender, RoutedEventArgs e)
    {
        if (_appState?.SoundManager is null || _settings is null)
        {
            return;
        }

        _appState.SoundManager.PlaySuccessSoundEnabled = SuccessSoundToggle.IsOn;
        _settings.SuccessSoundEnabled = SuccessSoundToggle.IsOn;
    }

    private async void OnCustomStartBrowse(object sender, RoutedEventArgs e)
    {
        // The sound type also becomes the base name of the copied file; the callback saves the
        // copy's path and shows its file name.
        await BrowseCustomSound("start", path =>
        {
            if (_settings != null) _settings.CustomSoundStartPath = path;
            CustomStartLabel.Text = System.IO.Path.GetFileName(path);
        });
    }

    private async void OnCustomStopBrowse(object sender, RoutedEventArgs e)
    {
        await BrowseCustomSound("stop", path =>
        {
            if (_settings != null) _settings.CustomSoundStopPath = path;
            CustomStopLabel.Text = System.IO.Path.GetFileName(path);
        });
    }

    private async void OnCustomCancelBrowse(object sender, RoutedEventArgs e)
    {
        await BrowseCustomSound("cancel", path =>
        {
            if (_settings != null) _settings.CustomSoundCancelPath = path;
            CustomCancelLabel.Text = System.IO.Path.GetFileName(path);
        });
    }

    /// <summary>
    /// Lets the user pick an audio file, copies it into the CustomSounds folder as the sound type
    /// plus the original extension, hands the copy's path to onPicked, then reloads all three
    /// custom sounds from settings.
    /// </summary>
    private async Task BrowseCustomSound(string soundType, Action<string> onPicked)
    {
        if (_appState?.SoundManager is null || _settings is null)
        {
            return;
        }

        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            FileTypeFilter = { ".wav", ".mp3", ".m4a" },
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.MusicLibrary,
        };
        // A desktop WinUI picker needs an owner window handle before it is shown, so the main
        // window's handle is attached here.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(
            ((App)Application.Current).MainWindow);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSingleFileAsync();
        // A cancelled picker yields null, and nothing changes.
        if (file is null)
        {
            return;
        }

        try
        {
            var soundsFolder = SelriLio.Services.DataPaths.Folder("CustomSounds");
            Directory.CreateDirectory(soundsFolder);
            var ext = System.IO.Path.GetExtension(file.Path);
            // For example, picking "ding.mp3" for "stop" gives "stop.mp3" in CustomSounds, the
            // same name CopyAsync writes.
            var destPath = System.IO.Path.Combine(soundsFolder, soundType + ext);

            // Copy into app data so the original file can be freely reorganized.
            var sourceFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(file.Path);
            Windows.Storage.StorageFolder destFolder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(soundsFolder);
            // ReplaceExisting overwrites an earlier pick of the same sound type with the same
            // extension.
            await sourceFile.CopyAsync(destFolder, soundType + ext, Windows.Storage.NameCollisionOption.ReplaceExisting);

            // Runs only after the copy succeeds, so the saved path points at the copy, not at the
            // user's file.
            onPicked(destPath);

            // The reload reads its paths from settings, which onPicked has just updated.
            _appState.SoundManager.LoadCustomSounds(
                _settings.CustomSoundStartPath,
                _settings.CustomSoundStopPath,
                _settings.CustomSoundCancelPath);
        }
        catch (Exception ex)
        {
            // Failures from folder creation through the reload are logged; the saved path changes
            // only if the copy completed.
            Log.Error(ex, "Failed to import custom sound");
        }
    }

    private void UpdateCustomSoundLabels()
    {
        if (_settings is null)
        {
            return;
        }

        // A null or empty path shows "None"; otherwise only the file name is displayed.
        CustomStartLabel.Text = string.IsNullOrEmpty(_settings.CustomSoundStartPath)
            ? "None" : System.IO.Path.GetFileName(_settings.CustomSoundStartPath);
        CustomStopLabel.Text = string.IsNullOrEmpty(_settings.CustomSoundStopPath)
            ? "None" : System.IO.Path.GetFileName(_settings.CustomSoundStopPath);
        CustomCancelLabel.Text = string.IsNullOrEmpty(_settings.CustomSoundCancelPath)
            ? "None" : System.IO.Path.GetFileName(_settings.CustomSoundCancelPath);

        // Show custom panel if we're in custom theme mode
        if (CustomSoundPanel is not null && _settings.SoundTheme == "Custom")
        {
            CustomSoundPanel.Visibility = Visibility.Visible;
        }
    }

    private void OnSoundVolumeChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_appState?.SoundManager is null || _settings is null)
        {
            return;
        }

        // Slider percent back to a fraction: 35 becomes 0.35f.
        var volume = (float)(e.NewValue / 100.0);
        _appState.SoundManager.Volume = volume;
        _settings.SoundVolume = volume;
    }

    private void OnResetOnboardingClicked(object sender, RoutedEventArgs e)
    {
        if (_settings is null)
        {
            return;
        }

        // The flag is cleared first and stays cleared even if navigation below fails.
        _settings.HasCompletedOnboarding = false;
        Log.Information("Onboarding reset - navigating to onboarding");

        // Resolve the root Frame defensively and log instead of silently no-oping.
        var rootFrame = this.XamlRoot?.Content as Frame;

        if (rootFrame is null)
        {
            Log.Warning("Reset onboarding: could not locate root navigation frame");
            return;
        }

        // Tear down the previous MainPage once navigation to onboarding has happened.
        if (rootFrame.Content is MainPage oldMainPage)
        {
            // Navigation happens first; the page being replaced is torn down afterwards.
            rootFrame.Navigate(typeof(OnboardingPage));
            oldMainPage.Teardown();
        }
        else
        {
            rootFrame.Navigate(typeof(OnboardingPage));
        }

        if (rootFrame.Content is OnboardingPage onboardingPage)
        {
            // The new onboarding page receives the same shared state objects this page holds.
            onboardingPage.Initialize(_appState!, _settings, _dataStore!);

            // On completion the flag is set again and the frame returns to a fresh MainPage,
            // initialized with the same objects.
            onboardingPage.Completed += () =>
            {
                _settings.HasCompletedOnboarding = true;
                rootFrame.Navigate(typeof(MainPage));
                if (rootFrame.Content is MainPage mainPage)
                {
                    mainPage.Initialize(_appState!, _dataStore!, _settings);
                }
            };
        }
    }

    // --- Factory Reset ---

    private async void OnFactoryResetClicked(object sender, RoutedEventArgs e)
    {
        // DefaultButton set to Close makes Cancel the default action.
        var dialog = new ContentDialog
        {
            Title = "Factory Reset",
            Content = "This will delete all settings, transcription history, models, and recordings. The app will restart.\n\nAre you sure?",
            PrimaryButtonText = "Reset Everything",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // Only the primary button resets; Cancel or dismissing the dialog does nothing.
        if (result == ContentDialogResult.Primary)
        {
            if (Application.Current is App app)
            {
                app.FactoryResetAndRestart();
            }
            else
            {
                Log.Error("Factory reset failed: application instance unavailable");
            }
        }
    }

    private async void OnOpenDataFolderClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens AppState.AppDataPath in the shell; failures such as a missing folder are
            // logged as warnings and not shown to the user.
            var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(AppState.AppDataPath);
            await Windows.System.Launcher.LaunchFolderAsync(folder);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to open data folder");
        }
    }

    // --- Card Hover Effects ---

    private void OnCardPointerEntered(object sender, PointerRoutedEventArgs e)
    {
    }

    private void OnCardPointerExited(object sender, PointerRoutedEventArgs e)
    {
    }

    // --- Additional Shortcuts ---

    private enum ExtraCaptureTarget { None, PasteLast, RetryLast, OpenHistory }

    /// <summary>
    /// All three extra shortcut rows are refreshed from HotkeyManager together.
    /// </summary>
    private void UpdateExtraShortcutLabels()
    {
        if (_appState is null)
        {
            return;
        }

        UpdateShortcutButton(PasteLastCaptureButton, PasteLastClearButton,
            _appState.HotkeyManager.PasteLastVkCode, _appState.HotkeyManager.PasteLastModifiers);
        UpdateShortcutButton(RetryLastCaptureButton, RetryLastClearButton,
            _appState.HotkeyManager.RetryLastVkCode, _appState.HotkeyManager.RetryLastModifiers);
        UpdateShortcutButton(OpenHistoryCaptureButton, OpenHistoryClearButton,
            _appState.HotkeyManager.OpenHistoryVkCode, _appState.HotkeyManager.OpenHistoryModifiers);
    }

    /// <summary>
    /// A key code of 0 means unassigned; the button then asks for a key and the clear button is
    /// hidden.
    /// </summary>
    private static void UpdateShortcutButton(Button captureBtn, Button clearBtn, int vk, int mods)
    {
        if (vk != 0)
        {
            var display = HotkeyTypeExtensions.ComboDisplayName(vk, mods);
            captureBtn.Content = $"{display} — Click to change";
            clearBtn.Visibility = Visibility.Visible;
        }
        else
        {
            captureBtn.Content = "Click to assign...";
            clearBtn.Visibility = Visibility.Collapsed;
        }
    }

    private void OnPasteLastCaptureClicked(object sender, RoutedEventArgs e)
    {
        StartExtraCapture(ExtraCaptureTarget.PasteLast, PasteLastCaptureButton);
    }

    private void OnRetryLastCaptureClicked(object sender, RoutedEventArgs e)
    {
        StartExtraCapture(ExtraCaptureTarget.RetryLast, RetryLastCaptureButton);
    }

    private void OnOpenHistoryCaptureClicked(object sender, RoutedEventArgs e)
    {
        StartExtraCapture(ExtraCaptureTarget.OpenHistory, OpenHistoryCaptureButton);
    }

    /// <summary>
    /// The target and the label are set after BeginKeyCapture because its StopKeyCapture resets the
    /// target to None and rewrites all the labels.
    /// </summary>
    private void StartExtraCapture(ExtraCaptureTarget target, Button btn)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }

        BeginKeyCapture(OnExtraKeyCaptured);
        _extraCaptureTarget = target;
        btn.Content = ">>> Press any key now <<<";
    }

    private void OnExtraKeyCaptured(int vkCode, int modifiers)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }

        _appState.HotkeyManager.KeyCaptured -= OnExtraKeyCaptured;
        // The target is copied and reset before the UI work is queued, so the queued write uses
        // the target in force when the key arrived, even if a new capture starts meanwhile.
        var target = _extraCaptureTarget;
        _extraCaptureTarget = ExtraCaptureTarget.None;

        DispatcherQueue.TryEnqueue(() =>
        {
            var name = HotkeyTypeExtensions.ComboDisplayName(vkCode, modifiers);
            Log.Information("Extra shortcut captured ({Target}): {Name}", target, name);

            // None matches no case; nothing is stored and the labels are just refreshed.
            switch (target)
            {
                case ExtraCaptureTarget.PasteLast:
                    _appState.HotkeyManager.PasteLastVkCode = vkCode;
                    _appState.HotkeyManager.PasteLastModifiers = modifiers;
                    _settings.PasteLastVkCode = vkCode;
                    _settings.PasteLastModifiers = modifiers;
                    break;
                case ExtraCaptureTarget.RetryLast:
                    _appState.HotkeyManager.RetryLastVkCode = vkCode;
                    _appState.HotkeyManager.RetryLastModifiers = modifiers;
                    _settings.RetryLastVkCode = vkCode;
                    _settings.RetryLastModifiers = modifiers;
                    break;
                case ExtraCaptureTarget.OpenHistory:
                    _appState.HotkeyManager.OpenHistoryVkCode = vkCode;
                    _appState.HotkeyManager.OpenHistoryModifiers = modifiers;
                    _settings.OpenHistoryVkCode = vkCode;
                    _settings.OpenHistoryModifiers = modifiers;
                    break;
            }

            UpdateExtraShortcutLabels();
        });
    }

    private void OnPasteLastClearClicked(object sender, RoutedEventArgs e)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }
        // Zero code and zero modifiers restore the unassigned state that UpdateShortcutButton
        // shows as "Click to assign...".
        _appState.HotkeyManager.PasteLastVkCode = 0;
        _appState.HotkeyManager.PasteLastModifiers = 0;
        _settings.PasteLastVkCode = 0;
        _settings.PasteLastModifiers = 0;
        UpdateExtraShortcutLabels();
    }

    private void OnRetryLastClearClicked(object sender, RoutedEventArgs e)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }
        _appState.HotkeyManager.RetryLastVkCode = 0;
        _appState.HotkeyManager.RetryLastModifiers = 0;
        _settings.RetryLastVkCode = 0;
        _settings.RetryLastModifiers = 0;
        UpdateExtraShortcutLabels();
    }

    private void OnOpenHistoryClearClicked(object sender, RoutedEventArgs e)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }
        _appState.HotkeyManager.OpenHistoryVkCode = 0;
        _appState.HotkeyManager.OpenHistoryModifiers = 0;
        _settings.OpenHistoryVkCode = 0;
        _settings.OpenHistoryModifiers = 0;
        UpdateExtraShortcutLabels();
    }

    private void OnHandsFreeToggled(object sender, RoutedEventArgs e)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }
        // The live flag is set on HotkeyManager before it is saved.
        _appState.HotkeyManager.HandsFreeEnabled = HandsFreeToggle.IsOn;
        _settings.HandsFreeEnabled = HandsFreeToggle.IsOn;
    }

    private void OnMiddleClickToggled(object sender, RoutedEventArgs e)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }
        _appState.HotkeyManager.IsMiddleClickEnabled = MiddleClickToggle.IsOn;
        _settings.IsMiddleClickEnabled = MiddleClickToggle.IsOn;
        if (MiddleClickDelayPanel is not null)
        {
            // The delay panel follows the toggle, the same rule LoadSettings applies.
            MiddleClickDelayPanel.Visibility = MiddleClickToggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void OnMiddleClickDelayChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_appState is null || _settings is null)
        {
            return;
        }
        // The slider runs from 50 to 1000 in steps of 50, as set in XAML, so ms stays in that
        // range.
        var ms = (int)e.NewValue;
        // The live delay and the saved delay get the same truncated value.
        _appState.HotkeyManager.MiddleClickDelayMs = ms;
        _settings.MiddleClickDelayMs = ms;
        if (MiddleClickDelayLabel is not null)
        {
            MiddleClickDelayLabel.Text = $"{ms} ms";
        }
    }

    // --- Mini-Recorder ---

    private void OnMiniRecorderToggled(object sender, RoutedEventArgs e)
    {
        if (_settings is null)
        {
            return;
        }
        _settings.MiniRecorderEnabled = MiniRecorderToggle.IsOn;
        // The cast expects Application.Current to be the App type.
        var app = (App)Application.Current;
        if (MiniRecorderToggle.IsOn)
        {
            app.ShowMiniRecorder();
        }
        else
        {
            app.HideMiniRecorder();
        }
        // Same visibility rule LoadSettings uses for the reset-position button.
        MiniRecorderResetButton.Visibility = MiniRecorderToggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnMiniRecorderResetPosition(object sender, RoutedEventArgs e)
    {
        if (_settings is null)
        {
            return;
        }
        // Saved coordinates are overwritten before the app resets the live window position.
        _settings.MiniRecorderX = -1;
        _settings.MiniRecorderY = -1;
        ((App)Application.Current).ResetMiniRecorderPosition();
    }

    // --- Theme ---

    private static readonly string[] ThemeOptions = ["System", "Light", "Dark"];

    private void PopulateThemeDropdown()
    {
        ThemeComboBox.Items.Clear();

        foreach (var option in ThemeOptions)
        {
            var item = new ComboBoxItem { Content = option, Tag = option };
            ThemeComboBox.Items.Add(item);
            // The saved AppTheme must match one of these strings exactly; otherwise nothing is
            // selected.
            if (option == _settings!.AppTheme)
            {
                ThemeComboBox.SelectedItem = item;
            }
        }
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_settings is null)
        {
            return;
        }
        if (ThemeComboBox.SelectedItem is ComboBoxItem item && item.Tag is string theme)
        {
            _settings.AppTheme = theme;
            // Saved first, then applied to the running window.
            ApplyTheme(theme);
        }
    }

    private static void ApplyTheme(string theme)
    {
        var app = Application.Current as App;
        // If there is no main window, or its content is not a FrameworkElement, the choice is only
        // saved and not applied.
        if (app?.MainWindow?.Content is FrameworkElement root)
        {
            // "System" and any other unlisted string map to ElementTheme.Default, which defers to
            // the application theme.
            root.RequestedTheme = theme switch
            {
                "Light" => ElementTheme.Light,
                "Dark" => ElementTheme.Dark,
                _ => ElementTheme.Default
            };
            // The title bar is updated after the root theme changes so the two match.
            app.ApplyTitleBarTheme();
        }
    }
}
