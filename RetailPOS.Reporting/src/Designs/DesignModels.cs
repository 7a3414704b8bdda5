using System.Collections.Generic;

namespace RetailPOS.Reporting.Designs;

#if LEGACY_DUPLICATE // InvoiceDesign.cs holds these option classes in full.
public sealed class PageOptions
{
    /// <summary>
    /// Margins are in millimetres, while logo, banner, row and QR sizes elsewhere are in pixels.
    /// </summary>
    public double MarginLeftMm { get; set; } = 10;
    public double MarginTopMm { get; set; } = 10;
    public double MarginRightMm { get; set; } = 10;
    public double MarginBottomMm { get; set; } = 10;
    public bool LetterheadMode { get; set; }
    /// <summary>
    /// Used with LetterheadMode to leave room at the top of the page, presumably for pre-printed
    /// stationery.
    /// </summary>
    public double LetterheadSpaceMm { get; set; } = 40;
}

public sealed class ThemeOptions
{
    /// <summary>
    /// Colours are stored as hex strings such as "#1F3A5F".
    /// </summary>
    public string AccentColor { get; set; } = "#1F3A5F";
    public string AccentTextColor { get; set; } = "#FFFFFF";
    public string TextColor { get; set; } = "#000000";
    public string MutedColor { get; set; } = "#606C7A";
    public string BorderColor { get; set; } = "#C8D0DA";
    public string PanelColor { get; set; } = "#EEF2F7";
    public string EvenRowColor { get; set; } = "#F6F8FB";
    public string FontEn { get; set; } = "Segoe UI";
    public string FontAr { get; set; } = "Tahoma";
}

public sealed class HeaderOptions
{
    public HeaderStyle Style { get; set; }
    public HeaderTextAlign TextAlign { get; set; }
    /// <summary>
    /// An empty string here gives no band colour of its own; the same empty default is used by the
    /// items table header colours.
    /// </summary>
    public string FirstLineBandColor { get; set; } = "";
    public string FirstLineTextColor { get; set; } = "";
    public bool ShowTopBar { get; set; } = true;
    public double LogoWidthPx { get; set; } = 130;
    public double LogoHeightPx { get; set; } = 80;
    public string? BannerImageBase64 { get; set; }
    public double BannerHeightPx { get; set; } = 110;
    /// <summary>
    /// Each entry is one header line in order; the braced tokens are placeholders filled with
    /// seller data, and an empty Ar leaves that line without Arabic text.
    /// </summary>
    public List<HeaderLine> Lines { get; set; } = new()
    {
        new() { En = "{SellerNameEn}", Ar = "{SellerNameAr}", SizePt = 15, Bold = true },
        new() { En = "{SellerAddressEn}", Ar = "{SellerAddressAr}", SizePt = 8.5, Muted = true, MaxLines = 2 },
        new() { En = "{SellerPhone}", Ar = "", SizePt = 8.5, Muted = true },
        new() { En = "{SellerVatEn}", Ar = "{SellerVatAr}", SizePt = 9, Bold = true },
        new() { En = "{SellerCrEn}", Ar = "{SellerCrAr}", SizePt = 8.5 },
    };
}

public sealed class HeaderLine
{
    public string En { get; set; } = "";
    public string Ar { get; set; } = "";
    public double SizePt { get; set; } = 9;
    public bool Bold { get; set; }
    public bool Muted { get; set; }
    /// <summary>
    /// Defaults to one line; the address line raises it to two so a long address can wrap once.
    /// </summary>
    public int MaxLines { get; set; } = 1;
    public bool SkipWhenEmpty { get; set; }
}

public sealed class TitleOptions
{
    public TitleStyle Style { get; set; }
    public double HeightPx { get; set; } = 40;
}

public sealed class InfoOptions
{
    public bool Show { get; set; } = true;
    public InfoStyle Style { get; set; }
    public bool PartyFirst { get; set; }
    public bool ShowHeadings { get; set; } = true;
    public bool RowLines { get; set; }
    /// <summary>
    /// Defaults to three info pills per row.
    /// </summary>
    public int PillsPerRow { get; set; } = 3;
    public string SellerHeadingEn { get; set; } = "Seller";
    public string SellerHeadingAr { get; set; } = "البائع";
    /// <summary>
    /// Only the name field carries labels; the other keys leave LabelEn and LabelAr null.
    /// </summary>
    public List<InfoField> SellerFields { get; set; } = new()
    {
        new() { Key = "SellerNameEn", LabelEn = "Name", LabelAr = "الاسم" },
        new() { Key = "SellerBuildingNo" }, new() { Key = "SellerStreet" }, new() { Key = "SellerDistrict" },
        new() { Key = "SellerCity" }, new() { Key = "SellerCountry" }, new() { Key = "SellerPostalCode" },
        new() { Key = "SellerAdditionalNo" }, new() { Key = "SellerVat" }, new() { Key = "SellerCr" },
    };
    public string DocumentHeadingEn { get; set; } = "Invoice Details";
    public string DocumentHeadingAr { get; set; } = "بيانات الفاتورة";
    public List<InfoField> DocumentFields { get; set; } = new()
    {
        new() { Key = "InvoiceNo" }, new() { Key = "DateDisplay" }, new() { Key = "PaymentDisplay" }, new() { Key = "ReferenceDisplay" },
    };
    public List<InfoField> PartyFields { get; set; } = new()
    {
        new() { Key = "PartyName" }, new() { Key = "PartyVat" }, new() { Key = "PartyAddress" }, new() { Key = "PartyPhone" },
    };
    public bool ShowPartyLabels { get; set; }
}

