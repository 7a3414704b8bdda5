using System.Windows;
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Barcoding;

/// <summary>
/// Draws a Code128 barcode as a <see cref="DrawingImage"/> by filling a run of rectangles
/// from <see cref="Code128Encoder"/>'s module list. The module width is taken from the total
/// width and the module count, so the picture is not rounded bar by bar.
/// </summary>
public static class BarcodeRenderer
{
    public static DrawingImage? Render(string value, double totalWidth, double height, Brush? barColor = null)
    {
        // A value that cannot be encoded gives null rather than an empty image.
        if (!Code128Encoder.TryEncode(value, out var widths, out _))
            return null;

        var modules = widths.Sum();
        // Example: 110 modules over a width of 220 gives a unit of 2.0. A fractional unit is
        // allowed, so the bars add up to exactly totalWidth.
        var unit = totalWidth / modules;
        var brush = barColor ?? Brushes.Black;
        var group = new DrawingGroup();

        using (var dc = group.Open())
        {
            var x = 0.0;
            // Widths alternate between bar and space, starting with a bar, and only the bars are
            // filled.
            var ink = true;

            foreach (var width in widths)
            {
                var barWidth = width * unit;

                if (ink)
                    dc.DrawRectangle(brush, null, new Rect(x, 0, barWidth, height));

                x += barWidth;
                ink = !ink;
            }
        }

        return new DrawingImage(group);
    }
}
