/*
 * Checks the report design models through their public surface: JSON round trips and rejected
 * input for invoice and thermal designs, sample factories that must hand out independent objects,
 * and the changes DocumentDesigns makes for each document type. Every test builds its designs in
 * memory, so no state is shared between them.
 */
using System.Text.Json;
using RetailPOS.Reporting.Designs;

namespace RetailPOS.Tests.Reporting;

public class DesignTests
{
    [Fact]
    public void Invoice_design_round_trips_through_json()
    {
        var design = InvoiceDesignSamples.All.Single(s => s.Key == "saudi-grid").Create();
        design.Page.Watermark = WatermarkMode.Copy;
        design.Totals.SecondCurrencyCode = "USD";
        design.Totals.SecondCurrencyRate = 0.2667;

        var json = design.ToJson();
        var back = InvoiceDesign.FromJson(json);

        // The key is written in camelCase and the enum by name, with the space after the colon
        // that indented JSON output produces.
        Assert.Contains("\"watermark\": \"Copy\"", json);
        // Designs are compared by serializing them again, so any property lost or changed on the
        // way back makes the two strings differ.
        Assert.Equal(json, back.ToJson());
        Assert.Equal("USD", back.Totals.SecondCurrencyCode);
        // A literal JSON null is refused with InvalidDataException instead of producing a null
        // design.
        Assert.Throws<InvalidDataException>(() => InvoiceDesign.FromJson("null"));
        // The JSON is otherwise valid, so only the unknown WatermarkMode name "Stamp" can make it
        // fail.
        Assert.ThrowsAny<JsonException>(() => InvoiceDesign.FromJson("{\"page\":{\"watermark\":\"Stamp\"}}"));
    }

    [Fact]
    public void Thermal_design_keeps_defaults_for_missing_keys_and_rounds_paper_to_stock()
    {
        // Only two keys are given, so every other property must keep its default value.
        var loaded = ThermalDesign.FromJson("{\"paperWidthMm\":72,\"itemsOrder\":\"ByCategory\"}");

        Assert.Equal(ThermalItemsStyle.SingleLine, loaded.ItemsStyle);
        Assert.Equal(ThermalItemsOrder.ByCategory, loaded.ItemsOrder);
        // A stored 72 mm is reported as 80 mm, yet a round trip keeps 72; a stored 69 mm is
        // reported as 58 mm.
        Assert.Equal(80, loaded.EffectivePaperWidthMm);
        Assert.Equal(72, ThermalDesign.FromJson(loaded.ToJson()).PaperWidthMm);
        Assert.Equal(58, new ThermalDesign { PaperWidthMm = 69 }.EffectivePaperWidthMm);
        // The first entry in Samples is the standard design.
        Assert.Equal(ThermalDesign.Standard().Name, ThermalDesign.Samples[0].Name);
    }

    [Fact]
    public void Samples_build_fresh_designs_each_time()
    {
        Assert.Equal(InvoiceDesignSamples.All.Count, InvoiceDesignSamples.All.Select(s => s.Key).Distinct().Count());
        foreach (var sample in InvoiceDesignSamples.All)
        {
            var first = sample.Create();
            // Clearing the first design's columns must not touch the next Create, which would fail
            // if samples shared one column list.
            first.Items.Columns.Clear();
            Assert.NotEmpty(sample.Create().Items.Columns);
        }
    }

    [Fact]
    public void Adapting_a_design_fits_it_to_the_document_type()
    {
        var delivery = DocumentDesigns.StandardFor("DeliveryNote");
        // A delivery note drops every price, total and VAT column and the totals block, and gains
        // two signature boxes.
        Assert.DoesNotContain(delivery.Items.Columns, c => c.Key is "UnitPriceDisplay" or "TotalDisplay" or "VatDisplay");
        Assert.False(delivery.Totals.Show);
        Assert.False(delivery.Totals.ShowQr);
        Assert.Equal(2, delivery.Footer.Signatures.Count);

        // AdaptTo must add the original invoice number exactly once, even to a design that
        // StandardFor already built for a credit note.
        var credit = DocumentDesigns.AdaptTo(DocumentDesigns.StandardFor("CreditNote"), "CreditNote");
        Assert.Single(credit.Info.DocumentFields, f => f.Key == "OriginalInvoiceNo");
        Assert.Equal("Credit Note Details", credit.Info.DocumentHeadingEn);

        var statement = DocumentDesigns.StandardFor("SupplierStatement");
        Assert.Equal(["EntryDate", "Reference", "Description", "Debit", "Credit", "Balance"], statement.Items.Columns.Select(c => c.Key));
        Assert.Contains(statement.Info.PartyFields, f => f.Key == "PartyCode");
    }
}
