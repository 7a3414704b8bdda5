/*
 * Builds the Infrastructure services that the client uses on a fresh SQLite file, seeds it, and
 * gives fuel tests one place to add the products, tanks, stock, tanker trips and shifts they need.
 * StartAsync is the only way in: it creates the folder, seeds through a short-lived scope, then
 * caches the first user, terminal, main warehouse and unit ids that the helpers rely on. Every
 * service and the Db property come from a single scope that the constructor opens and that lasts
 * until DisposeAsync, so helpers and tests resolve within that one scope. DisposeAsync closes that
 * scope, then the root provider, releases pooled SQLite connections and removes the folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Tests.Fuel;

/// <summary>
/// The Infrastructure services as the client builds them: AddRetailPosInfrastructure on a SQLite
/// file in a temp folder, seeded by DbSeeder, with the seeded owner, terminal and main warehouse.
/// </summary>
internal sealed class FuelHost : IAsyncDisposable
{
    private readonly string _dir;
    private readonly ServiceProvider _root;
    private readonly AsyncServiceScope _scope;

    private FuelHost(string dir, ServiceProvider root)
    {
        _dir = dir;
        _root = root;
        // Opened once and kept for the host's whole life, and disposed first in DisposeAsync.
        _scope = root.CreateAsyncScope();
    }

    public int UserId { get; private set; }
    public int TerminalId { get; private set; }
    public int WarehouseId { get; private set; }
    public int UnitId { get; private set; }

    public RetailPosDbContext Db => Get<RetailPosDbContext>();
    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    public static async Task<FuelHost> StartAsync()
    {
        // The "N" format writes the Guid as 32 hex digits with no hyphens, giving each host its
        // own folder.
        var dir = Path.Combine(Path.GetTempPath(), "retailpos-fuel-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddRetailPosInfrastructure($"Data Source={Path.Combine(dir, "pos.db")}", DatabaseProvider.Sqlite);
        var host = new FuelHost(dir, services.BuildServiceProvider());
        // Seeding runs in its own scope, which is disposed before the tests' scope is used.
        using (var seedScope = host._root.CreateScope())
            await DbSeeder.SeedAsync(seedScope.ServiceProvider.GetRequiredService<RetailPosDbContext>());
        var db = host.Db;
        // Each of these lookups uses FirstAsync, which throws if the seeded table is empty.
        host.UserId = await db.Users.OrderBy(u => u.Id).Select(u => u.Id).FirstAsync();
        host.TerminalId = await db.Terminals.OrderBy(t => t.Id).Select(t => t.Id).FirstAsync();
        // Sorting the flag in descending order puts a main warehouse first.
        host.WarehouseId = await db.Warehouses.OrderByDescending(w => w.IsMainWarehouse).Select(w => w.Id).FirstAsync();
        host.UnitId = await db.Units.OrderBy(u => u.Id).Select(u => u.Id).FirstAsync();
        return host;
    }

    /// <summary>A fuel product sold by the litre, tax-free.</summary>
    public async Task<Product> AddFuelAsync(string name, decimal price, decimal cost)
    {
        var db = Db;
        // The fuel category is made on first use and reused by later calls, and a new one is saved
        // together with the product.
        var category = await db.Categories.FirstOrDefaultAsync(c => c.Code == "T-FUEL");
        if (category is null) db.Categories.Add(category = new Category { Code = "T-FUEL", Name = "Fuel" });
        // Takes the lowest tax rate on file.
        var tax = await db.TaxRates.OrderBy(t => t.Rate).FirstAsync();
        // The code is "F-" plus one more than the product count, which includes rows hidden by
        // query filters, so three existing products give "F-4".
        var product = new Product
        {
            Code = "F-" + (await db.Products.IgnoreQueryFilters().CountAsync() + 1), Name = name,
            Category = category, BaseUnitId = UnitId, SalesUnitId = UnitId, PurchaseUnitId = UnitId,
            TaxRateId = tax.Id, SalePrice = price, CostPrice = cost,
        };
        db.Products.Add(product);
        await db.SaveChangesAsync();
        return product;
    }

    public async Task<int> AddSupplierAsync(string name)
    {
        // The code takes the first three characters of the name in upper case, so "Depot Oil"
        // gives "S-DEP", and a name shorter than three characters throws.
        var supplier = new Supplier { Code = "S-" + name[..3].ToUpperInvariant(), Name = name, IsActive = true };
        Db.Suppliers.Add(supplier);
        await Db.SaveChangesAsync();
        return supplier.Id;
    }

    /// <summary>A tank on the main warehouse with one pump and one nozzle whose meter reads <paramref name="meter"/>.</summary>
    public async Task<(int TankId, int NozzleId)> AddForecourtAsync(Product fuel, decimal meter)
    {
        var fuelService = Get<IFuelStationService>();
        var tankId = await fuelService.CreateTankAsync(new CreateTankDto("TK1", "Tank 1", WarehouseId, fuel.Id, 20000m, 200m, 1000m, true));
        var pumpId = await fuelService.CreatePumpAsync(new CreatePumpDto("P1", "Pump 1", WarehouseId, true));
        // The nozzle ties the new pump to the tank and starts its meter at the given reading.
        var nozzleId = await fuelService.CreateNozzleAsync(new CreateNozzleDto(pumpId, tankId, "1", meter));
        return (tankId, nozzleId);
    }

    /// <summary>Stock in the main warehouse's tank, and the terminal selling at that station as the pump dashboard assigns it.</summary>
    public async Task StockStationAsync(Product fuel, decimal liters)
    {
        // The opening-stock movement is saved and committed in its own transaction and dated a day
        // back, so it comes before anything the test does today.
        await using (var tx = await Db.Database.BeginTransactionAsync())
        {
            await Get<IStockService>().RecordMovementAsync(fuel.Id, null, WarehouseId, liters, UnitId,
                fuel.CostPrice, StockReferenceType.OpeningStock, 0, DateTime.Now.AddDays(-1));
            await Db.SaveChangesAsync();
            await tx.CommitAsync();
        }
        (await Db.Terminals.FirstAsync(t => t.Id == TerminalId)).StationWarehouseId = WarehouseId;
        await Db.SaveChangesAsync();
    }

    /// <summary>A tanker loaded at the depot with these lines and dispatched, and the station customer it delivers to.</summary>
    public async Task<(FuelTripDetailDto Trip, Customer Station)> DispatchTripAsync(params FuelLoadLineInputDto[] lines)
    {
        // The depot, the driver and the station are saved before the tanker and the trip that use
        // their ids. Their codes are fixed, so each call adds new rows that carry the same codes.
        var depotId = await AddSupplierAsync("Depot Oil");
        var driver = new Employee { Code = "E-1", FullName = "Driver One", DateOfJoining = DateTime.Today, IsActive = true };
        var station = new Customer { Code = "ST-1", Name = "Highway Station" };
        Db.AddRange(driver, station);
        await Db.SaveChangesAsync();
        var distribution = Get<IFuelDistributionService>();
        var tankerId = await distribution.CreateTankerAsync(new UpsertTankerDto("TK-1", "Tanker 1", "ABC-123", "Tanker",
            20000m, lines.Length > 1, "Owned", driver.Id, null, null, true, []));
        var trip = await distribution.LoadTankerAsync(new LoadTankerDto("load-1", tankerId, driver.Id, null, depotId,
            "INV-1", null, DateTime.Now, null, null, lines));
        // The trip returned is the one read back at loading, before the dispatch.
        await distribution.DispatchTripAsync(trip.Id);
        return (trip, station);
    }

    /// <summary>
    /// Opens a shift on the cached terminal and user with no opening cash.
    /// </summary>
    public Task<int> OpenShiftAsync() =>
        Get<IShiftService>().OpenShiftAsync(new OpenShiftRequest(TerminalId, UserId, 0m));

    public async ValueTask DisposeAsync()
    {
        await _scope.DisposeAsync();
        await _root.DisposeAsync();
        SqliteConnection.ClearAllPools();
        // A folder that is still held open is left behind instead of failing the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
