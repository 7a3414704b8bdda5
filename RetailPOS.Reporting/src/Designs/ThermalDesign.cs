using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RetailPOS.Reporting.Designs;

/// <summary>How the item lines are laid out on the receipt.</summary>
public enum ThermalItemsStyle
{
    /// <summary>Name, quantity and total on one line</summary>
    SingleLine,
    /// <summary>Each item prints its name on its own line, the numbers line follows</summary>
    TwoLine
}

/// <summary>In what order the item lines print on the thermal receipt.</summary>
public enum ThermalItemsOrder
{
    /// <summary>In the order the items were added to the bill</summary>
    AsEntered,
    /// <summary>By item name</summary>
    ByName,
    /// <summary>Grouped by category, each group under its category name</summary>
    ByCategory
}

/// <summary>
/// A thermal (receipt-printer) receipt design - which optional pieces print and in what
/// size. It is stored as a JSON file.
/// </summary>
public sealed class ThermalDesign
{
    public int SchemaVersion
    {
        get => _schemaVersion;
        set => _schemaVersion = value;
    }
    /// <summary>
    /// A file without this key keeps 1, because the field initializers run before the serializer
    /// sets the keys it finds. The same holds for every option below: a missing key leaves the
    /// default in place.
    /// </summary>
    private int _schemaVersion = 1;

    /// <summary>Label for the preset picker.</summary>
    public string Name { get => _name; set => _name = value; }
    /// <summary>
    /// This matches the first entry in Samples, so Standard() and a fresh design show up under the
    /// same preset name.
    /// </summary>
    private string _name = "Standard 80 mm";

    // ---- paper --------------------------------------------------------
    /// <summary>Wider than 69 mm prints on 80 mm stock, at or under it on 58 mm.</summary>
    [JsonIgnore]
    public int EffectivePaperWidthMm => PaperWidthMm > 69 ? 80 : 58;
    /// <summary>
    /// The value is saved exactly as typed, and only EffectivePaperWidthMm rounds it to real stock.
    /// For example, 72 is stored as 72 but prints as 80, while 69 or 0 print as 58.
    /// </summary>
    public int PaperWidthMm { get => _paperWidthMm; set => _paperWidthMm = value; }
    private int _paperWidthMm = 80;
    public double MarginMm { get => _marginMm; set => _marginMm = value; }
    /// <summary>
    /// This margin applies to both sides. The "Paper saver" preset lowers it to 2.
    /// </summary>
    private double _marginMm = 3;

    // ---- fonts --------------------------------------------------------
    public string FontEn { get => _fontEn; set => _fontEn = value; }
    private string _fontEn = "Segoe UI";
    public string FontAr { get => _fontAr; set => _fontAr = value; }
    private string _fontAr = "Tahoma";
    /// <summary>Multiplies the body size.</summary>
    public double TextScale { get => _textScale; set => _textScale = value; }
    /// <summary>
    /// A scale of 1 leaves sizes as set. The compact and paper-saver presets use 0.9, and "Big
    /// total" uses 1.1.
    /// </summary>
    private double _textScale = 1;

    // ---- top: logo, brand, contact ------------------------------------
    public bool ShowLogo { get => _showLogo; set => _showLogo = value; }
    private bool _showLogo = true;
    public double LogoHeightPx { get => _logoHeightPx; set => _logoHeightPx = value; }
    /// <summary>
    /// The compact 58 mm preset shrinks this to 50.
    /// </summary>
    private double _logoHeightPx = 65;
    public double BusinessNameSizePt { get => _businessNameSizePt; set => _businessNameSizePt = value; }
    private double _businessNameSizePt = 13;
    public bool ShowSecondaryName { get => _showSecondaryName; set => _showSecondaryName = value; }
    private bool _showSecondaryName = true;
    public bool ShowAddress { get => _showAddress; set => _showAddress = value; }
    private bool _showAddress = true;
    public bool ShowPhone { get => _showPhone; set => _showPhone = value; }
    private bool _showPhone = true;
    public bool ShowTaxId { get => _showTaxId; set => _showTaxId = value; }
    private bool _showTaxId = true;
    /// <summary>E.g. a promo or return-policy line under contact; empty = nothing.</summary>
    public string ExtraHeaderLine { get => _extraHeaderLine; set => _extraHeaderLine = value; }
    private string _extraHeaderLine = "";

