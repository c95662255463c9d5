/*
 * Holds the fixed, ordered list of language choices as (code, display name) pairs, with "auto"
 * first standing for automatic detection.
 */
namespace SelriLio.Services;

public static class LanguageDefaults
{
    public static readonly (string, string)[] Options =
    {
        ("auto", "Auto-Detect"),
        ("en", "English"),
        ("es", "Spanish"),
        ("fr", "French"),
        ("de", "German"),
        ("it", "Italian"),
        ("pt", "Portuguese"),
        ("zh", "Chinese"),
        ("ja", "Japanese"),
        ("ko", "Korean"),
        ("ru", "Russian"),
        ("ar", "Arabic"),
        ("hi", "Hindi")
    };
}
