namespace SelriLio.Services;

/// <summary>
/// What a manual update check found.
/// </summary>
/// <param name="Outcome">The result of the check, for the caller to present.</param>
/// <param name="Version">The version a new update offers, or null when there isn't one.</param>
public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, string? Version = null);
