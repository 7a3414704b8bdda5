/*
 * Runs one sale through the report studio and the report library: InitializeAsync makes a cash
 * sale of two units at 4.00 plus the highest seeded tax rate on a fresh SQLite file for each test.
 * The studio tests build a StudioReportDefinition in code, run it and find result columns by key,
 * while the library test runs a catalogue report by id and reads its cells by position. Expected
 * amounts use the pre-tax 8.00 and the integer tax percent kept in _taxPct.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Tests.Reports;

/// <summary>
/// A report from the studio and one from the sales-tax catalogue after a sale, through the services
/// AddRetailPosInfrastructure registers, on a SQLite file seeded by DbSeeder.
/// </summary>
public sealed class ReportStudioTests : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "pos-studio-" + Guid.NewGuid().ToString("N"));
    private ServiceProvider _services = null!;
    /// <summary>
    /// The tax percent as an integer, truncated from the seeded rate, used both on the sale line
    /// and in the expected tax.
    /// </summary>
    private int _taxPct;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        _services = new ServiceCollection()
            .AddLogging()
            .AddRetailPosInfrastructure($"Data Source={Path.Combine(_folder, "pos.db")}", DatabaseProvider.Sqlite)
            .BuildServiceProvider();
        using var scope = _services.CreateScope();
        var s = scope.ServiceProvider;
        var db = s.GetRequiredService<RetailPosDbContext>();
        await DbSeeder.SeedAsync(db);

        // One cash sale of 2 x Rice at 4.00 plus the highest seeded VAT rate.
        var userId = (await db.Users.FirstAsync()).Id;
        var warehouseId = (await db.Warehouses.FirstAsync()).Id;
        var unitId = (await db.Units.FirstAsync()).Id;
        var tax = await db.TaxRates.OrderByDescending(t => t.Rate).FirstAsync();
        _taxPct = (int)tax.Rate;
        var categoryId = await s.GetRequiredService<ICategoryService>()
            .CreateAsync(new UpsertCategoryDto("", "Grocery", null, null, null, null, 1, true));
        var productId = await s.GetRequiredService<IProductService>().CreateAsync(
            new UpsertProductDto("", null, "Rice 1kg", categoryId, null, unitId, unitId, unitId, 2.5m, 4m, 0m,
                tax.Id, false, 0, 0, null, true, 10m, warehouseId), userId);
        var shift = await s.GetRequiredService<IShiftService>()
            .OpenShiftAsync(new OpenShiftRequest((await db.Terminals.FirstAsync()).Id, userId, 0m));
        // The paid amount equals the gross, so nothing stays owed; at 15% that is 2 × 4.00 × 1.15
        // = 9.20.
        await s.GetRequiredService<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            await db.Customers.Select(c => c.Id).FirstAsync(), warehouseId, shift, userId, "Retail", 0m, "Cash",
            2 * 4m * (1 + _taxPct / 100m), null, [new SalesInvoiceLineInputDto(productId, null, 2, unitId, 4m, 0, _taxPct)]));
    }

    public Task DisposeAsync()
    {
        _services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    [Fact]
    public async Task StudioReportOnSaleLinesShowsTheSoldProduct()
    {
        using var scope = _services.CreateScope();
        var studio = scope.ServiceProvider.GetRequiredService<IReportStudioService>();
        // Reads the sale-lines source for today only, asking for the product, quantity and sales
        // value.
        var definition = new StudioReportDefinition
        {
            SourceId = "sales.lines",
            Period = new StudioPeriod { Preset = StudioPeriodPreset.Today },
            Columns = [new StudioColumn { Field = "Product" }, new StudioColumn { Field = "Qty" }, new StudioColumn { Field = "Sales" }],
        };

        var result = await studio.RunAsync(definition, new StudioRunContextDto("en", true, null, null));

        // Result columns are located by key, so the asserts do not depend on column order.
        var product = result.Columns.ToList().FindIndex(c => c.Key == "Product");
        var qty = result.Columns.ToList().FindIndex(c => c.Key == "Qty");
        var sales = result.Columns.ToList().FindIndex(c => c.Key == "Sales");
        // Only detail rows are counted, so any total rows the result adds are ignored.
        var row = Assert.Single(result.Rows, r => r.Kind == StudioRowKind.Detail);
        Assert.Equal("Rice 1kg", row.Cells[product]);
        Assert.Equal(2m, row.Cells[qty]);
        // Sales is the pre-tax 2 × 4.00, not the gross paid.
        Assert.Equal(8m, row.Cells[sales]);
    }

    [Fact]
    public async Task SummaryCalculationAsPercentOfTotalWithoutItsTotalRowIsMeasured()
    {
        using var scope = _services.CreateScope();
        var studio = scope.ServiceProvider.GetRequiredService<IReportStudioService>();
        // Net is a summary-stage calculation equal to Sales, shown as a percent of the total with
        // its own total row turned off.
        var definition = new StudioReportDefinition
        {
            SourceId = "sales.lines",
            Period = new StudioPeriod { Preset = StudioPeriodPreset.Today },
            Calculations = [new StudioCalculation { Key = "Net", Expression = "[Sales]", Stage = StudioCalcStage.Summary }],
            Columns = [new StudioColumn { Field = "Product" }, new StudioColumn { Field = "Net", ShowAs = StudioShowAs.PercentOfTotal, Total = false }],
        };

        var result = await studio.RunAsync(definition, new StudioRunContextDto("en", true, null, null));

        var share = result.Columns.ToList().FindIndex(c => c.Key == "Net");
        // With only one product sold, its share of the total is 100.
        Assert.Equal(100m, Assert.Single(result.Rows, r => r.Kind == StudioRowKind.Detail).Cells[share]);
    }

    [Fact]
    public async Task OutputTaxByRateSplitsTheSaleIntoTaxableAndTax()
    {
        using var scope = _services.CreateScope();
        var library = scope.ServiceProvider.GetRequiredService<IReportLibraryService>();

        // The catalogue report is picked by its id and limited to today.
        var result = await library.RunAsync("tax.outputByRate", new ReportParametersDto { FromDate = DateTime.Today, ToDate = DateTime.Today });

        var row = Assert.Single(result.Rows);
        // Cells are read by position: the rate in column 0, the taxable 8.00 in column 2 and the
        // tax in column 3; at 15% the tax is 8 × 15 / 100 = 1.20.
        Assert.Equal((decimal)_taxPct, row[0]);
        Assert.Equal(8m, row[2]);
        Assert.Equal(8m * _taxPct / 100m, row[3]);
    }
}
