using SelriLio.Data;

namespace SelriLio.Services;

/// <summary>
/// Merges a vocabulary pack into the user's corrections without clobbering anything
/// the user wrote. Pure.
///
/// <para>Append-only by original, case-insensitively: for a duplicate the first writer
/// wins and the pack's row is dropped — a pack never edits what the user already has.</para>
/// </summary>
public static class PackInstallPlanner
{
    /// <summary>
    /// <paramref name="existingOriginals"/>: originals already enabled or disabled.
    /// <paramref name="entries"/>: the pack's (original, replacement) rows.
    /// Returns the rows to add and the number skipped as duplicates.
    /// </summary>
    public static (List<WordReplacement> Added, int Skipped) Plan(
        IEnumerable<string> existingOriginals,
        IEnumerable<(string Original, string Replacement)> entries,
        string source)
    {
        // Seeding with existing originals makes user entries win; duplicates within the pack
        // itself are also caught, the first row kept.
        var seen = new HashSet<string>(existingOriginals, StringComparer.OrdinalIgnoreCase);
        var added = new List<WordReplacement>();
        var skipped = 0;
        foreach (var (original, replacement) in entries)
        {
            // Add returns false for an original already present in any case, e.g. "Teh" after
            // "teh" is skipped.
            if (!seen.Add(original))
            {
                skipped++;
                continue;
            }
            added.Add(new WordReplacement { Original = original, Replacement = replacement, Source = source });
        }
        return (added, skipped);
    }
}
