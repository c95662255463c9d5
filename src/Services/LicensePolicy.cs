/*
 * Side-effect-free decisions for the license flows: mapping validate responses to an outcome,
 * recognising the key-not-found 404 body, judging whether a deactivation freed its slot, and a
 * two-strike timing rule whose first strike is kept as text.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace SelriLio.Services;

public static class LicensePolicy
{
    /// <summary>
    /// Minimum time between the first key rejection and the rejection that deactivates.
    /// </summary>
    public static readonly TimeSpan MinStrikeSpacing = TimeSpan.FromHours(24);

    public enum StrikeAction
    {
        RecordFirst = 0,
        Tolerate = 1,
        Deactivate = 2
    }

    public enum ValidateOutcome
    {
        Granted = 0,
        Revoked = 1,
        StaleActivation = 2,
        Inconclusive = 3
    }

    // A 404 from validate means the activation no longer exists; the status code wins over any status string.
    public static ValidateOutcome ClassifyValidate(int httpStatus, string? status)
    {
        if (httpStatus == 404)
            return ValidateOutcome.StaleActivation;

        // Any other non-2xx code, including 3xx, is inconclusive.
        if (httpStatus < 200 || httpStatus > 299)
            return ValidateOutcome.Inconclusive;

        // Matching is exact and case-sensitive, so "Granted" or a null status gives Inconclusive.
        return status switch
        {
            "granted" => ValidateOutcome.Granted,
            "revoked" or "disabled" => ValidateOutcome.Revoked,
            _ => ValidateOutcome.Inconclusive
        };
    }

    /// <summary>
    /// True only for a 404 whose body is a JSON object with error set to the string
    /// ResourceNotFound; empty, non-JSON or differently shaped bodies give false.
    /// </summary>
    public static bool IsKeyNotFound(int httpStatus, string? body)
    {
        if (httpStatus != 404 || string.IsNullOrWhiteSpace(body))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                && error.GetString() == "ResourceNotFound";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // A key-not-found 404 also counts: the slot is released either way.
    public static bool IsDeactivateConfirmed(int httpStatus, string? body) =>
        (httpStatus >= 200 && httpStatus <= 299) || IsKeyNotFound(httpStatus, body);

    public static StrikeAction OnKeyRejected(DateTime? firstStrikeUtc, DateTime nowUtc)
    {
        if (!firstStrikeUtc.HasValue)
            return StrikeAction.RecordFirst;

        // The boundary counts: a second rejection exactly 24 hours after the first deactivates.
        if (nowUtc - firstStrikeUtc.Value >= MinStrikeSpacing)
            return StrikeAction.Deactivate;

        return StrikeAction.Tolerate;
    }

    /// <summary>
    /// Stored as "1|" plus the UTC tick count; ParseFirstStrike reads only the part after the first
    /// '|'.
    /// </summary>
    public static string FormatStrike(DateTime firstStrikeUtc) =>
        "1|" + firstStrikeUtc.Ticks.ToString(CultureInfo.InvariantCulture);

    public static DateTime? ParseFirstStrike(string? stored)
    {
        if (string.IsNullOrEmpty(stored))
            return null;

        var separator = stored.IndexOf('|');
        if (separator < 0)
            return null;

        // NumberStyles.None rejects signs, spaces and separators, so any malformed record reads as
        // no strike and the next rejection starts a new first strike.
        if (!long.TryParse(stored.AsSpan(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks))
            return null;

        if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
            return null;

        return new DateTime(ticks, DateTimeKind.Utc);
    }
}
