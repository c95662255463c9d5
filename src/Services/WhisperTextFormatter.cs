using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelriLio.Services;

/// <summary>
/// Post-processing for transcripts the way a holistic speaker would break them up:
/// short paragraphs, each topping out around FIFTY words rather than a solid wall of
/// text, with breaks coming at natural significant sentence endings rather than
/// mid-thought. A "significant" sentence is one of at least four words — a two- or
/// three-word sentence ("Yes.", "Good point.") doesn't warrant its own paragraph
/// when it would read better stitched onto the surrounding one. All breaks happen
/// right after Whisper's own sentence-final punctuation — this only ever ADDS
/// newlines, it never rewords, reorders, or drops a word.
/// </summary>
public static partial class WhisperTextFormatter
{
    private const int TargetWordCount = 50;
    private const int MaxSentencesPerChunk = 4;
    private const int MinWordsForSignificantSentence = 4;

    /// <summary>
    /// Inserts paragraph breaks into the text; blank input is returned unchanged.
    /// </summary>
    public static string Format(string text)
    {
        // Null, empty and whitespace-only input come back untouched rather than trimmed.
        if (string.IsNullOrWhiteSpace(text)) return text;

        var sentences = SplitIntoSentences(text);
        if (sentences.Count == 0) return text.Trim();

        var chunks = GroupIntoChunks(sentences);
        // Sentences inside a chunk are rejoined with single spaces, so runs of whitespace between
        // sentences collapse.
        return string.Join("\n\n", chunks.Select(c => string.Join(" ", c).Trim()));
    }

    /// <summary>
    /// Splits on the whitespace that follows sentence-final punctuation, keeping the punctuation on
    /// the earlier sentence; abbreviations like "e.g. " split too.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?])\s+")]
    private static partial Regex SentenceSplitRegex();

    private static List<string> SplitIntoSentences(string text)
        => SentenceSplitRegex().Split(text)
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();

    private static List<List<string>> GroupIntoChunks(List<string> sentences)
    {
        var chunks = new List<List<string>>();
        var current = new List<string>();
        int currentWords = 0;
        int currentSignificantSentences = 0;

        foreach (var sentence in sentences)
        {
            int words = CountWords(sentence);
            bool significant = words >= MinWordsForSignificantSentence;

            if (current.Count > 0)
            {
                // A chunk closes before a sentence that would take it past 50 words; a single
                // longer sentence still forms its own chunk.
                bool wouldExceedTarget = currentWords + words > TargetWordCount;
                // Counts only significant sentences, so filler can push a chunk past four
                // sentences.
                bool chunkHasEnoughSentences = currentSignificantSentences >= MaxSentencesPerChunk;

                // A short "filler" sentence (fewer than MinWordsForSignificantSentence words)
                // doesn't count toward MaxSentencesPerChunk — only significant sentences do.
                if (wouldExceedTarget || (significant && chunkHasEnoughSentences))
                {
                    chunks.Add(current);
                    current = new List<string>();
                    currentWords = 0;
                    currentSignificantSentences = 0;
                }
            }

            current.Add(sentence);
            currentWords += words;
            if (significant) currentSignificantSentences++;
        }

        if (current.Count > 0)
            chunks.Add(current);

        return chunks;
    }

    private static int CountWords(string text)
        => text.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries).Length;
}
