namespace RetailPOS.Application.DTOs;

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>
/// Supported PDF paper sizes.
/// </summary>
public enum BillPaperSize
{
    /// <summary>Receipt roll, 80 mm wide.</summary>
    Receipt80,
    /// <summary>Receipt roll, 58 mm wide.</summary>
    Receipt58,
    ThermalReceipt,
    Voucher9x11,
    PosVoucher9x5_5,
    A4
}
#endif

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>Page orientation for the bill PDF.</summary>
public enum BillOrientation
{
    Portrait,
    Landscape
}
#endif

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>Language layout to render on the bill.</summary>
public enum BillLanguage
{
    English,
    Arabic,
    Bilingual
}
#endif

/// <summary>
/// A single column in the bill's item grid. Each column carries a
/// relative <see cref="Width"/> factor.
/// </summary>
public class BillColumn
{
    public string Key { get; set; } = string.Empty;
    public string Caption { get; set; }
    public string? CaptionAr { get; set; }
    /// <summary>
    /// Width is relative to the other columns, so widths 1, 1 and 2 give that third column half the
    /// grid.
    /// </summary>
    public double Width { get; set; } = 1;
}

/// <summary>
/// One label/value fact pair rendered in the header fact block.
/// </summary>
public class BillFactLine
{
    public string Label { get; set; } = string.Empty;
    public string? LabelAr { get; set; }
    public string Value { get; set; } = string.Empty;
}

/// <summary>
/// Page geometry and styling knobs carried alongside a bill document.
/// </summary>
public class BillPage
{
    /// <summary>
    /// Left unset, Size is Receipt80, the first member of the enum.
    /// </summary>
    public BillPaperSize Size { get; set; }
    public BillOrientation Orientation { get; set; }
    /// <summary>
    /// Margin is in millimetres and applies to every edge alike.
    /// </summary>
    public double MarginMm { get; set; } = 12;
    public double FontSize { get; set; } = 9;
    /// <summary>
    /// The colour is held as a hex RGB string.
    /// </summary>
    public string AccentColor { get; set; } = "#1F4E79";
    /// <summary>
    /// Left unset, Language is English and Orientation is Portrait, their first members.
    /// </summary>
    public BillLanguage Language { get; set; }
    public bool Zebra { get; set; } = true;
    public bool GridLines { get; set; } = true;
    public bool ShowPageNumbers { get; set; } = true;
    public bool PaidStamp { get; set; } = true;
    /// <summary>
    /// DateFormat is a .NET custom date format string.
    /// </summary>
    public string DateFormat { get; set; } = "dd-MM-yyyy";
}
