/*
 * Checks how InvoiceDocument turns legacy A4 header and line DTOs, or built-in demo data, into
 * printable values, totals and amounts in words, and how InvoiceFieldCatalog picks the label pair
 * for a field. Values are read through the document's string indexer by catalog key.
 */
using RetailPOS.Reporting.Designs;
using RetailPOS.Reporting.Templates;

namespace RetailPOS.Tests.Reporting;

public class DocumentTests
{
    [Fact]
    public void Legacy_header_becomes_values_totals_and_amount_in_words()
    {
        var header = new A4InvoiceHeaderDto
        {
            InvoiceNo = "INV-7",
            T1En = "Total excl. VAT", T1Value = "SAR 1,000.00",
            T2Ar = "ضريبة", T2Value = "SAR 150.00",
            GrandValue = "SAR 1,150.50", GrandAmount = 310.5m,
            CurrencyCode = "SAR",
        };
        // Only GrandAmount feeds the amount in words: its 310.5 gives "Three Hundred Ten Riyals
        // and Fifty Halalas", while the 1,150.50 in GrandValue is only display text.
        var doc = InvoiceDocument.FromLegacy(header, [new A4InvoiceLineDto { ItemName = "Rice" }], null, "  ", bilingual: false);

        Assert.Equal("INV-7", doc[InvoiceFieldCatalog.InvoiceNo]);
        // An unknown key reads as an empty string instead of throwing.
        Assert.Equal("", doc["NoSuchKey"]);
        Assert.Equal("Rice", doc.Lines.Single()[InvoiceFieldCatalog.LineItem]);
        Assert.Null(doc.QrPayload);
        // T2 has no English label, so it is left out; T1's amount is read back from its text.
        Assert.Equal(["T1", "Grand"], doc.Totals.Select(t => t.Key));
        // "SAR 1,000.00" must come back as exactly 1000 once the currency code and group separator
        // are removed.
        Assert.Equal(1000m, doc.Totals[0].Amount);
        Assert.Equal("Three Hundred Ten Riyals and Fifty Halalas Only", doc[InvoiceFieldCatalog.AmountInWordsEn]);
        Assert.EndsWith("فقط لا غير", doc[InvoiceFieldCatalog.AmountInWordsAr]);
    }

    /// <summary>
    /// Sales invoices and credit notes carry a QR payload and quotations and purchase invoices do
    /// not; the credit note demo has one line against three for the others.
    /// </summary>
    [Theory]
    [InlineData("SalesInvoice", true, 3)]
    [InlineData("CreditNote", true, 1)]
    [InlineData("Quotation", false, 3)]
    [InlineData("PurchaseInvoice", false, 3)]
    public void Demo_documents_take_the_document_type(string type, bool hasQr, int lines)
    {
        var doc = InvoiceDocument.DemoFor(type, bilingual: true);

        Assert.Equal(hasQr, doc.QrPayload is not null);
        Assert.Equal(lines, doc.Lines.Count);
        // The value under TitleEn is the English title that DocumentDesigns gives the type.
        Assert.Equal(DocumentDesigns.Title(type).En, doc["TitleEn"]);
    }

    [Fact]
    public void Demo_statement_prints_ledger_lines_to_the_closing_balance()
    {
        var doc = InvoiceDocument.DemoFor("CustomerStatement", bilingual: false, currency: "USD");

        Assert.Equal(4, doc.Lines.Count);
        // The grand total is the closing balance of 1360.5, and its words use the USD unit names.
        Assert.Equal(1360.5m, doc.Totals.Single(t => t.IsGrand).Amount);
        Assert.Null(doc.QrPayload);
        Assert.EndsWith("Dollars and Fifty Cents Only", doc[InvoiceFieldCatalog.AmountInWordsEn]);
    }

    [Fact]
    public void Field_labels_follow_the_document_and_fall_back_to_the_key()
    {
        var receipt = InvoiceDocument.FromLegacy(new A4InvoiceHeaderDto { NumberLabelEn = "Receipt No." }, [], null, null, true);
        var plain = InvoiceDocument.FromLegacy(new A4InvoiceHeaderDto(), [], null, null, true);

        // A number label set on the header overrides the catalog default; without one the default
        // pair is returned, and an unknown key comes back as itself in both languages.
        Assert.Equal("Receipt No.", InvoiceFieldCatalog.DefaultLabel(InvoiceFieldCatalog.InvoiceNo, receipt).En);
        Assert.Equal(("Invoice No.", "رقم الفاتورة"), InvoiceFieldCatalog.DefaultLabel(InvoiceFieldCatalog.InvoiceNo, plain));
        Assert.Equal(("Reference", "المرجع"), InvoiceFieldCatalog.DefaultLabel(InvoiceFieldCatalog.Reference, plain));
        Assert.Equal(("Custom", "Custom"), InvoiceFieldCatalog.DefaultLabel("Custom", plain));
    }
}
