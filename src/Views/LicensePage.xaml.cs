/*
 * Shows whether the app is licensed, in a trial, or neither, by reading the shared LicenseManager
 * and TrialManager, and switches between an activate section and a deactivate section to match.
 * Both the activate and deactivate handlers call LicenseManager asynchronously, report the outcome
 * through LicenseInfoBar, and then call Refresh so the status text and sections match the new
 * state. If releasing an activation fails, a confirmation dialog can retry it as a forced local
 * removal.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;

namespace SelriLio.Views
{
    /// <summary>
    /// License management page showing activation status and allowing activation/deactivation.
    /// </summary>
    public sealed partial class LicensePage : Page
    {
        public LicensePage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Refreshes the UI to reflect the current license state.
        /// Called each time this page is displayed.
        /// </summary>
        public void Refresh()
        {
            var license = Services.LicenseManager.Shared;
            var trial = Services.TrialManager.Shared;

            // Activation is checked before the trial, so a licensed user is shown as Licensed even
            // while a trial is still active. Any state that is neither activated nor an active
            // trial falls to the last branch and gets the expired-trial wording.
            if (license.IsActivated)
            {
                LicenseStatusText.Text = "Licensed";
                LicenseStatusText.Foreground = new SolidColorBrush(Colors.LimeGreen);
                LicenseDetailText.Text = "Your license is active. Thank you for supporting SelriLio.";
                MaskedKeyText.Text = license.MaskedKey;
                ActivateSection.Visibility = Visibility.Collapsed;
                DeactivateSection.Visibility = Visibility.Visible;
            }
            else if (trial.IsTrialActive)
            {
                int days = trial.DaysRemaining;
                LicenseStatusText.Text = $"Trial - {days} day{(days == 1 ? "" : "s")} remaining";
                LicenseStatusText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 165, 0));
                LicenseDetailText.Text = "Enter a license key to keep using SelriLio after your trial ends.";
                ActivateSection.Visibility = Visibility.Visible;
                DeactivateSection.Visibility = Visibility.Collapsed;
            }
            else
            {
                LicenseStatusText.Text = "No active license";
                LicenseStatusText.Foreground = new SolidColorBrush(Colors.Red);
                LicenseDetailText.Text = "Your trial has expired. Enter a license key or purchase one to continue.";
                ActivateSection.Visibility = Visibility.Visible;
                DeactivateSection.Visibility = Visibility.Collapsed;
            }
        }

        private async void OnActivateClicked(object sender, RoutedEventArgs e)
        {
            // A null Text gives a null key through ?., and whitespace-only input trims to empty;
            // either case triggers the warning instead of a request.
            string key = LicenseKeyBox.Text?.Trim();
            if (string.IsNullOrEmpty(key))
            {
                ShowInfo("Please enter a license key.", InfoBarSeverity.Warning);
                return;
            }

            // The button stays disabled only while the request is pending and is re-enabled on
            // both success and failure.
            ActivateButton.IsEnabled = false;
            ActivateButton.Content = "Activating...";

            var (success, message) = await Services.LicenseManager.Shared.ActivateAsync(key);

            ActivateButton.IsEnabled = true;
            ActivateButton.Content = "Activate License";

            if (success)
            {
                ShowInfo("License activated successfully!", InfoBarSeverity.Success);
                // The box is cleared and Refresh is called, which hides the activate section and
                // shows the masked key with the deactivate option.
                LicenseKeyBox.Text = "";
                Refresh();
            }
            else
            {
                ShowInfo(message, InfoBarSeverity.Error);
            }
        }

        private async void OnDeactivateClicked(object sender, RoutedEventArgs e)
        {
            // The first attempt passes false. A dialog appears only if that attempt fails and the
            // license is still activated; a failure that leaves the license deactivated goes
            // straight to the warning below.
            var (success, message) = await Services.LicenseManager.Shared.DeactivateAsync(false);
            if (!success && Services.LicenseManager.Shared.IsActivated)
            {
                // Releasing the activation failed; offer to remove the license from this PC anyway.
                var confirm = new ContentDialog
                {
                    Title = "Activation not released",
                    Content = message,
                    PrimaryButtonText = "Remove from this PC anyway",
                    CloseButtonText = "Keep license",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = this.XamlRoot
                };
                // Only the primary button retries with true. Close is the default button, so
                // pressing Enter or dismissing the dialog keeps the first failed result, and its
                // message is then shown as a warning.
                if (await confirm.ShowAsync() == ContentDialogResult.Primary)
                {
                    (success, message) = await Services.LicenseManager.Shared.DeactivateAsync(true);
                }
            }

            // Success shows as informational and failure as a warning, and Refresh runs in every
            // case so the sections match whatever state LicenseManager now reports.
            ShowInfo(message, success ? InfoBarSeverity.Informational : InfoBarSeverity.Warning);
            Refresh();
        }

        private void ShowInfo(string message, InfoBarSeverity severity)
        {
            LicenseInfoBar.Message = message;
            LicenseInfoBar.Severity = severity;
            LicenseInfoBar.IsOpen = true;
        }
    }
}
