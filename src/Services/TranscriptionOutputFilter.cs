using System.Text.RegularExpressions;

namespace SelriLio.Services;

/// <summary>
/// Text rules around the decoder's output: dropping what Whisper invents rather than hears
/// (prompt and vocabulary readback, music tags) and turning dictated commands (punctuation,
/// numbered lists, emoji) into text.
/// </summary>
public static partial class TranscriptionOutputFilter
{
    /// <summary>Fewest words a sentence needs before matching the prompt marks it as readback.</summary>
    private const int MinReadbackWords = 3;

    private static readonly Dictionary<string, string> VoiceCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["period"] = ".", ["full stop"] = ".", ["comma"] = ",", ["question mark"] = "?",
        ["exclamation mark"] = "!", ["exclamation point"] = "!", ["colon"] = ":", ["semicolon"] = ";",
        ["new line"] = "\n", ["newline"] = "\n", ["new paragraph"] = "\n\n",
    };

    private static readonly Dictionary<string, int> SpokenNumbers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
        ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10,
    };

    private static readonly Dictionary<string, string> Emoji = new(StringComparer.OrdinalIgnoreCase)
    {
        ["smiley"] = "😊", ["smiley face"] = "😊", ["smile"] = "😊", ["sad face"] = "😢", ["crying"] = "😢",
        ["laughing"] = "😂", ["wink"] = "😉", ["winking face"] = "😉", ["thinking"] = "🤔",
        ["thumbs up"] = "👍", ["thumbs down"] = "👎", ["clapping"] = "👏", ["heart"] = "❤️",
        ["fire"] = "🔥", ["party"] = "🎉", ["rocket"] = "🚀", ["check mark"] = "✅", ["eyes"] = "👀",
    };

    private static readonly Regex EmojiRegex = new(
        @"\b(" + string.Join("|", Emoji.Keys.Select(Regex.Escape)) + @")\s+emoji\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Drops music tags and every sentence that reads back the prompt, the text decoded before
    /// (<paramref name="previousText"/>) or the vocabulary list. A short clip gives Whisper little
    /// audio, so there even a single prompt word alone counts as readback.
    /// </summary>
    public static string Filter(string text, bool shortClip, string? previousText, string? prompt, string[]? vocabulary)
    {
        if (string.IsNullOrWhiteSpace(text)) return text;

        text = MusicRegex().Replace(text, "");
        var minWords = shortClip ? 1 : MinReadbackWords;
        string[][] sources = [Words(prompt), Words(previousText)];
        var kept = SentenceRegex().Split(text.Trim()).Where(sentence =>
        {
            var words = Words(sentence);
            return words.Length == 0
                || (!(words.Length >= minWords && sources.Any(source => ContainsRun(source, words)))
                    && !IsVocabularyReadback(sentence, words, vocabulary, shortClip));
        });
        return string.Join(" ", kept).Trim();
    }

    /// <summary>
    /// A dictation that is nothing but a command word ("Period.", "new line") becomes that mark;
    /// the decoder's own case and trailing punctuation are ignored.
    /// </summary>
    public static bool TryGetWholeVoiceCommand(string text, out string command)
    {
        var spoken = text.Trim().Trim('.', ',', '!', '?', '…').Trim();
        return VoiceCommands.TryGetValue(string.Join(' ', Words(spoken)), out command!);
    }

    /// <summary>
    /// "Number one, milk. Number two, eggs." becomes "1. Milk.\n2. Eggs.": at least two markers
    /// counting up from one, so a lone "number one priority" stays prose.
    /// </summary>
    public static string FormatNumberedList(string text)
    {
        var markers = new List<Match>();
        foreach (Match m in ListMarkerRegex().Matches(text))
        {
            var n = int.TryParse(m.Groups[1].Value, out var digit) ? digit : SpokenNumbers[m.Groups[1].Value];
            if (n == markers.Count + 1) markers.Add(m);
            else if (n == 1) markers = [m];
            else if (markers.Count >= 2) break;
        }
        if (markers.Count < 2) return text;

        var lines = new List<string>();
        var intro = text[..markers[0].Index].TrimEnd();
        if (intro.Length > 0) lines.Add(intro);
        for (var i = 0; i < markers.Count; i++)
        {
            var start = markers[i].Index + markers[i].Length;
            var end = i + 1 < markers.Count ? markers[i + 1].Index : text.Length;
            var item = text[start..end].Trim().TrimEnd(',', ';').TrimEnd();
            if (item.Length > 0) item = char.ToUpper(item[0]) + item[1..];
            lines.Add($"{i + 1}. {item}");
        }
        return string.Join("\n", lines);
    }

    /// <summary>"thumbs up emoji" becomes 👍; the word "emoji" must be said, so plain speech is untouched.</summary>
    public static string ApplyEmojiCommands(string text) =>
        EmojiRegex.Replace(text, m => Emoji[m.Groups[1].Value]);

    private static string[] Words(string? text) =>
        text is null ? [] : WordRegex().Matches(text.ToLowerInvariant()).Select(m => m.Value).ToArray();

    private static bool ContainsRun(string[] source, string[] run)
    {
        for (var i = 0; i + run.Length <= source.Length; i++)
            if (source.AsSpan(i, run.Length).SequenceEqual(run)) return true;
        return false;
    }

    /// <summary>
    /// The composed prompt ends "Vocabulary: A, B." (PromptComposer); a sentence that repeats that
    /// label, or lists two or more of the terms and nothing else, was read back from it.
    /// </summary>
    private static bool IsVocabularyReadback(string sentence, string[] words, string[]? vocabulary, bool shortClip)
    {
        if (vocabulary is not { Length: > 0 }) return false;
        if (sentence.TrimStart().StartsWith("Vocabulary:", StringComparison.OrdinalIgnoreCase)) return true;
        var items = sentence.Trim().TrimEnd('.', '!', '?').Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return items.Length >= (shortClip ? 1 : 2)
            && items.All(item => vocabulary.Contains(item, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// [Music], (upbeat music), *music playing* (a tag of a few words at most, so "(mostly for music)"
    /// stays) and the note signs Whisper writes for songs, with any lyrics between them.
    /// </summary>
    [GeneratedRegex(@"\s*(?:[\[(*]\s*(?:\w+\s+)?music(?:\s+\w+)?\s*[\])*]|[♪♫][^♪♫]*[♪♫]|[♪♫])", RegexOptions.IgnoreCase)]
    private static partial Regex MusicRegex();

    [GeneratedRegex(@"(?<=[.!?])\s+")]
    private static partial Regex SentenceRegex();

    [GeneratedRegex(@"[\p{L}\p{N}']+")]
    private static partial Regex WordRegex();

    [GeneratedRegex(@"\bnumber\s+(one|two|three|four|five|six|seven|eight|nine|ten|10|[1-9])\b[,.:]?", RegexOptions.IgnoreCase)]
    private static partial Regex ListMarkerRegex();
}
