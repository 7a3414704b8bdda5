/*
 * Holds one printable document as flat string maps plus a totals stack, and builds it either from
 * sample data or from the header and line binding objects. DemoFor assembles a fixed sample header
 * and three item lines, and lets DesignSampleData.Apply adjust them for the requested document
 * type. It then hands them to FromLegacy, so preview documents take the same path as real ones.
 * FromLegacy copies every string property by name into Values or into one dictionary per line,
 * builds totals rows from the T, Grand and P label/value pairs, and adds amount-in-words text from
 * the grand amount. Templates read fields through the indexer, which never returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RetailPOS.Reporting.Templates;

namespace RetailPOS.Reporting.Designs;

/// <summary>
/// Uniform, design-agnostic view of one tax document (invoice, credit note, refund, …).
/// It carries the keys that the header, footer, QR, logo and VAT-printout blocks are bound to,
/// whatever the template or the renderer.
/// </summary>
public sealed class InvoiceDocument
{
    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive: "sellernameen" will not find
    /// SellerNameEn.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
    /// <summary>
    /// One dictionary per item line; FromLegacy creates each with the same ordinal comparer.
    /// </summary>
    private readonly List<Dictionary<string, string>> _lines = new();
    /// <summary>
    /// Rows stay in the order they are added, which FromLegacy makes T1, T2, T3, T4, Grand, P1, P2.
    /// </summary>
    private readonly List<InvoiceTotalRow> _totals = new();
    private byte[]? _logo;
    private string? _qrPayload;
    /// <summary>
    /// Defaults to true when a document is built without setting Bilingual.
    /// </summary>
    private bool _bilingual = true;

    /// <summary>{Placeholder} name to text (see InvoiceFieldCatalog).</summary>
    public Dictionary<string, string> Values => _values;
    /// <summary>Item lines in printed order; keys are InvoiceFieldCatalog.Line*.</summary>
    public List<Dictionary<string, string>> Lines => _lines;
    /// <summary>Totals stack (Grand flagged) so templates can add/remove rows.</summary>
    public List<InvoiceTotalRow> Totals => _totals;
    /// <summary>Logo image bytes, or null for no/default logo.</summary>
    public byte[]? Logo { get => _logo; set => _logo = value; }
    /// <summary>QR payload, or null to skip the QR code.</summary>
    public string? QrPayload { get => _qrPayload; set => _qrPayload = value; }
    /// <summary>
    /// FromLegacy sets this from its bilingual argument.
    /// </summary>
    public bool Bilingual { get => _bilingual; set => _bilingual = value; }

    /// <summary>
    /// Missing keys and stored null values both come back as an empty string, so templates can bind
    /// any placeholder without checks.
    /// </summary>
    public string this[string key] => _values.TryGetValue(key, out var v) ? v ?? "" : "";

    // ---------------------------------------------------------------- builders

    public static InvoiceDocument Demo(bool bilingual, byte[]? logo = null,
        string? sellerNameEn = null, string? sellerNameAr = null, string currency = "SAR")
        => DemoFor("SalesInvoice", bilingual, logo, sellerNameEn, sellerNameAr, currency);

    /// <summary>
    /// Optional seller names and email fall back to placeholder text when null or blank; the email
    /// is trimmed, and the currency code is used as given.
    /// </summary>
    public static InvoiceDocument DemoFor(string documentType, bool bilingual, byte[]? logo = null,
        string? sellerNameEn = null, string? sellerNameAr = null, string currency = "SAR",
        string? sellerEmail = null)
    {
        // Sum of the three sample lines below: 2×45 + 12×5 + 3×40 = 90 + 60 + 120 = 270, so VAT is
        // 40.50 and the grand total 310.50, matching the line totals.
        const decimal subtotal = 270m;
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
            PartyName = "Sample Buyer Est.",
            PartyVat = "VAT No. 399999999900003",
            PartyAddress = "Prince Faisal St, Al-Ulaya, Riyadh",
            PartyPhone = "0500000000",
            T1En = "Total excl. VAT", T1Ar = "الإجمالي قبل الضريبة", T1Value = Money(subtotal, currency),
            T2En = "VAT 15%", T2Ar = "ضريبة القيمة المضافة 15%", T2Value = Money(subtotal * 0.15m, currency),
            GrandValue = Money(subtotal * 1.15m, currency),
            P1En = "Paid", P1Ar = "المدفوع", P1Value = Money(subtotal * 1.15m, currency),
            ZatcaStatusLine = "Cleared by ZATCA · ICV 42",
            FooterText = "Thank you for your business",
            // ---- identity / compliance fields (preview values) ----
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
            PartyVatNo = "399999999900003",
            PartyCr = "1010000000",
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
            T1Amount = subtotal,
            T2Amount = subtotal * 0.15m,
            GrandAmount = subtotal * 1.15m,
            P1Amount = subtotal * 1.15m
        };

        // Each tuple is (item name, "quantity unit", unit price); quantity and unit come from
        // splitting the middle string on a space, so it must keep that two-token form.
        var lines = new[]
        {
            ("Basmati Rice 5kg", "2 PCS", 45m),
            ("حليب طازج المراعي 1 لتر", "12 PCS", 5m),
            ("Arabic Coffee 250g  قهوة عربية", "3 PCS", 40m)
        }.Select((l, i) =>
        {
            // For example "12 PCS" gives 12, and with a unit price of 5 a taxable amount of 60.
            var qty = decimal.Parse(l.Item2.Split(' ')[0]);
            var taxable = qty * l.Item3;
            // Per-line figures repeat the header's 15% rate, e.g. a taxable 90 gives VAT 13.50 and
            // total 103.50; barcodes step by 7 per line (1001, 1008, 1015).
            return new A4InvoiceLineDto
            {
                No = (i + 1).ToString(),
                ItemName = l.Item1,
                QtyDisplay = l.Item2,
                Barcode = "62810000" + (1001 + i * 7).ToString(),
                ItemCode = "P-" + (101 + i).ToString(),
                QtyNumber = qty.ToString("0.##"),
                Unit = l.Item2.Split(' ')[1],
                DiscountDisplay = "0.00",
                UnitPriceDisplay = l.Item3.ToString("N2"),
                TaxableDisplay = taxable.ToString("N2"),
                VatPctDisplay = "15%",
                VatDisplay = (taxable * 0.15m).ToString("N2"),
                TotalDisplay = (taxable * 1.15m).ToString("N2")
            };
        }).ToList();

        // The sample takes the requested document's title, fields, lines and totals.
        DesignSampleData.Apply(documentType, header, lines, currency);
        // Only tax document types get a QR payload; for other types it is null, which tells the
        // document to skip the QR code.
        var qr = InvoiceDocumentTypes.IsTaxDocument(documentType)
            ? "AQ9Zb3VyIFNob3AgTmFtZQIPMzAwMDAwMDAwMDAwMDAz"
            : null;
        // Routing the sample through FromLegacy means previews exercise the same mapping as real
        // documents.
        return FromLegacy(header, lines, logo, qr, bilingual);
    }

    /// <summary>
    /// Build the document from template-binding DTOs: every string DTO property becomes a
    /// {placeholder} value, every printed total row a totals-stack entry. Amounts that are
    /// not supplied are re-derived from the printed strings (AmountInWords.Parse).
    /// </summary>
    public static InvoiceDocument FromLegacy(A4InvoiceHeaderDto header,
        IEnumerable<A4InvoiceLineDto> lines, byte[]? logo, string? qrPayload, bool bilingual)
    {
        // A blank or whitespace-only payload is normalised to null, so QrPayload has a single "no
        // QR" value.
        var doc = new InvoiceDocument { Logo = logo, QrPayload = string.IsNullOrWhiteSpace(qrPayload) ? null : qrPayload, Bilingual = bilingual };

        // Reflection copies each public string property under its own name, which is why catalog
        // constants equal DTO property names; decimal fields such as T1Amount are not copied and
        // only reach the totals rows.
        foreach (var p in typeof(A4InvoiceHeaderDto).GetProperties().Where(p => p.PropertyType == typeof(string)))
            doc.Values[p.Name] = (string?)p.GetValue(header) ?? "";

        foreach (var line in lines)
        {
            // Lines keep their input order, and each gets its own dictionary filled the same way
            // as the header values.
            var l = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var p in typeof(A4InvoiceLineDto).GetProperties().Where(p => p.PropertyType == typeof(string)))
                l[p.Name] = (string?)p.GetValue(line) ?? "";
            doc.Lines.Add(l);
        }

        // Totals stack (Grand is one of these rows too — it also has dedicated keys above).
        void Total(string key, string? en, string? ar, string? value, decimal? amount, bool grand = false)
        {
            // A row whose English label is blank is dropped even when it has a value, so the
            // English label is what switches a total on.
            if (string.IsNullOrWhiteSpace(en)) return;
            // A supplied decimal takes precedence over parsing the printed text, so callers that
            // set T1Amount and the like do not depend on how the value string was formatted.
            doc.Totals.Add(new InvoiceTotalRow(key, en, ar, value, grand) { Amount = amount ?? AmountInWords.Parse(value) });
        }
        Total("T1", header.T1En, header.T1Ar, header.T1Value, header.T1Amount);
        Total("T2", header.T2En, header.T2Ar, header.T2Value, header.T2Amount);
        Total("T3", header.T3En, header.T3Ar, header.T3Value, header.T3Amount);
        Total("T4", header.T4En, header.T4Ar, header.T4Value, header.T4Amount);
        // The only row flagged as grand; the lookup below finds it with FirstOrDefault.
        Total("Grand", header.GrandEn, header.GrandAr, header.GrandValue, header.GrandAmount, grand: true);
        Total("P1", header.P1En, header.P1Ar, header.P1Value, header.P1Amount);
        Total("P2", header.P2En, header.P2Ar, header.P2Value, header.P2Amount);

        // No grand row (blank GrandEn) or no amount for it leaves both amount-in-words keys unset,
        // and the indexer then returns an empty string for them.
        var grand = doc.Totals.FirstOrDefault(t => t.IsGrand)?.Amount;
        if (grand is decimal g)
        {
            // A blank currency code falls back to SAR for the wording.
            var cur = string.IsNullOrWhiteSpace(header.CurrencyCode) ? "SAR" : header.CurrencyCode;
            doc.Values["AmountInWordsAr"] = AmountInWords.Arabic(g, cur);
            doc.Values["AmountInWordsEn"] = AmountInWords.English(g, cur);
        }
        return doc;
    }

    /// <summary>
    /// N2 gives two decimals with the current culture's group separator, e.g. (270, "SAR") → "SAR
    /// 270.00".
    /// </summary>
    private static string Money(decimal v, string cur) => $"{cur} {v:N2}";
}
