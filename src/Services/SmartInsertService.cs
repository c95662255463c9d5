using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Serilog;
using Windows.Win32.UI.Accessibility;

namespace SelriLio.Services;

/// <summary>
/// Contextual boundary formatting for dictated text: adjusts case, trailing punctuation
/// and a leading space so the text fits the cursor context read via UI Automation.
/// </summary>
public static class SmartInsertService
{
    /// <summary>
    /// Pre-cached cursor context captured via UIA at recording start.
    /// Eliminates UIA latency on the hotkey-release path.
    /// </summary>
    private static (string Before, string? After)? _cachedContext;
    private static bool _cacheValid;
    private static readonly object _cacheLock = new();

    /// <summary>
    /// Monotonic counter incremented on each PreCacheContextAsync and InvalidateCache call.
    /// A background UIA read only commits its result when the generation still
    /// matches at write time, so an older read can't overwrite a newer one.
    /// </summary>
    private static int _cacheGeneration;

    private static readonly Guid CLSID_CUIAutomation = new("FF48DBA4-60EF-4201-AA87-54103EEF594E");

    /// <summary>
    /// Fire-and-forget pre-cache of UIA cursor context. Call at recording start
    /// so the UIA read completes before the hotkey is released.
    /// The generation check ensures only the latest pre-cache wins.
    /// </summary>
    public static void PreCacheContextAsync()
    {
        int gen;
        lock (_cacheLock)
        {
            // Clear first so AdjustForCursorContext never uses the previous recording's context
            // while this read is still running.
            _cacheValid = false;
            _cachedContext = null;
            gen = ++_cacheGeneration;
        }
        _ = Task.Run(() =>
        {
            try
            {
                var result = ReadContextViaUia();
                lock (_cacheLock)
                {
                    // Only the newest PreCacheContextAsync may commit; a slower older read that
                    // finishes late is dropped here.
                    if (_cacheGeneration == gen)
                    {
                        _cachedContext = result;
                        _cacheValid = true;
                    }
                }
                // Logs even when the generation no longer matched and the result was discarded.
                Log.Debug("SmartInsert: pre-cached context at recording start (gen {Gen})", gen);
            }
            catch (Exception ex)
            {
                Log.Debug("SmartInsert: pre-cache failed: {Message}", ex.Message);
                lock (_cacheLock)
                {
                    if (_cacheGeneration == gen)
                    {
                        // A failed read leaves the cache invalid, which makes
                        // AdjustForCursorContext return the text unchanged.
                        _cacheValid = false;
                    }
                }
            }
        });
    }

    /// <summary>
    /// Invalidate the cached cursor context. Called when user pastes
    /// during recording, since field content changes past the stale snapshot.
    /// The generation moves on too, so a read still in flight can't commit it.
    /// </summary>
    public static void InvalidateCache()
    {
        lock (_cacheLock)
        {
            _cacheValid = false;
            _cachedContext = null;
            _cacheGeneration++;
        }
    }

