/*
 * Checks the trial balance, statement tree, profit and loss and balance sheet over a known set of
 * books: five units bought on credit at 2.50 and two sold for cash at 4.00 plus the highest seeded
 * tax. InitializeAsync creates the SQLite file in a unique temp folder, seeds it and records both
 * documents; every test then reads its reports through In, which opens a fresh scope for each
 * call. The expected figures in the asserts are derived from those quantities and prices.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Tests.Reports;

/// <summary>
/// The financial statements over a cash sale and a purchase on credit, through the services that
/// AddRetailPosInfrastructure registers, on a SQLite file seeded by DbSeeder as the client does.
/// </summary>
public sealed class FinancialReportTests : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "pos-financial-" + Guid.NewGuid().ToString("N"));
    private ServiceProvider _services = null!;
    /// <summary>
    /// The cash taken at the sale, kept so the cash account's debit can be compared with it.
    /// </summary>
    private decimal _net;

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
        var userId = (await db.Users.FirstAsync()).Id;
        var warehouseId = (await db.Warehouses.FirstAsync()).Id;
        var terminalId = (await db.Terminals.FirstAsync()).Id;
        var unitId = (await db.Units.FirstAsync()).Id;
        // The highest rate keeps tax in the sale whenever any seeded rate is above zero.
        var tax = await db.TaxRates.OrderByDescending(t => t.Rate).FirstAsync();
        var supplier = new Supplier { Code = "S-1", Name = "Wholesale Co" };
        db.Suppliers.Add(supplier);
        // Saving gives the supplier its Id, which the purchase invoice below needs.
        await db.SaveChangesAsync();

        var categoryId = await s.GetRequiredService<ICategoryService>()
            .CreateAsync(new UpsertCategoryDto("", "Grocery", null, null, null, null, 1, true));
        var productId = await s.GetRequiredService<IProductService>().CreateAsync(
            new UpsertProductDto("", null, "Rice 1kg", categoryId, null, unitId, unitId, unitId, 2.5m, 4m, 0m,
                tax.Id, false, 0, 0, null, true, 0m, warehouseId), userId);

        // Five bought on credit at 2.50, then two sold for cash at 4.00 plus tax.
        await s.GetRequiredService<IPurchaseInvoiceService>().CreateInvoiceAsync(new CreatePurchaseInvoiceDto(
            supplier.Id, warehouseId, "SUP-77", 0m, 0m, "", null, [new PurchaseInvoiceLineInputDto(productId, unitId, 5, 2.5m, 0, 0)]));
        var shift = await s.GetRequiredService<IShiftService>().OpenShiftAsync(new OpenShiftRequest(terminalId, userId, 0m));
        // The gross is paid in cash, with the rate cut to an integer as on the line; at 15% it is
        // 2 × 4.00 × 1.15 = 9.20.
        _net = 2 * 4m * (1 + (int)tax.Rate / 100m);
        await s.GetRequiredService<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            await db.Customers.Select(c => c.Id).FirstAsync(), warehouseId, shift, userId, "Retail", 0m, "Cash", _net, null,
            [new SalesInvoiceLineInputDto(productId, null, 2, unitId, 4m, 0, (int)tax.Rate)]));
    }

    public Task DisposeAsync()
    {
        _services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each call gets its own scope and report service, so no DbContext is shared between reports
    /// or with the setup.
    /// </summary>
    private async Task<T> In<T>(Func<IFinancialReportService, Task<T>> job)
    {
        using var scope = _services.CreateScope();
        return await job(scope.ServiceProvider.GetRequiredService<IFinancialReportService>());
    }

    [Fact]
    public async Task TrialBalanceBalancesAfterASaleAndAPurchase()
    {
        var tb = await In(r => r.GetTrialBalanceAsync(DateTime.Today));

        Assert.True(tb.IsBalanced);
        Assert.Equal(tb.TotalDebit, tb.TotalCredit);
        // 12.50 is the 5 × 2.50 purchase left unpaid, 8.00 is the two units sold before tax, and
        // account 1000 holds the full gross taken in cash.
        Assert.Equal(12.5m, Assert.Single(tb.Lines, l => l.AccountCode == "2000").Credit);
        Assert.Equal(8m, Assert.Single(tb.Lines, l => l.AccountCode == "4000").Credit);
        Assert.Equal(_net, Assert.Single(tb.Lines, l => l.AccountCode == "1000").Debit);

        // The statement tree of the same books balances too and ends in its total row.
        var tree = await In(r => r.GetStatementTreeAsync(StatementKind.TrialBalance, DateTime.Today, DateTime.Today));
        Assert.True(tree.IsBalanced);
        Assert.True(tree.Groups[^1].IsLine);
    }

    [Fact]
    public async Task ProfitAndLossShowsTheSaleAgainstTheCostOfWhatWasBought()
    {
        var pl = await In(r => r.GetProfitAndLossAsync(DateTime.Today, DateTime.Today));

        Assert.Equal(8m, pl.Revenue);
        // Cost of goods sold is 2 × 2.50 for the units sold, not the 12.50 bought; 8 − 5 gives a
        // gross profit of 3, and net profit equals it here.
        Assert.Equal(5m, pl.CostOfGoodsSold);
        Assert.Equal(3m, pl.GrossProfit);
        Assert.Equal(3m, pl.NetProfit);

        // The balance sheet carries that profit into equity and balances.
        var sheet = await In(r => r.GetBalanceSheetAsync(DateTime.Today));
        Assert.True(sheet.IsBalanced);
        // Retained earnings take the period's net profit of 3.00.
        Assert.Equal(3m, sheet.RetainedEarnings);
    }
}
