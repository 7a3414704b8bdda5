/*
 * Builds a real service provider with AddRetailPosInfrastructure on a SQLite file in a new temp
 * folder and seeds it with DbSeeder. xUnit creates a new class instance for each test, so every
 * test gets its own database. Every step runs through In, which opens a fresh DI scope, so each
 * call gets its own DbContext and sees only what earlier steps saved. Tests first read seeded ids,
 * then drive the services and check dashboards, VAT totals, statements, a printed PDF and library
 * reports. DisposeAsync disposes the provider, releases SQLite's pooled connections and deletes
 * the folder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure;
using RetailPOS.Infrastructure.Persistence;
using UglyToad.PdfPig;

namespace RetailPOS.Tests.Reports;

/// <summary>
/// The report jobs through the services AddRetailPosInfrastructure registers, on a SQLite file
/// seeded by DbSeeder as the client does.
/// </summary>
public sealed class ReportJobsTests : IAsyncLifetime
{
    /// <summary>
    /// A GUID in the folder name keeps each test's database file apart.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "pos-reports-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before the test body.
    /// </summary>
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        _services = new ServiceCollection()
            .AddLogging()
            .AddRetailPosInfrastructure($"Data Source={Path.Combine(_folder, "pos.db")}", DatabaseProvider.Sqlite)
            .BuildServiceProvider();
        // Seeding runs in its own scope and finishes before any test step opens another one.
        using var scope = _services.CreateScope();
        await DbSeeder.SeedAsync(scope.ServiceProvider.GetRequiredService<RetailPosDbContext>());
    }

    public Task DisposeAsync()
    {
        _services.Dispose();
        // Pooled connections can keep the database file open, and without clearing them the folder
        // delete could fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Only IOException is swallowed, so a folder that is still locked does not fail the test;
        // any other exception still surfaces.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A new scope per call means no tracked entities carry over, so later steps read from the
    /// database itself.
    /// </summary>
    private async Task<T> In<T>(Func<IServiceProvider, Task<T>> job)
    {
        using var scope = _services.CreateScope();
        return await job(scope.ServiceProvider);
    }

    /// <summary>
    /// Words on a page are joined by spaces and pages by newlines, so assertions match on words
    /// regardless of the PDF's layout.
    /// </summary>
    private static string PdfText(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return string.Join("\n", document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
    }

    [Fact]
    public async Task SaleReachesTheSalesDashboardTheVatSummaryAndSalesByCategory()
    {
        // All seeded ids are read in one scope. The tax rate is cut to an integer percent to match
        // what the sale line sends.
        var (userId, warehouseId, terminalId, unitId, taxRateId, taxPct, walkIn) = await In(async s =>
        {
            var db = s.GetRequiredService<RetailPosDbContext>();
            var tax = await db.TaxRates.OrderByDescending(t => t.Rate).FirstAsync();
            return ((await db.Users.FirstAsync()).Id, (await db.Warehouses.FirstAsync()).Id, (await db.Terminals.FirstAsync()).Id,
                (await db.Units.FirstAsync()).Id, tax.Id, (int)tax.Rate, await db.Customers.Select(c => c.Id).FirstAsync());
        });
        var categoryId = await In(s => s.GetRequiredService<ICategoryService>()
            .CreateAsync(new UpsertCategoryDto("", "Grocery", null, null, null, null, 1, true)));
        var productId = await In(s => s.GetRequiredService<IProductService>().CreateAsync(
            new UpsertProductDto("", null, "Rice 1kg", categoryId, null, unitId, unitId, unitId, 2.5m, 4m, 0m,
                taxRateId, false, 0, 0, null, true, 10m, warehouseId), userId));
        var shift = await In(s => s.GetRequiredService<IShiftService>().OpenShiftAsync(new OpenShiftRequest(terminalId, userId, 0m)));
        // The cash tendered equals the sale's gross; at 15%, 2 × 4 × 1.15 = 9.20.
        var net = 2 * 4m * (1 + taxPct / 100m);
        await In(s => s.GetRequiredService<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            walkIn, warehouseId, shift, userId, "Retail", 0m, "Cash", net, null,
            [new SalesInvoiceLineInputDto(productId, null, 2, unitId, 4m, 0, taxPct)])));

        var dashboard = await In(s => s.GetRequiredService<IReportService>().GetDashboardAsync(DateTime.Today, DateTime.Today));
        Assert.Equal(1, dashboard.SalesSummary.InvoiceCount);
        Assert.Equal(net, dashboard.SalesSummary.TotalSales);
        // Two units sold of the one product.
        Assert.Equal(2m, Assert.Single(dashboard.TopProducts).QtySold);

        var vat = await In(s => s.GetRequiredService<IVatReportService>().GetVatSummaryAsync(DateTime.Today, DateTime.Today));
        // The taxable amount is 2 × 4 = 8, before tax.
        Assert.Equal(8m, vat.TotalOutputTaxableAmount);
        // The VAT is whatever the net holds above the taxable 8.
        Assert.Equal(net - 8m, vat.TotalOutputVat);

        var byCategory = await In(s => s.GetRequiredService<IReportLibraryService>().RunAsync("sales-by-category",
            new ReportParametersDto { FromDate = DateTime.Today, ToDate = DateTime.Today }));
        // Category, products, qty, sales (ex VAT), share, cost, profit, margin.
        var row = Assert.Single(byCategory.Rows);
        // Sales 8 against cost 2 × 2.5 = 5 gives a profit of 3 and a margin of 3 / 8 = 37.5%. The
        // share is 100 because it is the only category sold.
        Assert.Equal(new object?[] { "Grocery", 1, 2m, 8m, 100m, 5m, 3m, 37.5m }, row);
    }

    [Fact]
    public async Task CustomerStatementCarriesEarlierPaymentsIntoItsOpeningBalanceAndPrints()
    {
        var id = await In(s => s.GetRequiredService<ICustomerService>().CreateAsync(new UpsertCustomerDto(
            "", "Noor Traders", "Regular", null, null, null, null, null, null, 0m, 100m, 0m, false, true)));
        // This payment falls three days back, before the statement's first day.
        await In(s => s.GetRequiredService<ICustomerService>().RecordPaymentAsync(id, 40m, "Cash", "r-1", DateTime.Today.AddDays(-3)));
        await In(s => s.GetRequiredService<ICustomerService>().RecordPaymentAsync(id, 25m, "Cash", "r-2", DateTime.Today));

        var statement = await In(s => s.GetRequiredService<IStatementService>()
            .GetCustomerStatementAsync(id, DateTime.Today.AddDays(-1), DateTime.Today));

        // The 100 set on the customer minus the 40 paid before the period gives 60.
        Assert.Equal(60m, statement.OpeningBalance);
        Assert.Equal(25m, Assert.Single(statement.Payments).Amount);
        // 60 − 25 = 35.
        Assert.Equal(35m, statement.ClosingBalance);

        var pdf = await In(s => s.GetRequiredService<IStatementService>()
            .GenerateStatementPdfAsync(id, DateTime.Today.AddDays(-1), DateTime.Today));
        var text = PdfText(pdf);
        Assert.Contains("Noor Traders", text);
        // The PDF prints the closing balance with the Rs. prefix and two decimals.
        Assert.Contains("Rs. 35.00", text);
    }

    [Fact]
    public async Task CustomerStatementClosesOnTheBalanceTheNextStatementOpensWith()
    {
        var (userId, warehouseId, terminalId, unitId, taxRateId) = await In(async s =>
        {
            var db = s.GetRequiredService<RetailPosDbContext>();
            return ((await db.Users.FirstAsync()).Id, (await db.Warehouses.FirstAsync()).Id, (await db.Terminals.FirstAsync()).Id,
                (await db.Units.FirstAsync()).Id, (await db.TaxRates.FirstAsync(t => t.Rate == 0)).Id);
        });
        var id = await In(s => s.GetRequiredService<ICustomerService>().CreateAsync(new UpsertCustomerDto(
            "", "Noor Traders", "Regular", null, null, null, null, null, null, 0m, 0m, 0m, false, true)));
        var categoryId = await In(s => s.GetRequiredService<ICategoryService>()
            .CreateAsync(new UpsertCategoryDto("", "Grocery", null, null, null, null, 1, true)));
        var productId = await In(s => s.GetRequiredService<IProductService>().CreateAsync(
            new UpsertProductDto("", null, "Rice 1kg", categoryId, null, unitId, unitId, unitId, 2.5m, 4m, 0m,
                taxRateId, false, 0, 0, null, true, 10m, warehouseId), userId));
        var shift = await In(s => s.GetRequiredService<IShiftService>().OpenShiftAsync(new OpenShiftRequest(terminalId, userId, 0m)));
        // A credit sale of 8.00 with 3.00 paid at the counter.
        await In(s => s.GetRequiredService<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            id, warehouseId, shift, userId, "Retail", 0m, "Credit", 3m, null,
            [new SalesInvoiceLineInputDto(productId, null, 2, unitId, 4m, 0, 0)])));

        var today = await In(s => s.GetRequiredService<IStatementService>().GetCustomerStatementAsync(id, DateTime.Today, DateTime.Today));
        var next = await In(s => s.GetRequiredService<IStatementService>()
            .GetCustomerStatementAsync(id, DateTime.Today.AddDays(1), DateTime.Today.AddDays(1)));

        // 8 − 3 = 5 owed at the end of today.
        Assert.Equal(5m, today.ClosingBalance);
        // Tomorrow has no activity, so its opening must equal today's closing.
        Assert.Equal(today.ClosingBalance, next.OpeningBalance);
    }

    [Fact]
    public async Task StockReportsByTypeAndByReasonKeepToTheChosenProduct()
    {
        var (userId, warehouseId, unitId, taxRateId) = await In(async s =>
        {
            var db = s.GetRequiredService<RetailPosDbContext>();
            return ((await db.Users.FirstAsync()).Id, (await db.Warehouses.FirstAsync()).Id,
                (await db.Units.FirstAsync()).Id, (await db.TaxRates.FirstAsync()).Id);
        });
        var categoryId = await In(s => s.GetRequiredService<ICategoryService>()
            .CreateAsync(new UpsertCategoryDto("", "Grocery", null, null, null, null, 1, true)));
        // Rice and sugar, ten of each on hand, then two of each found.
        var ids = new List<int>();
        foreach (var name in new[] { "Rice 1kg", "Sugar 1kg" })
            ids.Add(await In(s => s.GetRequiredService<IProductService>().CreateAsync(
                new UpsertProductDto("", null, name, categoryId, null, unitId, unitId, unitId, 2.5m, 4m, 0m,
                    taxRateId, false, 0, 0, null, true, 10m, warehouseId), userId)));
        // Two of each product added at 2.50, so each line is worth 5.
        await In(s => s.GetRequiredService<IStockAdjustmentService>().CreateAsync(new CreateStockAdjustmentDto(
            warehouseId, "Increase", "Found", null, ids.Select(id => new StockAdjustmentLineInputDto(id, 2, 2.5m, "Found")).ToList())));
        // The filter is on rice only, so the figures below must not include sugar's matching
        // adjustment.
        var rice = new ReportParametersDto { FromDate = DateTime.Today, ToDate = DateTime.Today, ProductId = ids[0] };

        // Type, count, qty in, qty out, value.
        var byType = await In(s => s.GetRequiredService<IReportLibraryService>().RunAsync("stock.movement-by-type", rice));
        // Other movement types may also appear for the product, so only the StockAdjustment row is
        // picked out. Counting sugar too would give a count of 2 and a value of 10.
        Assert.Equal(new object?[] { "StockAdjustment", 1, 2m, 0m, 5m }, byType.Rows.Single(r => "StockAdjustment".Equals(r[0])));
        // Reason, count, increase, decrease, net.
        var byReason = await In(s => s.GetRequiredService<IReportLibraryService>().RunAsync("stock.adjustments-by-reason", rice));
        // The only reason used is Found, and the filter keeps it to the rice line's 5.
        Assert.Equal(new object?[] { "Found", 1, 5m, 0m, 5m }, Assert.Single(byReason.Rows));
    }
}