    /// <summary>
    /// Adjust transcribed text so it fits cleanly at the cursor position.
    /// Lowercases the first word when mid-sentence.
    /// Strips a trailing period when there's a lowercase continuation after.
    /// Adds a leading space when the text before the cursor doesn't end in whitespace.
    /// Forces a capital first letter at boundaries (new field, start of sentence).
    /// Only the pre-cached context is used; without it the text is returned unchanged.
    /// </summary>
    public static string AdjustForCursorContext(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        try
        {
            // Use pre-cached context. An invalid cache or an unavailable context
            // (null) both keep the original text.
            (string Before, string? After)? context;
            bool cacheValid;
            lock (_cacheLock)
            {
                // Read the flag and value under one lock so a commit in progress can't pair a
                // fresh flag with stale data.
                cacheValid = _cacheValid;
                context = _cacheValid ? _cachedContext : null;
            }

            if (!cacheValid)
            {
                Log.Debug("SmartInsert: pre-cache not ready, skipping formatting (trust model output)");
                return text;
            }

            // A valid cache can still hold null: the UIA read ran but found no TextPattern, a
            // terminal-like field or no preceding text.
            if (context is null)
            {
                Log.Debug("SmartInsert: cached context unavailable (UIA had no TextPattern), keeping original");
                return text;
            }

            var (before, after) = context.Value;

            // Apply formatting rules
            char? prevChar = FindSignificantCharBefore(before);
            // A null `after` (end of field, or the after-probe failed) is treated like no
            // following text.
            char? nextChar = FindSignificantCharAfter(after ?? "");

            var nextLowercase = nextChar.HasValue && char.IsLower(nextChar.Value);
            var wasMidSentence = prevChar.HasValue && IsMidSentenceChar(prevChar.Value);

            // Look at the last non-whitespace raw char of `before`: a real sentence terminator
            // (a period that isn't an abbreviation, or another boundary char) means we're not
            // mid-sentence.
            if (!string.IsNullOrEmpty(before))
            {
                // Scan backward to the last non-whitespace char; the break below stops after the
                // first one. This overrides prevChar, which skips quotes and closing brackets, so
                // "end.)" stays mid-sentence but "end." does not.
                for (int i = before.Length - 1; i >= 0; i--)
                {
                    char c = before[i];
                    if (char.IsWhiteSpace(c)) continue;
                    if (c == '.')
                    {
                        if (!IsAbbreviationPeriod(before, i))
                        {
                            Log.Information("SmartInsert: raw text override - sentence boundary '.'");
                            wasMidSentence = false;
                        }
                        else
                        {
                            // An abbreviation's period ("Dr.") continues the sentence.
                            wasMidSentence = true;
                        }
                    }
                    else if (SentenceBoundary.Contains(c))
                    {
                        // !, ?, :, \n, \r — always sentence boundary (no abbreviation ambiguity)
                        Log.Information("SmartInsert: raw text override - sentence boundary '{Char}'", c);
                        wasMidSentence = false;
                    }
                    break;
                }
            }

            bool stripCap, stripPunct, forceCapFirst;

            // Four cases from (mid-sentence, lowercase text follows). Example: before "the quick",
            // after "jumps", text "Brown fox." gives " brown fox" with no period.
            if (wasMidSentence && nextLowercase)
            {
                // Mid-sentence + lowercase text continues: strip capital + punct
                stripCap = true;
                stripPunct = true;
                forceCapFirst = false;
                Log.Information("SmartInsert: mid-sentence + text continues, strip cap + punct");
            }
            else if (wasMidSentence)
            {
                // Mid-sentence + extending at end: strip capital, keep period
                stripCap = true;
                stripPunct = false;
                forceCapFirst = false;
                Log.Information("SmartInsert: mid-sentence + extending at end, strip cap, keep punct");
            }
            else if (nextLowercase)
            {
                // Boundary + lowercase content continues: keep capital, strip trailing period
                stripCap = false;
                stripPunct = true;
                forceCapFirst = true;
                Log.Information("SmartInsert: boundary + lowercase continues, keep cap, strip punct, force-cap");
            }
            else
            {
                // Start of field or lone boundary: keep everything
                stripCap = false;
                stripPunct = false;
                forceCapFirst = true;
                Log.Debug("SmartInsert: boundary/start, keeping everything, force-cap");
            }

            // Prefix a space when the char right before the cursor isn't whitespace,
            // to avoid gluing the new text onto the existing text.
            bool needsLeadingSpace = before is { Length: > 0 }
                && !char.IsWhiteSpace(before[^1]);

            return ApplyFormatting(text, stripCap, stripPunct, forceCapFirst, needsLeadingSpace);
        }
        catch (Exception ex)
        {
            Log.Debug("SmartInsert: failed: {Message}", ex.Message);
            return text;
        }
    }

    /// <summary>
    /// Skips spaces, quotes and closing brackets so "word\")" still finds 'd'. Returns null for
    /// empty or all-skip input, which counts as not mid-sentence.
    /// </summary>
    private static char? FindSignificantCharBefore(string context)
    {
        if (string.IsNullOrEmpty(context)) return null;

        for (int i = context.Length - 1; i >= 0; i--)
        {
            if (!SkipChars.Contains(context[i]))
                return context[i];
        }

        return null;
    }

