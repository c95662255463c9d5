/*
 * Lets a user who has no license either start a trial or activate a license key, and raises
 * LicenseValidated when either succeeds. Initialize must be called after construction: it stores
 * the app state and settings, sets up the shared TrialManager, and picks the subtitle, description
 * and trial-button state from the trial's current status. The Activate button and the Enter key
 * both go through ActivateAsync. ActivateAsync locks the button while LicenseManager checks the
 * key, then reports the result in StatusBar.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelriLio.Services;

namespace SelriLio.Views
{
    /// <summary>
    /// Shown when no license exists; lets the user start a trial or activate a license key.
    /// Calls <see cref="LicenseValidated"/> when activation succeeds or trial starts.
    /// </summary>
    public sealed partial class LicenseActivationPage : Page
    {
        private State.AppState? _appState;
        private SettingsService? _settings;

        public event Action? LicenseValidated;

        public LicenseActivationPage()
        {
            this.InitializeComponent();
        }

        public void Initialize(State.AppState appState, SettingsService settings)
        {
            _appState = appState;
            _settings = settings;

            // The shared TrialManager is initialized with these settings before TrialExpired,
            // IsTrialActive and DaysRemaining are read below, and this happens again on each
            // Initialize call.
            TrialManager.Shared.Initialize(settings);
            var tm = TrialManager.Shared;

            // Expiry is checked first, so an expired trial never reaches the running branch. The
            // running branch also needs a start date, and any other state falls through to the
            // fresh-start text with the trial button left as the markup declares it.
            if (tm.TrialExpired)
            {
                // Trial over — show license-only UI
                SubtitleText.Text = "Your free trial has expired.";
                TrialDescriptionText.Text = "Purchase a license to continue using SelriLio.";
                StartTrialButton.IsEnabled = false;
                StartTrialButton.Content = "Trial Expired";
            }
            else if (tm.IsTrialActive && tm.TrialStartDate.HasValue)
            {
                // Trial already running — allow license activation
                SubtitleText.Text = $"{tm.DaysRemaining} day{(tm.DaysRemaining == 1 ? "" : "s")} remaining in your free trial.";
                TrialDescriptionText.Text = "Activate a license key below to unlock permanently.";
                StartTrialButton.IsEnabled = false;
                StartTrialButton.Content = "Trial Active";
            }
            else
            {
                // Fresh start
                SubtitleText.Text = "Try SelriLio free for 14 days.";
                TrialDescriptionText.Text = "No credit card required. Full access for 14 days.";
            }
        }

        private void OnStartTrialClicked(object sender, RoutedEventArgs e)
        {
            // Success is judged by IsTrialActive after the call, not by a return value; if the
            // trial is still inactive, the error is shown and LicenseValidated is not raised.
            TrialManager.Shared.BeginTrialIfNeeded();
            if (TrialManager.Shared.IsTrialActive)
            {
                Serilog.Log.Information("Trial started from activation page");
                LicenseValidated?.Invoke();
            }
            else
            {
                ShowError("Could not start trial. Please try again.");
            }
        }

        /// <summary>
        /// The handler is async void because event handlers must return void; clicking and pressing
        /// Enter share the same activation path.
        /// </summary>
        private async void OnActivateClicked(object sender, RoutedEventArgs e)
        {
            await ActivateAsync();
        }

        private async void OnKeyBoxKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
                await ActivateAsync();
        }

        private async System.Threading.Tasks.Task ActivateAsync()
        {
            // A key that is empty or only whitespace returns silently without showing any message.
            string key = LicenseKeyBox.Text.Trim();
            if (string.IsNullOrEmpty(key)) return;

            // The button is disabled and the previous status closed so a stale error is not shown
            // while the request is pending.
            ActivateButton.IsEnabled = false;
            ActivateButton.Content = "Activating...";
            StatusBar.IsOpen = false;

            var (success, message) = await Services.LicenseManager.Shared.ActivateAsync(key);

            // The button is restored whatever the outcome, before the result is shown.
            ActivateButton.IsEnabled = true;
            ActivateButton.Content = "Activate";

            if (success)
            {
                ShowSuccess("License activated! Welcome to SelriLio.");
                // The 800 ms pause keeps the success message visible briefly before subscribers
                // react to LicenseValidated.
                await System.Threading.Tasks.Task.Delay(800);
                LicenseValidated?.Invoke();
            }
            else
            {
                ShowError(message);
            }
        }

        /// <summary>
        /// ShowError and ShowSuccess differ only in the severity they set on the shared StatusBar.
        /// </summary>
        private void ShowError(string message)
        {
            StatusBar.Severity = InfoBarSeverity.Error;
            StatusBar.Message = message;
            StatusBar.IsOpen = true;
        }

        private void ShowSuccess(string message)
        {
            StatusBar.Severity = InfoBarSeverity.Success;
            StatusBar.Message = message;
            StatusBar.IsOpen = true;
        }
    }
}
