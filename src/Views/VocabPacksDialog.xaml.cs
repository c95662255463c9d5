using Microsoft.UI.Xaml.Controls;
using SelriLio.Data;
using SelriLio.Models;
using SelriLio.Services;

namespace SelriLio.Views;

public sealed class PackTile
{
    /// <summary>Structured selection keys to install when this tile is chosen. A tile merged from a pack
    /// and a preset of the same name carries both; the rest carry one "pack:id" or "preset:name".</summary>
    public required IReadOnlyList<string> Sources { get; init; }
    public required string Name { get; init; }
    public required string Emoji { get; init; }
    /// <summary>Second line — e.g. "Installed · 273 terms", "624 terms".</summary>
    public required string Detail { get; init; }
}

/// <summary>Pick dictionary packs and industry presets to seed the dictionary;
/// the single Install button applies every ticked choice in one go.</summary>
public sealed partial class VocabPacksDialog : ContentDialog
{
    public IReadOnlyList<string> SelectedSources { get; private set; } = Array.Empty<string>();

    public VocabPacksDialog(DataStore store)
    {
        InitializeComponent();
        PackGrid.ItemsSource = BuildTiles(store);
    }

    /// <summary>Pack tiles first, then every built-in preset; a preset that shares its name with a
    /// pack collapses into that pack's tile, pointing at both sources. Only packs that actually hold
    /// terms get a tile.</summary>
    private static List<PackTile> BuildTiles(DataStore store)
    {
        var tiles = new Dictionary<string, (List<string> Sources, HashSet<string> Originals, bool IsInstalled, string Emoji)>(StringComparer.CurrentCultureIgnoreCase);

        var installedSources = DictionaryPackService.InstalledPackSources(store);
        // Packs with no entries are skipped, so no tile ever shows "0 terms" for a pack.
        foreach (var pack in DictionaryPackService.AvailablePacks.Where(p => p.EntryCount > 0))
        {
            var originals = DictionaryPackService.GetOriginals(pack.Id);
            // A later pack with a name equal to an earlier one, ignoring case, overwrites that
            // tile rather than merging.
            tiles[pack.Name] = (["pack:" + pack.Id], originals, installedSources.Contains("pack:" + pack.Id), EmojiFor(pack.Id));
        }
        foreach (var preset in DictionaryPresets.All)
        {
            // Originals this preset would contribute, merged into a same-named pack's count.
            var presetOriginals = preset.Replacements.Select(r => r.Heard).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Dictionary is keyed case-insensitively by current culture, so "Medical" pack and
            // "medical" preset land on the same tile; the tile keeps the pack's name, emoji and
            // installed flag.
            if (tiles.TryGetValue(preset.Name, out var existing))
            {
                existing.Sources.Add("preset:" + preset.Name);
                // Union is ordinal-ignore-case, so a term in both pack and preset counts once: 273
                // pack originals plus 400 preset originals sharing 49 gives 624 terms.
                existing.Originals.UnionWith(presetOriginals);
            }
            else
            {
                // Preset-only tiles always read as not installed, since only pack sources are
                // checked against installedSources.
                tiles[preset.Name] = (["preset:" + preset.Name], presetOriginals, false, EmojiForPreset(preset.Name));
            }
        }

        // Sorting by the same culture-aware comparer as the dictionary keeps tile order matching
        // the merge rule.
        return tiles.OrderBy(kv => kv.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(kv => new PackTile
            {
                Sources = kv.Value.Sources,
                Name = kv.Key,
                Emoji = kv.Value.Emoji,
                Detail = kv.Value.IsInstalled ? $"Installed · {kv.Value.Originals.Count} terms" : $"{kv.Value.Originals.Count} terms"
            })
            .ToList();
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = PackGrid.SelectedItems.OfType<PackTile>().ToList();
        // Merged tiles contribute every source they hold, so SelectedSources can be longer than
        // the number of tiles picked.
        SelectedSources = selected.SelectMany(t => t.Sources).ToList();
        var n = selected.Count;
        // Button text counts tiles, not sources; with nothing ticked it reads "Install 0 Packs"
        // but stays disabled.
        PrimaryButtonText = n == 1 ? "Install 1 Pack" : $"Install {n} Packs";
        IsPrimaryButtonEnabled = n > 0;
    }

    private static string EmojiFor(string packId) => packId switch
    {
        "academic" => "🎓",
        "accounting" => "🧮",
        "creative" => "🎨",
        "finance" => "💰",
        "government" => "🏛️",
        "hospitality" => "🏨",
        "hr" => "👥",
        "insurance" => "🛡️",
        "legal" => "⚖️",
        "medical" => "🩺",
        "music" => "🎵",
        "realestate" => "🏠",
        "software" => "💻",
        "therapy" => "🧠",
        _ => "📖"
    };

    private static string EmojiForPreset(string name) => name switch
    {
        "IP & Patent Law" => "💡",
        "General Law" => "📜",
        "Medical" => "💊",
        "Software & Tech" => "🖥️",
        _ => "📖"
    };
}