public sealed class InfoField
{
    public string Key { get; set; } = "";
    /// <summary>
    /// Null when the field gives no label of its own.
    /// </summary>
    public string? LabelEn { get; set; }
    public string? LabelAr { get; set; }
}

public sealed class ItemsTableOptions
{
    /// <summary>
    /// Column order here is the order across the table; default widths add up to 718, so changes to
    /// one width may need others adjusted to fit the page.
    /// </summary>
    public List<ItemColumn> Columns { get; set; } = new()
    {
        new() { Key = "No", HeaderEn = "#", HeaderAr = "", Width = 26, Align = ColumnAlign.Center },
        new() { Key = "ItemName", HeaderEn = "Item", HeaderAr = "الصنف", Width = 230, Align = ColumnAlign.Left, ArabicFont = true, CanGrow = true },
        new() { Key = "QtyDisplay", HeaderEn = "Qty", HeaderAr = "الكمية", Width = 56, Align = ColumnAlign.Center },
        new() { Key = "UnitPriceDisplay", HeaderEn = "Unit Price", HeaderAr = "سعر الوحدة", Width = 76, Align = ColumnAlign.Right },
        new() { Key = "TaxableDisplay", HeaderEn = "Taxable", HeaderAr = "قبل الضريبة", Width = 84, Align = ColumnAlign.Right },
        new() { Key = "VatPctDisplay", HeaderEn = "VAT %", HeaderAr = "النسبة", Width = 50, Align = ColumnAlign.Center },
        new() { Key = "VatDisplay", HeaderEn = "VAT", HeaderAr = "الضريبة", Width = 76, Align = ColumnAlign.Right },
        new() { Key = "TotalDisplay", HeaderEn = "Total", HeaderAr = "الإجمالي", Width = 120, Align = ColumnAlign.Right, Bold = true },
    };
    public double RowHeightPx { get; set; } = 24;
    public double FontSizePt { get; set; } = 9;
    public bool FullGrid { get; set; }
    public bool FillPage { get; set; }
    public string HeaderColor { get; set; } = "";
    public string HeaderTextColor { get; set; } = "";
}

public sealed class ItemColumn
{
    public string Key { get; set; } = "";
    public string HeaderEn { get; set; } = "";
    public string HeaderAr { get; set; } = "";
    /// <summary>
    /// Column widths are plain numbers with no unit in the name, unlike the Mm, Px and Pt
    /// properties elsewhere.
    /// </summary>
    public double Width { get; set; } = 60;
    public ColumnAlign Align { get; set; }
    public bool Bold { get; set; }
    public bool ArabicFont { get; set; }
    public bool CanGrow { get; set; }
}
#endif

public sealed class TotalsOptions
{
    public bool Show { get; set; } = true;
    public TotalsStyle Style { get; set; }
    public bool WordsBesideRows { get; set; }
    /// <summary>
    /// Null leaves the amount in words unset.
    /// </summary>
    public WordsLine? AmountInWords { get; set; }
    public QrPlacement QrPosition { get; set; }
    public double QrSizePx { get; set; } = 130;
    public bool PinToBottom { get; set; }
    /// <summary>
    /// Starts empty, so the totals area lists no rows until some are added.
    /// </summary>
    public List<string> Rows { get; set; } = new();
    public bool ShowQr { get; set; } = true;
    public string QrCaptionEn { get; set; } = "Scan the QR code to verify this invoice";
    public string QrCaptionAr { get; set; } = "امسح الرمز للتحقق من الفاتورة";
    public bool ShowComplianceStatus { get; set; } = true;
    /// <summary>
    /// A second currency for the grand total ("USD"); blank or a rate of 0 prints no such row.
    /// </summary>
    public string? SecondCurrencyCode { get; set; }
    /// <summary>Units of the second currency per unit of the invoice currency.</summary>
    public double SecondCurrencyRate { get; set; }
    /// <summary>Prints the customer's old balance, this invoice and the balance now under the totals.</summary>
    public bool ShowCustomerBalance { get; set; }
}

/// <summary>
/// Holds one signature caption in English and Arabic.
/// </summary>
public sealed class SignatureSlot
{
    public string En { get; set; } = "";
    public string Ar { get; set; } = "";
}
