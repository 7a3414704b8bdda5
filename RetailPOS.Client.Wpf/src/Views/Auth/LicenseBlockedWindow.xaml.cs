/*
 * Shown when licence enforcement has locked the installation, and offers two ways out: checking in
 * again through LicenseEnforcementService, or entering a key in the injected ActivationWindow.
 * Either way succeeding sets Unblocked and DialogResult to true and closes the window, while Close
 * returns false. ShowReason fills in the lock reason and falls back to a default text when the
 * reason is blank.
 */
using System.Windows;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf.Views.Auth;

public partial class LicenseBlockedWindow : Window
{
    private readonly LicenseEnforcementService _enforcement;
    private readonly ActivationWindow _activationWindow;

    public bool Unblocked { get; private set; }

    public LicenseBlockedWindow(LicenseEnforcementService enforcement, ActivationWindow activationWindow)
    {
        InitializeComponent();
        _enforcement = enforcement;
        _activationWindow = activationWindow;
    }

    public void ShowReason(string reason)
    {
        ReasonText.Text = string.IsNullOrWhiteSpace(reason)
            ? "This installation has been suspended."
            : reason;
    }

    private async void OnCheckAgainClicked(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the check-in runs, so repeated clicks cannot start
        // overlapping checks, and the finally block re-enables it on every path.
        CheckAgainButton.IsEnabled = false;
        StatusText.Text = MessageTranslator.Translate("Checking...");
        try
        {
            var decision = await _enforcement.CheckInAsync();
            // Any state other than Locked lets the user through, not just a fully active licence.
            if (decision.State != EnforcementState.Locked)
            {
                Unblocked = true;
                DialogResult = true;
                Close();
                return;
            }

            // Still locked, so the latest message from the check-in replaces the old reason, or
            // the default if it is blank.
            ShowReason(decision.Message);
            StatusText.Text = MessageTranslator.Translate("This installation is still not active. If you have just paid, please allow a few minutes and try again.");
        }
        catch (Exception ex)
        {
            StatusText.Text = MessageTranslator.Translate("Could not reach QuadeLia: " + ex.Message);
        }
        finally
        {
            CheckAgainButton.IsEnabled = true;
        }
    }

    private void OnEnterLicenseKeyClicked(object sender, RoutedEventArgs e)
    {
        // ShowDialog returns true only when ActivationWindow accepted a valid key and set its
        // DialogResult.
        var activated = _activationWindow.ShowDialog() == true;
        if (!activated)
        {
            return;
        }

        Unblocked = true;
        DialogResult = true;
        Close();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
