namespace SelriLio.Views;

/// <summary>
/// View model for one dictionary entry on the Dictionary page. A public class, as the list binds to it.
/// </summary>
public sealed class ReplacementItem
{
    public Guid Id { get; set; }
    public string Original { get; set; } = "";
    public string Replacement { get; set; } = "";

    /// <summary>"manual", "auto-learned" or "shortcut": decides the tab the entry shows under.</summary>
    public string Source { get; set; } = "manual";
}

/// <summary>
/// One entry of the dictionary's JSON import and export file. The property names are the file's keys,
/// which the downloadable template uses too.
/// </summary>
public sealed class ExportedReplacement
{
    public string originalText { get; set; } = "";
    public string replacementText { get; set; } = "";
}
