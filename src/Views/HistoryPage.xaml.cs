/*
 * Shows saved transcriptions as a searchable list with a detail pane, where each can be rated,
 * copied, played back, deleted singly, in bulk or all at once, and exported to text or CSV.
 * RefreshList rebuilds the in-memory item list from the data store and ApplyFilter feeds a
 * filtered copy of it to the list control, so Initialize must supply the store before anything
 * shows. The selected transcription is tracked by id, not by object, because every refresh creates
 * new item objects. One NAudio player at a time is held in fields, and any selection change,
 * deletion or unload stops and disposes it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using NAudio.Wave;
using SelriLio.Data;
using SelriLio.Helpers;
using SelriLio.Services;
using Serilog;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SelriLio.Views;

public partial class HistoryPage : Page
{
    private DataStore? _dataStore;
    /// <summary>
    /// Unfiltered items from the last refresh; searches, bulk selection and counts all work from
    /// this list, while the list control only ever sees filtered copies.
    /// </summary>
    private List<HistoryItem> _allItems = [];
    private bool _bulkMode;
    /// <summary>
    /// Kept as an id so the selection can be found again among the new objects that each
    /// RefreshList creates.
    /// </summary>
    private Guid? _selectedId;
    private AudioFileReader? _audioReader;
    private WaveOutEvent? _waveOut;
    /// <summary>
    /// Path of the file now loaded in the player, compared in OnPlayClicked to make a second Play
    /// click on the same item act as Stop.
    /// </summary>
    private string? _playingFilePath;

    public HistoryPage()
    {
        this.InitializeComponent();
    }

    public void Initialize(DataStore dataStore)
    {
        _dataStore = dataStore;
        RefreshList();
    }

    public void RefreshList()
    {
        if (_dataStore == null) return;

        // int.MaxValue asks for every stored record rather than a recent page.
        var records = _dataStore.GetRecentTranscriptions(int.MaxValue);

        _allItems = records.Select(r => new HistoryItem
        {
            Id = r.Id,
            Text = r.Text,
            TimestampDisplay = r.Timestamp.ToString("MMM d, h:mm tt"),
            DurationDisplay = $"{r.DurationSeconds:F1}s",
            DurationSeconds = r.DurationSeconds,
            ModelName = r.ModelName,
            WordCount = r.WordCount,
            WordCountDisplay = $"{r.WordCount} words",
            Timestamp = r.Timestamp,
            AudioFilePath = r.AudioFilePath,
            QualityRating = r.QualityRating,
            DateGroup = HistoryItem.GetDateGroup(r.Timestamp),
            BulkModeVisible = _bulkMode ? Visibility.Visible : Visibility.Collapsed
        }).ToList();

        ApplyFilter();
        UpdateItemCount();
    }

    private void ApplyFilter()
    {
        var query = SearchBox?.Text?.Trim() ?? "";

        // An empty or whitespace-only query shows everything; otherwise matching is a
        // case-insensitive substring test on the text only, so "HELLO" finds "hello there".
        var filtered = string.IsNullOrEmpty(query)
            ? _allItems.ToList()
            : _allItems.Where(i =>
                i.Text.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        // Read before the new items clear the selection, whose handler forgets the selected id.
        var selectedId = _selectedId;
        HistoryList.ItemsSource = filtered;

        // Restore selection
        if (selectedId != null)
        {
            // If the selected record is filtered out or was deleted, the detail pane is cleared
            // rather than left showing an item no longer in the list.
            var item = filtered.FirstOrDefault(i => i.Id == selectedId);
            if (item != null)
                HistoryList.SelectedItem = item;
            else
                ClearDetail();
        }
    }

    private void UpdateItemCount()
    {
        // Counts all items, not only those passing the search filter.
        ItemCountText.Text = $"{_allItems.Count} transcriptions";
    }

    // ── Page Loaded / Unloaded ────────────────────────────────────────────────

    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
    }

    private void OnPageUnloaded(object sender, RoutedEventArgs e)
    {
        StopPlayback();
    }

    // ── Search ────────────────────────────────────────────────────────────────

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    // ── Selection + Detail ────────────────────────────────────────────────────

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any selection change, including the one caused by replacing ItemsSource, stops audio
        // from the previous item.
        StopPlayback();

        if (HistoryList.SelectedItem is HistoryItem item)
        {
            _selectedId = item.Id;
            ShowDetail(item);
        }
        else
        {
            ClearDetail();
        }
    }

    private void ShowDetail(HistoryItem item)
    {
        DetailPanel.Visibility = Visibility.Visible;
        EmptyDetailPanel.Visibility = Visibility.Collapsed;

        DetailText.Text = item.Text;
        DetailDuration.Text = $"{item.DurationSeconds:F1}s";
        DetailWords.Text = $"{item.WordCount}";
        DetailModel.Text = item.ModelName;
        DetailTimestamp.Text = item.Timestamp.ToString("MMM d, yyyy h:mm tt");

        // Play is offered only when a path is recorded and the file still exists on disk at the
        // moment the detail is shown.
        var hasAudio = !string.IsNullOrEmpty(item.AudioFilePath) && File.Exists(item.AudioFilePath);
        PlaybackPanel.Visibility = hasAudio ? Visibility.Visible : Visibility.Collapsed;

        ResetPlaybackUI();
    }

    private void ClearDetail()
    {
        _selectedId = null;
        DetailPanel.Visibility = Visibility.Collapsed;
        EmptyDetailPanel.Visibility = Visibility.Visible;
    }

    // ── Quality Rating ─────────────────────────────────────────────────────

    private void OnThumbsUpClicked(object sender, RoutedEventArgs e)
    {
        if (_dataStore == null || _selectedId == null) return;

        // The rating is changed on the item in _allItems, so it holds until the next refresh even
        // though the store update is separate.
        var item = _allItems.FirstOrDefault(i => i.Id == _selectedId);
        if (item == null) return;

        // Toggle: if already rated 1, clear; otherwise set to 1
        item.QualityRating = item.QualityRating == 1 ? 0 : 1;
        UpdateQualityRating(item.Id, item.QualityRating);
    }

    private void OnThumbsDownClicked(object sender, RoutedEventArgs e)
    {
        if (_dataStore == null || _selectedId == null) return;

        var item = _allItems.FirstOrDefault(i => i.Id == _selectedId);
        if (item == null) return;

        // Toggle: if already rated -1, clear; otherwise set to -1
        item.QualityRating = item.QualityRating == -1 ? 0 : -1;
        UpdateQualityRating(item.Id, item.QualityRating);
    }

    private void UpdateQualityRating(Guid id, int rating)
    {
        _dataStore?.UpdateQualityRating(id, rating);
    }

    private void OnRefreshClicked(object sender, RoutedEventArgs e)
    {
        RefreshList();
    }

    // ── Playback ──────────────────────────────────────────────────────────────

    private void OnPlayClicked(object sender, RoutedEventArgs e)
    {
        var item = HistoryList.SelectedItem as HistoryItem;
        if (item == null) return;

        if (string.IsNullOrEmpty(item.AudioFilePath) || !File.Exists(item.AudioFilePath))
            return;

        // If playing the same file, stop
        if (_waveOut?.PlaybackState == PlaybackState.Playing && _playingFilePath == item.AudioFilePath)
        {
            StopPlayback();
            return;
        }

        // Releases any earlier reader and player before new ones are assigned to the shared
        // fields.
        StopPlayback();

        try
        {
            _audioReader = new AudioFileReader(item.AudioFilePath);
            _waveOut = new WaveOutEvent();
            _waveOut.Init(_audioReader);
            // Subscribed before Play so an early end of playback still resets the UI.
            _waveOut.PlaybackStopped += OnPlaybackStopped;
            _playingFilePath = item.AudioFilePath;
            _waveOut.Play();

            PlayIcon.Glyph = "\uE71A"; // Stop icon
            PlayLabel.Text = "Stop";
            // TotalTime is shown as minutes and seconds, so a 75-second clip reads "1:15".
            PlaybackStatus.Text = $"{_audioReader.TotalTime:m\\:ss}";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to play audio");
            PlaybackStatus.Text = "Playback failed";
        }
    }

    /// <summary>
    /// Raised by NAudio when playback ends on its own or after Stop(), possibly off the UI thread,
    /// so all control and field work is queued to the dispatcher. If StopPlayback already disposed
    /// the player, or a newer one replaced it, the queued work leaves the current one alone.
    /// </summary>
    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // Dispatch UI updates to the UI thread
        DispatcherQueue.TryEnqueue(() =>
        {
            // StopPlayback nulls _waveOut before this queued work runs, so a stop requested by the
            // page ends here without touching a newer player.
            if (sender != _waveOut) return;
            ResetPlaybackUI();
            DisposePlayback();
        });
    }

    private void StopPlayback()
    {
        // Stop is called only while playing; disposal below runs in every case and is harmless
        // when nothing was loaded.
        if (_waveOut?.PlaybackState == PlaybackState.Playing)
            _waveOut.Stop();
        DisposePlayback();
        ResetPlaybackUI();
    }

    /// <summary>
    /// Each step is null-conditional, so calling this twice or with no player loaded does nothing
    /// further.
    /// </summary>
    private void DisposePlayback()
    {
        _waveOut?.Dispose();
        _waveOut = null;
        _audioReader?.Dispose();
        _audioReader = null;
        _playingFilePath = null;
    }

    private void ResetPlaybackUI()
    {
        PlayIcon.Glyph = "\uE768"; // Play icon
        PlayLabel.Text = "Play";
        PlaybackStatus.Text = "";
    }

    // ── Detail Actions ────────────────────────────────────────────────────────

    private void OnDetailCopyClicked(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(DetailText.Text))
        {
            ClipboardManager.SetText(DetailText.Text);
        }
    }

    private void OnDetailDeleteClicked(object sender, RoutedEventArgs e)
    {
        if (_selectedId == null) return;

        // Playback is stopped and its reader disposed before the record is removed from the store.
        StopPlayback();
        _dataStore?.DeleteTranscription(_selectedId.Value);
        ClearDetail();
        RefreshList();
    }

    // ── Bulk Mode ─────────────────────────────────────────────────────────────

    private void OnBulkToggleClicked(object sender, RoutedEventArgs e)
    {
        // Entering or leaving bulk mode clears every checkbox, so selections never carry over
        // between sessions.
        _bulkMode = !_bulkMode;
        BulkToggleButton.Content = _bulkMode ? "Cancel" : "Select";
        SelectAllButton.Visibility = _bulkMode ? Visibility.Visible : Visibility.Collapsed;
        DeleteSelectedButton.Visibility = _bulkMode ? Visibility.Visible : Visibility.Collapsed;

        foreach (var item in _allItems)
        {
            item.IsSelected = false;
            item.BulkModeVisible = _bulkMode ? Visibility.Visible : Visibility.Collapsed;
        }

        // ApplyFilter assigns a new list to ItemsSource, which rebinds every row to the changed
        // IsSelected and BulkModeVisible values.
        ApplyFilter();
        UpdateDeleteCount();
    }

    private void OnSelectAllClicked(object sender, RoutedEventArgs e)
    {
        // Works on the currently filtered list only, so items hidden by the search are left as
        // they were.
        var items = HistoryList.ItemsSource as List<HistoryItem>;
        if (items == null) return;

        // If every visible item is already checked, all of them are unchecked; otherwise all are
        // checked. An empty list counts as all checked, and the loop then does nothing.
        var allSelected = items.All(i => i.IsSelected);
        foreach (var item in items)
            item.IsSelected = !allSelected;

        ApplyFilter();
        UpdateDeleteCount();
    }

    private void OnItemCheckChanged(object sender, RoutedEventArgs e)
    {
        UpdateDeleteCount();
    }

    private void UpdateDeleteCount()
    {
        // Counted over _allItems, so checked items hidden by the current search still add to the
        // total.
        var count = _allItems.Count(i => i.IsSelected);
        DeleteCountText.Text = count > 0 ? $"Delete ({count})" : "Delete";
    }

    private void OnDeleteSelectedClicked(object sender, RoutedEventArgs e)
    {
        // Deletes every checked item in _allItems, including any hidden by the search filter.
        var toDelete = _allItems.Where(i => i.IsSelected).Select(i => i.Id).ToList();
        if (toDelete.Count == 0) return;

        StopPlayback();
        foreach (var id in toDelete)
            _dataStore?.DeleteTranscription(id);

        ClearDetail();
        // Bulk mode is turned off before RefreshList so the rebuilt items get collapsed
        // checkboxes.
        _bulkMode = false;
        BulkToggleButton.Content = "Select";
        SelectAllButton.Visibility = Visibility.Collapsed;
        DeleteSelectedButton.Visibility = Visibility.Collapsed;
        RefreshList();
    }

    // ── Delete All ───────────────────────────────────────────────────────────

    private async void OnDeleteAllClicked(object sender, RoutedEventArgs e)
    {
        // With nothing listed, no dialog is shown.
        if (_dataStore == null || _allItems.Count == 0) return;

        var dialog = new ContentDialog
        {
            Title = "Delete All Transcriptions?",
            Content = $"This will permanently delete all {_allItems.Count} transcription{(_allItems.Count == 1 ? "" : "s")} and audio recordings. This cannot be undone.",
            PrimaryButtonText = "Delete All",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;

        StopPlayback();

        // Read before RefreshList empties _allItems, to report how many were removed, for example
        // "Deleted 1 transcription" or "Deleted 5 transcriptions".
        var deletedCount = _allItems.Count;
        _dataStore.DeleteAllTranscriptions();

        ClearDetail();
        _bulkMode = false;
        BulkToggleButton.Content = "Select";
        SelectAllButton.Visibility = Visibility.Collapsed;
        DeleteSelectedButton.Visibility = Visibility.Collapsed;
        RefreshList();

        // Show temporary success message
        ItemCountText.Text = $"Deleted {deletedCount} transcription{(deletedCount == 1 ? "" : "s")}";

        // Restore the item count after 3 seconds
        await Task.Delay(3000);
        // Shows the count from the refreshed list after the message has been visible for three
        // seconds.
        UpdateItemCount();
    }

    // ── Export ────────────────────────────────────────────────────────────────

    private async void OnExportTxtClicked(object sender, RoutedEventArgs e)
    {
        if (_dataStore == null) return;

        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeChoices.Add("Text File", new List<string> { ".txt" });
        picker.SuggestedFileName = "SelriLio History";

        // A desktop WinUI picker must be tied to a window handle before it is shown, here the main
        // window's.
        var hwnd = WindowNative.GetWindowHandle(((App)Application.Current).MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSaveFileAsync();
        // A null file means the user cancelled the picker.
        if (file == null) return;

        try
        {
            var content = _dataStore.ExportAsTxt();
            await Windows.Storage.FileIO.WriteTextAsync(file, content);
        }
        catch (Exception ex)
        {
            // A failed export is only logged; the user sees no message.
            Serilog.Log.Error(ex, "Failed to export history as TXT");
        }
    }

    private async void OnExportCsvClicked(object sender, RoutedEventArgs e)
    {
        if (_dataStore == null) return;

        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeChoices.Add("CSV File", new List<string> { ".csv" });
        picker.SuggestedFileName = "SelriLio History";

        // Same window-handle setup as the text export.
        var hwnd = WindowNative.GetWindowHandle(((App)Application.Current).MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSaveFileAsync();
        if (file == null) return;

        try
        {
            var content = _dataStore.ExportAsCsv();
            await Windows.Storage.FileIO.WriteTextAsync(file, content);
        }
        catch (Exception ex)
        {
            // As with the text export, failures are logged and nothing is shown on the page.
            Serilog.Log.Error(ex, "Failed to export history as CSV");
        }
    }
}
