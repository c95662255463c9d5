using System;
using System.Linq;

namespace SelriLio.Services;

/// <summary>
/// Defense-in-depth checks for Whisper transcription loops where the same word
/// or phrase is emitted many times in a row (silence tails, noisy audio).
/// Pure string logic, no model dependency.
/// </summary>
internal static class RepetitionHeuristics
{
    /// <summary>
    /// Consecutive repeats at which a phrase is treated as a Whisper loop even
    /// though it contains terminal punctuation (hallucinated sentence loops).
    /// Counted repeats, so 4 = the sentence appears 4 times in a row total.
    /// </summary>
    internal const int SentenceLoopRepeatThreshold = 4;

    /// <summary>
    /// Collapses runs of 2+ verbatim-repeated phrases down to a single
    /// occurrence. A "phrase" is 4 or more consecutive words; shorter phrases
    /// are scanned first. A phrase containing a sentence end is only collapsed
    /// when it repeats <see cref="SentenceLoopRepeatThreshold"/> or more times.
    /// </summary>
    internal static string CollapseRepetitions(string text)
    {
        // Null, empty and whitespace-only input is returned as is, not normalised.
        if (string.IsNullOrWhiteSpace(text)) return text;

        // Splitting drops runs of spaces, so any rewritten output has single spaces; tabs and
        // newlines stay inside words.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Fewer than 8 words cannot hold two copies of a 4-word phrase.
        if (words.Length < 8) return text;

        // For each starting position, look for the shortest repeated phrase
        // (4+ words) that follows it verbatim (case-insensitive).
        for (int start = 0; start < words.Length; start++)
        {
            // A phrase can be at most half the remaining words, since it must occur at least
            // twice.
            int maxLen = (words.Length - start) / 2;
            // Shortest length first, so "a b c d a b c d a b c d" collapses on the 4-word unit and
            // not on an 8-word one.
            for (int len = 4; len <= maxLen; len++)
            {
                // Count how many consecutive times this len-length phrase repeats.
                int repeats = 1;
                int next = start + len;
                while (next + len <= words.Length)
                {
                    bool match = true;
                    for (int k = 0; k < len; k++)
                    {
                        // Matching ignores case but not punctuation: "word," and "word" differ.
                        if (!string.Equals(words[next + k], words[start + k], StringComparison.OrdinalIgnoreCase))
                        {
                            match = false;
                            break;
                        }
                    }

                    if (!match) break;
                    repeats++;
                    next += len;
                }

                if (repeats >= 2)
                {
                    // Skip if the phrase contains a sentence end: it may be a legit
                    // repeated sentence, not a Whisper loop. A run of
                    // SentenceLoopRepeatThreshold+ is still treated as a loop.
                    bool endsSentence = false;
                    for (int k = start; k < start + len; k++)
                    {
                        // A word ending in '.', '!' or '?' marks a sentence end anywhere in the
                        // phrase, not only at its last word.
                        if (words[k].Length > 0 && ".!?".Contains(words[k][^1]))
                        {
                            endsSentence = true;
                            break;
                        }
                    }

                    // Example: a sentence said 3 times in a row survives; 4 or more times
                    // collapses to one.
                    if (endsSentence && repeats < SentenceLoopRepeatThreshold) continue;

                    // The prefix is rebuilt before the run and the suffix after it, dropping the
                    // repeated copies between start+len and next.
                    string prefix = start > 0 ? string.Join(" ", words.Take(start)) + " " : "";
                    string kept   = string.Join(" ", words.Skip(start).Take(len));
                    string suffix = next < words.Length ? " " + string.Join(" ", words.Skip(next)) : "";
                    Serilog.Log.Warning("Collapsed {Repeats}x repeated phrase ({Len} words, starting at word {Start})", repeats, len, start);
                    // Recurse to clean up any further runs.
                    return CollapseRepetitions(prefix + kept + suffix);
                }
            }
        }

        return text;
    }

    /// <summary>
    /// Whisper sometimes ends a clip by re-emitting the opening 3-6 words of an
    /// earlier sentence as a partial trailing fragment.
    /// Trims such fragments — but only ones that do NOT end in terminal
    /// punctuation, so legitimate short marker sentences survive.
    /// </summary>
    internal static string TrimTrailingPartialRepeat(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return text;

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Fewer than 6 words cannot hold a 3-word fragment together with an earlier copy of it.
        if (words.Length < 6) return text;

        var lastWord = words[^1];
        // A final word ending in terminal punctuation keeps the text whole, even when it repeats
        // an earlier sentence start.
        if (lastWord.Length > 0 && ".!?".Contains(lastWord[^1])) return text;

        // Fragment lengths 3 to 6 words, shortest first, never more than half the text.
        for (int n = 3; n <= Math.Min(6, words.Length / 2); n++)
        {
            var tail = words.Skip(words.Length - n).Take(n).ToArray();
            // The match must end by the start of the trailing tail, so the earlier copy never
            // overlaps it.
            for (int j = 0; j <= words.Length - n * 2; j++)
            {
                // Only a fragment that repeats the start of a sentence counts.
                if (j != 0 && !(words[j - 1].Length > 0 && ".!?".Contains(words[j - 1][^1]))) continue;

                bool match = true;
                for (int k = 0; k < n; k++)
                {
                    if (!string.Equals(words[j + k], tail[k], StringComparison.OrdinalIgnoreCase))
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    // Only the trailing n words are dropped; the earlier occurrence is kept.
                    string trimmed = string.Join(" ", words.Take(words.Length - n));
                    Serilog.Log.Warning("Trimmed {Len}-word trailing partial repeat", n);
                    return trimmed;
                }
            }
        }

        return text;
    }
}
