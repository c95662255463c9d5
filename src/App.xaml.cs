using System.Diagnostics;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelriLio.Audio;
using SelriLio.Data;
using SelriLio.Models;
using SelriLio.Services;
using SelriLio.State;
using SelriLio.Views;
using Serilog;

namespace SelriLio;

/// <summary>
/// The application: decides the data root, sets up logging, creates the services with the saved settings
/// in force, and owns the main window, the mini recorder and the tray icon. Closing the window keeps the
/// program running in the tray, since dictation works without it.
/// </summary>
public sealed partial class App : Application
{
    private readonly bool _startMinimized;
    private DispatcherQueue _dispatcherQueue = null!;
    private DataStore? _dataStore;
    private SettingsService? _settings;
    private UpdateService? _updateService;
    private MiniRecorderWindow? _miniRecorder;
    private TrayIconWithContextMenu? _trayIcon;
    private System.Drawing.Icon? _trayIconImage; // kept: the tray uses its handle, which its finalizer would free
    private string? _offeredUpdateVersion;
    private PopupMenuItem? _restartToUpdateItem;
    private Timer? _purgeTimer;
    private bool _exiting;

    public App(string[] args)
    {
        // LaunchAtLoginManager and UpdateService start the program with --minimized: the tray only.
        _startMinimized = args.Contains("--minimized");
        InitializeComponent();
    }

    public Window? MainWindow { get; private set; }
    public AppState? AppState { get; private set; }

