using System.Text.Json;
using System.Text.Json.Serialization;

namespace RetailPOS.Reporting.Designs;

// The invoice layout as a plain, serialisable object graph. A design is saved as one JSON file.
// Everything here is just data.

/// <summary>
/// A custom invoice design: every section (header, invoice details, items table, footer) is
/// independently editable.
/// </summary>
public sealed class InvoiceDesign
{
    /// <summary>Schema version of the saved file, for forward compatibility.</summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>Design name, shown in the printer's design picker.</summary>
    public string Name { get; set; } = "Standard";

    /// <summary>Paper and background.</summary>
    public PageOptions Page { get; set; } = new();

    /// <summary>Colors and fonts shared across the document.</summary>
    public ThemeOptions Theme { get; set; } = new();

    /// <summary>The header block: seller details, and an optional image banner.</summary>
    public HeaderOptions Header { get; set; } = new();

    /// <summary>Full-width band reading "TAX INVOICE" / "فاتورة ضريبية".</summary>
    public TitleOptions Title { get; set; } = new();

    /// <summary>The info area: seller block, document details, and the customer block.</summary>
    public InfoOptions Info { get; set; } = new();

    /// <summary>The line-items table: which columns, their widths/order/header text.</summary>
    public ItemsTableOptions Items { get; set; } = new();

    /// <summary>The totals block (subtotal, VAT, grand total, amount in words).</summary>
    public TotalsOptions Totals { get; set; } = new();

    /// <summary>The footer block.</summary>
    public FooterOptions Footer { get; set; } = new();

    /// <summary>
    /// Saved customer names this design is used for (DEBTORS > customer detail). Empty = General -
    /// used for any customer that has no personal design.
    /// </summary>
    public List<DesignCustomer> ForCustomers { get; set; } = new();

    /// <summary>
    /// Till numbers this design is used for. Empty = "All tills".
    /// </summary>
    public List<string> ForTills { get; set; } = new();

    /// <summary>The Standard design.</summary>
    public static InvoiceDesign Standard() => new();

    /// <summary>Serialises the design as pretty-printed JSON (the on-disk format).</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

    /// <summary>Parses a JSON design file. Throws <see cref="JsonException"/> on malformed input.</summary>
    public static InvoiceDesign FromJson(string json) =>
        JsonSerializer.Deserialize<InvoiceDesign>(json, JsonOpts) ?? throw new InvalidDataException("The design file is empty.");

    /// <summary>
    /// These options are the on-disk contract for every saved design, used by both ToJson and
    /// FromJson. Changing any setting here changes how existing files are read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };
}

/// <summary>One customer saved on a design.</summary>
public sealed class DesignCustomer
{
    /// <summary>Debtor id at save time.</summary>
    public int Id { get; set; }

    /// <summary>The debtor's name.</summary>
    public string Name { get; set; } = "";
}

/// <summary>Page size, margins and the optional watermark.</summary>
public sealed class PageOptions
{
    /// <summary>Optional faint overlay text - "COPY" or a custom string.</summary>
    public WatermarkMode Watermark { get; set; }

    /// <summary>Custom overlay text (used when <see cref="Watermark"/> = Custom).</summary>
    public string WatermarkText { get; set; } = "";

    /// <summary>Left margin in millimetres.</summary>
    public double MarginLeftMm { get; set; } = 10;

    /// <summary>Top margin in millimetres.</summary>
    public double MarginTopMm { get; set; } = 10;

    /// <summary>Right margin in millimetres.</summary>
    public double MarginRightMm { get; set; } = 10;

    /// <summary>Bottom margin in millimetres.</summary>
    public double MarginBottomMm { get; set; } = 10;

    /// <summary>Office letterhead printing.</summary>
    public bool LetterheadMode { get; set; }

    /// <summary>The blank space reserved for the letterhead, in millimetres.</summary>
    public double LetterheadSpaceMm { get; set; } = 40;
}

/// <summary>Color/font tokens shared by all sections.</summary>
public sealed class ThemeOptions
{
    /// <summary>Accent / brand color (title band, totals, panel top border), "#RRGGBB".</summary>
    public string AccentColor { get; set; } = "#1F3A5F";

    /// <summary>Text color drawn on top of the accent band.</summary>
    public string AccentTextColor { get; set; } = "#FFFFFF";

    /// <summary>Primary body text color.</summary>
    public string TextColor { get; set; } = "#000000";

    /// <summary>Muted text color (seller details, info labels, summary rows).</summary>
    public string MutedColor { get; set; } = "#606C7A";

