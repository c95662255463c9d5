using System.Linq;
using System.Text.RegularExpressions;
using SelriLio.Data;

namespace SelriLio.Services;

/// <summary>
/// Text processing pipeline: filter artifacts, filler word removal, and whitespace cleanup.
/// </summary>
public sealed partial class TranscriptionPipeline
{
    private readonly FillerWordManager _fillerWordManager;
    private readonly WordReplacementService _wordReplacementService;

    /// <summary>Punctuation marks that can trail a fully dictated phrase.</summary>
    private const string SentencePunctuation = ".,!?;:'\"‘’“”-–—…";

    /// <summary>Whether filler word removal is enabled.</summary>
    public bool IsFillerRemovalEnabled
    {
        get => _fillerWordManager.IsEnabled;
        set => _fillerWordManager.IsEnabled = value;
    }

    /// <summary>
    /// Whether to apply rule-based sentence, clause and list formatting
    /// (WhisperTextFormatter).
    /// </summary>
    public bool IsFormattingEnabled { get; set; } = true;

    /// <summary>
    /// The active model's initial prompt, used to filter prompt readback
    /// from the transcription.
    /// </summary>
    public string? TranscriptionPrompt { get; set; }

    /// <summary>
    /// Custom-vocabulary terms the decoder was primed with, used to filter
    /// vocabulary readback from the transcription.
    /// </summary>
    public string[]? PromptVocabulary { get; set; }

    /// <summary>
    /// True when the last Process() call resolved a dictated voice command
    /// (e.g. "period" → ".") into clean text.
    /// </summary>
    public bool LastResultWasVoiceCommand { get; private set; }

    public FillerWordManager FillerWordManager => _fillerWordManager;
    public WordReplacementService WordReplacementService => _wordReplacementService;

    public TranscriptionPipeline(DataStore? dataStore = null)
    {
        _fillerWordManager = new FillerWordManager();
        _wordReplacementService = new WordReplacementService(dataStore);
    }

    /// <summary>
    /// Process raw transcription text through the pipeline.
    /// </summary>
    public string Process(string rawText)
    {
        // Reset on every call, including early returns, so the flag never carries over from a
        // previous dictation.
        LastResultWasVoiceCommand = false;

        // Null or whitespace input is returned unchanged rather than as an empty string.
        if (string.IsNullOrWhiteSpace(rawText))
            return rawText;

        var text = rawText;

        // 0. Filter prompt-readback and music artifacts as whole phrases
        text = TranscriptionOutputFilter.Filter(text, shortClip: false, previousText: null, TranscriptionPrompt, PromptVocabulary);
        // The filter can consume the whole text (pure readback or a music tag), in which case
        // nothing is typed.
        if (string.IsNullOrWhiteSpace(text))
            return "";

        // Voice commands dictated as words ("period" → "."). Resolved before
        // the filler pass so a command word isn't stripped as a filler.
        if (TranscriptionOutputFilter.TryGetWholeVoiceCommand(text, out var spokenCommand))
        {
            LastResultWasVoiceCommand = true;
            return spokenCommand;
        }

        // 1. Filter transcription artifacts
        text = FilterArtifacts(text);

        // 2. Remove filler words
        text = _fillerWordManager.RemoveFillerWords(text);

        // 2b. Reject a dictation consisting only of filler and punctuation, so
        //     a lone filler isn't typed as a stray period.
        if (text.All(c => char.IsWhiteSpace(c) || SentencePunctuation.Contains(c)))
            return "";

        // 3. Apply Whisper text formatting (sentences, clauses, lists)
        if (IsFormattingEnabled)
            text = WhisperTextFormatter.Format(text);

        // 4. Format spoken numbered lists
        text = TranscriptionOutputFilter.FormatNumberedList(text);

        // 5. Convert dictated emoji words
        text = TranscriptionOutputFilter.ApplyEmojiCommands(text);

        // 6. Cleanup whitespace and punctuation
        text = CleanupWhitespace(text);

        // 7. Apply word replacements
        _wordReplacementService.RefreshCache();
        text = _wordReplacementService.ApplyReplacements(text);

        return text;
    }

    /// <summary>
    /// Filter out common transcription artifacts that Whisper generates.
    /// </summary>
    private static string FilterArtifacts(string text)
    {
        // Remove [MUSIC], [NOISE], [BLANK_AUDIO], etc.
        text = BracketArtifactRegex().Replace(text, "");

        // Remove (silence), (music), (inaudible), etc.
        text = ParenArtifactRegex().Replace(text, "");

        // Collapse a word repeated 5+ times in a row to a single occurrence
        text = RepeatedWordRegex().Replace(text, "$1");

        return text;
    }

