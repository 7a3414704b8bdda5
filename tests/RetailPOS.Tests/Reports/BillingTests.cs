/*
 * Runs customer bills end to end: a sale on account is made through the application services, then
 * the billing service lists run candidates, builds a bill, renders it to PDF, issues it and
 * carries the amount owed into the next period. Each test gets a fresh SQLite file in a unique
 * temp folder, created and seeded in InitializeAsync and deleted in DisposeAsync, while the fleet
 * test uses its own fuel host. Expected totals are derived from the highest seeded tax rate, so
 * they follow whatever rate the seeder stores.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure;
using RetailPOS.Infrastructure.Persistence;
using UglyToad.PdfPig;

namespace RetailPOS.Tests.Reports;

/// <summary>
/// A customer bill run through the IBillingService that AddRetailPosInfrastructure registers, on a
/// SQLite file seeded by DbSeeder as the client does.
/// </summary>
public sealed class BillingTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the GUID gives every test its own folder and
    /// database file.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "pos-billing-" + Guid.NewGuid().ToString("N"));
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        _services = new ServiceCollection()
            .AddLogging()
            .AddRetailPosInfrastructure($"Data Source={Path.Combine(_folder, "pos.db")}", DatabaseProvider.Sqlite)
            .BuildServiceProvider();
        // The DbContext is scoped, so seeding runs in its own scope, which is disposed before any
        // test opens another one.
        using var scope = _services.CreateScope();
        await DbSeeder.SeedAsync(scope.ServiceProvider.GetRequiredService<RetailPosDbContext>());
    }

    public Task DisposeAsync()
    {
        _services.Dispose();
        // Pooled SQLite connections can keep the file open; clearing them lets the folder be
        // deleted, and an IOException leaves the temp files behind instead of failing the run.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    [Fact]
    public async Task BillRunForACreditCustomerPrintsTheCustomerAndTheTotal()
    {
        using var scope = _services.CreateScope();
        var (customerId, total) = await SellOnAccountAsync(scope.ServiceProvider);

        var billing = scope.ServiceProvider.GetRequiredService<IBillingService>();
        // The seeded data can hold other customers, so only this customer's candidate is picked
        // out, and it must appear exactly once.
        var candidate = Assert.Single(await billing.GetRunCandidatesAsync(DateTime.Today.AddDays(-1), DateTime.Today, false, null),
            c => c.CustomerId == customerId);
        // BuildAsync only assembles the bill here; nothing is issued in this test.
        var bill = await billing.BuildAsync(Request(candidate.CustomerId, DateTime.Today.AddDays(-1), DateTime.Today));

        // Nothing was paid at the sale, so the whole gross is due; at a 15% rate that is 3 × 4.00
        // × 1.15 = 13.80.
        Assert.Equal(total, bill.Summary.AmountDue);
        using var pdf = PdfDocument.Open(billing.RenderPdf(bill));
        var text = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        Assert.Contains("Al Noor Trading", text);
        // The expected text uses invariant-culture N2 formatting, so a total of 13.8 is searched
        // for as "13.80".
        Assert.Contains(total.ToString("N2", System.Globalization.CultureInfo.InvariantCulture), text);
    }

    [Fact]
    public async Task AnIssuedPeriodIsNotBilledTwiceAndTheNextBillOpensWithWhatIsOwed()
    {
        using var scope = _services.CreateScope();
        var (customerId, total) = await SellOnAccountAsync(scope.ServiceProvider);
        var billing = scope.ServiceProvider.GetRequiredService<IBillingService>();
        var request = Request(customerId, DateTime.Today.AddDays(-1), DateTime.Today);

        // Issuing records a bill for this period, so the identical request then overlaps it and
        // must be refused.
        await billing.IssueAsync(request, false);

        await Assert.ThrowsAsync<BillOverlapException>(() => billing.IssueAsync(request, false));
        // The next period starts the day after the issued one, and its opening balance is the
        // unpaid total of that bill.
        var next = await billing.BuildAsync(Request(customerId, DateTime.Today.AddDays(1), DateTime.Today.AddDays(30)));
        Assert.Equal(total, next.Summary.OpeningBalance);
    }

    [Fact]
    public async Task AFleetThatFilledTwiceWithOneFuelInAShiftGetsItsBill()
    {
        await using var h = await RetailPOS.Tests.Fuel.FuelHost.StartAsync();
        var petrol = await h.AddFuelAsync("Petrol", 280m, 250m);
        await h.AddForecourtAsync(petrol, 1000m);
        var fuel = h.Get<IFuelStationService>();
        // The price takes effect from yesterday, so both of today's slips fall under it.
        await fuel.SetFuelPriceAsync(new SetFuelPriceDto(petrol.Id, 280m, DateTime.Now.AddDays(-1)));
        await h.StockStationAsync(petrol, 5000m);
        // A limit of 1,000,000 leaves ample room for the 70 × 280 = 19,600 sold on credit below.
        var fleet = new Customer { Code = "C-FL", Name = "Fleet Co", CreditLimit = 1000000m };
        h.Db.Customers.Add(fleet);
        await h.Db.SaveChangesAsync();
        var vehicleId = await fuel.CreateCreditVehicleAsync(new CreateCreditVehicleDto(fleet.Id, "LEA-101", "Truck", true));
        var shift = await h.OpenShiftAsync();
        await fuel.StartFuelShiftAsync(shift);
        // Two slips of petrol in one shift: the settlement bills them as two lines of one product.
        await fuel.RecordNozzleCreditSaleAsync(new CreateNozzleCreditSaleDto(shift, petrol.Id, vehicleId, 40m, 280m, h.UserId, DateTime.Today));
        await fuel.RecordNozzleCreditSaleAsync(new CreateNozzleCreditSaleDto(shift, petrol.Id, vehicleId, 30m, 280m, h.UserId, DateTime.Today));
        var reading = Assert.Single(await fuel.GetFuelShiftReadingsAsync(shift));
        await fuel.SaveClosingReadingAsync(reading.Id, new SaveClosingReadingDto(1100m, null));
        await fuel.SettleFuelShiftAsync(shift, h.UserId, "Cash");

        var bill = await h.Get<IBillingService>().BuildAsync(Request(fleet.Id, DateTime.Today.AddDays(-1), DateTime.Today));

        // The two slips of 40 and 30 make 70 litres at 280, so 19,600 is due.
        Assert.Equal(70m * 280m, bill.Summary.AmountDue);
    }

    /// <summary>
    /// Every request is for a single customer, with a default BillingDefinition and a shop in SAR;
    /// only the customer and the dates vary.
    /// </summary>
    private static BillRequestDto Request(int customerId, DateTime from, DateTime to) => new(
        new BillPartyDto(BillScope.Customer, customerId, null), from, to,
        new BillingDefinition(), new BillShopDto("Corner Shop", null, null, null, null, null, null, null, "", "SAR", null),
        "Retail");

    /// <summary>A new credit customer who bought three on account at 4.00 plus tax, nothing paid at the sale.</summary>
    private static async Task<(int CustomerId, decimal Total)> SellOnAccountAsync(IServiceProvider s)
    {
        var db = s.GetRequiredService<RetailPosDbContext>();
        var userId = (await db.Users.FirstAsync()).Id;
        var warehouseId = (await db.Warehouses.FirstAsync()).Id;
        var terminalId = (await db.Terminals.FirstAsync()).Id;
        var unitId = (await db.Units.FirstAsync()).Id;
        // Taking the highest rate means the sale is taxed whenever any seeded rate is above zero.
        var tax = await db.TaxRates.OrderByDescending(t => t.Rate).FirstAsync();

        // Created through the customer service with a 10,000 credit limit.
        var customerId = await s.GetRequiredService<ICustomerService>().CreateAsync(new UpsertCustomerDto(
            "", "Al Noor Trading", "Credit", null, "0500000000", null, null, null, null, 10000m, 0m, 0m, false, true));
        var categoryId = await s.GetRequiredService<ICategoryService>()
            .CreateAsync(new UpsertCategoryDto("", "Grocery", null, null, null, null, 1, true));
        var productId = await s.GetRequiredService<IProductService>().CreateAsync(
            new UpsertProductDto("", null, "Rice 1kg", categoryId, null, unitId, unitId, unitId, 2.5m, 4m, 0m,
                tax.Id, false, 0, 0, null, true, 10m, warehouseId), userId);
        var shift = await s.GetRequiredService<IShiftService>().OpenShiftAsync(new OpenShiftRequest(terminalId, userId, 0m));
        // The sale is on "Credit" with nothing paid, so its full gross stays owed.
        await s.GetRequiredService<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            customerId, warehouseId, shift, userId, "Retail", 0m, "Credit", 0m, null,
            [new SalesInvoiceLineInputDto(productId, null, 3, unitId, 4m, 0, (int)tax.Rate)]));
        // The rate is cut to an integer exactly as on the sale line, so the expected total matches
        // what was charged; a rate of 15 gives 13.80.
        return (customerId, 3 * 4m * (1 + (int)tax.Rate / 100m));
    }
}