    /// <summary>
    /// Unlike the backward scan, only whitespace is skipped, so a leading quote or bracket after
    /// the caret is not lowercase.
    /// </summary>
    private static char? FindSignificantCharAfter(string context)
    {
        if (string.IsNullOrEmpty(context)) return null;

        foreach (var c in context)
        {
            if (!char.IsWhiteSpace(c))
                return c;
        }

        return null;
    }

    private static bool IsAbbreviationPeriod(string context, int periodIndex)
    {
        int end = periodIndex;
        int start = periodIndex - 1;

        while (start >= 0 && char.IsLetterOrDigit(context[start]))
            start--;
        start++;

        // start == end means no letter or digit sits right before the period (e.g. "...", ")."),
        // so it is a real terminator.
        if (start >= end) return false;

        var word = context[start..end];
        // Any one- or two-char word before the period also counts as an abbreviation, so "e.g." or
        // "No." keep the text mid-sentence. Example: "see fig." gives word "fig", which is in the
        // set, so the period is not a boundary.
        return CommonAbbreviations.Contains(word) || word.Length <= 2;
    }

    private static bool IsMidSentenceChar(char c)
    {
        // A comma or letter/digit means mid-sentence; other punctuation like ';' or '-' is treated
        // as a boundary.
        if (c == '\0') return false;
        if (SentenceBoundary.Contains(c)) return false;
        return char.IsLetterOrDigit(c) || c == ',';
    }

    private static readonly HashSet<string> CommonAbbreviations = new(StringComparer.OrdinalIgnoreCase)
    {
        "Mr", "Mrs", "Ms", "Dr", "St", "vs", "etc", "Sr", "Jr", "Prof", "Inc", "Corp", "Ltd", "Co", "Ave", "Blvd", "Dept", "Est", "Fig"
    };

    private static readonly HashSet<char> SentenceBoundary = new() { '.', '!', '?', ':', '\n', '\r' };
    private static readonly HashSet<char> SkipChars = new() { ' ', '"', '\'', '“', '”', '‘', '’', ')', ']', '}' };

    private static string ApplyFormatting(string text, bool stripCap, bool stripPunct, bool forceCap, bool needsLeadingSpace)
    {
        if (text.Length == 0) return text;

        var result = text;

        if (stripCap)
        {
            // stripCap wins over forceCap; the two are never both true in the branches above.
            result = ChunkJoiner.LowercaseSentenceCasedWord(result);
        }
        else if (forceCap && result.Length > 0 && char.IsLower(result[0]))
        {
            result = char.ToUpper(result[0]) + result[1..];
        }

        // Only a single trailing '.' is removed; '!' and '?' are kept.
        if (stripPunct && result.Length > 0 && result[^1] == '.')
        {
            result = result[..^1];
        }

        // The space is added last so the case and period checks see the text's own first and last
        // chars.
        if (needsLeadingSpace)
        {
            result = " " + result;
        }

        return result;
    }