    /// <summary>Border / hairline color.</summary>
    public string BorderColor { get; set; } = "#C8D0DA";

    /// <summary>Fill for bordered panels and alternate table rows.</summary>
    public string PanelColor { get; set; } = "#EEF2F7";

    /// <summary>Fill for even table rows.</summary>
    public string EvenRowColor { get; set; } = "#F6F8FB";

    /// <summary>Western (Latin digits, English text) font family.</summary>
    public string FontEn { get; set; } = "Segoe UI";

    /// <summary>Arabic font family.</summary>
    public string FontAr { get; set; } = "Tahoma";
}

/// <summary>The header block at the top of the page.</summary>
public sealed class HeaderOptions
{
    /// <summary>Seller-text styling.</summary>
    public HeaderStyle Style { get; set; }

    /// <summary>Horizontal alignment of the header text.</summary>
    public HeaderTextAlign TextAlign { get; set; }

    /// <summary>Background fill of the first header line's band ("" = no band).</summary>
    public string FirstLineBandColor { get; set; } = "";

    /// <summary>Text colour of that first line (when its band is set).</summary>
    public string FirstLineTextColor { get; set; } = "";

    /// <summary>Draw the accent stripe at the top of the page - on by default.</summary>
    public bool ShowTopBar { get; set; } = true;

    /// <summary>Logo max width in pixels.</summary>
    public double LogoWidthPx { get; set; } = 130;

    /// <summary>Logo max height in pixels.</summary>
    public double LogoHeightPx { get; set; } = 80;

    /// <summary>Optional banner image embedded as base64.</summary>
    public string BannerImageBase64 { get; set; }

    /// <summary>Banner strip height in pixels.</summary>
    public double BannerHeightPx { get; set; } = 110;

    /// <summary>
    /// The seller text block: one row per line.
    /// </summary>
    public List<HeaderLine> Lines { get; set; } = new()
    {
        new() { En = "{SellerNameEn}", Ar = "{SellerNameAr}", SizePt = 15, Bold = true },
        new() { En = "{SellerAddressEn}", Ar = "{SellerAddressAr}", SizePt = 8.5, Muted = true, MaxLines = 2 },
        new() { En = "{SellerPhone}", Ar = "", SizePt = 8.5, Muted = true },
        new() { En = "{SellerVatEn}", Ar = "{SellerVatAr}", SizePt = 9, Bold = true },
        new() { En = "{SellerCrEn}", Ar = "{SellerCrAr}", SizePt = 8.5 }
    };
}

/// <summary>One line of the header's seller text block: bilingual text, size, bold, muted colour,
/// extra lines for long values (addresses).</summary>
public sealed class HeaderLine
{
    /// <summary>Latin text (tokens) - empty lets the Arabic side show alone.</summary>
    public string En { get; set; } = "";

    /// <summary>Arabic text (tokens).</summary>
    public string Ar { get; set; } = "";

    /// <summary>Point size.</summary>
    public double SizePt { get; set; } = 9;

    /// <summary>Bold weight.</summary>
    public bool Bold { get; set; }

    /// <summary>Muted colour (secondary lines).</summary>
    public bool Muted { get; set; }

    /// <summary>Wrap height allowance: 2 makes a long address use two lines before clipping.</summary>
    public int MaxLines { get; set; } = 1;

    /// <summary>Hide the line when the token expands empty.</summary>
    public bool SkipWhenEmpty { get; set; }
}

/// <summary>The TAX INVOICE / فاتورة ضريبية bar.</summary>
public sealed class TitleOptions
{
    /// <summary>Band styling.</summary>
    public TitleStyle Style { get; set; }

    /// <summary>Title band height in pixels.</summary>
    public double HeightPx { get; set; } = 40;
}

/// <summary>The seller/document/customer info area.</summary>
public sealed class InfoOptions
{
    /// <summary>Show the info area at all.</summary>
    public bool Show { get; set; } = true;

    /// <summary>Layout style.</summary>
    public InfoStyle Style { get; set; }

    /// <summary>Print the customer block before the seller block.</summary>
    public bool PartyFirst { get; set; }

    /// <summary>Print the field headings above the values.</summary>
    public bool ShowHeadings { get; set; } = true;

    /// <summary>Draw dividing lines between rows of fields.</summary>
    public bool RowLines { get; set; }

    /// <summary>Fields per row in each box.</summary>
    public int PillsPerRow { get; set; } = 3;

    // --- Seller block ---
    /// <summary>Seller heading (blank = omit the area heading).</summary>
    public string SellerHeadingEn { get; set; } = "Seller";

