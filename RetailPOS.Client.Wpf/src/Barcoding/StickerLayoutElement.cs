namespace RetailPOS.Client.Wpf.Barcoding;

/// <summary>
/// One placed element of a custom sticker layout, in millimetres from the label's top-left
/// corner. The designer edits a list of these; the sticker view draws them.
/// </summary>
public sealed class StickerLayoutElement
{
    /// <summary>Stable key the designer uses to find the element's visual.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public StickerElementKind Kind { get; set; }
    /// <summary>Text of a <see cref="StickerElementKind.CustomText"/> element.</summary>
    public string? CustomText { get; set; }
    public double XMm { get; set; }
    public double YMm { get; set; }
    public double WidthMm { get; set; } = 20;
    public double HeightMm { get; set; } = 4;
    public double FontPt { get; set; } = 8;
    public bool Bold { get; set; }
    public string FontFamily { get; set; } = "Segoe UI";
    /// <summary>One of <see cref="StickerTextAlign"/>.</summary>
    public string Align { get; set; } = StickerTextAlign.Left;
    /// <summary>One of <see cref="StickerColor"/>.</summary>
    public string Color { get; set; } = StickerColor.Black;
    public double RotationDegrees { get; set; }

    /// <summary>
    /// The standard sticker as placed elements: name on top, the barcode under it, then barcode
    /// text, price, dates and company name, each a line across the label within a 2 mm margin.
    /// </summary>
    public static List<StickerLayoutElement> DefaultLayout(double widthMm, double heightMm)
    {
        var margin = Math.Min(2, heightMm * 0.06);
        var width = Math.Max(widthMm - margin * 2, 1);
        var barcodeHeight = Math.Max(heightMm * 0.35, Math.Min(6, heightMm * 0.5));
        var line = Math.Max((heightMm - margin * 2 - barcodeHeight) / 6, 1);
        var y = margin;
        StickerLayoutElement Text(StickerElementKind kind, double fontPt, bool bold = false, string align = StickerTextAlign.Center)
        {
            var element = new StickerLayoutElement { Kind = kind, XMm = margin, YMm = y, WidthMm = width, HeightMm = line, FontPt = fontPt, Bold = bold, Align = align };
            y += line;
            return element;
        }

        var layout = new List<StickerLayoutElement> { Text(StickerElementKind.ProductName, 9, align: StickerTextAlign.Left) };
        layout.Add(new StickerLayoutElement { Kind = StickerElementKind.Barcode, XMm = margin, YMm = y, WidthMm = width, HeightMm = barcodeHeight });
        y += barcodeHeight;
        layout.Add(Text(StickerElementKind.BarcodeText, 7));
        layout.Add(Text(StickerElementKind.Price, 10, bold: true));
        layout.Add(Text(StickerElementKind.ExpiryDate, 7));
        layout.Add(Text(StickerElementKind.ManufacturingDate, 7));
        layout.Add(Text(StickerElementKind.CompanyName, 6));
        return layout;
    }
}