    protected override void OnLaunched(LaunchActivatedEventArgs e)
    {
        // The data root is decided before any store or log opens a file in it.
        var migration = AppState.MigrateDataRoot();
        AppState.MigrateDataFromInstallRoot();
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(DataPaths.Logs, "selrilio-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();
        Log.Information("SelriLio {Version} starting, data root {Root} ({Outcome})", AppVersionInfo.AppVersion, DataPaths.Active, migration.Outcome);
        foreach (var note in migration.Notes)
            Log.Information("Data root migration: {Note}", note);

        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        var dataStore = _dataStore = new DataStore();
        dataStore.RebaseAudioFilePaths(DataPaths.Rebase);
        dataStore.BootstrapStatsIfNeeded();
        dataStore.MigrateShortcutTriggersToInsertPrefix();
        var settings = _settings = new SettingsService();
        TrialManager.Shared.Initialize(settings);
        LicenseManager.Shared.StartPeriodicRevalidation();

        AppState = CreateAppState(dataStore, settings);
        AppState.Initialize();
        _purgeTimer = new Timer(_ => PurgeOldTranscriptions(dataStore, settings), null, TimeSpan.Zero, HistoryRetention.AutoPurgeInterval);

        var updateService = _updateService = new UpdateService();
        // Raised on the thread that ran the check.
        updateService.UpdateReady += version => _dispatcherQueue.TryEnqueue(() => OnUpdateReady(version));
        _ = updateService.CheckForUpdatesAsync();
        updateService.StartPeriodicChecks();

        CreateMainWindow(dataStore, settings);
        CreateTrayIcon();
        if (settings.MiniRecorderEnabled)
            ShowMiniRecorder();
    }

    /// <summary>Runs on a timer thread, where an exception would end the program.</summary>
    private static void PurgeOldTranscriptions(DataStore dataStore, SettingsService settings)
    {
        try
        {
            dataStore.PurgeOldTranscriptions(settings.RetentionDays);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Retention purge failed; it runs again at the next interval");
        }
    }

    /// <summary>Creates the services and hands each its saved setting, so what Settings shows is what is in force.</summary>
    private AppState CreateAppState(DataStore dataStore, SettingsService settings)
    {
        var modelManager = new ModelManager { LanguageProvider = () => settings.Language };
        var transcriptionService = new WhisperTranscriptionService
        {
            Language = settings.Language,
            SkipInternalSilence = settings.SkipInternalSilenceEnabled,
        };
        var deviceManager = new AudioDeviceManager();
        if (settings.SelectedDeviceId is { } deviceId)
            deviceManager.SetDevice(deviceId);
        var pipeline = new TranscriptionPipeline(dataStore)
        {
            IsFillerRemovalEnabled = settings.FillerRemovalEnabled,
            IsFormattingEnabled = settings.TextFormattingEnabled,
        };
        var hotkeyManager = new GlobalHotkeyManager
        {
            PrimaryHotkey = settings.PrimaryHotkey,
            CustomVkCode = settings.CustomHotkeyVkCode,
            CustomModifiers = settings.CustomHotkeyModifiers,
            SecondaryCustomVkCode = settings.SecondaryHotkeyVkCode,
            SecondaryCustomModifiers = settings.SecondaryHotkeyModifiers,
            PasteLastVkCode = settings.PasteLastVkCode,
            PasteLastModifiers = settings.PasteLastModifiers,
            RetryLastVkCode = settings.RetryLastVkCode,
            RetryLastModifiers = settings.RetryLastModifiers,
            OpenHistoryVkCode = settings.OpenHistoryVkCode,
            OpenHistoryModifiers = settings.OpenHistoryModifiers,
            HandsFreeEnabled = settings.HandsFreeEnabled,
            IsMiddleClickEnabled = settings.IsMiddleClickEnabled,
            MiddleClickDelayMs = settings.MiddleClickDelayMs,
        };
        var soundManager = new SoundManager
        {
            IsEnabled = settings.SoundEffectsEnabled,
            ThemeName = settings.SoundTheme,
            Volume = settings.SoundVolume,
            PlaySuccessSoundEnabled = settings.SuccessSoundEnabled,
        };
        if (settings.SoundTheme == "Custom")
            soundManager.LoadCustomSounds(settings.CustomSoundStartPath, settings.CustomSoundStopPath, settings.CustomSoundCancelPath);

        var appState = new AppState(deviceManager, new Recorder(deviceManager), transcriptionService, pipeline, modelManager,
            hotkeyManager, dataStore, new MediaController { IsEnabled = settings.MediaPauseEnabled }, soundManager)
        {
            AutoPasteEnabled = settings.AutoPasteEnabled,
            AutoLearnCorrectionsEnabled = settings.AutoLearnCorrectionsEnabled,
            PerfAutoTuneEnabled = settings.PerfAutoTuneEnabled,
            StreamingTranscriptionEnabled = settings.StreamingTranscriptionEnabled,
        };
        modelManager.SelectedModelChanged += name => settings.SelectedModelName = name;
        // A retired or unknown saved model gives way to its replacement, which the handler above saves.
        modelManager.SelectModel(PredefinedModels.ResolveReplacementFor(settings.SelectedModelName) ?? settings.SelectedModelName);
        appState.ModelAutoSwitched += name => settings.SelectedModelName = name;
        appState.SetTranscriptionPrompt(settings.TranscriptionPrompt);
        appState.ApplyRecordingLimits(settings.RecordingWarnMinutes, settings.RecordingMaxMinutes);

        // The shortcuts come from the hook thread; what they start belongs to the UI thread.
        hotkeyManager.EscapePressed += pressedInOurApp => _dispatcherQueue.TryEnqueue(() => appState.CancelFromEscape(pressedInOurApp));
        hotkeyManager.PasteLastRequested += () => _dispatcherQueue.TryEnqueue(async () =>
        {
            if (!string.IsNullOrEmpty(appState.LastTranscription))
                await CursorPaster.PasteTextAsync(appState.LastTranscription);
        });
        hotkeyManager.RetryLastRequested += () => _dispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                await appState.RetryLastTranscriptionAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Retry of the last recording failed");
                appState.LastError = ex.Message;
            }
        });
        hotkeyManager.OpenHistoryRequested += () => _dispatcherQueue.TryEnqueue(() =>
        {
            ShowMainWindow();
            (((SelriLio.MainWindow)MainWindow!).RootFrame.Content as MainPage)?.NavigateToHistory();
        });
        return appState;
    }

    /// <summary>
    /// With no licence and no trial ever begun, the root Frame shows the licence page first, so the trial
    /// starts before onboarding's try-it dictation; then onboarding until it is done, then MainPage.
    /// </summary>
    private void CreateMainWindow(DataStore dataStore, SettingsService settings)
    {
        var window = new SelriLio.MainWindow();
        MainWindow = window;
        window.AppWindow.Closing += OnMainWindowClosing;
        window.RootFrame.RequestedTheme = Enum.TryParse<ElementTheme>(settings.AppTheme, out var theme) ? theme : ElementTheme.Default;
        ApplyTitleBarTheme();

        var trial = TrialManager.Shared;
        if (!LicenseManager.Shared.IsActivated && trial.TrialStartDate is null && !trial.TrialExpired)
        {
            window.RootFrame.Navigate(typeof(LicenseActivationPage));
            var activation = (LicenseActivationPage)window.RootFrame.Content;
            activation.Initialize(AppState!, settings);
            activation.LicenseValidated += () => ShowOnboardingOrMainPage(window.RootFrame, dataStore, settings);
        }
        else
        {
            ShowOnboardingOrMainPage(window.RootFrame, dataStore, settings);
        }

        if (!_startMinimized)
            window.Activate();
    }

    private void ShowOnboardingOrMainPage(Frame rootFrame, DataStore dataStore, SettingsService settings)
    {
        if (settings.HasCompletedOnboarding)
        {
            ShowMainPage(rootFrame, dataStore, settings);
        }
        else
        {
            rootFrame.Navigate(typeof(OnboardingPage));
            var onboarding = (OnboardingPage)rootFrame.Content;
            onboarding.Initialize(AppState!, settings, dataStore);
            onboarding.Completed += () => ShowMainPage(rootFrame, dataStore, settings);
        }
    }

    private void ShowMainPage(Frame rootFrame, DataStore dataStore, SettingsService settings)
    {
        rootFrame.Navigate(typeof(MainPage));
        ((MainPage)rootFrame.Content).Initialize(AppState!, dataStore, settings);
    }

    private void ShowMainWindow()
    {
        MainWindow?.AppWindow.Show();
        MainWindow?.Activate();
    }

    /// <summary>Closing the window hides it to the tray; the first time, a notice says so.</summary>
    private void OnMainWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_exiting)
            return;
        args.Cancel = true;
        sender.Hide();
        if (_settings is { HasShownTrayToast: false })
        {
            _trayIcon?.ShowNotification("SelriLio is still running",
                "Dictation keeps working. Open SelriLio or quit from its icon in the tray.");
            _settings.HasShownTrayToast = true;
        }
    }

    public void ApplyTitleBarTheme()
    {
        if (MainWindow?.Content is FrameworkElement root)
        {
            MainWindow.AppWindow.TitleBar.PreferredTheme = root.RequestedTheme switch
            {
                ElementTheme.Light => TitleBarTheme.Light,
                ElementTheme.Dark => TitleBarTheme.Dark,
                _ => TitleBarTheme.UseDefaultAppMode,
            };
        }
    }

    public void ShowMiniRecorder()
    {
        if (_miniRecorder is not null || AppState is null || _settings is null)
            return;
        _miniRecorder = new MiniRecorderWindow();
        _miniRecorder.Initialize(AppState, _settings);
    }

    public void HideMiniRecorder()
    {
        _miniRecorder?.Cleanup();
        _miniRecorder?.Close();
        _miniRecorder = null;
    }

    public void ResetMiniRecorderPosition() => _miniRecorder?.ResetPosition();

    private void CreateTrayIcon()
    {
        _restartToUpdateItem = new PopupMenuItem("Restart to update", (_, _) => _dispatcherQueue.TryEnqueue(RestartToUpdate))
        {
            Visible = false,
        };
        _trayIcon = new TrayIconWithContextMenu
        {
            Icon = (_trayIconImage = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!).Handle,
            ToolTip = "SelriLio",
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem("Open SelriLio", (_, _) => _dispatcherQueue.TryEnqueue(ShowMainWindow)),
                    new PopupMenuItem("Check for updates", (_, _) => _dispatcherQueue.TryEnqueue(async () => await CheckForUpdatesAsync())),
                    _restartToUpdateItem,
                    new PopupMenuSeparator(),
                    new PopupMenuItem("Quit", (_, _) => _dispatcherQueue.TryEnqueue(Quit)),
                },
            },
        };
        _trayIcon.MessageWindow.MouseEventReceived += (_, args) =>
        {
            if (args.MouseEvent == MouseEvent.IconLeftMouseUp)
                _dispatcherQueue.TryEnqueue(ShowMainWindow);
        };
        _trayIcon.Create();
    }

    private async Task CheckForUpdatesAsync()
    {
        ShowMainWindow();
        var offeredBefore = _offeredUpdateVersion;
        var result = await _updateService!.CheckForUpdatesAsync(userInitiated: true);
        // A newly downloaded update is presented by OnUpdateReady, which the check raises; one offered
        // before (and put off with Later) is presented here again.
        if (result.Outcome == UpdateCheckOutcome.UpdateReady && result.Version != offeredBefore)
            return;
        try
        {
            if (await ShowUpdateMessageAsync(result) == ContentDialogResult.Primary)
                RestartToUpdate();
        }
        catch (Exception ex)
        {
            // Another dialog was open.
            Log.Warning(ex, "Could not show the update message");
        }
    }

    /// <summary>
    /// Restart now applies the update; later (or no window to ask in) applies it silently when the program
    /// exits, and the tray menu offers the restart meanwhile. The periodic checks raise this again for the
    /// same version, which is offered once.
    /// </summary>
    private async void OnUpdateReady(string version)
    {
        if (version == _offeredUpdateVersion)
            return;
        _offeredUpdateVersion = version;
        _restartToUpdateItem!.Visible = true;
        try
        {
            if (MainWindow?.AppWindow.IsVisible == true
                && await ShowUpdateMessageAsync(new UpdateCheckResult(UpdateCheckOutcome.UpdateReady, version)) == ContentDialogResult.Primary)
            {
                RestartToUpdate();
                return;
            }
        }
        catch (Exception ex)
        {
            // Another dialog was open; the update still applies on exit.
            Log.Warning(ex, "Could not show the update message");
        }
        _updateService!.ScheduleSilentApplyOnExit();
    }

    private void RestartToUpdate()
    {
        ShutDown();
        _updateService!.ApplyAndRestart();
        // Reached only when there was no update to apply.
        Exit();
    }

    private async Task<ContentDialogResult> ShowUpdateMessageAsync(UpdateCheckResult result)
    {
        var message = UpdateCheckPresenter.Describe(result, AppVersionInfo.AppVersion);
        var dialog = new ContentDialog
        {
            Title = message.Title,
            Content = message.Body,
            PrimaryButtonText = message.PrimaryButtonText ?? "",
            CloseButtonText = message.CloseButtonText,
            XamlRoot = MainWindow!.Content.XamlRoot,
        };
        return await dialog.ShowAsync();
    }

    /// <summary>
    /// Deletes the user data (FactoryResetFiles) once every service has let go of its files, tells the user
    /// what could not be deleted, and starts the program again.
    /// </summary>
    public async void FactoryResetAndRestart()
    {
        Log.Warning("Factory reset: deleting the user data and restarting");
        ShutDown();
        var remaining = FactoryResetFiles.DeleteAll(DataPaths.Active, DataPaths.LegacyDataRoot);
        if (remaining.Count > 0 && MainWindow is not null)
        {
            await new ContentDialog
            {
                Title = "Some files could not be deleted",
                Content = "Delete these by hand:\n" + string.Join("\n", remaining),
                CloseButtonText = "Restart",
                XamlRoot = MainWindow.Content.XamlRoot,
            }.ShowAsync();
        }
        Process.Start(Environment.ProcessPath!);
        Exit();
    }

    private void Quit()
    {
        ShutDown();
        Exit();
    }

    private void ShutDown()
    {
        _exiting = true;
        _purgeTimer?.Dispose();
        _trayIcon?.Dispose();
        _trayIconImage?.Dispose();
        HideMiniRecorder();
        AppState?.Dispose();
        Log.Information("SelriLio exiting");
        Log.CloseAndFlush();
    }
}