    // ---- invoice fields -----------------------------------------------
    public bool ShowTitle { get => _showTitle; set => _showTitle = value; }
    private bool _showTitle = true;
    public bool ShowInvoiceNo { get => _showInvoiceNo; set => _showInvoiceNo = value; }
    private bool _showInvoiceNo = true;
    public bool ShowDate { get => _showDate; set => _showDate = value; }
    private bool _showDate = true;
    public bool ShowCustomer { get => _showCustomer; set => _showCustomer = value; }
    private bool _showCustomer = true;
    public bool ShowPaymentMode { get => _showPaymentMode; set => _showPaymentMode = value; }
    private bool _showPaymentMode = true;
    public bool ShowCashier { get => _showCashier; set => _showCashier = value; }
    /// <summary>
    /// From here on, the invoice fields have no initializer, so they default to off. The invoice
    /// fields above default to on.
    /// </summary>
    private bool _showCashier;
    public bool ShowTerminal { get => _showTerminal; set => _showTerminal = value; }
    private bool _showTerminal;
    public bool ShowCustomerPhone { get => _showCustomerPhone; set => _showCustomerPhone = value; }
    private bool _showCustomerPhone;
    public bool ShowCustomerVat { get => _showCustomerVat; set => _showCustomerVat = value; }
    private bool _showCustomerVat;
    public bool ShowCustomerBalance { get => _showCustomerBalance; set => _showCustomerBalance = value; }
    private bool _showCustomerBalance;
    public bool ShowLoyaltyPoints { get => _showLoyaltyPoints; set => _showLoyaltyPoints = value; }
    private bool _showLoyaltyPoints;
    public bool ShowHijriDate { get => _showHijriDate; set => _showHijriDate = value; }
    private bool _showHijriDate;
    public bool ShowSupplyDate { get => _showSupplyDate; set => _showSupplyDate = value; }
    private bool _showSupplyDate;

    // ---- items block ----------------------------------------------------
    public ThermalItemsStyle ItemsStyle { get => _itemsStyle; set => _itemsStyle = value; }
    /// <summary>
    /// The compact 58 mm preset switches this to TwoLine, giving the item name its own line on
    /// narrow paper.
    /// </summary>
    private ThermalItemsStyle _itemsStyle = ThermalItemsStyle.SingleLine;
    /// <summary>Off prints quantity-and-total columns only.</summary>
    public bool ShowUnitPrice { get => _showUnitPrice; set => _showUnitPrice = value; }
    private bool _showUnitPrice = true;
    /// <summary>Prints each item's price before VAT, its VAT and its total.</summary>
    public bool PriceExcludesVat { get => _priceExcludesVat; set => _priceExcludesVat = value; }
    /// <summary>
    /// The "Price, VAT, total" preset turns this on together with ShowVatColumn.
    /// </summary>
    private bool _priceExcludesVat;
    /// <summary>Prints a VAT column for the item lines.</summary>
    public bool ShowVatColumn { get => _showVatColumn; set => _showVatColumn = value; }
    private bool _showVatColumn;
    /// <summary>Item/SKU code under the item name.</summary>
    public bool ShowItemCode { get => _showItemCode; set => _showItemCode = value; }
    private bool _showItemCode;
    /// <summary>Item codes print as barcodes instead of text.</summary>
    public bool ShowItemBarcode { get => _showItemBarcode; set => _showItemBarcode = value; }
    private bool _showItemBarcode;
    /// <summary>Also prints the item's name in the other language.</summary>
    public bool ShowOtherLanguageName { get => _showOtherLanguageName; set => _showOtherLanguageName = value; }
    private bool _showOtherLanguageName;
    /// <summary>Item's unit of measure right after its quantity - "2 kg", "1 piece".</summary>
    public bool ShowUnit { get => _showUnit; set => _showUnit = value; }
    private bool _showUnit;
    /// <summary>Discount a sale line was rung up with prints right under the item it applies to.</summary>
    public bool ShowLineDiscount { get => _showLineDiscount; set => _showLineDiscount = value; }
    private bool _showLineDiscount;
    /// <summary>Prints the VAT rate of the item lines.</summary>
    public bool ShowVatPercent { get => _showVatPercent; set => _showVatPercent = value; }
    private bool _showVatPercent;
    public ThermalItemsOrder ItemsOrder { get => _itemsOrder; set => _itemsOrder = value; }
    private ThermalItemsOrder _itemsOrder = ThermalItemsOrder.AsEntered;
    /// <summary>Adds up a repeated item's quantities and amounts into one line.</summary>
    public bool MergeSameItems { get => _mergeSameItems; set => _mergeSameItems = value; }
    private bool _mergeSameItems;

