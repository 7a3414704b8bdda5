using System.Windows;
using RetailPOS.WpfUI.Localization;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Builds the copy-paste activation request + the WhatsApp link for customer self-activation.
/// Single source of truth so the License window and the LicenseLockedWindow can't drift apart.
/// The product owner's number below is the distributor contact for reseller clients.
/// </summary>
public static class ActivationRequest
{
    /// <summary>
    /// Builds the plain-text request the customer pastes or sends; the device code is inserted as
    /// given, with no trimming or check for empty.
    /// </summary>
    public static string BuildMessage(string deviceCode, string shopName)
    {
        // A blank or whitespace-only shop name becomes "-" so the Shop line is never left empty.
        var shop = string.IsNullOrWhiteSpace(shopName) ? "-" : shopName.Trim();
        return $"Activation request - ArabianPOS\nShop: {shop}\nDevice code: {deviceCode}\nPC: {Environment.MachineName}";
    }

    /// <summary>
    /// The whole message is percent-escaped so its newlines and colons survive as one text query
    /// parameter.
    /// </summary>
    public static string WhatsAppUrl(string message) =>
        "https://wa.me/966500000000?text=" + Uri.EscapeDataString(message);

    /// <summary>Best-effort: opens the default browser straight to a message that's already filled in.</summary>
    public static bool TryOpenWhatsApp(string message)
    {
        // Any failure to launch the shell handler is reported as false so the caller can fall back
        // to copy-paste.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WhatsAppUrl(message)) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
