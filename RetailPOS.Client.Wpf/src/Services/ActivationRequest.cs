/*
 * Composes an activation-key request from device code, shop name and PC name, wraps it in a
 * WhatsApp link with the text URL-escaped, and opens that link through the shell, reporting
 * whether the launch succeeded.
 */
using System.Diagnostics;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>Builds the pre-filled WhatsApp message for requesting an activation key.</summary>
public static class ActivationRequest
{
    public static string BuildMessage(string deviceCode, string shopName)
    {
        // A blank or whitespace-only shop name becomes "-" so the Shop line is never empty.
        var shop = string.IsNullOrWhiteSpace(shopName) ? "-" : shopName.Trim();
        return $"Activation request - QuadeLia\n" +
               $"Shop: {shop}\n" +
               $"Device code: {deviceCode}\n" +
               $"PC: {Environment.MachineName}";
    }

    public static string WhatsAppUrl(string message) =>
        "https://wa.me/10000000000?text=" + Uri.EscapeDataString(message);

    public static bool TryOpenWhatsApp(string message)
    {
        try
        {
            Process.Start(new ProcessStartInfo(WhatsAppUrl(message)) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
