/*
 * Lists the placeholder keys that templates look up in an InvoiceDocument, and supplies default
 * bilingual labels for them. Most values equal a property name on the header or line binding
 * objects, because FromLegacy stores each string property under its name. The Line* constants are
 * keys into each item-line dictionary rather than into Values. A constant's name and its string
 * can differ (Date is "DateDisplay"), so templates must use the value. DefaultLabel maps a key to
 * an (English, Arabic) label pair, reading two of those labels from the document itself.
 */
namespace RetailPOS.Reporting.Designs;

/// <summary>
/// The single stable set of {placeholder} names that templates resolve against an
/// InvoiceDocument, declared in one place.
/// </summary>
public static class InvoiceFieldCatalog
{
    /// <summary>
    /// Seller name and address come as separate English and Arabic keys, but DefaultLabel gives
    /// each pair one shared label.
    /// </summary>
    public const string SellerNameEn = "SellerNameEn";
    public const string SellerNameAr = "SellerNameAr";
    public const string SellerAddressEn = "SellerAddressEn";
    public const string SellerAddressAr = "SellerAddressAr";
    public const string SellerPhone = "SellerPhone";
    public const string SellerVatEn = "SellerVatEn";
    public const string SellerVatAr = "SellerVatAr";
    public const string SellerCrEn = "SellerCrEn";
    public const string SellerCrAr = "SellerCrAr";
    public const string TitleEn = "TitleEn";
    public const string TitleAr = "TitleAr";
    public const string InvoiceNo = "InvoiceNo";
    /// <summary>
    /// The value differs from the name: the key is the header's DateDisplay property, and Payment
    /// and Reference below follow the same pattern.
    /// </summary>
    public const string Date = "DateDisplay";
    public const string Payment = "PaymentDisplay";
    public const string Reference = "ReferenceDisplay";
    public const string PartyTitleEn = "PartyTitleEn";
    public const string PartyTitleAr = "PartyTitleAr";
    public const string PartyName = "PartyName";
    public const string PartyVat = "PartyVat";
    public const string PartyAddress = "PartyAddress";
    public const string PartyPhone = "PartyPhone";
    /// <summary>
    /// Stored under ZatcaStatusLine, the header property that carries the compliance status text.
    /// </summary>
    public const string ComplianceStatus = "ZatcaStatusLine";
    public const string Notes = "Notes";
    public const string FooterText = "FooterText";
    /// <summary>
    /// Not a Values key: "Grand" is the Key of the grand row in the totals stack.
    /// </summary>
    public const string GrandTotal = "Grand";
    /// <summary>
    /// Both wording keys are written by FromLegacy only when a grand amount is known; otherwise
    /// they read as empty.
    /// </summary>
    public const string AmountInWordsAr = "AmountInWordsAr";
    public const string AmountInWordsEn = "AmountInWordsEn";
    /// <summary>
    /// FromLegacy also uses this currency for the amount-in-words text, defaulting to SAR when it
    /// is blank.
    /// </summary>
    public const string CurrencyCode = "CurrencyCode";
    public const string PrintedAt = "PrintedAt";

    // ---- Compliance identity: company (seller) ----
    public const string SellerVat = "SellerVat";
    /// <summary>
    /// The seller and party identity keys below hold separate address parts, and DefaultLabel gives
    /// each seller/party pair the same label.
    /// </summary>
    public const string SellerCr = "SellerCr";
    public const string SellerBuildingNo = "SellerBuildingNo";
    public const string SellerStreet = "SellerStreet";
    public const string SellerDistrict = "SellerDistrict";
    public const string SellerCity = "SellerCity";
    public const string SellerPostalCode = "SellerPostalCode";
    public const string SellerAdditionalNo = "SellerAdditionalNo";
    public const string SellerCountry = "SellerCountry";
    public const string SellerEmail = "SellerEmail";

    // ---- Compliance identity: buyer (party) ----
    public const string PartyVatNo = "PartyVatNo";
    public const string PartyCr = "PartyCr";
    public const string PartyBuildingNo = "PartyBuildingNo";
    public const string PartyStreet = "PartyStreet";
    public const string PartyDistrict = "PartyDistrict";
    public const string PartyCity = "PartyCity";
    public const string PartyPostalCode = "PartyPostalCode";
    public const string PartyAdditionalNo = "PartyAdditionalNo";
    public const string PartyCountry = "PartyCountry";
    public const string PartyCode = "PartyCode";

    // ---- Invoice meta detail (split date/time + compliance status) ----
    public const string InvoiceDateOnly = "InvoiceDateOnly";
    public const string InvoiceTime = "InvoiceTime";
    public const string SupplyDate = "SupplyDate";
    public const string Status = "Status";

    // ---- Document number label ----
    public const string NumberLabelEn = "NumberLabelEn";
    /// <summary>
    /// When NumberLabelEn or NumberLabelAr holds non-blank text, DefaultLabel uses it as the
    /// InvoiceNo label in place of the built-in text.
    /// </summary>
    public const string NumberLabelAr = "NumberLabelAr";

    // ---- Debit/Credit note references ----
    public const string OriginalInvoiceNo = "OriginalInvoiceNo";
    /// <summary>
    /// DefaultLabel labels this "Invoice Date", the same English label it gives InvoiceDateOnly.
    /// </summary>
    public const string OriginalInvoiceDate = "OriginalInvoiceDate";

