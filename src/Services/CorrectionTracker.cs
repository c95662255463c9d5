using System.Runtime.InteropServices;
using SelriLio.Data;
using Serilog;
using Windows.Win32.UI.Accessibility;

namespace SelriLio.Services;

/// <summary>
/// Learns from the user's own fixes. The focused field is read through UI Automation before a
/// paste and again once the user has had time to edit; the words around the paste locate the
/// pasted text, and a word-for-word fix of it becomes replacement suggestions.
/// </summary>
public sealed class CorrectionTracker
{
    public static CorrectionTracker Shared { get; } = new();

    private static readonly Guid CLSID_CUIAutomation = new("FF48DBA4-60EF-4201-AA87-54103EEF594E");

    /// <summary>How long after a paste the field is read again, unless the next recording comes first.</summary>
    private static readonly TimeSpan CorrectionWindow = TimeSpan.FromSeconds(60);

    /// <summary>Longer fields (documents, logs) are not tracked: the words around a paste no longer place it.</summary>
    private const int MaxFieldChars = 20_000;

    /// <summary>The field a paste went into and its text just before the paste.</summary>
    private sealed record Field(IUIAutomationElement Element, string TextBeforePaste);

    private readonly TrackedPasteState _paste = new();
    // Pairs the tracked paste with its field, so a check never reads one paste's text with another's field.
    private readonly object _gate = new();
    private volatile Field? _capturedField;
    private Field? _trackedField;
    private DataStore? _dataStore;

    public event Action<List<ReplacementSuggestion>>? CorrectionsDetected;

    public void StoreServices(DataStore dataStore, WordReplacementService wordReplacementService)
    {
        // Accepted suggestions are committed by the caller (the toast), so only the store is kept.
        _dataStore = dataStore;
    }

    /// <summary>How long the paste waits for the field to be read; a slower field is not tracked.</summary>
    private static readonly TimeSpan CaptureTimeout = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Reads the focused field before the paste; a field without readable text is not tracked. The read
    /// calls into the focused app, so it runs off the caller's (UI) thread: a hung app, or this app's own
    /// window, cannot stall the paste.
    /// </summary>
    public void CaptureFocusedElement()
    {
        var read = Task.Run(ReadFocusedField);
        _capturedField = read.Wait(CaptureTimeout) ? read.Result : null;
    }

    private static Field? ReadFocusedField()
    {
        IUIAutomation? uia = null;
        Field? field = null;
        try
        {
            var uiaType = Type.GetTypeFromCLSID(CLSID_CUIAutomation);
            uia = uiaType is null ? null : (IUIAutomation?)Activator.CreateInstance(uiaType);
            var element = uia?.GetFocusedElement();
            if (element is not null && ReadText(element) is { } text)
                field = new Field(element, text);
        }
        catch (Exception ex)
        {
            Log.Debug("CorrectionTracker: focused field not readable: {Message}", ex.Message);
        }
        finally
        {
            Release(uia);
        }
        return field;
    }

    /// <summary>Starts the edit window for text just pasted into the captured field.</summary>
    public void TrackPaste(string text)
    {
        CancellationToken token;
        lock (_gate)
        {
            _trackedField = _capturedField;
            token = _paste.Track(text, DateTime.Now);
        }
        _ = Task.Delay(CorrectionWindow, token)
            .ContinueWith(_ => Check(), TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    /// <summary>Settles a pending paste now instead of at the end of its window.</summary>
    public void CheckForCorrections()
    {
        _paste.CancelTimer();
        _ = Task.Run(Check);
    }

    private void Check()
    {
        TrackedPasteState.Snapshot paste;
        Field? field;
        lock (_gate)
        {
            paste = _paste.Read();
            field = _trackedField;
        }
        var dataStore = _dataStore;
        // A newer paste owns the state; its own check settles it.
        if (paste.Text is null || !_paste.ClearIfCurrent(paste.Generation) || field is null || dataStore is null)
            return;

        try
        {
            if (ReadText(field.Element) is not { } now) return;
            var diffs = new List<WordDiff>();
            var result = Compare(field.TextBeforePaste, paste.Text, now, diffs);
            Log.Debug("CorrectionTracker: edit of the paste classified as {Result}", result);
            if (result != DiffResult.Substitutions) return;

            var suggestions = DictionaryLearningService.BuildSuggestions(diffs, dataStore);
            Log.Information("CorrectionTracker: {Count} suggestion(s) from an edit {Seconds:F0}s after the paste",
                suggestions.Count, (DateTime.Now - paste.Time!.Value).TotalSeconds);
            if (suggestions.Count > 0)
                CorrectionsDetected?.Invoke(suggestions);
        }
        catch (Exception ex)
        {
            // The field may be gone (window closed) by the time it is read again.
            Log.Debug("CorrectionTracker: field not readable after the paste: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// The words that stayed at the start and the end of the field enclose the pasted text; what
    /// lies between them now is paired with the pasted words by position.
    /// </summary>
    private static DiffResult Compare(string before, string pasted, string now, List<WordDiff> diffs)
    {
        var beforeWords = Words(before);
        var nowWords = Words(now);
        var pastedWords = Words(pasted);

        var head = 0;
        while (head < beforeWords.Length && head < nowWords.Length && beforeWords[head] == nowWords[head])
            head++;
        var tail = 0;
        while (head + tail < beforeWords.Length && head + tail < nowWords.Length
               && beforeWords[^(tail + 1)] == nowWords[^(tail + 1)])
            tail++;

        // Text around the paste changed too, or words were added or removed: nothing pairs up.
        var edited = nowWords[head..^tail];
        if (head + tail != beforeWords.Length || edited.Length != pastedWords.Length)
            return DiffResult.ComplexEdit;

        for (var i = 0; i < pastedWords.Length; i++)
        {
            if (pastedWords[i] == edited[i]) continue;
            // A word that moved within the paste is a reorder, not a misheard word.
            if (pastedWords.Contains(edited[i]) || edited.Contains(pastedWords[i]))
                return DiffResult.ComplexEdit;
            diffs.Add(new WordDiff(pastedWords[i], edited[i]));
        }

        if (diffs.Count == 0) return DiffResult.Identical;
        // Most of the words replaced is a rewrite; a one-word paste may still be fixed.
        return diffs.Count > Math.Max(1, pastedWords.Length / 2) ? DiffResult.ComplexEdit : DiffResult.Substitutions;
    }

    private static string[] Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The field's whole text through its TextPattern; null without one or when too long.</summary>
    private static string? ReadText(IUIAutomationElement element)
    {
        object? patternObj = null;
        IUIAutomationTextRange? documentRange = null;
        try
        {
            patternObj = element.GetCurrentPattern(UIA_PATTERN_ID.UIA_TextPatternId);
            if (patternObj is not IUIAutomationTextPattern textPattern) return null;
            documentRange = textPattern.DocumentRange;
            var text = documentRange?.GetText(MaxFieldChars + 1);
            return text is null || text.Length > MaxFieldChars ? null : text;
        }
        finally
        {
            Release(documentRange);
            Release(patternObj);
        }
    }

    private static void Release(object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
            Marshal.ReleaseComObject(comObject);
    }
}
