namespace SelriLio.Services;

/// <summary>
/// Classification of a manual correction, compared at token (word) level.
/// </summary>
public enum DiffResult
{
    /// <summary>No edit at all.</summary>
    Identical,

    /// <summary>Only position-paired replacements — user corrections.</summary>
    Substitutions,

    /// <summary>Rewrites, reorders, splits/merges, or net inserts/deletes — rejected.</summary>
    ComplexEdit,
}