    /// <summary>
    /// Reads up to BEFORE_CHARS chars before and AFTER_CHARS chars after the caret of the
    /// focused element via UIA TextPattern. IUIAutomation is created from its CLSID.
    /// Returns null when no context could be read or the field looks like a terminal.
    /// </summary>
    private static (string Before, string? After)? ReadContextViaUia()
    {
        IUIAutomation? uia = null;
        IUIAutomationElement? element = null;
        object? patternObj = null;
        IUIAutomationTextRangeArray? selections = null;
        IUIAutomationTextRange? selectionRange = null;

        try
        {
            var uiaType = Type.GetTypeFromCLSID(CLSID_CUIAutomation);
            if (uiaType is null) return null;

            uia = (IUIAutomation?)Activator.CreateInstance(uiaType);
            if (uia is null) return null;

            element = uia.GetFocusedElement();
            if (element is null) return null;

            var controlType = element.CurrentControlType;
            var className = element.CurrentClassName.ToString();
            var elementName = element.CurrentName.ToString();
            Log.Debug("SmartInsert: focused element - type={Type}, class='{Class}', name='{Name}'",
                controlType, className, elementName);

            patternObj = element.GetCurrentPattern(UIA_PATTERN_ID.UIA_TextPatternId);
            if (patternObj is not IUIAutomationTextPattern textPattern)
            {
                Log.Debug("SmartInsert: no TextPattern on focused element");
                return null;
            }

            // Skip large fields or fields with many lines — likely a terminal.
            IUIAutomationTextRange? documentRange = null;
            try
            {
                documentRange = textPattern.DocumentRange;
                if (documentRange is not null)
                {
                    // Reads at most 2500 chars; longer fields still hit the >2000 check.
                    var documentText = documentRange.GetText(2500).ToString();
                    if (documentText is not null)
                    {
                        // Above 2000 chars or more than 10 newlines the field is treated as a
                        // terminal and no context is returned, which leaves dictated text
                        // unformatted.
                        if (documentText.Length > 2000)
                        {
                            Log.Debug("SmartInsert: field too large ({Len} chars), likely terminal - skipping", documentText.Length);
                            return null;
                        }

                        int newlines = 0;
                        foreach (var ch in documentText)
                        {
                            if (ch == '\n') newlines++;
                        }

                        if (newlines > 10)
                        {
                            Log.Debug("SmartInsert: field has {N} newlines, likely terminal - skipping", newlines);
                            return null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("SmartInsert: document-size guard failed: {Message}", ex.Message);
            }
            finally
            {
                Release(documentRange);
            }

            selections = textPattern.GetSelection();
            if (selections is null || selections.Length == 0) return null;

            // Only the first selection is used; with a non-empty selection its start and end bound
            // the before/after probes.
            selectionRange = selections.GetElement(0);
            if (selectionRange is null) return null;

            // Clone the caret range so we don't mutate the live selection.
            string? before = null;
            IUIAutomationTextRange? beforeRange = null;
            try
            {
                beforeRange = selectionRange.Clone();
                // Collapse to the selection's start, so a selection's own text is never read.
                beforeRange.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, beforeRange, TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
                // Move the START endpoint backward to span the chars immediately before the caret.
                int moved = beforeRange.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, TextUnit.TextUnit_Character, -BEFORE_CHARS);
                // moved == 0 means the caret is at the very start of the field; `before` stays
                // null and the method returns null below.
                if (moved != 0)
                {
                    before = beforeRange.GetText(BEFORE_CHARS).ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Debug("SmartInsert: before-probe failed: {Message}", ex.Message);
            }
            finally
            {
                Release(beforeRange);
            }
            // With no preceding text the whole context is dropped, so the start-of-field case is
            // never reached through a read.
            if (string.IsNullOrEmpty(before))
            {
                // Could not read preceding text.
                return null;
            }

            // Read `after` = chars following the caret from a clone; the actual selection is untouched.
            string? after = null;
            IUIAutomationTextRange? afterRange = null;
            try
            {
                afterRange = selectionRange.Clone();
                // Collapse to the selection's end, so the text that follows it is read.
                afterRange.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, afterRange, TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
                // Move END endpoint forward AFTER_CHARS; the range now spans [caret .. caret + after chars).
                int moved = afterRange.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, TextUnit.TextUnit_Character, AFTER_CHARS);
                // moved == 0 means nothing follows the caret; `after` stays null.
                if (moved != 0)
                {
                    after = afterRange.GetText(AFTER_CHARS).ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Debug("SmartInsert: after-probe failed: {Message}", ex.Message);
            }
            finally
            {
                Release(afterRange);
            }

            Log.Debug("SmartInsert: UIA before='{Before}', after='{After}'", before, after ?? "(null)");
            return (before, after);
        }
        catch (Exception ex)
        {
            Log.Debug("SmartInsert: UIA read failed: {Message}", ex.Message);
            return null;
        }
        finally
        {
            // COM objects are released in reverse order of acquisition, on every return path
            // including early returns.
            Release(selectionRange);
            Release(selections);
            Release(patternObj);
            Release(element);
            Release(uia);
        }
    }

    private static void Release(object? comObject)
    {
        // Only runtime-callable wrappers are released; other objects are ignored.
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.ReleaseComObject(comObject);
        }
    }

    /// <summary>
    /// Ten chars back is enough for the last significant char and a short abbreviation before a
    /// period.
    /// </summary>
    private const int BEFORE_CHARS = 10;

    private const int AFTER_CHARS = 5;
}
