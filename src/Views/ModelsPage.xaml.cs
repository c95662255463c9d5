/*
 * Builds the list of speech models for this page and handles the download, select, delete and
 * import actions for them. RefreshList combines ModelManager state with SystemCapabilities
 * rankings into flat ModelItem rows that are bound to ModelList. Each action handler calls into
 * ModelManager and then calls RefreshList to rebuild every row. Every handler does nothing until
 * Initialize has supplied the manager. Download progress, whether it comes from the manager's
 * PropertyChanged event or from the download's IProgress callback, is applied to controls through
 * DispatcherQueue.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelriLio.Models;
using SelriLio.Services;
using Serilog;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SelriLio.Views;

/// <summary>
/// Display-ready values for one row of ModelList. RefreshList sets every property, so these
/// defaults apply only to items built some other way.
/// </summary>
public class ModelItem
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string SizeDisplay { get; set; } = "";
    public string LanguageDisplay { get; set; } = "";
    public string StatusBadge { get; set; } = "";
    public string ActionLabel { get; set; } = "Download";
    public string RankBadge { get; set; } = "";
    public Visibility RankVisible { get; set; } = Visibility.Collapsed;
    public Visibility DeleteVisible { get; set; } = Visibility.Collapsed;
    public string SpeedDisplay { get; set; } = "";
    public string AccuracyDisplay { get; set; } = "";
    public string RamDisplay { get; set; } = "";
    /// <summary>
    /// Width of the speed bar, computed as SpeedScore times 60; for example, a score of 0.75 gives
    /// a width of 45.
    /// </summary>
    public double SpeedBarWidth { get; set; }
    public double AccuracyBarWidth { get; set; }
    public string WarningText { get; set; } = "";
    public Visibility WarningVisible { get; set; } = Visibility.Collapsed;
    public Visibility ActionVisible { get; set; } = Visibility.Visible;
    public double ItemOpacity { get; set; } = 1.0;
    public bool IsClickable { get; set; } = true;
}

public sealed partial class ModelsPage : Page
{
    /// <summary>
    /// Stays null until Initialize runs. Every handler returns early while it is null.
    /// </summary>
    private ModelManager? _modelManager;

    public ModelsPage()
    {
        this.InitializeComponent();
        this.Loaded += OnPageLoaded;
        this.Unloaded += OnPageUnloaded;
    }

    public void Initialize(ModelManager modelManager)
    {
        _modelManager = modelManager;
        RefreshList();
    }

    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        // This is the only place the page subscribes, so Initialize must run before the page loads
        // for the progress bar to follow DownloadProgress.
        if (_modelManager != null)
            _modelManager.PropertyChanged += OnModelManagerPropertyChanged;
    }

    private void OnPageUnloaded(object sender, RoutedEventArgs e)
    {
        if (_modelManager != null)
            _modelManager.PropertyChanged -= OnModelManagerPropertyChanged;
    }

    private void OnModelManagerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The event can be raised from any thread, so the control update is queued onto the page's
        // dispatcher rather than done inline.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (e.PropertyName == nameof(ModelManager.DownloadProgress))
                DownloadProgress.Value = (_modelManager?.DownloadProgress ?? 0) * 100;
        });
    }

    public void RefreshList()
    {
        if (_modelManager == null) return;
        // Updates the downloaded flags first, because every IsDownloaded read below depends on
        // them.
        _modelManager.RefreshDownloadedStatus();

        // Models that are not opt-in are ranked together in one pass. Each opt-in model is ranked
        // alone in a one-element set and its entry is merged in afterwards.
        var rankings = SystemCapabilities.Rankings(PredefinedModels.All.Where(m => !m.IsOptIn).ToArray());
        foreach (var opt in PredefinedModels.All.Where(m => m.IsOptIn))
            rankings[opt.Name] = SystemCapabilities.Rankings(new[] { opt })[opt.Name];

        // Adds hidden fallback models only when they are already downloaded, so they can still be
        // selected or deleted.
        var items = PredefinedModels.Visible
            .Concat(PredefinedModels.All.Where(m => m.IsHiddenFallback && m.IsDownloaded))
            .Select(m =>
        {
            // When a model has no ranking, ranking stays null and every ranking?. test below falls
            // through: no badge, the generic warning, and the row is not treated as problematic.
            rankings.TryGetValue(m.Name, out var ranking);
            var isSelected = m.Name == _modelManager.SelectedModelName;
            var isProblematic = ranking?.Recommendation == ModelRecommendation.RequiresMoreRAM;
            var isRetired = !PredefinedModels.IsUserSelectable(m);
            var isUnsupported = !_modelManager.SupportsCurrentLanguage(m);
            var enginePending = m.Engine == ModelEngine.Parakeet
                && !Services.Parakeet.ParakeetEngine.NativeFilesPresent(null)
                ? "The Parakeet engine is not installed with this build of the app."
                : null;
            // A model that is downloaded but does not support the current language cannot be
            // selected. A model that is not downloaded can still be downloaded.
            var cannotSelect = isRetired || enginePending != null || (isUnsupported && m.IsDownloaded);

            string rankBadge = "";
            // The selected model and opt-in models never get a rank badge.
            if (!isSelected && !m.IsOptIn && ranking?.BadgeText != null)
                rankBadge = ranking.BadgeText;

            string warning;
            switch (ranking?.Recommendation)
            {
                case ModelRecommendation.Slow:
                    warning = "May run slowly on your system - consider a smaller model";
                    break;
                case ModelRecommendation.RequiresMoreRAM:
                    // For example, 5.5 GB needed on 7.8 GB of RAM reads "needs 5.5 GB RAM - your
                    // system has 8 GB".
                    warning = $"This model needs {m.RamUsageGb:F1} GB RAM - your system has {SystemCapabilities.TotalRamGb:F0} GB";
                    break;
                default:
                    warning = "First transcription may take 10+ seconds while the model loads";
                    break;
            }
            // Precedence of warnings: a missing engine overrides the language warning, which
            // overrides the ranking warning. WarningVisible is always Visible, so every row shows
            // one of them.
            if (enginePending != null) warning = enginePending;
            else if (isUnsupported) warning = "English only. Set Language to English (or Auto) in Settings to use it.";

            // A too-large model that is not downloaded, or any model that cannot be selected, gets
            // an empty, hidden action. Otherwise the action reads Download, Select or Active. Only
            // the too-large, undownloaded case is dimmed to 0.4 and made unclickable.
            return new ModelItem
            {
                Name = m.Name,
                DisplayName = m.DisplayName,
                Description = m.Description,
                SizeDisplay = m.SizeDisplay,
                LanguageDisplay = m.IsMultilingual ? "Multilingual" : "English only",
                StatusBadge = m.IsDownloaded ? (isSelected ? "Active" : isRetired ? "Retired" : "Downloaded") : "",
                ActionLabel = (isProblematic && !m.IsDownloaded) || cannotSelect ? "" : (m.IsDownloaded ? (isSelected ? "Active" : "Select") : "Download"),
                ActionVisible = (isProblematic && !m.IsDownloaded) || cannotSelect ? Visibility.Collapsed : Visibility.Visible,
                RankBadge = rankBadge,
                RankVisible = !string.IsNullOrEmpty(rankBadge) ? Visibility.Visible : Visibility.Collapsed,
                DeleteVisible = (m.IsDownloaded && !isSelected) ? Visibility.Visible : Visibility.Collapsed,
                SpeedDisplay = $"{m.SpeedScore * 100f:F0}%",
                AccuracyDisplay = $"{m.AccuracyScore * 100f:F0}%",
                RamDisplay = $"RAM: {m.RamUsageGb:F1} GB",
                SpeedBarWidth = m.SpeedScore * 60f,
                AccuracyBarWidth = m.AccuracyScore * 60f,
                WarningText = warning,
                WarningVisible = Visibility.Visible,
                ItemOpacity = isProblematic && !m.IsDownloaded ? 0.4 : 1.0,
                IsClickable = !isProblematic || m.IsDownloaded
            };
        }).ToList();

        // Setting ItemsSource replaces the whole list, so row containers are rebuilt on every
        // refresh.
        ModelList.ItemsSource = items;

        var totalUsage = _modelManager.GetTotalDiskUsage();
        // The usage is divided by 1024*1024 to show it in mebibytes.
        DiskUsageText.Text = $"Disk usage: {totalUsage / (1024 * 1024)} MB";
    }

    private async void OnModelActionClicked(object sender, RoutedEventArgs e)
    {
        if (_modelManager == null) return;
        if (sender is not Button btn || btn.Tag is not string modelName) return;
        var model = PredefinedModels.FindByName(modelName);
        if (model == null) return;

        // Rankings here cover all models in a single pass. A model that is not downloadable is
        // never downloaded, even if its button was reachable.
        if (SystemCapabilities.Rankings(PredefinedModels.All).TryGetValue(modelName, out var rk)
            && !rk.IsDownloadable && !model.IsDownloaded)
            return;

        // A model that is already on disk is selected directly without downloading.
        if (model.IsDownloaded)
        {
            _modelManager.SelectModel(modelName);
            RefreshList();
            return;
        }
        // Disables every row's action button so a second download cannot start. The finally block
        // re-enables them.
        SetAllActionButtonsEnabled(false);

        DownloadProgress.Visibility = Visibility.Visible;
        DownloadStatusText.Text = "Downloading " + model.DisplayName + "...";
        // Each report is queued to the UI thread. A value of p = 0.42 sets the bar to 42 and the
        // text to "42%".
        var progress = new Progress<double>(p =>
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                DownloadProgress.Value = p * 100;
                DownloadStatusText.Text = $"Downloading {model.DisplayName}... {p * 100:F0}%";
            });
        });

        try
        {
            // The model is selected only when the download returns true. A false result and an
            // exception both end with "Download failed."
            var success = await _modelManager.DownloadModelAsync(model, progress);
            DownloadStatusText.Text = success ? model.DisplayName + " downloaded!" : "Download failed.";
            if (success)
                _modelManager.SelectModel(modelName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Model download failed");
            DownloadStatusText.Text = "Download failed.";
        }
        finally
        {
            // Runs on every outcome, so the progress bar is always hidden, the buttons restored
            // and the list rebuilt.
            DownloadProgress.Visibility = Visibility.Collapsed;
            SetAllActionButtonsEnabled(true);
            RefreshList();
        }
    }

    private async void OnDeleteModelClicked(object sender, RoutedEventArgs e)
    {
        if (_modelManager == null) return;
        if (sender is not Button btn || btn.Tag is not string modelName) return;
        var model = PredefinedModels.FindByName(modelName);
        // The active model cannot be deleted, which matches DeleteVisible in RefreshList.
        if (model == null || model.Name == _modelManager.SelectedModelName) return;

        // DefaultButton is Close, so pressing Enter cancels rather than deletes.
        var dialog = new ContentDialog
        {
            Title = $"Delete {model.DisplayName}?",
            Content = $"This removes the {model.SizeDisplay} model file from this PC. You can download it again later, but it will need the full download.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // Only the Delete button removes the file. Cancel or dismissing the dialog leaves it in
        // place.
        if (result == ContentDialogResult.Primary)
        {
            _modelManager.DeleteModel(model);
            RefreshList();
        }
    }

    private async void OnImportModelClicked(object sender, RoutedEventArgs e)
    {
        if (_modelManager == null) return;

        var picker = new FileOpenPicker();
        // A WinUI desktop picker must be tied to a window handle before it is shown. The handle
        // comes from the app's main window.
        var hwnd = WindowNative.GetWindowHandle((Application.Current as App)!.MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);

        // Only files with the .bin extension can be picked.
        picker.FileTypeFilter.Add(".bin");

        var file = await picker.PickSingleFileAsync();
        if (file != null)
        {
            try
            {
                var dest = Path.Combine(ModelManager.ModelsDirectory, file.Name);
                // A file with the same name is never overwritten. The user gets a message and the
                // copy is skipped.
                if (File.Exists(dest))
                {
                    DownloadStatusText.Text = $"Model '{file.Name}' already exists.";
                    return;
                }

                // The file is copied under its own name. Errors such as access or disk failures
                // are caught below and shown in the status text.
                File.Copy(file.Path, dest);
                DownloadStatusText.Text = $"Imported '{file.Name}' successfully.";
                Log.Information("Imported custom model: {Name}", file.Name);
                RefreshList();
            }
            catch (Exception ex)
            {
                DownloadStatusText.Text = $"Import failed: {ex.Message}";
                Log.Error(ex, "Failed to import model");
            }
        }
    }

    /// <summary>
    /// ContainerFromItem returns null for rows that are not realized, so only rows currently
    /// created are toggled, and only the first Button found in each row.
    /// </summary>
    private void SetAllActionButtonsEnabled(bool enabled)
    {
        foreach (var item in ModelList.Items)
        {
            var container = ModelList.ContainerFromItem(item);
            if (container != null)
            {
                var button = FindDescendant<Button>(container);
                if (button != null) button.IsEnabled = enabled;
            }
        }
    }

    /// <summary>
    /// Searches depth-first, testing each child before descending into it. Returns default, which
    /// is null, when no match exists.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            var result = FindDescendant<T>(child);
            if (result != null) return result;
        }
        return default;
    }
}
