namespace RetailPOS.Reporting.Templates;

/// <summary>
/// One printed row of a slip, holding a label, its second-language label and a value. Being a
/// record, it compares by value, so rows with the same texts and Bold flag are equal.
/// </summary>
public sealed record ThermalSlipRow(
    string Label,
    string LabelOther,
    string Value,
    bool Bold = false);

/// <summary>
/// Pre-formatted header data for a thermal invoice slip. Plain string
/// fields so the same DTO works for preview, PDF output and direct printing.
/// </summary>
public class ThermalInvoiceHeaderDto
{
    /// <summary>
    /// Every string property starts as an empty string, so a field the caller never sets reads as
    /// empty rather than null.
    /// </summary>
    public string BusinessName { get; set; } = "";

    public string Address { get; set; } = "";

    public string Phone { get; set; } = "";

    public string InvoiceNo { get; set; } = "";

    public string InvoiceDateDisplay { get; set; } = "";

    public string CustomerName { get; set; } = "";

    public string PaymentMode { get; set; } = "";

    public string SubTotalDisplay { get; set; } = "";

    public string DiscountDisplay { get; set; } = "";

    public string TaxDisplay { get; set; } = "";

    public string NetTotalDisplay { get; set; } = "";

    public string AmountPaidDisplay { get; set; } = "";

    public string ChangeDisplay { get; set; } = "";

    public string FooterText { get; set; } = "";

    public string BusinessNameSecondary { get; set; } = "";

    public string TaxIdLine { get; set; } = "";

    /// <summary>
    /// Seller VAT registration number.
    /// </summary>
    public string SellerVat { get; set; } = "";

    /// <summary>
    /// Seller CRN / commercial record.
    /// </summary>
    public string SellerCrn { get; set; } = "";

    public string InvoiceTitleAr { get; set; } = "";

    public string InvoiceTitleEn { get; set; } = "";

    public string TaxableDisplay { get; set; } = "";

    /// <summary>
    /// Bilingual VAT labels.
    /// </summary>
    public string VatLabelEn { get; set; } = "VAT";

    /// <summary>
    /// Unlike the other strings, the two VAT labels and the QR caption have non-empty defaults, so
    /// they still print when a caller leaves them unset.
    /// </summary>
    public string VatLabelAr { get; set; } = "ضريبة القيمة المضافة";

    /// <summary>
    /// Caption drawn under the QR code.
    /// </summary>
    public string QrCaption { get; set; } = "Scan to verify with ZATCA";

    public string PaymentModeAr { get; set; } = "";

    public string CashierName { get; set; } = "";

    public string TerminalName { get; set; } = "";

    public string CustomerPhone { get; set; } = "";

    public string CustomerVatNo { get; set; } = "";

    public string BalanceBeforeDisplay { get; set; } = "";

    public string ThisBillDisplay { get; set; } = "";

    public string BalanceAfterDisplay { get; set; } = "";

    public string LoyaltyPointsDisplay { get; set; } = "";

    public string HijriDateDisplay { get; set; } = "";

    public string SupplyDateDisplay { get; set; } = "";

    public string SavingsDisplay { get; set; } = "";

    public string RoundingDisplay { get; set; } = "";

    /// <summary>
    /// PNG bytes of the invoice barcode image.
    /// </summary>
    public byte[]? InvoiceBarcodePng { get; set; }

    public string CopyLabel { get; set; } = "";

    public bool IsReprint { get; set; }

    public bool IsGiftReceipt { get; set; }

    public bool IsQuotation { get; set; }

    public string NoteLine { get; set; } = "";

    /// <summary>
    /// The property reads and writes this field directly, with no other logic.
    /// </summary>
    private bool _isRefund;
    public bool IsRefund
    {
        get => _isRefund;
        set => _isRefund = value;
    }
}
