/*
 * Checks that UpdateCheckPresenter.Describe maps each outcome to a title, buttons and body. A
 * ready update quotes the downloaded version, and the other outcomes quote the running one. Among
 * the four outcomes, only a ready update gets a primary button.
 */
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class UpdateCheckPresenterTests
{
    [Theory]
    [InlineData(UpdateCheckOutcome.UpdateReady, "Update ready", "Restart now", "Later", "Version 2.1.0 has been downloaded")]
    [InlineData(UpdateCheckOutcome.UpToDate, "You're up to date", null, "OK", "SelriLio 2.0.0 is the latest")]
    [InlineData(UpdateCheckOutcome.NotInstalled, "Updates unavailable", null, "OK", "wasn't set up with the installer")]
    [InlineData(UpdateCheckOutcome.Failed, "Couldn't check for updates", null, "OK", "(2.0.0) keeps working")]
    public void Describe_OffersARestartOnlyForAReadyUpdate_AndQuotesTheRightVersion(
        UpdateCheckOutcome outcome, string title, string? primary, string close, string bodyPart)
    {
        var message = UpdateCheckPresenter.Describe(new UpdateCheckResult(outcome, "2.1.0"), "2.0.0");
        Assert.Equal((title, primary, close), (message.Title, message.PrimaryButtonText, message.CloseButtonText));
        Assert.Contains(bodyPart, message.Body);
    }
}
