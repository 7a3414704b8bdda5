/*
 * Turns an invoice header object and its item lines into flat, string-keyed data that a report
 * design can bind to, and supplies the key names and default captions for those bindings.
 * FromLegacy is the single conversion path: by reflection it copies every string property of the
 * header into Values and of each line into its own dictionary in Lines, then builds the ordered
 * totals rows and, when a grand row exists, the amount-in-words entries. DemoFor builds a fixed
 * three-line sample and sends it through FromLegacy, so a preview renders exactly like a real
 * document. InvoiceFieldCatalog's constants equal the DTO property names, which is what lets a
 * design's keys find the values FromLegacy stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RetailPOS.Reporting.Templates;

namespace RetailPOS.Reporting.Designs;

/// <summary>One labelled value shown in a footer totals box.</summary>
public sealed record InvoiceTotalRow(
    string Key, string LabelEn, string LabelAr, string Value, bool IsGrand)
{
    /// <summary>Numeric amount of the row, when known.</summary>
    public decimal? Amount { get; init; }
}

/// <summary>
/// The single object a FastReport design binds to. Designers add a text
/// object, type <c>[Doc.SellerNameEn]&lt;br/&gt;[Doc.SellerVat]</c> and the
/// engine substitutes the value for this specific invoice at render time.
/// </summary>
/// <remarks>
/// Every textual header field from <see cref="A4InvoiceHeaderDto"/> is
/// mirrored in <see cref="Values"/> (property name = key), plus the
/// amount-in-words mirrors of the grand total. The totals rows are kept in
/// <see cref="Totals"/>, each with its <see cref="InvoiceTotalRow.Key"/>
/// (<c>"T1"</c>, <c>"Grand"</c>, <c>"P2"</c>, …).
/// </remarks>
public sealed class InvoiceDocument
{
    /// <summary>
    /// Keyed by header property name with ordinal comparison, so lookups are case-sensitive:
    /// "invoiceno" will not find "InvoiceNo".
    /// </summary>
    private readonly Dictionary<string, string> values =
        new(StringComparer.Ordinal);

    /// <summary>
    /// One dictionary per item line, in the order the lines were enumerated; each uses ordinal keys
    /// like Values.
    /// </summary>
    private readonly List<Dictionary<string, string>> lines = new();

    /// <summary>
    /// Holds only the rows whose English label was non-blank, in the fixed T1–T4, Grand, P1–P2
    /// order that FromLegacy adds them.
    /// </summary>
    private readonly List<InvoiceTotalRow> totals = new();

    /// <summary>Raw key/value pairs for <c>[Doc.X]</c> resolution.</summary>
    public Dictionary<string, string> Values => values;

    /// <summary>One row per item, keys as item property names
    /// (<c>ItemName</c>, <c>TotalDisplay</c>, …).</summary>
    public List<Dictionary<string, string>> Lines => lines;

    /// <summary>The resolved totals rows, in block order.</summary>
    public List<InvoiceTotalRow> Totals => totals;

    /// <summary>Seller logo PNG bytes, or null when this tenant has none.</summary>
    public byte[]? Logo { get; set; }

    /// <summary>The compliance QR payload (base64), or null.</summary>
    public string? QrPayload { get; set; }

    /// <summary>True for the bilingual (Arabic + English) document.</summary>
    public bool Bilingual { get; set; } = true;

    /// <summary>Value for a key, or an empty string when it is missing.</summary>
    public string this[string key] => Values.TryGetValue(key, out var v) ? v ?? "" : "";

    /// <summary>Synthetic demo sales invoice. The optional parameters let the
    /// caller show the tenant's own identity (name/currency) in the preview;
    /// the no-arg call yields the generic "Your Shop Name" demo.</summary>
    public static InvoiceDocument Demo(bool bilingual, byte[]? logo = null,
        string? sellerNameEn = null, string? sellerNameAr = null, string currency = "SAR")
        => DemoFor("SalesInvoice", bilingual, logo, sellerNameEn, sellerNameAr, currency);

    /// <summary>Synthetic demo for a specific document type;
    /// <see cref="Demo"/> is this with the sales invoice type.</summary>
    public static InvoiceDocument DemoFor(string documentType, bool bilingual, byte[]? logo = null,
        string? sellerNameEn = null, string? sellerNameAr = null, string currency = "SAR",
        string? sellerEmail = null)
    {
        // Taxable base of the sample; it equals the sum of the three demo lines (2×45 + 12×5 +
        // 3×40 = 90 + 60 + 120 = 270), so the header totals agree with the lines: VAT 270×0.15 =
        // 40.5, grand 270×1.15 = 310.5.
        const decimal taxable = 270m;
        // The display strings T1Value, T2Value, GrandValue and P1Value are formatted from the same
        // taxable figure as their numeric Amount fields, so text and number agree; currency is the
        // prefix of every money string.
        var header = new A4InvoiceHeaderDto
        {
            SellerNameEn = string.IsNullOrWhiteSpace(sellerNameEn) ? "Your Shop Name" : sellerNameEn!,
            SellerNameAr = string.IsNullOrWhiteSpace(sellerNameAr) ? "اسم المتجر" : sellerNameAr!,
            SellerAddressEn = "Building 1234, King Fahd Road, Al Olaya, Riyadh 12211",
            SellerAddressAr = "مبنى ١٢٣٤، طريق الملك فهد، العليا، الرياض ١٢٢١١",
            SellerPhone = "0551234567",
            SellerVatEn = "VAT No. 300000000000003",
            SellerVatAr = "الرقم الضريبي 300000000000003",
            SellerCrEn = "C.R. 1010101010",
            SellerCrAr = "السجل التجاري 1010101010",
            TitleEn = "Tax Invoice",
            TitleAr = "فاتورة ضريبية",
            InvoiceNo = "INV-000123",
            DateDisplay = "2026-10-13 14:05",
            PaymentDisplay = "Cash",
            ReferenceLabelEn = "ZATCA UUID", ReferenceLabelAr = "المعرف",
            ReferenceDisplay = "3cf5ee18-ee25-44ea-a444-2c37ba7f28be",
            PartyTitleEn = "Bill To", PartyTitleAr = "العميل",
            PartyName = "Jasmine Night Trading Co.",
            PartyVat = "VAT No. 312855691600003",
            PartyAddress = "Prince Faisal St, Al-Ulaya, Riyadh",
            PartyPhone = "0532344533",
            T1En = "Total excl. VAT", T1Ar = "الإجمالي قبل الضريبة",
            T1Value = $"{currency} {taxable:N2}", T1Amount = taxable,
            T2En = "VAT 15%", T2Ar = "ضريبة القيمة المضافة 15%",
            T2Value = $"{currency} {taxable * 0.15m:N2}", T2Amount = 40.5m,
            GrandValue = $"{currency} {taxable * 1.15m:N2}", GrandAmount = 310.5m,
            P1En = "Paid", P1Ar = "المدفوع",
            P1Value = $"{currency} {taxable * 1.15m:N2}", P1Amount = 310.5m,
            ZatcaStatusLine = "Cleared by ZATCA · ICV 42",
            FooterText = "Thank you for your business",

            SellerVat = "300000000000003",
            SellerCr = "1010101010",
            SellerBuildingNo = "1234",
            SellerStreet = "King Fahd Road",
            SellerDistrict = "Al Olaya",
            SellerCity = "Riyadh",
            SellerPostalCode = "12211",
            SellerAdditionalNo = "5678",
            SellerCountry = "SA",
            SellerEmail = string.IsNullOrWhiteSpace(sellerEmail) ? "info@yourshop.sa" : sellerEmail!.Trim(),

            PartyVatNo = "312855691600003",
            PartyCr = "1010771884",
            PartyBuildingNo = "7421",
            PartyStreet = "Prince Faisal St",
            PartyDistrict = "Al-Ulaya",
            PartyCity = "Riyadh",
            PartyPostalCode = "12244",
            PartyAdditionalNo = "3310",
            PartyCountry = "SA",
            PartyCode = "C-0042",

            InvoiceDateOnly = "2026-10-13",
            InvoiceTime = "14:05",
            SupplyDate = "2026-10-13",
            CurrencyCode = currency,
            PrintedAt = "2026-10-13 14:06",
            Status = "Paid",
            CashierName = "Ahmed",
            TerminalName = "Till 1",
            BalanceBefore = Money(250m),
            ThisBill = Money(0m),
            BalanceAfter = Money(250m),
        };

        // A local function, so it can be called inside the header initializer above; it captures
        // the currency argument, turning 250 into "SAR 250.00" with the default currency and N2
        // formatting.
        string Money(decimal v) => $"{currency} {v:N2}";

        // Per-line extra attributes, indexed by line position; DemoLine reads extras[index], so it
        // can be called only with index 0, 1 or 2.
        var extras = new[]
        {
            (NameOther: "أرز بسمتي 5 كجم", Category: "Grocery", Batch: "B-2611", Expiry: "11/27"),
            (NameOther: "Almarai Fresh Milk 1L", Category: "Dairy", Batch: "M-0412", Expiry: "10/26"),
            (NameOther: "قهوة عربية 250 جم", Category: "Grocery", Batch: "", Expiry: ""),
        };

        // Derives every numeric column from the quantity text and unit price. For "12 PCS" at 5:
        // qty 12, unit "PCS", taxable 60, VAT 9.00, total 69.00, No "2", barcode "62810000" +
        // 1008, item code "P-102", and only this index-1 line gets a bonus quantity.
        A4InvoiceLineDto DemoLine(int index, string itemName, string qtyDisplay, decimal unitPrice)
        {
            // The quantity text must be "<number> <unit>" with a single space; the first part is
            // parsed as the quantity and the second becomes Unit.
            var qtyParts = qtyDisplay.Split(' ');
            decimal qty = decimal.Parse(qtyParts[0]);
            decimal lineTaxable = qty * unitPrice;
            decimal lineTotal = lineTaxable * 1.15m;
            return new A4InvoiceLineDto
            {
                No = (index + 1).ToString(),
                ItemName = itemName,
                QtyDisplay = qtyDisplay,
                Barcode = "62810000" + (1001 + index * 7).ToString(),
                ItemCode = "P-" + (101 + index).ToString(),
                QtyNumber = qty.ToString("0.##"),
                Unit = qtyParts[1],
                DiscountDisplay = "0.00",
                UnitPriceDisplay = unitPrice.ToString("N2"),
                TaxableDisplay = lineTaxable.ToString("N2"),
                VatPctDisplay = "15%",
                VatDisplay = (lineTaxable * 0.15m).ToString("N2"),
                TotalDisplay = lineTotal.ToString("N2"),
                TotalNumber = lineTotal.ToString(CultureInfo.InvariantCulture),
                ItemNameOther = extras[index].NameOther,
                Category = extras[index].Category,
                BatchNo = extras[index].Batch,
                Expiry = extras[index].Expiry,
                BonusQty = index == 1 ? "1 PCS" : "",
            };
        }

        // Three lines mixing English-only, Arabic-only and mixed-script names, so a preview shows
        // how a design handles each.
        var demoLines = new List<A4InvoiceLineDto>
        {
            DemoLine(0, "Basmati Rice 5kg", "2 PCS", 45m),
            DemoLine(1, "حليب طازج المراعي 1 لتر", "12 PCS", 5m),
            DemoLine(2, "Arabic Coffee 250g  قهوة عربية", "3 PCS", 40m),
        };

        // Only tax documents carry the compliance QR; a proforma quote or
        // sales order gets none.
        string? demoQr = InvoiceQrPayload.IsRequired(documentType, header, demoLines, currency)
            ? "AQ9Zb3VyIFNob3AgTmFtZQIPMzAwMDAwMDAwMDAwMDAz" : null;

        // Going through FromLegacy means the demo gets the same Values, Lines, Totals and
        // amount-in-words keys that a real invoice would.
        return FromLegacy(header, demoLines, logo, demoQr, bilingual);
    }

    /// <summary>Mirror an existing <see cref="A4InvoiceHeaderDto"/>/line list
    /// into an <see cref="InvoiceDocument"/> without changing any identifier,
    /// so the demo and a real invoice share the same render path.</summary>
    public static InvoiceDocument FromLegacy(A4InvoiceHeaderDto header,
        IEnumerable<A4InvoiceLineDto> lines, byte[]? logo, string? qrPayload, bool bilingual)
    {
        // A blank or whitespace QR payload is stored as null, so a design needs to test only for
        // null to hide the QR.
        var doc = new InvoiceDocument { Logo = logo, QrPayload = string.IsNullOrWhiteSpace(qrPayload) ? null : qrPayload, Bilingual = bilingual };

        // Only string-typed header properties are copied, and a null becomes "", so every copied
        // key is present in Values even when the header left it unset; decimal amounts do not
        // appear here and reach the document only through Totals.
        foreach (var prop in typeof(A4InvoiceHeaderDto).GetProperties().Where(p => p.PropertyType == typeof(string)))
            doc.Values[prop.Name] = (string?)prop.GetValue(header) ?? "";

        // Each line gets its own fresh dictionary, built by the same string-property rule as the
        // header.
        foreach (var line in lines)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var prop in typeof(A4InvoiceLineDto).GetProperties().Where(p => p.PropertyType == typeof(string)))
                d[prop.Name] = (string?)prop.GetValue(line) ?? "";
            doc.Lines.Add(d);
        }

        // Adds a totals row only when its English label is non-blank; a missing Arabic label
        // reuses the English one and a missing value becomes "". Amount uses the explicit decimal
        // when given, otherwise AmountInWords.Parse applied to the display value.
        void AddRow(string key, string? en, string? ar, string? value, decimal? amount, bool isGrand = false)
        {
            if (string.IsNullOrWhiteSpace(en)) return;
            doc.Totals.Add(new InvoiceTotalRow(key, en!, ar ?? en!, value ?? "", isGrand)
            {
                Amount = amount ?? AmountInWords.Parse(value)
            });
        }

        // The call order fixes the order of Totals, which the Totals summary calls block order.
        AddRow("T1", header.T1En, header.T1Ar, header.T1Value, header.T1Amount);
        AddRow("T2", header.T2En, header.T2Ar, header.T2Value, header.T2Amount);
        AddRow("T3", header.T3En, header.T3Ar, header.T3Value, header.T3Amount);
        AddRow("T4", header.T4En, header.T4Ar, header.T4Value, header.T4Amount);
        // Grand is the only row marked IsGrand, and it is added only if GrandEn is non-blank;
        // without it no amount-in-words keys are written below.
        AddRow("Grand", header.GrandEn, header.GrandAr, header.GrandValue, header.GrandAmount, isGrand: true);
        AddRow("P1", header.P1En, header.P1Ar, header.P1Value, header.P1Amount);
        AddRow("P2", header.P2En, header.P2Ar, header.P2Value, header.P2Amount);

        // Takes the first IsGrand row's Amount, which may still be null when neither GrandAmount
        // nor parsing supplied a number.
        var grand = doc.Totals.FirstOrDefault(t => t.IsGrand)?.Amount;
        if (grand.HasValue)
        {
            decimal numericTotal = grand.Value;
            // A blank CurrencyCode falls back to "SAR" for the words text; the header's own
            // CurrencyCode entry in Values is left as it was.
            string curr = string.IsNullOrWhiteSpace(header.CurrencyCode) ? "SAR" : header.CurrencyCode;
            // These two keys are set only here, after the header copy, so they are written into
            // Values after any header value stored under the same key.
            doc.Values["AmountInWordsAr"] = AmountInWords.Arabic(numericTotal, curr);
            doc.Values["AmountInWordsEn"] = AmountInWords.English(numericTotal, curr);
        }

        return doc;
    }
}

/// <summary>
/// The binding keys of the data-bound fields a design can use — an invoice
/// keyed by <see cref="InvoiceDocument.Values"/>, item lines by their
/// property names — and their default captions.
/// </summary>
public static class InvoiceFieldCatalog
{
    // Header / seller identity.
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
    /// A design binds by the constant's value, so Date resolves Values["DateDisplay"], not "Date".
    /// </summary>
    public const string Date = "DateDisplay";
    public const string Payment = "PaymentDisplay";
    public const string Reference = "ReferenceDisplay";

    // Bill-to party.
    public const string PartyTitleEn = "PartyTitleEn";
    public const string PartyTitleAr = "PartyTitleAr";
    public const string PartyName = "PartyName";
    public const string PartyVat = "PartyVat";
    public const string PartyAddress = "PartyAddress";
    public const string PartyPhone = "PartyPhone";

    // Footer.
    public const string ComplianceStatus = "ZatcaStatusLine";
    public const string Notes = "Notes";
    public const string FooterText = "FooterText";

    // Grand totals + computed words.
    public const string GrandTotal = "Grand";
    /// <summary>
    /// Present in Values only when FromLegacy found a grand row with an amount.
    /// </summary>
    public const string AmountInWordsAr = "AmountInWordsAr";
    public const string AmountInWordsEn = "AmountInWordsEn";

    // Identity mirrors.
    public const string CurrencyCode = "CurrencyCode";
    public const string PrintedAt = "PrintedAt";
    /// <summary>
    /// The seller and party mirror keys pair up here; DefaultLabel gives each pair the same
    /// caption.
    /// </summary>
    public const string SellerVat = "SellerVat"; public const string SellerCr = "SellerCr";
    public const string SellerBuildingNo = "SellerBuildingNo"; public const string SellerStreet = "SellerStreet";
    public const string SellerDistrict = "SellerDistrict"; public const string SellerCity = "SellerCity";
    public const string SellerPostalCode = "SellerPostalCode"; public const string SellerAdditionalNo = "SellerAdditionalNo";
    public const string SellerCountry = "SellerCountry"; public const string SellerEmail = "SellerEmail";
    public const string PartyVatNo = "PartyVatNo"; public const string PartyCr = "PartyCr";
    public const string PartyBuildingNo = "PartyBuildingNo"; public const string PartyStreet = "PartyStreet";
    public const string PartyDistrict = "PartyDistrict"; public const string PartyCity = "PartyCity";
    public const string PartyPostalCode = "PartyPostalCode"; public const string PartyAdditionalNo = "PartyAdditionalNo";
    public const string PartyCountry = "PartyCountry"; public const string PartyCode = "PartyCode";
    public const string InvoiceDateOnly = "InvoiceDateOnly"; public const string InvoiceTime = "InvoiceTime";
    public const string SupplyDate = "SupplyDate"; public const string Status = "Status";

    // The issued document's typed number label ("Invoice No.", "Receipt No.",
    // …); when empty the invoice number caption falls back to "Invoice No.".
    public const string NumberLabelEn = "NumberLabelEn";
    public const string NumberLabelAr = "NumberLabelAr";

    // Credit-/debit-note reference.
    public const string OriginalInvoiceNo = "OriginalInvoiceNo";
    public const string OriginalInvoiceDate = "OriginalInvoiceDate";
    public const string RefundMode = "RefundMode";

    // Statement period.
    public const string PeriodFrom = "PeriodFrom";
    public const string PeriodTo = "PeriodTo";
    // Inventory statement row fields.
    public const string LineReason = "Reason";
    public const string LineEntryDate = "EntryDate";

    // Item-line fields.
    public const string LineNo = "No";
    public const string LineItem = "ItemName";
    public const string LineQty = "QtyDisplay";
    public const string LineUnitPrice = "UnitPriceDisplay";
    public const string LineTaxable = "TaxableDisplay";
    public const string LineVatPct = "VatPctDisplay";
    public const string LineVat = "VatDisplay";
    public const string LineTotal = "TotalDisplay";
    /// <summary>
    /// Also used by DefaultLabel as the English fallback caption for the header's Reference field.
    /// </summary>
    public const string LineReference = "Reference";
    public const string LineDescription = "Description";
    public const string LineDebit = "Debit";
    public const string LineCredit = "Credit";
    public const string LineBalance = "Balance";


    // Extended item-line fields.
    public const string LineBarcode = "Barcode";
    public const string LineItemCode = "ItemCode";
    public const string LineQtyNumber = "QtyNumber";
    public const string LineUnit = "Unit";
    public const string LineDiscount = "DiscountDisplay";
    public const string LineNameOther = "ItemNameOther";
    public const string LineCategory = "Category";
    public const string LineBatch = "BatchNo";
    public const string LineExpiry = "Expiry";
    public const string LineBonus = "BonusQty";
    public const string LineWeight = "Weight";
    public const string LineImage = "ImageBase64";
    public const string LineTotalNumber = "TotalNumber";

    // Receipt fields.
    public const string CashierName = "CashierName";
    public const string TerminalName = "TerminalName";
    public const string BalanceBefore = "BalanceBefore";
    public const string ThisBill = "ThisBill";
    public const string BalanceAfter = "BalanceAfter";

    /// <summary>
    /// Returns a friendly EN+AR caption for a data-bound key — the field's own
    /// name (<c>InvoiceNo</c>) is correct data but a poor label. An unmapped
    /// key falls back to its own name on both sides.
    /// </summary>
    public static (string En, string Ar) DefaultLabel(string key, InvoiceDocument doc)
    {
        // Every case label is a distinct constant value, and the switch compares strings exactly,
        // so a key differing only in case falls through to the default.
        switch (key)
        {
            // The caption follows the document: with Values["NumberLabelEn"] = "Receipt No." and a
            // blank NumberLabelAr, the result is ("Receipt No.", "رقم الفاتورة").
            case InvoiceNo: return (Pick(doc[NumberLabelEn], "Invoice No."), Pick(doc[NumberLabelAr], "رقم الفاتورة"));
            case OriginalInvoiceNo: return ("Invoice Ref.", "الفاتورة الأصلية");
            case OriginalInvoiceDate: return ("Invoice Date", "تاريخ الفاتورة");
            case RefundMode: return ("Refund", "طريقة الاسترداد");
            case PeriodFrom: return ("From", "من تاريخ");
            case PeriodTo: return ("To", "إلى تاريخ");
            case Date: return ("Date", "التاريخ");
            case Payment: return ("Payment", "طريقة الدفع");
            // Uses the document's own reference labels when set; otherwise English falls back to
            // "Reference" (the LineReference value) and Arabic to "المرجع".
            case Reference: return (Pick(doc["ReferenceLabelEn"], LineReference), Pick(doc["ReferenceLabelAr"], "المرجع"));
            case PartyName: return ("Name", "الاسم");
            case PartyVat: return ("VAT No.", "الرقم الضريبي");
            case PartyAddress: return ("Address", "العنوان");
            case PartyPhone: return ("Phone", "الهاتف");
            case InvoiceDateOnly: return ("Invoice Date", "تاريخ الفاتورة");
            case InvoiceTime: return ("Time", "الوقت");
            case SupplyDate: return ("Date of Supply", "تاريخ التوريد");
            // The English caption is the constant's own value, "Status".
            case Status: return (Status, "الحالة");
            case CashierName: return ("Salesman", "البائع");
            case TerminalName: return ("Till", "نقطة البيع");
            case CurrencyCode: return ("Currency", "العملة");
            case PrintedAt: return ("Printed", "تاريخ الطباعة");
            // Seller and party keys that share a meaning share one caption pair.
            case SellerVat: case PartyVatNo: return ("VAT No.", "الرقم الضريبي");
            case SellerCr: case PartyCr: return ("C.R. No.", "السجل التجاري");
            case SellerBuildingNo: case PartyBuildingNo: return ("Building No.", "رقم المبنى");
            case PartyStreet: case SellerStreet: return ("Street", "اسم الشارع");
            case SellerDistrict: case PartyDistrict: return ("District", "الحي");
            case PartyCity: case SellerCity: return ("City", "المدينة");
            case SellerPostalCode: case PartyPostalCode: return ("Postal Code", "الرمز البريدي");
            case PartyAdditionalNo: case SellerAdditionalNo: return ("Additional No.", "الرقم الإضافي");
            case PartyCountry: case SellerCountry: return ("Country", "البلد");
            case SellerEmail: return ("Email", "البريد الإلكتروني");
            case SellerPhone: return ("Mobile", "الجوال");
            case PartyCode: return ("Account No.", "رقم الحساب");
            case SellerNameEn: case SellerNameAr: return ("Name", "الاسم");
            case SellerAddressEn: case SellerAddressAr: return ("Address", "العنوان");
            // Unmapped keys, including every item-line key and the totals key "Grand", are
            // returned unchanged on both sides.
            default: return (key, key);
        }
    }

    /// <summary>
    /// A whitespace-only live value counts as missing, so the fallback caption is used.
    /// </summary>
    private static string Pick(string? live, string fallback) =>
        !string.IsNullOrWhiteSpace(live) ? live! : fallback;
}