    // ---- items details --------------------------------------------------
    public double ItemNameSizePt { get => _itemNameSizePt; set => _itemNameSizePt = value; }
    private double _itemNameSizePt = 8;
    public bool BoldItemNames { get => _boldItemNames; set => _boldItemNames = value; }
    private bool _boldItemNames = true;

    // ---- totals ---------------------------------------------------------
    public bool ShowSubTotal { get => _showSubTotal; set => _showSubTotal = value; }
    private bool _showSubTotal = true;
    public bool ShowDiscount { get => _showDiscount; set => _showDiscount = value; }
    private bool _showDiscount = true;
    public bool ShowVat { get => _showVat; set => _showVat = value; }
    private bool _showVat = true;
    public bool ShowPaid { get => _showPaid; set => _showPaid = value; }
    private bool _showPaid = true;
    public bool ShowChange { get => _showChange; set => _showChange = value; }
    private bool _showChange = true;
    public double GrandTotalSizePt { get => _grandTotalSizePt; set => _grandTotalSizePt = value; }
    private double _grandTotalSizePt = 12;
    /// <summary>"2 items" right under the totals.</summary>
    public bool ShowItemCount { get => _showItemCount; set => _showItemCount = value; }
    private bool _showItemCount;
    public bool ShowSavings { get => _showSavings; set => _showSavings = value; }
    private bool _showSavings;
    public bool ShowRounding { get => _showRounding; set => _showRounding = value; }
    private bool _showRounding;

    // ---- QR + footer ------------------------------------------------------
    public bool ShowQr { get => _showQr; set => _showQr = value; }
    private bool _showQr = true;
    public double QrSizePx { get => _qrSizePx; set => _qrSizePx = value; }
    /// <summary>
    /// The compact preset lowers this to 110 and the paper saver lowers it to 100.
    /// </summary>
    private double _qrSizePx = 124;
    /// <summary>Caption under the QR code - e.g. "Scan to verify". Off prints the code
    /// bare. Takes effect together with <see cref="ShowQr"/>.</summary>
    public bool ShowQrCaption { get => _showQrCaption; set => _showQrCaption = value; }
    private bool _showQrCaption = true;
    public bool ShowFooterText { get => _showFooterText; set => _showFooterText = value; }
    private bool _showFooterText = true;
    /// <summary>Shop thank-you/returns line under the built-in footer text; empty = nothing.</summary>
    public string ExtraFooterLine { get => _extraFooterLine; set => _extraFooterLine = value; }
    private string _extraFooterLine = "";
    public bool ShowSoftwareLine { get => _showSoftwareLine; set => _showSoftwareLine = value; }
    private bool _showSoftwareLine = true;
    /// <summary>Policy text printed on the receipt. Empty: not printed at all.</summary>
    public string PolicyText { get => _policyText; set => _policyText = value; }
    private string _policyText = "";
    /// <summary>Barcode of the invoice number under the QR code.</summary>
    public bool ShowInvoiceBarcode { get => _showInvoiceBarcode; set => _showInvoiceBarcode = value; }
    private bool _showInvoiceBarcode;
    // ---- promo / loyalty block ------------------------------------------
    /// <summary>Base64 of a promo image. Empty = nothing.</summary>
    public string PromoImageBase64 { get => _promoImageBase64; set => _promoImageBase64 = value; }
    private string _promoImageBase64 = "";
    public double PromoImageHeightPx { get => _promoImageHeightPx; set => _promoImageHeightPx = value; }
    private double _promoImageHeightPx = 80;
    /// <summary>Text encoded into a second QR code (a contact/loyalty link, say).</summary>
    public string ExtraQrText { get => _extraQrText; set => _extraQrText = value; }
    private string _extraQrText = "";
    /// <summary>Caption for <see cref="ExtraQrText"/>.</summary>
    public string ExtraQrCaption { get => _extraQrCaption; set => _extraQrCaption = value; }
    private string _extraQrCaption = "";

