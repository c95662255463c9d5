namespace SelriLio.Services;

/// <summary>
/// One word the user replaced in pasted text, paired by position: what was pasted and what they
/// typed instead.
/// </summary>
public sealed record WordDiff(string OriginalWord, string ReplacementWord);
