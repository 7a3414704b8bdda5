/*
 * Checks three application rules with fixed inputs. The first covers how product unit-feature
 * presets are built, normalised and switched off by business type. The second covers how a
 * migration preview tallies its rows by status, and the third how a bill is written as CSV,
 * including quoting a field that holds a comma.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;

namespace RetailPOS.Tests.Application;

public class ApplicationRulesTests
{
    [Fact]
    public void UnitFeaturesNormaliseAroundPacksAndStayOffForFuelAndClinic()
    {
        var grocery = ProductUnitFeatureRules.Preset(ProductUnitFeatureRules.PresetGrocery);
        // With Packs turned off, normalising the wholesale preset clears the pack-dependent
        // switches asserted below (unit prices, mixed quantity, break pack, purchase schemes),
        // while sale schemes and the preset name stay.
        var packsOff = ProductUnitFeatureRules.Normalize(
            ProductUnitFeatureRules.Preset(ProductUnitFeatureRules.PresetWholesale) with { Packs = false });

        Assert.True(grocery.Weighed && grocery.MixedQty && !grocery.BreakPack);
        Assert.False(packsOff.UnitPrices || packsOff.MixedQty || packsOff.BreakPack || packsOff.PurchaseSchemes);
        Assert.True(packsOff.SaleSchemes);
        Assert.Equal(ProductUnitFeatureRules.PresetWholesale, packsOff.Preset);
        // Even grocery settings, with weighing and mixed quantity on, come out as AllOff for the
        // "PetrolPump" type.
        Assert.Equal(ProductUnitFeatureRules.AllOff, ProductUnitFeatureRules.Effective(grocery, "PetrolPump"));
        Assert.Throws<InvalidOperationException>(() => ProductUnitFeatureRules.Preset("Type C"));
    }

    [Fact]
    public void MigrationPreviewCountsEachStatusOnce()
    {
        MigrationPreviewRowDto Row(int n, MigrationRowStatus s) => new(n, s, "Create", "K" + n, "", "");
        var preview = new MigrationPreviewDto("Products", [], [], [
            Row(1, MigrationRowStatus.Ready), Row(2, MigrationRowStatus.Ready), Row(3, MigrationRowStatus.Warning),
            Row(4, MigrationRowStatus.Skip), Row(5, MigrationRowStatus.Error)]);

        // Five rows, two Ready and one each of Warning, Skip and Error, give (2, 1, 1, 1).
        Assert.Equal((2, 1, 1, 1), (preview.ReadyCount, preview.WarningCount, preview.SkipCount, preview.ErrorCount));
    }

    [Fact]
    public void BillCsvLabelsTotalsButNotItemsAndQuotesCommas()
    {
        var bill = new BillDocumentDto { Title = "Bill", BillNo = "B-1", BilledTo = "Ali, Sons" };
        bill.Sections.Add(new BillSectionDto
        {
            Title = "Items",
            Columns = [new("item", "Item", null, BillColumnKind.Text, 1, false), new("amt", "Amount", null, BillColumnKind.Money, 1, true)],
            Rows =
            [
                new BillRowDto { Type = BillRowType.Group, Label = "Tea" },
                new BillRowDto { Type = BillRowType.Detail, Label = "ignored", Text = ["", ""], Numbers = [null, 12.5m] },
                new BillRowDto { Type = BillRowType.Total, Label = "Total", Text = ["", ""], Numbers = [null, 12.5m] },
            ],
        });

        var lines = BillingFiles.ToCsv(bill).Split(Environment.NewLine);

        Assert.Equal("Bill,B-1,\"Ali, Sons\"", lines[0]);
        // Entries 4 to 6 show the group row as its label alone, the detail row without its label,
        // so only ",12.5" follows the empty item cell, and the total row keeping "Total".
        Assert.Equal(["Tea", ",12.5", "Total,12.5"], lines[4..7]);
    }
}
