/*
 * Turns a picked or given image into a JPEG data URI no larger than 400 pixels on its longer side,
 * at quality 80. PickAndEncodeImage shows an open-file dialog and passes the chosen file to
 * EncodeImageFile, which reads the bytes and hands them to EncodeImageBytes; each step returns
 * null on cancel or on any failure.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RetailPOS.Client.Wpf.Services;

public static class ProductImageHelper
{
    const int MaxDimension = 400;
    const int JpegQuality = 80;

    public static string? PickAndEncodeImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose an Image",
            Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All Files|*.*"
        };

        return dialog.ShowDialog() != true ? null : EncodeImageFile(dialog.FileName);
    }

    public static string? EncodeImageFile(string filePath)
    {
        try
        {
            var bytes = File.ReadAllBytes(filePath);
            return EncodeImageBytes(bytes);
        }
        catch
        {
            return null;
        }
    }

    public static string? EncodeImageBytes(byte[] originalBytes)
    {
        try
        {
            using var ms = new MemoryStream(originalBytes);
            var decoder = BitmapDecoder.Create(ms,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            // Only the first frame is used, so an animated GIF becomes a still image.
            var src = decoder.Frames[0];

            // Scale fits the longer side to 400: a 1600x800 image gets 0.25 and becomes 400x200,
            // while a 300x200 image gets a scale above 1 and keeps its size, since images are
            // never enlarged.
            var scale = MaxDimension /
                        (double)Math.Max(src.PixelWidth, src.PixelHeight);
            BitmapSource resized = scale < 1.0
                ? new TransformedBitmap(src, new ScaleTransform(scale, scale))
                : src;

            var encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
            encoder.Frames.Add(BitmapFrame.Create(resized));

            using var outMs = new MemoryStream();
            encoder.Save(outMs);
            return "data:image/jpeg;base64," + Convert.ToBase64String(outMs.ToArray());
        }
        catch
        {
            return null;
        }
    }
}
