using System;

namespace SelriLio.Services;

/// <summary>
/// What to show the user about a manual update check.
/// </summary>
/// <param name="Title">The dialog's title.</param>
/// <param name="Body">The dialog's body text.</param>
/// <param name="PrimaryButtonText">The main action - restart for an update, null when
/// there is nothing to do but acknowledge.</param>
/// <param name="CloseButtonText">The button that dismisses the dialog.</param>
public sealed record UpdateCheckMessage(
    string Title,
    string Body,
    string? PrimaryButtonText,
    string CloseButtonText);

/// <summary>
/// Turns an update check's outcome into the words on screen.
/// </summary>
/// <remarks>
/// Pulled out of the view so it is testable and so the view stays a view.
/// </remarks>
public static class UpdateCheckPresenter
{
    /// <summary>
    /// Turns the result of an update check into the message shown to the user.
    /// </summary>
    /// <param name="result">The outcome of the update check, carrying the target version
    /// for the ready-to-install case.</param>
    /// <param name="currentVersion">The running version, quoted back in the up-to-date and
    /// failure cases so the user can say what they have when they ask for help.</param>
    /// <returns>The title, body and button labels to present.</returns>
    public static UpdateCheckMessage Describe(UpdateCheckResult result, string currentVersion) => result.Outcome switch
    {
        UpdateCheckOutcome.UpdateReady => new UpdateCheckMessage(
            Title: "Update ready",
            Body: $"Version {result.Version} has been downloaded. Restart SelriLio to finish updating - it takes a few seconds, and your settings, history and models are kept.\n\nIf now isn't a good time, you can restart later from the tray menu.",
            PrimaryButtonText: "Restart now",
            CloseButtonText: "Later"),

        UpdateCheckOutcome.UpToDate => new UpdateCheckMessage(
            Title: "You're up to date",
            Body: $"SelriLio {currentVersion} is the latest version.",
            PrimaryButtonText: null,
            CloseButtonText: "OK"),

        UpdateCheckOutcome.NotInstalled => new UpdateCheckMessage(
            Title: "Updates unavailable",
            Body: "This copy of SelriLio wasn't set up with the installer, so it can't update itself. Download the latest version from downloads.example.",
            PrimaryButtonText: null,
            CloseButtonText: "OK"),

        _ => new UpdateCheckMessage(
            Title: "Couldn't check for updates",
            Body: $"SelriLio couldn't reach the update server. The version you have ({currentVersion}) keeps working normally. Check your internet connection and try again.",
            PrimaryButtonText: null,
            CloseButtonText: "OK"),
    };
}
