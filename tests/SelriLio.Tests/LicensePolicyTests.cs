/*
 * Pins the pure decisions behind license checks. These are how a validate response maps to an
 * outcome, when a 404 body means the key is unknown, and when a deactivation counts as done. They
 * also include how a rejected key is handled over time, using a first-strike time stored as text.
 * The static usings let the test cases name outcomes and strike actions without a prefix.
 */
using SelriLio.Services;
using static SelriLio.Services.LicensePolicy.ValidateOutcome;
using static SelriLio.Services.LicensePolicy.StrikeAction;

namespace SelriLio.Tests;

public sealed class LicensePolicyTests
{
    [Theory]
    [InlineData(200, "granted", Granted)]
    [InlineData(299, "revoked", Revoked)]
    [InlineData(200, "disabled", Revoked)]
    [InlineData(200, "Granted", Inconclusive)] // statuses match exactly
    [InlineData(200, null, Inconclusive)]
    [InlineData(404, "granted", StaleActivation)]
    [InlineData(500, "granted", Inconclusive)]
    [InlineData(199, "granted", Inconclusive)]
    [InlineData(300, "granted", Inconclusive)]
    public void ClassifyValidate_LetsA404WinAndTrustsOnlySuccessfulStatuses(int http, string? status, LicensePolicy.ValidateOutcome expected) =>
        Assert.Equal(expected, LicensePolicy.ClassifyValidate(http, status));

    [Theory]
    [InlineData(404, """{"error":"ResourceNotFound"}""", true)]
    [InlineData(404, """{"error":"NotPermitted"}""", false)]
    [InlineData(404, """{"error":1}""", false)]
    [InlineData(404, """["ResourceNotFound"]""", false)]
    [InlineData(404, "<html>Not Found</html>", false)]
    [InlineData(404, " ", false)]
    [InlineData(400, """{"error":"ResourceNotFound"}""", false)]
    public void IsKeyNotFound_NeedsA404WithTheResourceNotFoundError(int http, string body, bool expected) =>
        Assert.Equal(expected, LicensePolicy.IsKeyNotFound(http, body));

    [Theory]
    [InlineData(204, null, true)]
    [InlineData(404, """{"error":"ResourceNotFound"}""", true)] // the slot is released either way
    [InlineData(404, null, false)]
    [InlineData(500, null, false)]
    public void IsDeactivateConfirmed_AcceptsSuccessOrAKeyNotFound(int http, string? body, bool expected) =>
        Assert.Equal(expected, LicensePolicy.IsDeactivateConfirmed(http, body));

    [Theory]
    [InlineData(null, RecordFirst)]
    [InlineData(23.99, Tolerate)]
    [InlineData(24.0, Deactivate)]
    public void OnKeyRejected_DeactivatesOnlyOnAStrikeADayOrMoreAfterTheFirst(double? hoursSinceFirst, LicensePolicy.StrikeAction expected)
    {
        var now = new DateTime(2025, 3, 2, 10, 0, 0, DateTimeKind.Utc);
        // The first strike is placed hoursSinceFirst hours before a fixed UTC now, or is null when
        // none is recorded.
        DateTime? first = hoursSinceFirst is { } h ? now.AddHours(-h) : null;
        Assert.Equal(expected, LicensePolicy.OnKeyRejected(first, now));
    }

    [Fact]
    public void Strike_RoundTripsAsUtc()
    {
        var first = new DateTime(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        // Formatting and then parsing keeps both the instant and the Utc kind.
        var parsed = LicensePolicy.ParseFirstStrike(LicensePolicy.FormatStrike(first));
        Assert.Equal((first, DateTimeKind.Utc), (parsed!.Value, parsed.Value.Kind));
        Assert.Equal(new DateTime(5, DateTimeKind.Utc), LicensePolicy.ParseFirstStrike("9|5")); // the prefix is not checked
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("638000000000000000")]
    [InlineData("1|-5")]
    [InlineData("1| 5")]
    [InlineData("1|abc")]
    [InlineData("1|3155378976000000000")] // past DateTime.MaxValue
    public void ParseFirstStrike_ReadsCorruptValuesAsNoStrike(string? stored) =>
        Assert.Null(LicensePolicy.ParseFirstStrike(stored));
}
