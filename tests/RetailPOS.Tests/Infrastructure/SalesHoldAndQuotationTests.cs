/*
 * Builds the Infrastructure services on a fresh SQLite file in a temp folder, seeds it, and
 * creates a taxed product with opening stock before each test. In runs every call in a new DI
 * scope and disposes of it after the await, so each step gets fresh scoped services, as separate
 * calls from the sales screen would. The first test holds a sale, lists it and resumes it, then
 * completes it with a payment equal to the taxed total. The second creates a quotation, sells its
 * lines and marks it as converted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Tests.Infrastructure;

/// <summary>The hold and quotation jobs of the sales screen, sent as its view model sends them.</summary>

public sealed class SalesHoldAndQuotationTests : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "pos-si-" + Guid.NewGuid().ToString("N"));
    private ServiceProvider _services = null!;
    /// <summary>
    /// Ids and the tax percentage are captured in InitializeAsync and shared by every job.
    /// </summary>
    private int _userId, _warehouseId, _terminalId, _unitId, _taxRateId, _taxPct, _productId;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        _services = new ServiceCollection().AddLogging()
            .AddRetailPosInfrastructure($"Data Source={Path.Combine(_folder, "pos.db")}", DatabaseProvider.Sqlite)
            .BuildServiceProvider();
        // The setup scope is disposed when InitializeAsync returns, and later work goes through
        // In.
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
        await DbSeeder.SeedAsync(db);
        _userId = (await db.Users.FirstAsync()).Id;
        _warehouseId = (await db.Warehouses.FirstAsync()).Id;
        _terminalId = (await db.Terminals.FirstAsync()).Id;
        _unitId = (await db.Units.FirstAsync()).Id;
        // The highest rate is used so that the lines carry tax, and the int cast keeps only the
        // whole part of the percentage.
        var tax = await db.TaxRates.OrderByDescending(t => t.Rate).FirstAsync();
        (_taxRateId, _taxPct) = (tax.Id, (int)tax.Rate);
        var categoryId = await scope.ServiceProvider.GetRequiredService<ICategoryService>()
            .CreateAsync(new UpsertCategoryDto("", "Grocery", null, null, null, null, 1, true));
        // The product sells at 4, and its opening stock is posted to the books.
        _productId = await scope.ServiceProvider.GetRequiredService<IProductService>().CreateAsync(
            new UpsertProductDto("", null, "Rice 1kg", categoryId, null, _unitId, _unitId, _unitId, 2.5m, 4m, 0m,
                _taxRateId, false, 0, 0, null, true, 10m, _warehouseId, PostOpeningStockToBooks: true), _userId);
    }
    public Task DisposeAsync() { _services.Dispose(); Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); return Task.CompletedTask; }
    /// <summary>
    /// The scope lasts only until the job's task completes.
    /// </summary>
    private async Task<T> In<T>(Func<IServiceProvider, Task<T>> job) { using var scope = _services.CreateScope(); return await job(scope.ServiceProvider); }

    /// <summary>
    /// The first customer stands as the walk-in customer for both tests.
    /// </summary>
    private Task<int> WalkInAsync() => In(s => s.GetRequiredService<RetailPosDbContext>().Customers.Select(c => c.Id).FirstAsync());
    private Task<int> OpenShiftAsync() => In(s => s.GetRequiredService<IShiftService>().OpenShiftAsync(new OpenShiftRequest(_terminalId, _userId, 5000m)));

    [Fact]
    public async Task Held_sale_is_resumed_and_completed()
    {
        var walkIn = await WalkInAsync();
        var shift = await OpenShiftAsync();
        // as HoldSaleCoreAsync sends it
        var held = await In(s => s.GetRequiredService<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            CustomerId: walkIn, WarehouseId: _warehouseId, ShiftSessionId: shift, SalesPersonUserId: _userId, PriceType: "Retail Price",
            DiscountAmount: 0m, PaymentMode: "Cash", AmountPaid: 0m, Notes: null,
            Lines: [new SalesInvoiceLineInputDto(_productId, null, 2, _unitId, 4m, 0, _taxPct, false, 0, null, null, 0)],
            HoldInsteadOfComplete: true)));
        // The held invoice shows up among the held orders.
        var list = await In(s => s.GetRequiredService<ISalesService>().GetHeldOrdersAsync());
        Assert.Contains(list, h => h.Id == held.Id);
        // Resuming returns the held invoice with its one line.
        var resumed = await In(s => s.GetRequiredService<ISalesService>().ResumeHeldOrderAsync(held.Id));
        Assert.Single(resumed.Lines);
        // as CompleteSaleCoreAsync sends it
        var net = 2 * 4m * (1 + _taxPct / 100m);
        var sale = await In(s => s.GetRequiredService<ISalesService>().CompleteHeldOrderAsync(held.Id, new CreateSalesInvoiceDto(
            walkIn, _warehouseId, shift, _userId, PriceType: "Retail Price", DiscountAmount: 0m, PaymentMode: "Cash", AmountPaid: net, Notes: null,
            Lines: [new SalesInvoiceLineInputDto(_productId, null, 2, _unitId, 4m, 0, _taxPct)], IsB2B: null, PaymentParts: null, MoneyAccountId: null)));
        Assert.Equal(net, sale.NetTotal);
        // Completing the sale takes it off the held list, which then ends empty.
        Assert.Empty(await In(s => s.GetRequiredService<ISalesService>().GetHeldOrdersAsync()));
    }

    [Fact]
    public async Task Quotation_converted_to_a_sale_is_closed()
    {
        var walkIn = await WalkInAsync();
        var shift = await OpenShiftAsync();
        // The quotation stays valid for 15 days from today.
        var q = await In(s => s.GetRequiredService<IQuotationService>().CreateAsync(new SaveQuotationDto(walkIn, _warehouseId, DateTime.Today.AddDays(15), null, 0m, false, 2, null,
            [new QuotationLineInputDto(_productId, _unitId, 3, 4m, 0, _taxPct)])));
        var full = await In(s => s.GetRequiredService<IQuotationService>().GetByIdAsync(q.Id));
        Assert.Equal("Open", full.Status);
        // The sale copies the quotation's lines field by field.
        var sale2 = await In(s => s.GetRequiredService<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            walkIn, _warehouseId, shift, _userId, "Retail Price", 0m, "Cash", 100m, null,
            full.Lines.Select(l => new SalesInvoiceLineInputDto(l.ProductId, null, l.Qty, l.UnitId, l.UnitPrice, l.DiscountPct, l.TaxPct)).ToList())));
        // In needs a result, so the job returns 0.
        await In(async s => { await s.GetRequiredService<IQuotationService>().MarkConvertedAsync(q.Id, sale2.Id); return 0; });
        var after = await In(s => s.GetRequiredService<IQuotationService>().GetByIdAsync(q.Id));
        Assert.NotEqual("Open", after.Status);
        // The quotation now points to the sale it became.
        Assert.Equal(sale2.Id, after.SalesInvoiceId);
    }
}
