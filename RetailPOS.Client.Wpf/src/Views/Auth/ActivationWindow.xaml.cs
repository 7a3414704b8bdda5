/*
 * Lets the user activate the software by pasting a licence key, and shows this device's
 * fingerprint so it can be sent to the provider. The constructor fills the fingerprint box from
 * LicenseGateService. One of the ShowAs methods may then reword the title and subtitle for a
 * renewal, a running demo or an ended demo. Activate passes the trimmed key to
 * LicenseGateService.ActivateWithKey: a valid result sets Activated and DialogResult to true and
 * closes the window, and anything else leaves it open with an explanation. Every status message
 * goes through MessageTranslator and is coloured Firebrick for errors and SeaGreen otherwise.
 */
using System.Windows;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf.Views.Auth;

public partial class ActivationWindow : Window
{
    private readonly LicenseGateService _licenseGate;

    /// <summary>
    /// True only after a valid key was accepted and false after Exit, so callers can read it once
    /// the dialog has closed.
    /// </summary>
    public bool Activated { get; private set; }

    public ActivationWindow(LicenseGateService licenseGate)
    {
        InitializeComponent();
        _licenseGate = licenseGate;
        // The copy and WhatsApp handlers read the code back from this text box, so they send
        // whatever text the box holds.
        DeviceFingerprintBox.Text = _licenseGate.GetDeviceFingerprint();
    }

    /// <summary>
    /// Reconfigures this window for an expired licence, with expiry-specific wording.
    /// </summary>
    public void ShowAsRenewal(LicensePayload expiredPayload)
    {
        TitleText.Text = MessageTranslator.Translate("License Renewal Required");
        // The expiry is converted from UTC to local time and printed with the current culture's
        // short date pattern ("d").
        SubtitleText.Text = MessageTranslator.Translate(
            $"The license for \"{expiredPayload.ClientName}\" expired on {expiredPayload.ExpiresAtUtc.ToLocalTime():d}. " +
            "Send the device code below to your software provider to renew — they'll send back a new license key to paste in here.");
    }

    /// <summary>
    /// Used while a trial or demo period is still running.
    /// </summary>
    public void ShowAsDemoRunning(int daysLeft)
    {
        TitleText.Text = MessageTranslator.Translate("Activate your software");
        SubtitleText.Text = MessageTranslator.Translate(
            $"You are using the demo - {daysLeft} day(s) left. " +
            "1) Send your request to QuadeLia with the WhatsApp button below. " +
            "2) Paste the licence key you receive and press Activate. Everything you entered stays.");
        // Only the demo-running variant relabels the cancel button, since in that case the user
        // may keep working without a key.
        CancelButton.Content = MessageTranslator.Translate("Close");
    }

    /// <summary>
    /// Used when the demo period has fully ended: tells the customer plainly that the
    /// trial is over and a licence key is needed to keep using the software.
    /// </summary>
    public void ShowAsDemoEnded()
    {
        TitleText.Text = MessageTranslator.Translate("Your demo has ended");
        SubtitleText.Text = MessageTranslator.Translate(
            "Thank you for trying the software. To keep using it, send the device code below to your software provider - they will send back a licence key to paste in here. Everything you entered during the demo is kept.");
    }

    private void OnCopyFingerprintClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard.SetText can throw, for example when another process holds the clipboard,
            // so the catch falls back to asking for a manual copy.
            Clipboard.SetText(DeviceFingerprintBox.Text);
            ShowStatus("Copied to clipboard.", isError: false);
        }
        catch (Exception)
        {
            ShowStatus("Could not copy automatically - please select and copy the code above manually.", isError: true);
        }
    }

    private void OnRequestOnWhatsAppClicked(object sender, RoutedEventArgs e)
    {
        // The request text combines the device code with whatever is in the shop name box, which
        // may be empty.
        string message = ActivationRequest.BuildMessage(DeviceFingerprintBox.Text, ShopNameBox.Text);
        if (ActivationRequest.TryOpenWhatsApp(message))
        {
            ShowStatus("WhatsApp opened with your request - just press Send. When the licence key comes back, paste it below.", isError: false);
            return;
        }

        // Fallback chain when WhatsApp could not be opened: first copy the whole request text, and
        // if the clipboard also fails, ask the user to send just the device code.
        try
        {
            Clipboard.SetText(message);
            ShowStatus("Could not open WhatsApp. The request text was copied - send it to your provider any way you like.", isError: true);
        }
        catch (Exception)
        {
            ShowStatus("Could not open WhatsApp. Send your device code (above) to your provider.", isError: true);
        }
    }

    private void OnActivateClicked(object sender, RoutedEventArgs e)
    {
        // Trimming strips stray spaces and line breaks picked up while pasting, and empty or
        // whitespace-only input stops here without calling the gate.
        var key = LicenseKeyBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            ShowStatus("Paste the license key you received first.", isError: true);
            return;
        }

        LicenseCheckResult result;
        try
        {
            // A rejected key is handled below through result.Status, while any exception thrown
            // here is reported as a failure to save, together with the exception text.
            result = _licenseGate.ActivateWithKey(key);
        }
        catch (Exception ex)
        {
            ShowStatus("The license key is valid, but it could not be saved to disk: " + ex.Message +
                       "\n\nTry running the app as administrator, or check available disk space, then try again.", isError: true);
            return;
        }

        if (result.IsValid)
        {
            Activated = true;
            // Setting DialogResult ends ShowDialog with true, which is what LicenseBlockedWindow
            // checks before it unblocks.
            DialogResult = true;
            Close();
        }
        else
        {
            ShowStatus(DescribeFailure(result.Status), isError: true);
        }
    }

    private void OnExitClicked(object sender, RoutedEventArgs e)
    {
        Activated = false;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Statuses not listed here fall through to the generic message, and the English text is
    /// translated later in ShowStatus.
    /// </summary>
    private static string DescribeFailure(LicenseStatus status) => status switch
    {
        LicenseStatus.Malformed => "That doesn't look like a valid license key. Check it was copied in full and try again.",
        LicenseStatus.InvalidSignature => "This license key isn't valid - it wasn't issued for this software, or it's been altered.",
        LicenseStatus.WrongDevice => "This license key was issued for a different computer. Send this device's code (above) to your provider for a matching one.",
        LicenseStatus.WrongProduct => "This license key was issued for a different product.",
        LicenseStatus.Expired => "This license key has already expired. Contact your provider for a renewal.",
        _ => "Could not activate with this key."
    };

    private void ShowStatus(string message, bool isError)
    {
        StatusText.Text = MessageTranslator.Translate(message);
        StatusText.Foreground = isError ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.SeaGreen;
    }
}
