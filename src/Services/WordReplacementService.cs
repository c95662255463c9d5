using System.Text.RegularExpressions;
using SelriLio.Data;
using Serilog;

namespace SelriLio.Services;

/// <summary>
/// Applies the dictionary (corrections, pack entries and "insert ..." voice shortcuts) to finished
/// text: whole words, any case, longest phrase first so "insert my email" wins over "email".
/// </summary>
public sealed class WordReplacementService
{
    private readonly DataStore? _dataStore;

    /// <summary>One object, so a refresh on another thread swaps pattern and table together.</summary>
    private sealed record Rules(string Pattern, Regex Regex, Dictionary<string, string> Replacements);

    private volatile Rules? _rules;

    public WordReplacementService(DataStore? dataStore)
    {
        _dataStore = dataStore;
    }

    /// <summary>Re-reads the dictionary; the regex is rebuilt only when the phrases changed.</summary>
    public void RefreshCache()
    {
        if (_dataStore is null) return;
        try
        {
            var replacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in _dataStore.GetAllReplacements())
            {
                var original = Normalize(entry.Original);
                if (original.Length > 0) replacements.TryAdd(original, entry.Replacement);
            }
            if (replacements.Count == 0)
            {
                _rules = null;
                return;
            }

            var pattern = @"(?<!\w)(?:" + string.Join("|", replacements.Keys
                .OrderByDescending(k => k.Length)
                .Select(k => Regex.Escape(k).Replace(@"\ ", @"\s+"))) + @")(?!\w)";
            var rules = _rules;
            var regex = rules?.Pattern == pattern ? rules.Regex : new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            _rules = new Rules(pattern, regex, replacements);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load word replacements; keeping the previous ones");
        }
    }

    public string ApplyReplacements(string text)
    {
        var rules = _rules;
        if (rules is null || string.IsNullOrEmpty(text)) return text;
        return rules.Regex.Replace(text, m => rules.Replacements.TryGetValue(Normalize(m.Value), out var replacement) ? replacement : m.Value);
    }

    /// <summary>Trimmed, with inner whitespace runs as one space: how phrases are keyed and matched.</summary>
    private static string Normalize(string phrase) =>
        string.Join(' ', phrase.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
