/*
 * Packs a cloud URL and API key as a JSON object into a QR code, rendered as PNG at 12 pixels per
 * module with error correction level Q, and returns it as a frozen bitmap.
 */
using QRCoder;
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace RetailPOS.Client.Wpf.Services;

public class QrCodeGenerator : IQrCodeGenerator
{
    public BitmapImage GenerateSetupQrCode(string cloudUrl, string apiKey)
    {
        var json = JsonSerializer.Serialize(new { url = cloudUrl, apiKey });

        using var qrGenerator = new QRCodeGenerator();
        using var qrCodeData = qrGenerator.CreateQrCode(json, QRCodeGenerator.ECCLevel.Q);
        var qrCode = new PngByteQRCode(qrCodeData);
        var pngBytes = qrCode.GetGraphic(pixelsPerModule: 12);

        var bitmap = new BitmapImage();
        using (var stream = new MemoryStream(pngBytes))
        {
            bitmap.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the stream can be disposed after
            // the block, and Freeze lets the bitmap cross threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }
        bitmap.Freeze();
        return bitmap;
    }
}
