/*
 * Serves the built-in dictionary packs, each a JSON array of original and replacement pairs
 * embedded in the assembly. Pack metadata is fixed in code, and entry counts come from reading
 * each pack's resource once and caching the sorted list. Installing writes a pack's pairs to the
 * data store under the source tag pack:<id>. Listing installed packs and uninstalling both find
 * entries by that same tag, so the tag format ties the three together.
 */
using System.Reflection;
using System.Text.Json;
using SelriLio.Data;
using Serilog;

namespace SelriLio.Services;

public static class DictionaryPackService
{
    /// <summary>
    /// Each Id must match the name segment of an embedded resource ending in
    /// .DictionaryPacks.&lt;Id&gt;.json. A pack without one is still listed, with 0 entries.
    /// </summary>
    private static readonly (string Id, string Name, string Description, string Icon)[] PackMeta =
    [
        ("software", "Software Engineering", "Programming terms, frameworks, and tools", "laptopcomputer"),
        ("medical", "Medical & Healthcare", "Drugs, procedures, specialties, radiology, nursing", "cross.case"),
        ("legal", "Legal & Compliance", "Latin phrases, court procedures, immigration, IP, bankruptcy", "building.columns"),
        ("finance", "Finance & Accounting", "Banking, crypto, PE/VC, quant, ESG, wealth management", "dollarsign.circle"),
        ("academic", "Academic & Research", "Statistics, methodology, citations", "graduationcap"),
        ("realestate", "Real Estate", "Property types, transactions, zoning", "house"),
        ("music", "Music Production", "DAWs, plugins, gear, theory", "music.note"),
        ("creative", "Creative & Design", "Tools, typography, photography, video", "paintbrush"),
        ("therapy", "Therapy & Counseling", "DSM-5, modalities, meds, licensure, billing", "heart"),
        ("accounting", "Accounting & Tax", "W-2, 1099, GAAP, QuickBooks, IRS", "calculator"),
        ("government", "Government & Defense", "DoD, clearances, procurement, NATO", "shield"),
        ("hr", "Human Resources", "FMLA, ADA, benefits, recruiting, compensation", "person.2"),
        ("insurance", "Insurance", "Policies, claims, underwriting, actuarial", "doc.text"),
        ("hospitality", "Hospitality & Hotel Sales", "Marriott brands, revenue terms, group sales, events, Spanish hotel vocabulary", "bed.double"),
    ];

    private static DictionaryPack[]? _cachedPacks;

    public static DictionaryPack[] AvailablePacks
    {
        get
        {
            // The list is built on first read and reused afterwards, sorted by display name
            // ignoring case, so each pack's JSON is parsed here only once.
            return _cachedPacks ??= PackMeta
                .Select(m =>
                {
                    var entries = LoadPackEntries(m.Id);
                    return new DictionaryPack(m.Id, m.Name, m.Description, m.Icon, entries.Length);
                })
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }
    }

    public static DictionaryPack? FindById(string id)
    {
        // Id matching is exact and case-sensitive, and an unknown id returns null.
        return AvailablePacks.FirstOrDefault(p => p.Id == id);
    }

    public static HashSet<string> GetOriginals(string packId)
    {
        var entries = LoadPackEntries(packId);
        // The set ignores case, so originals that differ only in case collapse to one entry.
        return entries.Select(e => e.originalText).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public static HashSet<string> InstalledPackSources(DataStore store)
    {
        var sources = new HashSet<string>();
        foreach (var replacement in store.GetAllReplacements())
        {
            var source = replacement.Source;
            // Only sources with the ordinal pack: prefix count, so autoLearned entries are
            // ignored. Each pack appears once however many entries it has.
            if (source.StartsWith("pack:", StringComparison.Ordinal))
                sources.Add(source);
        }
        return sources;
    }

    public static (int added, int skipped) InstallPack(string packId, DataStore store)
    {
        var entries = LoadPackEntries(packId);
        // A missing, empty or unreadable pack returns (0, 0) without calling the store.
        if (entries.Length == 0)
            return (0, 0);

        var (added, skipped) = store.InstallReplacements(
            $"pack:{packId}",
            entries.Select(e => (e.originalText, e.replacementText)).ToList(),
            true);

        Log.Information("Installed dictionary pack '{Pack}': {Added} added, {Skipped} skipped", packId, added, skipped);
        return (added, skipped);
    }

    public static int UninstallPack(string packId, DataStore store)
    {
        var all = store.GetAllReplacements();
        var sourceToRemove = $"pack:{packId}";
        var removed = 0;

        // This matches the exact tag written by InstallPack and deletes entries one at a time,
        // counting each deletion.
        foreach (var replacement in all.Where(r => r.Source == sourceToRemove))
        {
            store.DeleteReplacement(replacement.Id);
            removed++;
        }

        return removed;
    }

    /// <summary>
    /// The lowercase property names still bind to JSON keys through the case-insensitive options in
    /// LoadPackEntries.
    /// </summary>
    private record PackEntry(string originalText, string replacementText);

    private static PackEntry[] LoadPackEntries(string packId)
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // For "medical", the first resource whose name ends with
            // .DictionaryPacks.medical.json, ignoring case, is used.
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith($".DictionaryPacks.{packId}.json", StringComparison.OrdinalIgnoreCase));

            if (resourceName is null)
            {
                Log.Debug("Dictionary pack resource not found: {Pack}", packId);
                return [];
            }

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null) return [];

            // A JSON null body deserializes to null and becomes an empty array.
            return JsonSerializer.Deserialize<PackEntry[]>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        }
        catch (Exception ex)
        {
            // Any failure is logged and treated as an empty pack, so callers get 0 entries instead
            // of an exception.
            Log.Warning(ex, "Failed to load dictionary pack: {Pack}", packId);
            return [];
        }
    }
}