    /// <summary>
    /// Clean up whitespace and punctuation issues.
    /// </summary>
    private static string CleanupWhitespace(string text)
    {
        // Replace multiple spaces with single space
        text = MultiSpaceRegex().Replace(text, " ");

        // Replace 3+ newlines with 2
        text = MultiNewlineRegex().Replace(text, "\n\n");

        // Remove space before punctuation, unless the "punctuation" is a
        // dot directly followed by a letter or digit ("final .txt" stays).
        var beforeSrc = text;
        // Matching against the pre-replacement snapshot lets the lookahead at "end" see the
        // original character after the dot, e.g. "final .txt" keeps its space because 't' follows
        // the dot.
        text = SpaceBeforePunctuationRegex().Replace(beforeSrc, m =>
        {
            var end = m.Index + m.Length;
            if (m.Groups[1].Value == "."
                && end < beforeSrc.Length
                && char.IsLetterOrDigit(beforeSrc[end]))
            {
                return m.Value;
            }
            return m.Groups[1].Value;
        });

        // Add space after punctuation if missing, unless the mark sits between
        // digits (e.g. "1,000" stays "1,000", not "1, 000")
        var src = text;
        // The digit check reads src[m.Index - 1], the character before the mark, so src must be
        // the unmodified input of this Replace call rather than the text being rebuilt.
        text = NoSpaceAfterPunctuationRegex().Replace(src, m =>
        {
            var punct = m.Groups[1].Value[0];
            var next = m.Groups[2].Value[0];

            // Only ',', '.' and ':' between two digits are left alone, so "1,000", "3.14" and
            // "10:30" keep no space, while "1;2" becomes "1; 2".
            if ((punct == ',' || punct == '.' || punct == ':')
                && char.IsDigit(next)
                && m.Index > 0 && char.IsDigit(src[m.Index - 1]))
            {
                return m.Value; // preserve the thousands separator
            }

            // A dot inside a token (abbreviation, file name) gains no space.
            if (punct == '.' && IsDotInsideToken(src, m.Index, next))
            {
                return m.Value;
            }

            return $"{punct} {next}";
        });

        // Trimming happens after all regex passes because removed artifacts at either end can
        // leave leading or trailing spaces.
        return text.Trim();
    }

    /// <summary>
    /// Decide whether a "." that is directly followed by a word character sits
    /// inside a token (abbreviation, URL, extension) rather than ending a
    /// sentence.
    /// </summary>
    private static bool IsDotInsideToken(string text, int dotIndex, char next)
    {
        // A non-letter or a lowercase letter after the dot keeps the token
        // together.
        if (!char.IsLetter(next) || char.IsLower(next))
        {
            // A digit or lowercase letter after the dot ("3.5", "file.txt", "e.g") is always
            // treated as part of a token.
            return true;
        }

        // A digit before the dot followed by a capitalized word is a
        // sentence boundary.
        if (dotIndex > 0
            && char.IsDigit(text[dotIndex - 1])
            && dotIndex + 2 < text.Length
            && char.IsLower(text[dotIndex + 2]))
        {
            return false;
        }

        // Letters-only run before the dot.
        int runStart = dotIndex;
        // The run counts only letters directly before the dot, so "e.g" gives a run of 1 and "U.S"
        // a run of 1, both kept together; "hello.World" gives 5 and is split unless both sides are
        // uppercase.
        while (runStart > 0 && char.IsLetter(text[runStart - 1]))
        {
            runStart--;
        }
        var runLength = dotIndex - runStart;

        // A run of at most two letters ("e.g", "U.S") is part of a token.
        if (runLength <= 2)
        {
            return true;
        }

        // An uppercase letter on both sides keeps the token together.
        return char.IsUpper(text[dotIndex - 1]) && char.IsUpper(next);
    }

    [GeneratedRegex(@"\[\s*(?:MUSIC|BLANK_AUDIO|SILENCE|NOISE|APPLAUSE|LAUGHTER|INAUDIBLE|BLANK|AUDIO|Silence|Music|Noise|Blank Audio)\s*\]", RegexOptions.IgnoreCase)]
    private static partial Regex BracketArtifactRegex();

    [GeneratedRegex(@"\(\s*(?:silence|music|applause|laughter|laughing|inaudible|noise|background noise|soft music|crowd noise|cheering|coughing|breathing)\s*\)", RegexOptions.IgnoreCase)]
    private static partial Regex ParenArtifactRegex();

    /// <summary>
    /// The first character must be a letter, so numbers like "5 5 5 5 5" are never collapsed;
    /// "{4,}" after the first occurrence means five or more total, and the match is
    /// case-insensitive, so "No no NO no no" becomes "No".
    /// </summary>
    [GeneratedRegex(@"\b([^\W\d]\w*)(\s+\1){4,}\b", RegexOptions.IgnoreCase)]
    private static partial Regex RepeatedWordRegex();

    /// <summary>
    /// Only literal spaces are collapsed; tabs and newlines stay, and newlines are handled by the
    /// next rule.
    /// </summary>
    [GeneratedRegex(@"[ ]{2,}")]
    private static partial Regex MultiSpaceRegex();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex MultiNewlineRegex();

    /// <summary>
    /// "\s" also covers newlines, so a line break before a punctuation mark is removed too, joining
    /// the mark to the previous line.
    /// </summary>
    [GeneratedRegex(@"\s+([.,!?;:])")]
    private static partial Regex SpaceBeforePunctuationRegex();

    [GeneratedRegex(@"([.,!?;:])(\w)")]
    private static partial Regex NoSpaceAfterPunctuationRegex();
}
