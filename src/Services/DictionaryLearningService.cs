/*
 * Turns word-level edits into proposed dictionary replacements and saves the ones the user keeps.
 * BuildSuggestions strips edge punctuation, drops trivial edits, and marks a proposal as existing
 * when the store already holds its original. CommitSuggestions re-reads the store, saves accepted
 * new entries tagged autoLearned, and refreshes the replacement cache. Both compare lowercased
 * originals against a set read from the store at call time.
 */
using SelriLio.Data;
using Serilog;

namespace SelriLio.Services;

public static class DictionaryLearningService
{
    public static List<ReplacementSuggestion> BuildSuggestions(List<WordDiff> diffs, DataStore dataStore)
    {
        var existing = FetchExistingOriginals(dataStore);
        var suggestions = new List<ReplacementSuggestion>();

        foreach (var diff in diffs)
        {
            var cleanOriginal = StripPunctuation(diff.OriginalWord);
            var cleanReplacement = StripPunctuation(diff.ReplacementWord);

            // After stripping, "Hello," and "hello." compare equal ignoring case, so edits that
            // change only punctuation or case give no suggestion.
            if (string.Equals(cleanOriginal, cleanReplacement, StringComparison.OrdinalIgnoreCase))
                continue;

            // Empty or one-character originals, such as a stripped "..." or "a", are skipped.
            if (cleanOriginal.Length <= 1)
                continue;

            // Known originals are still listed but start unaccepted, so committing leaves them
            // alone. The original is stored lowercased, while the replacement keeps its casing.
            var alreadyExists = existing.Contains(cleanOriginal.ToLowerInvariant());
            suggestions.Add(new ReplacementSuggestion(
                OriginalWord: cleanOriginal.ToLowerInvariant(),
                ReplacementWord: cleanReplacement,
                IsAccepted: !alreadyExists,
                AlreadyExists: alreadyExists));
        }

        return suggestions;
    }

    public static int CommitSuggestions(List<ReplacementSuggestion> suggestions, DataStore dataStore, WordReplacementService wordReplacementService)
    {
        // Re-reading the store catches entries added since the suggestions were built.
        var existing = FetchExistingOriginals(dataStore);
        var toSave = suggestions
            .Where(s => s.IsAccepted && !s.AlreadyExists && !existing.Contains(s.OriginalWord.ToLowerInvariant()))
            .ToList();

        var committed = 0;
        foreach (var suggestion in toSave)
        {
            var replacement = new WordReplacement
            {
                Original = suggestion.OriginalWord,
                Replacement = suggestion.ReplacementWord,
                Source = "autoLearned"
            };
            // A failed save is logged and skipped, and only saved entries are counted.
            try
            {
                dataStore.SaveReplacement(replacement);
                committed++;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to save auto-learned replacement: {Original} -> {Replacement}",
                    suggestion.OriginalWord, suggestion.ReplacementWord);
            }
        }

        // The cache refresh runs whenever a save was attempted, even if every save failed.
        if (toSave.Count > 0)
        {
            wordReplacementService.RefreshCache();
            Log.Information("DictionaryLearningService: committed {Count} auto-learned replacement(s)", committed);
        }

        return committed;
    }

    private static HashSet<string> FetchExistingOriginals(DataStore dataStore)
    {
        try
        {
            return dataStore.GetAllReplacements()
                .Select(r => r.Original.Trim().ToLowerInvariant())
                .Where(s => s.Length > 0)
                .ToHashSet();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "DictionaryLearningService: failed to fetch existing replacements");
            // If the store can't be read the set is empty, so every suggestion counts as new.
            return [];
        }
    }

    private static string StripPunctuation(string word)
    {
        if (string.IsNullOrEmpty(word)) return word;
        var start = 0;
        var end = word.Length - 1;
        while (start <= end && char.IsPunctuation(word[start])) start++;
        while (end >= start && char.IsPunctuation(word[end])) end--;
        // Only leading and trailing punctuation is trimmed: "(word)," gives "word", and an
        // all-punctuation input gives an empty string.
        return start <= end ? word[start..(end + 1)] : string.Empty;
    }
}
