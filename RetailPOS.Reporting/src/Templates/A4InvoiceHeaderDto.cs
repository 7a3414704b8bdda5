/*
 * Holds the printed values for a bilingual invoice header as settable properties, with no logic of
 * its own. Most text is stored twice, as an English and an Arabic variant. Every string starts
 * empty unless it has a built-in label default, so unset fields hold "" rather than null. Numbers
 * appear twice, as display strings and as optional decimals, and the class does not keep the two
 * in step.
 */
namespace RetailPOS.Reporting.Templates;

/// <summary>All printed values for the bilingual A4 header.</summary>
public class A4InvoiceHeaderDto
{
    /// <summary>
    /// Seller identity comes in English/Arabic pairs, except the phone, which is a single
    /// language-neutral value.
    /// </summary>
    public string SellerNameEn { get; set; } = "";
    public string SellerNameAr { get; set; } = "";
    public string SellerAddressEn { get; set; } = "";
    public string SellerAddressAr { get; set; } = "";
    public string SellerPhone { get; set; } = "";
    public string SellerVatEn { get; set; } = "";
    public string SellerVatAr { get; set; } = "";
    public string SellerCrEn { get; set; } = "";
    public string SellerCrAr { get; set; } = "";

    public string TitleEn { get; set; } = "";
    public string TitleAr { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public string DateDisplay { get; set; } = "";
    public string PaymentDisplay { get; set; } = "";

    /// <summary>
    /// These label pairs default to fixed English and Arabic text, so a caller only needs to set
    /// the displayed reference value.
    /// </summary>
    public string ReferenceLabelEn { get; set; } = "Reference";
    public string ReferenceLabelAr { get; set; } = "المرجع";
    public string ReferenceDisplay { get; set; } = "";

    /// <summary>
    /// The party caption defaults to "Bill To"/"العميل". A caller can override it for other
    /// document types while the party fields stay the same.
    /// </summary>
    public string PartyTitleEn { get; set; } = "Bill To";
    public string PartyTitleAr { get; set; } = "العميل";
    public string PartyName { get; set; } = "";
    public string PartyVat { get; set; } = "";
    public string PartyAddress { get; set; } = "";
    public string PartyPhone { get; set; } = "";

    /// <summary>
    /// Four generic totals rows, each an English label, an Arabic label and an already formatted
    /// value string. They are numbered slots, not tied to any particular kind of total.
    /// </summary>
    public string T1En { get; set; } = "";
    public string T1Ar { get; set; } = "";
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
    /// <summary>
    /// Only the grand total row has default labels. T1–T4 and P1/P2 labels stay empty until a
    /// caller sets them.
    /// </summary>
    public string GrandEn { get; set; } = "Total";
    public string GrandAr { get; set; } = "الإجمالي";
    public string GrandValue { get; set; } = "";

    /// <summary>
    /// Two payment-style rows that follow the same label-pair-plus-value layout as the totals rows.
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
    /// Single-value seller and address fields set separately from the bilingual pairs above.
    /// Nothing in the class derives one set from the other.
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
    /// PartyVatNo is a separate property from PartyVat, and each must be set on its own.
    /// </summary>
    public string PartyVatNo { get; set; } = "";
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
    /// Nullable numeric twins of the formatted value strings, so a missing amount (null) is
    /// distinct from a real zero. The class does not check them against T1Value and the other
    /// strings.
    /// </summary>
    public decimal? T1Amount { get; set; }
    public decimal? T2Amount { get; set; }
    public decimal? T3Amount { get; set; }
    public decimal? T4Amount { get; set; }
    public decimal? GrandAmount { get; set; }
    public decimal? P1Amount { get; set; }
    public decimal? P2Amount { get; set; }

    public string CashierName { get; set; } = "";
    public string TerminalName { get; set; } = "";
    public string BalanceBefore { get; set; } = "";
    public string ThisBill { get; set; } = "";
    public string BalanceAfter { get; set; } = "";
    /// <summary>
    /// CustomerId is a non-nullable int, so it reads 0 when it has not been set.
    /// </summary>
    public int CustomerId { get; set; }
}
