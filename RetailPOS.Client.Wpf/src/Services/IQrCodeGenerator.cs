using System.Windows.Media.Imaging;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Renders the one-scan tablet setup payload as a WPF
/// <see cref="BitmapImage"/>. Used by the Settings → Utilities tile
/// that surfaces the "Setup your handheld by scanning this" screen.
///
/// Lives in Client.Wpf rather than Client.Core because
/// <see cref="BitmapImage"/> is the natural source for an Image bound
/// in XAML — keeping it WPF-side avoids a premature dependency in
/// Core against <c>System.Windows.Media.Imaging</c>.
/// </summary>
public interface IQrCodeGenerator
{
    /// <summary>
    /// Build the setup QR for the active tenant + a shared API key.
    /// Returns null when the cloud URL or API key is missing — the
    /// caller is expected to hide the QR UI in that case (the
    /// underlying claim screen would reject anyway, but better to
    /// not render a useless code).
    /// </summary>
    BitmapImage? GenerateSetupQrCode(string? cloudUrl, string? apiKey);
}