    // ---- Payment refund detail ----
    public const string RefundMode = "RefundMode";

    // ---- Account statement period / line detail columns ----
    public const string PeriodFrom = "PeriodFrom";
    public const string PeriodTo = "PeriodTo";
    /// <summary>
    /// Despite the Line prefix, the value is a plain column name, "Reason", that is looked up in a
    /// line dictionary.
    /// </summary>
    public const string LineReason = "Reason";

    // ---- Account statement line columns (journal entries) ----
    public const string LineEntryDate = "EntryDate";
    /// <summary>
    /// The line key "Reference" is distinct from the header key Reference, whose value is
    /// "ReferenceDisplay".
    /// </summary>
    public const string LineReference = "Reference";
    public const string LineDescription = "Description";
    public const string LineDebit = "Debit";
    public const string LineCredit = "Credit";
    public const string LineBalance = "Balance";

    // ---- Invoice item line detail columns ----
    public const string LineBarcode = "Barcode";
    /// <summary>
    /// Like the other Line* keys, these match A4InvoiceLineDto string properties that FromLegacy
    /// copies into each line; LineDiscount reads "DiscountDisplay".
    /// </summary>
    public const string LineItemCode = "ItemCode";
    public const string LineQtyNumber = "QtyNumber";
    public const string LineUnit = "Unit";
    public const string LineDiscount = "DiscountDisplay";

    // ---- Invoice item line columns (A4InvoiceLineDto) ----
    public const string LineNo = "No";
    /// <summary>
    /// Item columns mirror A4InvoiceLineDto; DemoFor fills them, e.g. TaxableDisplay "90.00" for
    /// the first sample line.
    /// </summary>
    public const string LineItem = "ItemName";
    public const string LineQty = "QtyDisplay";
    public const string LineUnitPrice = "UnitPriceDisplay";
    public const string LineTaxable = "TaxableDisplay";
    public const string LineVatPct = "VatPctDisplay";
    public const string LineVat = "VatDisplay";
    /// <summary>
    /// Taxable amount plus VAT, e.g. 103.50 for that first sample line.
    /// </summary>
    public const string LineTotal = "TotalDisplay";

    // ---------------------------------------------------------------------------
    // Label defaults: the compiled-in default labels, keyed by the {Value}
    // placeholder they belong to. Returns the (English, Arabic) default pair.
    public static (string En, string Ar) DefaultLabel(string key, InvoiceDocument doc) => key switch
    {
        InvoiceNo => (A(doc[NumberLabelEn], "Invoice No."), A(doc[NumberLabelAr], "رقم الفاتورة")),
        OriginalInvoiceNo => ("Invoice Ref.", "الفاتورة الأصلية"),
        OriginalInvoiceDate => ("Invoice Date", "تاريخ الفاتورة"),
        RefundMode => ("Refund", "طريقة الاسترداد"),
        PeriodFrom => ("From", "من تاريخ"),
        PeriodTo => ("To", "إلى تاريخ"),
        Date => ("Date", "التاريخ"),
        Payment => ("Payment", "طريقة الدفع"),
        Reference => (A(doc["ReferenceLabelEn"], "Reference"), A(doc["ReferenceLabelAr"], "المرجع")),
        PartyName => ("Name", "الاسم"),
        PartyVat => ("VAT No.", "الرقم الضريبي"),
        PartyAddress => ("Address", "العنوان"),
        PartyPhone => ("Phone", "الهاتف"),
        InvoiceDateOnly => ("Invoice Date", "تاريخ الفاتورة"),
        InvoiceTime => ("Time", "الوقت"),
        SupplyDate => ("Date of Supply", "تاريخ التوريد"),
        Status => ("Status", "الحالة"),
        CurrencyCode => ("Currency", "العملة"),
        PrintedAt => ("Printed", "تاريخ الطباعة"),
        SellerVat or PartyVatNo => ("VAT No.", "الرقم الضريبي"),
        SellerCr or PartyCr => ("C.R. No.", "السجل التجاري"),
        SellerBuildingNo or PartyBuildingNo => ("Building No.", "رقم المبنى"),
        PartyStreet or SellerStreet => ("Street", "اسم الشارع"),
        SellerDistrict or PartyDistrict => ("District", "الحي"),
        PartyCity or SellerCity => ("City", "المدينة"),
        SellerPostalCode or PartyPostalCode => ("Postal Code", "الرمز البريدي"),
        PartyAdditionalNo or SellerAdditionalNo => ("Additional No.", "الرقم الإضافي"),
        PartyCountry or SellerCountry => ("Country", "البلد"),
        SellerEmail => ("Email", "البريد الإلكتروني"),
        SellerPhone => ("Mobile", "الجوال"),
        PartyCode => ("Account No.", "رقم الحساب"),
        SellerNameEn or SellerNameAr => ("Name", "الاسم"),
        SellerAddressEn or SellerAddressAr => ("Address", "العنوان"),
        _ => (key, key)
    };

    /// <summary>
    /// Returns the first argument unless it is null or blank, otherwise the fallback; DefaultLabel
    /// uses it so NumberLabel* and ReferenceLabel* values in the document override the InvoiceNo
    /// and Reference labels. Keys the switch does not list return the key itself in both languages,
    /// e.g. "Notes" → ("Notes", "Notes").
    /// </summary>
    private static string A(string? a, string b) => string.IsNullOrWhiteSpace(a) ? b : a!;
}