    /// <summary>Seller heading (Arabic).</summary>
    public string SellerHeadingAr { get; set; } = "البائع";

    /// <summary>Seller info fields (ordered, with optional custom labels).</summary>
    public List<InfoField> SellerFields { get; set; } = new()
    {
        new() { Key = "SellerNameEn", LabelEn = "Name", LabelAr = "الاسم" },
        new() { Key = "SellerBuildingNo" },
        new() { Key = "SellerStreet" },
        new() { Key = "SellerDistrict" },
        new() { Key = "SellerCity" },
        new() { Key = "SellerCountry" },
        new() { Key = "SellerPostalCode" },
        new() { Key = "SellerAdditionalNo" },
        new() { Key = "SellerVat" },
        new() { Key = "SellerCr" }
    };

    // --- Document block ---
    /// <summary>Document heading (blank = omit).</summary>
    public string DocumentHeadingEn { get; set; } = "Invoice Details";

    /// <summary>Document heading (Arabic).</summary>
    public string DocumentHeadingAr { get; set; } = "بيانات الفاتورة";

    /// <summary>Document info fields.</summary>
    public List<InfoField> DocumentFields { get; set; } = new()
    {
        new() { Key = "InvoiceNo" },
        new() { Key = "DateDisplay" },
        new() { Key = "PaymentDisplay" },
        new() { Key = "ReferenceDisplay" }
    };

    // --- Party (customer) block ---
    /// <summary>Customer info fields.</summary>
    public List<InfoField> PartyFields { get; set; } = new()
    {
        new() { Key = "PartyName" },
        new() { Key = "PartyVat" },
        new() { Key = "PartyAddress" },
        new() { Key = "PartyPhone" }
    };

    /// <summary>Print the small field labels above each value in the info area.</summary>
    public bool ShowPartyLabels { get; set; }
}

/// <summary>One field of the info area.</summary>
public sealed class InfoField
{
    /// <summary>The field token.</summary>
    public string Key { get; set; } = "";

    /// <summary>Label (blank = the token's English standard).</summary>
    public string LabelEn { get; set; }

    /// <summary>Label (blank = the Arabic standard).</summary>
    public string LabelAr { get; set; }
}

/// <summary>The line-items table: columns, order, widths, flags.</summary>
public sealed class ItemsTableOptions
{
    /// <summary>
    /// Columns in print order: key (an item property or a token like "{No}"), header text,
    /// width, alignment.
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
        new() { Key = "TotalDisplay", HeaderEn = "Total", HeaderAr = "الإجمالي", Width = 120, Align = ColumnAlign.Right, Bold = true }
    };

    /// <summary>Nominal data-line height in pixels.</summary>
    public double RowHeightPx { get; set; } = 24;

    /// <summary>Data/header font size.</summary>
    public double FontSizePt { get; set; } = 9;

    /// <summary>Draw the inner grid lines of the table.</summary>
    public bool FullGrid { get; set; }

    /// <summary>Let the table fill the page.</summary>
    public bool FillPage { get; set; }

    /// <summary>Column-header band fill ("" = built-in accent).</summary>
    public string HeaderColor { get; set; } = "";

    /// <summary>Column-header band text color.</summary>
    public string HeaderTextColor { get; set; } = "";

    /// <summary>A subtotal row after each category's items.</summary>
    public bool CategorySubtotals { get; set; }

    /// <summary>A total row at every items page end.</summary>
    public bool PageTotals { get; set; }

    /// <summary>Item image size in pixels.</summary>
    public double ImageSizePx { get; set; } = 40;
}

/// <summary>One column of the items table.</summary>
public sealed class ItemColumn
{
    /// <summary>Data source: an item property name or an expandable token like "{No}".</summary>
    public string Key { get; set; } = "";

    /// <summary>Header text, English.</summary>
    public string HeaderEn { get; set; } = "";

    /// <summary>Header text, Arabic.</summary>
    public string HeaderAr { get; set; } = "";

    /// <summary>Column width in pixels (96 dpi).</summary>
    public double Width { get; set; } = 60;

    /// <summary>Horizontal alignment of the data cells.</summary>
    public ColumnAlign Align { get; set; } = ColumnAlign.Center;

    /// <summary>Draw the data cells in the Arabic font (item names / customer names).</summary>
    public bool ArabicFont { get; set; }

    /// <summary>Bold data text (the Total column).</summary>
    public bool Bold { get; set; }

    /// <summary>The row may grow taller than designed when the cell's text needs the room.</summary>
    public bool CanGrow { get; set; }
}
