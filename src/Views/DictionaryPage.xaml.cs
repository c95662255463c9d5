/*
 * A WinUI page for viewing and editing the replacement entries held in a DataStore. It shows them
 * in two tabs: "shortcuts" holds entries whose source is "shortcut", and "corrections" holds all
 * others. Each handler reads the page's fields, changes the store, then calls RefreshList, which
 * reloads _allItems; ApplyFilter then narrows those items by tab and search text into the list.
 * _editingId links the edit button to the Add button, and switching tabs or deleting clears it.
 * Pack installs, JSON import/export and the template download report their outcome through a
 * single status text.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using SelriLio.Data;
using SelriLio.Models;
using SelriLio.Services;
using Serilog;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SelriLio.Views;

public partial class DictionaryPage : Page
{
    /// <summary>
    /// Null until Initialize runs, and each handler that touches entries returns early while it is
    /// null.
    /// </summary>
    private DataStore? _dataStore;
    private SettingsService? _settings;
    private WhisperTranscriptionService? _transcriptionService;
    /// <summary>
    /// Snapshot of every stored entry, rebuilt by RefreshList; the edit and delete-all handlers
    /// read from it, so it must be reloaded after each change to the store.
    /// </summary>
    private List<ReplacementItem> _allItems = new();
    /// <summary>
    /// Id of the entry loaded into the form for editing; while set, the next Add deletes that entry
    /// before saving the form's contents.
    /// </summary>
    private Guid? _editingId;
    /// <summary>
    /// Only the value "shortcuts" is checked for; any other value behaves as corrections in
    /// filtering, saving and delete-all.
    /// </summary>
    private string _currentTab = "corrections"; // "corrections" or "shortcuts"

    // Triggers starting with these words may fire during natural speech.
    private static readonly HashSet<string> CommonLeadingWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "my", "the", "your", "a", "an", "this", "that", "our", "his", "her", "their", "it"
    };

    public DictionaryPage() => InitializeComponent();

    /// <summary>
    /// Settings are optional; without them, OfferRecommendedPromptAsync does nothing after a preset
    /// install.
    /// </summary>
    public void Initialize(DataStore dataStore, SettingsService? settings = null, WhisperTranscriptionService? transcriptionService = null)
    {
        _dataStore = dataStore;
        _settings = settings;
        _transcriptionService = transcriptionService;
        RefreshList();
    }

    private async void OnPacksClicked(object sender, RoutedEventArgs e)
    {
        if (_dataStore == null) return;
        var dialog = new VocabPacksDialog(_dataStore) { XamlRoot = XamlRoot };
        // Only the primary button continues; closing or cancelling the dialog installs nothing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var added = 0;
        var skipped = 0;
        var names = new HashSet<string>();
        DictionaryPresets.Preset? promptPreset = null;
        // The background lambda captures this local, which was checked for null above, rather than
        // reading the field again.
        var store = _dataStore;
        // Each source is a string prefixed "pack:" or "preset:"; the loop ignores any other
        // prefix.
        var sources = dialog.SelectedSources;

        // The button stays disabled while the install runs, so a second click cannot start another
        // install.
        if (sender is Button btn) btn.IsEnabled = false;
        try
        {
            // Blocking file I/O - keep it off the UI thread.
            await Task.Run(() =>
            {
                // The counters and name set are only changed inside this single loop, and the UI
                // code reads them after Task.Run completes.
                foreach (var source in sources)
                {
                    if (source.StartsWith("pack:"))
                    {
                        // The prefix is sliced off, so "pack:abc" looks up id "abc"; an unknown id
                        // is skipped without counting.
                        var pack = DictionaryPackService.FindById(source["pack:".Length..]);
                        if (pack == null) continue;
                        var (packAdded, packSkipped) = DictionaryPackService.InstallPack(pack.Id, store);
                        added += packAdded; skipped += packSkipped; names.Add(pack.Name);
                    }
                    else if (source.StartsWith("preset:"))
                    {
                        // Presets are matched by exact Name, so the text after "preset:" must
                        // equal the preset's name.
                        var preset = DictionaryPresets.All.FirstOrDefault(p => p.Name == source["preset:".Length..]);
                        if (preset == null) continue;
                        var (presetAdded, presetSkipped) = InstallPreset(store, preset);
                        added += presetAdded; skipped += presetSkipped; names.Add(preset.Name);
                        // Only the first selected preset that has a recommended prompt is kept;
                        // later presets with prompts are not offered.
                        if (promptPreset == null && !string.IsNullOrEmpty(preset.RecommendedPrompt))
                            promptPreset = preset;
                    }
                }
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Vocab pack install failed");
            // The failure message replaces any summary, and the method returns before the list is
            // refreshed or a prompt is offered.
            ShowImportResult("Installing the vocab packs failed. Please try again.");
            return;
        }
        finally
        {
            // Runs on both the success path and the failure return, so the button is re-enabled
            // either way.
            if (sender is Button b) b.IsEnabled = true;
        }

        // When no source matched a known pack or preset, nothing was installed, so no refresh or
        // message follows.
        if (names.Count == 0) return;

        // Installed terms are non-shortcut entries, so the corrections tab is shown to make them
        // visible.
        if (_currentTab != "corrections") SwitchTab("corrections");
        RefreshList();

        // One installed name gives its quoted name, for example "X"; three give "3 packs".
        var label = names.Count == 1 ? $"\"{names.First()}\"" : $"{names.Count} packs";
        ShowImportResult(skipped > 0
            ? $"Installed {label}: added {added} terms, kept {skipped} of your existing entries."
            : $"Installed {label}: added {added} terms.");
        Log.Information("Vocab packs installed: {Packs} - {Added} added, {Skipped} skipped",
            string.Join(", ", dialog.SelectedSources), added, skipped);

        // Offered after the summary; if the user accepts, a new message replaces that summary.
        if (promptPreset != null)
            await OfferRecommendedPromptAsync(promptPreset, added);
    }

    // ── Presets ──

    /// <summary>
    /// Installs preset entries as manual replacements.
    /// </summary>
    private static (int added, int skipped) InstallPreset(DataStore store, DictionaryPresets.Preset preset)
        => store.InstallReplacements("manual", preset.Replacements, false);

    /// <summary>
    /// Asks only when a settings service was supplied and no prompt is set yet, so this dialog
    /// never replaces an existing prompt.
    /// </summary>
    private async Task OfferRecommendedPromptAsync(DictionaryPresets.Preset preset, int added)
    {
        if (_settings != null && string.IsNullOrWhiteSpace(_settings.TranscriptionPrompt))
        {
            var dialog = new ContentDialog
            {
                Title = "Set Transcription Prompt?",
                Content = $"This pack includes a recommended transcription prompt to improve accuracy for {preset.Name} terminology.\n\nSet it now?",
                PrimaryButtonText = "Yes, set prompt",
                CloseButtonText = "No thanks",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                // The caller passes only presets whose RecommendedPrompt is non-empty, so the
                // null-forgiving use holds; the prompt goes to both settings and app state.
                _settings.TranscriptionPrompt = preset.RecommendedPrompt!;
                (Application.Current as App)?.AppState?.SetTranscriptionPrompt(preset.RecommendedPrompt!);
                ShowImportResult($"Installed \"{preset.Name}\" with {added} terms + transcription prompt set.");
            }
        }
    }

    private void OnFormatHelpClicked(object sender, RoutedEventArgs e)
    {
        FormatHelpFlyout.ShowAt(MoreButton);
    }


    /// <summary>
    /// Public so the list can be reloaded from outside the page; a null Source is shown as
    /// "manual", which places it on the corrections tab.
    /// </summary>
    public void RefreshList()
    {
        if (_dataStore == null) return;

        _allItems = _dataStore.GetAllReplacements()
            .Select(r => new ReplacementItem
            {
                Id = r.Id,
                Original = r.Original,
                Replacement = r.Replacement,
                Source = r.Source ?? "manual"
            })
            .ToList();

        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The null-conditionals turn a missing search box or text into an empty query, which shows
        // every item on the tab.
        var query = SearchBox?.Text?.Trim() ?? "";
        // Pack, preset, imported and manual entries all fall on the corrections tab; only
        // "shortcut" entries appear under shortcuts.
        var tabItems = _currentTab == "shortcuts"
            ? _allItems.Where(i => i.Source == "shortcut")
            : _allItems.Where(i => i.Source != "shortcut");

        // Case-insensitive substring match on either side, so the query "WAY" finds "btw" → "by
        // the way".
        var filtered = string.IsNullOrEmpty(query)
            ? tabItems.ToList()
            : tabItems.Where(i =>
                i.Original.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                i.Replacement.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();

        ReplacementList.ItemsSource = filtered;
        // The empty state also appears when entries exist but the search matches none of them.
        EmptyStatePanel.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    // ── Tab switching ──

    private void OnCorrectionsTabClicked(object sender, RoutedEventArgs e)
    {
        SwitchTab("corrections");
    }

    private void OnShortcutsTabClicked(object sender, RoutedEventArgs e)
    {
        SwitchTab("shortcuts");
    }

    /// <summary>
    /// A tab switch drops any edit in progress and clears the form, so an entry loaded on one tab
    /// cannot be saved under the other tab's source.
    /// </summary>
    private void SwitchTab(string tab)
    {
        _currentTab = tab;
        _editingId = null;
        OriginalTextBox.Text = "";
        ReplacementTextBox.Text = "";
        AddButton.Content = "Add";

        if (tab == "shortcuts")
        {
            CorrectionsTabButton.Style = (Style)Application.Current.Resources["DefaultButtonStyle"];
            ShortcutsTabButton.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            HeaderSubtitle.Text = "Say a keyword and it expands to full text.";
            FormOriginalLabel.Text = "Say this";
            FormReplacementLabel.Text = "Insert this";
            OriginalTextBox.PlaceholderText = "e.g. my address";
            ReplacementTextBox.PlaceholderText = "e.g. 123 Main Street, Springfield";
            SearchBox.PlaceholderText = "Search shortcuts...";
        }
        else
        {
            CorrectionsTabButton.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            ShortcutsTabButton.Style = (Style)Application.Current.Resources["DefaultButtonStyle"];
            HeaderSubtitle.Text = "Automatically fix words the app gets wrong.";
            FormOriginalLabel.Text = "Original";
            FormReplacementLabel.Text = "Replacement";
            OriginalTextBox.PlaceholderText = "e.g. gonna";
            ReplacementTextBox.PlaceholderText = "e.g. going to";
            SearchBox.PlaceholderText = "Search replacements...";
        }

        ApplyFilter();
    }

    // ── Add / Edit ──

    private void OnAddClicked(object sender, RoutedEventArgs e)
    {
        if (_dataStore == null) return;

        var original = OriginalTextBox.Text.Trim();
        var replacement = ReplacementTextBox.Text.Trim();

        // Only an empty original is rejected; an empty replacement is saved as is.
        if (string.IsNullOrEmpty(original)) return;

        // An edit is a delete followed by a new save, and the saved source comes from the current
        // tab rather than from the entry being edited.
        if (_editingId.HasValue)
        {
            _dataStore.DeleteReplacement(_editingId.Value);
            _editingId = null;
            AddButton.Content = "Add";
        }

        _dataStore.SaveReplacement(new WordReplacement
        {
            Original = original,
            Replacement = replacement,
            Source = _currentTab == "shortcuts" ? "shortcut" : "manual"
        });

        // For example "My Address" gives the first word "my", which is in the set and lacks the
        // "insert " prefix, so the warning is shown; "insert my address" passes.
        var firstWord = original.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.ToLowerInvariant();
        if (firstWord != null && CommonLeadingWords.Contains(firstWord) &&
            !original.StartsWith("insert ", StringComparison.OrdinalIgnoreCase))
        {
            // This is advisory only, since the entry has already been saved above.
            ShowImportResult($"\u26a0 \"{original}\" starts with a common word and may fire during normal speech. Consider \"insert {original}\".");
        }

        OriginalTextBox.Text = "";
        ReplacementTextBox.Text = "";
        RefreshList();
    }

    private void OnEditClicked(object sender, RoutedEventArgs e)
    {
        // Row buttons carry the entry id in Tag; a sender without a Guid tag is ignored.
        if (sender is not Button btn || btn.Tag is not Guid id) return;

        // The lookup uses the cached snapshot, so an entry missing from the last refresh cannot be
        // edited.
        var item = _allItems.FirstOrDefault(i => i.Id == id);
        if (item == null) return;

        _editingId = id;
        OriginalTextBox.Text = item.Original;
        ReplacementTextBox.Text = item.Replacement;
        AddButton.Content = "Save";
        OriginalTextBox.Focus(FocusState.Programmatic);
    }

    // ── Delete ──

    private void OnDeleteClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not Guid id) return;

        _dataStore?.DeleteReplacement(id);

        // If the deleted entry was loaded in the form, the form is reset so a later Save does not
        // try to delete the vanished id and re-add its text.
        if (_editingId == id)
        {
            _editingId = null;
            OriginalTextBox.Text = "";
            ReplacementTextBox.Text = "";
            AddButton.Content = "Add";
        }

        RefreshList();
    }

    // ── Delete All ──

    private async void OnDeleteAllClicked(object sender, RoutedEventArgs e)
    {
        if (_dataStore == null) return;

        // Uses the same tab split as ApplyFilter but ignores the search text, so every entry on
        // the tab is deleted even when the list shows fewer.
        var items = _currentTab == "shortcuts"
            ? _allItems.Where(i => i.Source == "shortcut").ToList()
            : _allItems.Where(i => i.Source != "shortcut").ToList();

        if (items.Count == 0) return;

        var label = _currentTab == "shortcuts" ? "shortcuts" : "word replacements";
        // The dialog's default button is Cancel, so pressing Enter does not delete anything.
        var dialog = new ContentDialog
        {
            Title = $"Delete All {(_currentTab == "shortcuts" ? "Shortcuts" : "Replacements")}?",
            Content = $"This will permanently delete all {items.Count} {label}. This cannot be undone.",
            PrimaryButtonText = "Delete All",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;

        foreach (var item in items)
            _dataStore.DeleteReplacement(item.Id);

        _editingId = null;
        OriginalTextBox.Text = "";
        ReplacementTextBox.Text = "";
        AddButton.Content = "Add";
        RefreshList();
    }

    // ── Import ──

    private async void OnImportClicked(object sender, RoutedEventArgs e)
    {
        if (_dataStore == null) return;

        try
        {
            var picker = new FileOpenPicker();
            picker.FileTypeFilter.Add(".json");
            picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;

            // In a desktop WinUI app a picker has to be tied to the owner window handle before it
            // can be shown.
            var window = (Application.Current as App)?.MainWindow;
            var hwnd = WindowNative.GetWindowHandle(window);
            InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSingleFileAsync();
            if (file == null) return;

            var json = await FileIO.ReadTextAsync(file);
            // The file must be a JSON array of objects with originalText and replacementText, the
            // same shape that export and the template write.
            var imported = System.Text.Json.JsonSerializer.Deserialize<List<ExportedReplacement>>(json);

            if (imported == null || imported.Count == 0)
            {
                ShowImportResult("No replacements found in file.");
                return;
            }

            // Duplicates are checked against this snapshot of the store taken before the loop, not
            // against entries added during this import.
            var existing = _dataStore.GetAllReplacements();
            int added = 0, skipped = 0;

            foreach (var item in imported)
            {
                if (string.IsNullOrWhiteSpace(item.originalText))
                    continue;

                // Only the original text is compared, case-insensitively; a differing replacement
                // still counts as a duplicate.
                var isDuplicate = existing.Any(r =>
                    r.Original.Equals(item.originalText, StringComparison.OrdinalIgnoreCase));

                if (isDuplicate)
                {
                    skipped++;
                    continue;
                }

                // Source is not set here; if it stays null, RefreshList lists the entry as manual.
                _dataStore.SaveReplacement(new WordReplacement
                {
                    Original = item.originalText,
                    Replacement = item.replacementText
                });
                added++;
            }

            RefreshList();
            ShowImportResult($"Added {added}, skipped {skipped} duplicates.");
            Log.Information("Dictionary import: {Added} added, {Skipped} skipped", added, skipped);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Dictionary import failed");
            // The exception text is shown directly, for example a JSON parse error for a malformed
            // file.
            ShowImportResult($"Import failed: {ex.Message}");
        }
    }

    /// <summary>
    /// A single status line shared by all actions; each message replaces the previous one and stays
    /// visible.
    /// </summary>
    private void ShowImportResult(string message)
    {
        ImportResultText.Text = message;
        ImportResultText.Visibility = Visibility.Visible;
    }

    private async void OnDownloadTemplateClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Anonymous objects use the same property names as ExportedReplacement, so the
            // template can be imported without changes.
            var examples = new[]
            {
                new { originalText = "btw", replacementText = "by the way" },
                new { originalText = "idk", replacementText = "I don't know" },
                new { originalText = "my email", replacementText = "user@example.com" }
            };

            var json = System.Text.Json.JsonSerializer.Serialize(examples, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            // The template goes straight to the Downloads folder under the user profile, without a
            // picker.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var path = Path.Combine(dir, "selrilio-dictionary-template.json");
            await File.WriteAllTextAsync(path, json);

            // Opens Explorer with the saved file selected.
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
            ShowImportResult("Template saved to Downloads folder.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save dictionary template");
            ShowImportResult($"Template save failed: {ex.Message}");
        }
    }

    // ── Export ──

    private async void OnExportClicked(object sender, RoutedEventArgs e)
    {
        if (_dataStore == null) return;

        try
        {
            // Entries from both tabs are exported; only the text pair is written, so the source
            // (such as "shortcut") is not kept on re-import.
            var replacements = _dataStore.GetAllReplacements();
            if (replacements.Count == 0)
            {
                ShowImportResult("No replacements to export.");
                return;
            }

            var exported = replacements.Select(r => new ExportedReplacement
            {
                originalText = r.Original,
                replacementText = r.Replacement
            }).ToList();

            var json = System.Text.Json.JsonSerializer.Serialize(exported, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

            var picker = new FileSavePicker();
            picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            picker.SuggestedFileName = "word-replacements";
            picker.FileTypeChoices.Add("JSON", new List<string> { ".json" });

            var window = (Application.Current as App)?.MainWindow;
            var hwnd = WindowNative.GetWindowHandle(window);
            InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSaveFileAsync();
            if (file == null) return;

            await FileIO.WriteTextAsync(file, json);
            ShowImportResult($"Exported {replacements.Count} replacements.");
            Log.Information("Dictionary exported: {Count} replacements", replacements.Count);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Dictionary export failed");
            ShowImportResult($"Export failed: {ex.Message}");
        }
    }
}
