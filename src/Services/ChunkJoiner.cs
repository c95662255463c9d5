namespace SelriLio.Services;

/// <summary>
/// Joining rules for text pieces that Whisper decoded on their own: each piece comes back
/// sentence-cased, so a piece that continues a sentence needs its first word lowered.
/// </summary>
public static class ChunkJoiner
{
    /// <summary>
    /// Lowercases the first word when only its first letter is a capital ("Brown fox" gives "brown fox").
    /// "I", acronyms ("NASA") and mixed-case names ("iPhone", "McDonald", "O'Brien") are left as they are.
    /// </summary>
    public static string LowercaseSentenceCasedWord(string text)
    {
        var end = 0;
        while (end < text.Length && char.IsLetter(text[end]))
            end++;
        var word = text[..end];
        if (word.Length == 0 || word == "I" || !char.IsUpper(word[0]) || !word[1..].All(char.IsLower))
            return text;
        // A capital after an apostrophe continues a name: "O'Brien".
        if (end + 1 < text.Length && text[end] is '\'' or '’' && char.IsUpper(text[end + 1]))
            return text;
        return char.ToLowerInvariant(word[0]) + text[1..];
    }

    /// <summary>
    /// Joins decoded chunks with single spaces, skipping empty ones. A chunk after one that does
    /// not end a sentence continues that sentence, so its first word is lowered.
    /// </summary>
    public static string Join(IEnumerable<string> chunks)
    {
        var joined = new System.Text.StringBuilder();
        foreach (var chunk in chunks)
        {
            var text = chunk.Trim();
            if (text.Length == 0) continue;
            if (joined.Length > 0)
            {
                if (joined[^1] is not ('.' or '!' or '?'))
                    text = LowercaseSentenceCasedWord(text);
                joined.Append(' ');
            }
            joined.Append(text);
        }
        return joined.ToString();
    }
}
