using System.Text.RegularExpressions;

namespace SelriLio.Services;

/// <summary>
/// Strips spoken hesitations (um, uh, erm, hmm...) from a transcript, with the commas Whisper puts
/// around them, so "Um, so it is, uh, at three." reads "So it is at three."
/// </summary>
public sealed partial class FillerWordManager
{
    public bool IsEnabled { get; set; } = true;

    public string RemoveFillerWords(string text)
    {
        if (!IsEnabled || string.IsNullOrEmpty(text)) return text;

        var match = FillerRegex().Match(text);
        while (match.Success)
        {
            var rest = text[(match.Index + match.Length)..];
            // A capitalised filler started a sentence, so the word after it now does.
            var lead = rest.Length - rest.TrimStart(' ', '\t').Length;
            if (char.IsUpper(match.Groups["filler"].Value[0]) && lead < rest.Length)
                rest = rest[..lead] + char.ToUpper(rest[lead]) + rest[(lead + 1)..];
            text = text[..match.Index] + rest;
            match = FillerRegex().Match(text, match.Index);
        }
        return text.Trim();
    }

    /// <summary>
    /// Whole words only, never part of a hyphenated or quoted word ("uh-oh" stays). "mm" is left
    /// out because it is also millimetres, and "er" counts only before a comma or an ellipsis, as
    /// "err" is also a verb.
    /// </summary>
    [GeneratedRegex(@",?[ \t]*(?<![\w'’-])(?<filler>u+m+|u+h+m*|e+r+m+|e+r+(?=,|\.\.\.|…)|a+h+|h+m+)(?![\w'’-])(?:,|\.\.\.|…)?", RegexOptions.IgnoreCase)]
    private static partial Regex FillerRegex();
}
