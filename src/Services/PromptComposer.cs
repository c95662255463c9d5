using System;
using System.Collections.Generic;
using System.Linq;
using SelriLio.Data;

namespace SelriLio.Services;

/// <summary>
/// Builds the Whisper <c>initial_prompt</c> from the style prompt (style
/// text + a compact vocabulary harvested from saved corrections), budget-capped
/// to keep the decoder context.
/// </summary>
public static class PromptComposer
{
    public const int MaxTerms = 40;
    public const int MaxTermsCharBudget = 600;

    public sealed record Composed(string FullPrompt, string StylePrompt, string[] VocabularyTerms);

    public static Composed Compose(string stylePrompt, IEnumerable<WordReplacement> replacements)
    {
        var terms = SelectTerms(replacements);
        // With no usable terms the prompt passes through unchanged, so an empty or null style
        // prompt stays exactly as given.
        if (terms.Length == 0)
            return new Composed(stylePrompt, stylePrompt, terms);

        // Example: terms "Kubernetes" and "gRPC" give the suffix "Vocabulary: Kubernetes, gRPC.".
        var suffix = "Vocabulary: " + string.Join(", ", terms) + ".";
        // A blank style prompt yields the suffix alone, so the full prompt never starts with a
        // stray space.
        var full = string.IsNullOrWhiteSpace(stylePrompt)
            ? suffix
            : stylePrompt.TrimEnd() + " " + suffix;
        return new Composed(full, stylePrompt, terms);
    }

    // Algorithm: gate -> order by source rank -> dedupe case-insensitively ->
    // emit while (emittedTerm.Length + 2) <= remaining(600) ->
    // STOP at the first term that doesn't fit -> cap at 40 terms. Gate-failed
    // entries never count. STOP-at-first-overflow is intentional.
    public static string[] SelectTerms(IEnumerable<WordReplacement> replacements)
    {
        // Case-insensitive set, so "grpc" and "gRPC" take one slot; the first one met after
        // ranking wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var terms = new List<string>();
        int remaining = MaxTermsCharBudget;

        // OrderBy is a stable sort, so entries of the same source rank keep their input order.
        foreach (var r in replacements
                     .Where(r => r.Source != "shortcut")
                     .Where(r => !string.IsNullOrWhiteSpace(r.Replacement))
                     .Where(IsGenuineMishear)
                     .Where(r => !LooksLikeData(r.Replacement))
                     .OrderBy(r => SourceRank(r.Source)))
        {
            var term = r.Replacement.Trim();
            if (!seen.Add(term)) continue; // dedupe, case-insensitive

            // Each term is charged its length plus 2. Example: "Kubernetes" costs 12, leaving 588
            // of 600.
            int need = term.Length + 2; // ", " join overhead
            // A shorter term later in the list is never tried once one overflows, so the output
            // depends only on rank order.
            if (need > remaining) break;  // STOP at first overflow

            terms.Add(term);
            remaining -= need;
            // Both limits apply; with short terms the 40-term cap ends the loop before the
            // 600-character budget does.
            if (terms.Count >= MaxTerms) break;
        }
        return terms.ToArray();
    }

    // An identity mapping (Original == Replacement after trim, case-insensitive)
    // never sharpens recognition and would silently eat a vocabulary slot.
    private static bool IsGenuineMishear(WordReplacement r) =>
        !string.Equals(r.Original?.Trim(), r.Replacement?.Trim(), StringComparison.OrdinalIgnoreCase);

    // A replacement that looks like personal DATA (an email, a URL, multi-line,
    // or >3 words) would be injected verbatim into EVERY transcription's context
    // by the vocabulary.
    private static bool LooksLikeData(string replacement)
    {
        var trimmed = replacement.Trim();
        // This reuses MaxTerms (40) as a character limit, so any replacement over 40 characters is
        // rejected.
        if (trimmed.Length > MaxTerms) return true;                             // longer than a vocab term
        if (trimmed.Contains('@') || trimmed.Contains("://") || trimmed.Contains('\n') || trimmed.Contains('\r')) return true;
        // Splits on spaces only. Example: "New York City Hall" has 4 words and is rejected; "New
        // York City" passes.
        return trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 3;
    }

    /// <summary>
    /// Lower rank is emitted first: autoLearned, then manual, then "pack:" prefixed sources, then
    /// everything else including null.
    /// </summary>
    internal static int SourceRank(string source) => source switch
    {
        "autoLearned" => 0,
        "manual" => 1,
        _ when source?.StartsWith("pack:", StringComparison.Ordinal) == true => 2,
        _ => 3
    };
}
