/*
 * Holds one learned word correction and whether to save it.
 */
namespace SelriLio.Services;

public record ReplacementSuggestion(
    string OriginalWord,
    string ReplacementWord,
    bool IsAccepted,
    bool AlreadyExists);