    // ---- copies ---------------------------------------------------------
    /// <summary>Number of slips printed per job.</summary>
    public int Copies { get => _copies; set => _copies = value; }
    /// <summary>
    /// The setter stores any value as given, including zero or a negative number.
    /// </summary>
    private int _copies = 1;
    /// <summary>Labels the printed copies.</summary>
    public bool ShowCopyLabel { get => _showCopyLabel; set => _showCopyLabel = value; }
    private bool _showCopyLabel = true;
    /// <summary>Marks reprinted receipts as reprints.</summary>
    public bool MarkReprints { get => _markReprints; set => _markReprints = value; }
    private bool _markReprints = true;

    /// <summary>
    /// This is the same as the first Samples entry. Each call returns a new instance, so edits
    /// never carry over between designs.
    /// </summary>
    public static ThermalDesign Standard() => new();

    /// <summary>Built-in starting points the editor can load - a named set of option values.</summary>
    public static IReadOnlyList<(string Name, string Hint, Func<ThermalDesign> Make)> Samples { get; } =
    [
        ("Standard 80 mm", "Everything the built-in receipt prints, on 80 mm paper.", () => new ThermalDesign()),
        ("Compact 58 mm",
            "For 58 mm printers: item name on its own line, smaller text.",
            () => new ThermalDesign
            {
                Name = "Compact 58 mm",
                PaperWidthMm = 58,
                ItemsStyle = ThermalItemsStyle.TwoLine,
                TextScale = 0.9,
                LogoHeightPx = 50,
                QrSizePx = 110,
            }),
        ("Big total", "Large shop name and grand total - easy to read at the counter.",
            () => new ThermalDesign { Name = "Big total", BusinessNameSizePt = 16, GrandTotalSizePt = 16, TextScale = 1.1 }),
        ("Price, VAT, total",
            "Each item's price before VAT, its VAT and its total - the layout Saudi supermarkets print.",
            () => new ThermalDesign { Name = "Price, VAT, total", PriceExcludesVat = true, ShowVatColumn = true }),
        ("Paper saver", "Fewer lines: no address, phone, change or software line, smaller QR.",
            () => new ThermalDesign
            {
                Name = "Paper saver",
                ShowAddress = false,
                ShowPhone = false,
                ShowChange = false,
                ShowSoftwareLine = false,
                ShowSecondaryName = false,
                QrSizePx = 100,
                TextScale = 0.9,
                MarginMm = 2,
            }),
    ];

    /// <summary>
    /// Keys are written in camelCase, for example "paperWidthMm", and enums are written by name,
    /// such as "TwoLine". The output is indented. EffectivePaperWidthMm is left out because it is
    /// marked JsonIgnore.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// The serializer returns null only for the JSON literal null, which is mapped here to
    /// InvalidDataException. Blank or malformed text throws JsonException from the serializer
    /// instead. Unknown keys are skipped, so a file with extra options still loads, but those
    /// options are lost on the next save.
    /// </summary>
    public static ThermalDesign FromJson(string json) =>
        JsonSerializer.Deserialize<ThermalDesign>(json, Json)
        ?? throw new InvalidDataException("The design file is empty.");

    /// <summary>
    /// Saving and loading share these options, so a file round-trips only with camelCase keys,
    /// since matching is case-sensitive without PropertyNameCaseInsensitive. An unrecognised enum
    /// name fails the load with JsonException, while numeric enum values are still accepted.
    /// WhenWritingNull only drops a property that was set to null, because every string option
    /// defaults to a value rather than null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}
