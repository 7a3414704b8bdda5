/*
 * Carries a thermal receipt's header, seller details and totals as ready-to-print strings. Most
 * properties default to empty, but the VAT labels and QR caption carry text that prints unless a
 * caller replaces it.
 */
namespace RetailPOS.Reporting.Templates;

public class ThermalInvoiceHeaderDto
{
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
    public string SellerVat { get; set; } = "";
    public string SellerCrn { get; set; } = "";

    public string InvoiceTitleAr { get; set; } = "";
    public string InvoiceTitleEn { get; set; } = "";

    public string TaxableDisplay { get; set; } = "";

    /// <summary>
    /// These English and Arabic labels are paired defaults. A caller that overrides one should set
    /// the other to match.
    /// </summary>
    public string VatLabelEn { get; set; } = "VAT";
    public string VatLabelAr { get; set; } = "ضريبة القيمة المضافة";

    public string QrCaption { get; set; } = "Scan to verify with ZATCA";
    public string PaymentModeAr { get; set; } = "";
}
