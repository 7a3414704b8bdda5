/*
 * Checks the account balances report of the report library after one cash sale. The sale is made
 * through the application services in its own scope, then a second scope runs the report, checks
 * that debit and credit totals agree and that 8.00 appears, and renders the result to PDF. Each
 * test uses a fresh seeded SQLite file in a unique temp folder, created in InitializeAsync and
 * deleted in DisposeAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Tests.Reports;

/// <summary>
/// A report of the report library run through the IReportLibraryService that
/// AddRetailPosInfrastructure registers, on a SQLite file seeded by DbSeeder, with a sale in it.
/// </summary>
public sealed class StudioTests : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "pos-library-" + Guid.NewGuid().ToString("N"));
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        _services = new ServiceCollection()
            .AddLogging()
            .AddRetailPosInfrastructure($"Data Source={Path.Combine(_folder, "pos.db")}", DatabaseProvider.Sqlite)
            .BuildServiceProvider();
        using var scope = _services.CreateScope();
        await DbSeeder.SeedAsync(scope.ServiceProvider.GetRequiredService<RetailPosDbContext>());
    }

    public Task DisposeAsync()
    {
        _services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    [Fact]
    public async Task AccountBalancesReportAfterASaleBalancesAndHoldsTheCash()
    {
        // The setup scope is disposed before the report runs, so the report reads the saved data
        // through a new DbContext.
        using (var scope = _services.CreateScope())
        {
            var s = scope.ServiceProvider;
            var db = s.GetRequiredService<RetailPosDbContext>();
            var userId = (await db.Users.FirstAsync()).Id;
            var warehouseId = (await db.Warehouses.FirstAsync()).Id;
            var unitId = (await db.Units.FirstAsync()).Id;
            // The lowest seeded rate is picked, and the line below passes a tax percent of 0 with
            // a paid amount of 8, which is 2 × 4.00.
            var taxRateId = (await db.TaxRates.OrderBy(t => t.Rate).FirstAsync()).Id;
            var categoryId = await s.GetRequiredService<ICategoryService>()
                .CreateAsync(new UpsertCategoryDto("", "Grocery", null, null, null, null, 1, true));
            var productId = await s.GetRequiredService<IProductService>().CreateAsync(
                new UpsertProductDto("", null, "Rice 1kg", categoryId, null, unitId, unitId, unitId, 2.5m, 4m, 0m,
                    taxRateId, false, 0, 0, null, true, 10m, warehouseId), userId);
            var shift = await s.GetRequiredService<IShiftService>()
                .OpenShiftAsync(new OpenShiftRequest((await db.Terminals.FirstAsync()).Id, userId, 0m));
            await s.GetRequiredService<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
                await db.Customers.Select(c => c.Id).FirstAsync(), warehouseId, shift, userId, "Retail", 0m, "Cash", 8m, null,
                [new SalesInvoiceLineInputDto(productId, null, 2, unitId, 4m, 0, 0)]));
        }

        using var run = _services.CreateScope();
        var library = run.ServiceProvider.GetRequiredService<IReportLibraryService>();
        // The report must be listed among the definitions before it is run by its id.
        Assert.Contains(library.GetDefinitions(), d => d.Id == "acc.balances");
        var result = await library.RunAsync("acc.balances", new ReportParametersDto { AsOfDate = DateTime.Today });

        // Debit and credit totals agree, and the till's account carries the 8.00 taken at the sale.
        Assert.Equal(result.Totals![3], result.Totals[4]);
        // Column 3 is cast to decimal, and at least one row must show the 8.00.
        Assert.Contains(result.Rows, r => (decimal)r[3]! == 8m);
        // Rendering with a default print request must return a non-empty byte array.
        Assert.NotEmpty(library.RenderPdf(result, new ReportPrintRequestDto()));
    }
}
