/*
 * Holds one invoice header as a flat set of settable properties that an A4 FastReport template
 * reads by name. The class has no logic of its own: a caller fills the properties, and the report
 * binds each one to its placeholder. Every string property starts as an empty string or a fixed
 * label, so none is null unless a caller sets it to null. Totals and payment rows use numbered
 * slots, each with an English label, an Arabic label and a display string, and matching nullable
 * decimal amounts come last.
 */
namespace RetailPOS.Reporting.Templates;

/// <summary>
/// Dataleri: FastReport data source olarak.
/// Alanlari A4 sablonundaki {#Header.Field} placeholder'larina bind edilir.
///
/// Tum metin alanlari string; ana para/tutar alanlari decimal? — rapor
/// uzerinde formatlama Template tarafindan yapilir (virgul/nokta).
/// </summary>
public class A4InvoiceHeaderDto
{
    // --- Seller ---
    public string SellerNameEn { get; set; } = "";
    public string SellerNameAr { get; set; } = "";
    public string SellerAddressEn { get; set; } = "";
    public string SellerAddressAr { get; set; } = "";
    public string SellerPhone { get; set; } = "";
    public string SellerVatEn { get; set; } = "";
    public string SellerVatAr { get; set; } = "";
    public string SellerCrEn { get; set; } = "";
    public string SellerCrAr { get; set; } = "";

    // --- Title & Document ---
    public string TitleEn { get; set; } = "";
    public string TitleAr { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public string DateDisplay { get; set; } = "";
    public string PaymentDisplay { get; set; } = "";
    /// <summary>
    /// The Reference, Bill To and Total captions start with fixed English and Arabic defaults, so a
    /// template shows them even when the caller fills only the display values; to change a caption,
    /// set both halves of its pair.
    /// </summary>
    public string ReferenceLabelEn { get; set; } = "Reference";
    public string ReferenceLabelAr { get; set; } = "المرجع";
    public string ReferenceDisplay { get; set; } = "";

    // --- Party ---
    public string PartyTitleEn { get; set; } = "Bill To";
    public string PartyTitleAr { get; set; } = "العميل";
    public string PartyName { get; set; } = "";
    public string PartyVat { get; set; } = "";
    public string PartyAddress { get; set; } = "";
    public string PartyPhone { get; set; } = "";

    // --- Totals ---
    public string T1En { get; set; } = "";
    /// <summary>
    /// T1 to T4 are generic rows: the caller decides what each row means by setting its labels. A
    /// slot that is never filled keeps all three strings empty.
    /// </summary>
    public string T1Ar { get; set; } = "";
    /// <summary>
    /// T1Value is text that is already formatted, while T1Amount holds the number; nothing in this
    /// class keeps the two in step.
    /// </summary>
    public string T1Value { get; set; } = "";
    public string T2En { get; set; } = "";
    public string T2Ar { get; set; } = "";
    public string T2Value { get; set; } = "";
    public string T3En { get; set; } = "";
    public string T3Ar { get; set; } = "";
    public string T3Value { get; set; } = "";
    public string T4En { get; set; } = "";
    public string T4Ar { get; set; } = "";
    public string T4Value { get; set; } = "";
    public string GrandEn { get; set; } = "Total";
    public string GrandAr { get; set; } = "الإجمالي";
    public string GrandValue { get; set; } = "";

    /// <summary>
    /// P1 and P2 follow the same label-pair-plus-value pattern, with P1Amount and P2Amount as their
    /// numeric counterparts.
    /// </summary>
    public string P1En { get; set; } = "";
    public string P1Ar { get; set; } = "";
    public string P1Value { get; set; } = "";
    public string P2En { get; set; } = "";
    public string P2Ar { get; set; } = "";
    public string P2Value { get; set; } = "";

    public string ZatcaStatusLine { get; set; } = "";
    public string Notes { get; set; } = "";
    public string FooterText { get; set; } = "";

    /// <summary>
    /// SellerVat is a property of its own, separate from SellerVatEn and SellerVatAr, so setting
    /// one leaves the others unchanged. A template gets only the one it binds.
    /// </summary>
    public string SellerVat { get; set; } = "";

    public string SellerCr { get; set; } = "";
    public string SellerBuildingNo { get; set; } = "";
    public string SellerStreet { get; set; } = "";
    public string SellerDistrict { get; set; } = "";
    public string SellerCity { get; set; } = "";
    public string SellerPostalCode { get; set; } = "";
    public string SellerAdditionalNo { get; set; } = "";
    public string SellerCountry { get; set; } = "";
    public string SellerEmail { get; set; } = "";

    /// <summary>
    /// Alici VAT no.
    /// </summary>
    public string PartyVatNo { get; set; } = "";

    /// <summary>
    /// The party address parts sit beside PartyAddress, and PartyVatNo sits beside PartyVat, each
    /// as an independent value; fill whichever fields the template binds.
    /// </summary>
    public string PartyCr { get; set; } = "";
    public string PartyBuildingNo { get; set; } = "";
    public string PartyStreet { get; set; } = "";
    public string PartyDistrict { get; set; } = "";
    public string PartyCity { get; set; } = "";
    public string PartyPostalCode { get; set; } = "";
    public string PartyAdditionalNo { get; set; } = "";
    public string PartyCountry { get; set; } = "";
    public string PartyCode { get; set; } = "";
    public string InvoiceTime { get; set; } = "";
    public string InvoiceDateOnly { get; set; } = "";
    public string SupplyDate { get; set; } = "";
    public string CurrencyCode { get; set; } = "";
    public string PrintedAt { get; set; } = "";
    public string Status { get; set; } = "";
    public string NumberLabelEn { get; set; } = "";
    public string NumberLabelAr { get; set; } = "";
    public string OriginalInvoiceNo { get; set; } = "";
    public string OriginalInvoiceDate { get; set; } = "";
    public string RefundMode { get; set; } = "";
    public string PeriodFrom { get; set; } = "";
    public string PeriodTo { get; set; } = "";

    /// <summary>
    /// A null amount is distinct from 0m, so a template can tell a row whose amount was never set
    /// apart from a real zero total.
    /// </summary>
    public decimal? T1Amount { get; set; }
    public decimal? T2Amount { get; set; }
    public decimal? T3Amount { get; set; }
    public decimal? T4Amount { get; set; }
    public decimal? GrandAmount { get; set; }
    public decimal? P1Amount { get; set; }
    public decimal? P2Amount { get; set; }
}
