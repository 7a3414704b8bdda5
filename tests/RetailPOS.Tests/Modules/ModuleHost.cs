/*
 * Builds the infrastructure service graph over a throwaway SQLite file, seeds it, and keeps one
 * long-lived scope. All services and the DbContext that tests resolve therefore share one change
 * tracker. StartAsync is the only way to create a host: it makes the folder, builds the provider
 * and seeds in a separate scope. It then caches the ids of the first user, first terminal, main
 * warehouse, walk-in customer and first unit. The helpers use those ids, and DisposeAsync releases
 * the scope, then the provider, then the file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Tests.Modules;

/// <summary>
/// The Infrastructure services as the client builds them: AddRetailPosInfrastructure on a SQLite
/// file in a temp folder, seeded by DbSeeder, with the seeded owner, terminal and main warehouse.
/// </summary>
internal sealed class ModuleHost : IAsyncDisposable
{
    private readonly string _dir;
    private readonly ServiceProvider _root;
    /// <summary>
    /// Every Get and Db call resolves from this one scope, so scoped services, including the
    /// DbContext, are the same instances for the host's whole lifetime.
    /// </summary>
    private readonly AsyncServiceScope _scope;

    private ModuleHost(string dir, ServiceProvider root)
    {
        _dir = dir;
        _root = root;
        _scope = root.CreateAsyncScope();
    }

    public int UserId { get; private set; }
    public int TerminalId { get; private set; }
    public int WarehouseId { get; private set; }
    public int WalkInId { get; private set; }
    public int UnitId { get; private set; }

    /// <summary>
    /// Returns the same scoped context on every access, so entities a test adds or edits through it
    /// are seen by the services without reloading.
    /// </summary>
    public RetailPosDbContext Db => Get<RetailPosDbContext>();
    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    public static async Task<ModuleHost> StartAsync()
    {
        var dir = Path.Combine(Path.GetTempPath(), "retailpos-modules-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddRetailPosInfrastructure($"Data Source={Path.Combine(dir, "pos.db")}", DatabaseProvider.Sqlite);
        var host = new ModuleHost(dir, services.BuildServiceProvider());
        // Seeding runs in its own short scope, so the long-lived scope's context starts with
        // nothing tracked from the seed.
        using (var seedScope = host._root.CreateScope())
            await DbSeeder.SeedAsync(seedScope.ServiceProvider.GetRequiredService<RetailPosDbContext>());
        var db = host.Db;
        host.UserId = await db.Users.OrderBy(u => u.Id).Select(u => u.Id).FirstAsync();
        host.TerminalId = await db.Terminals.OrderBy(t => t.Id).Select(t => t.Id).FirstAsync();
        // Sorting IsMainWarehouse descending puts true first, so the main warehouse is chosen; if
        // none is marked main, the first row returned is used.
        host.WarehouseId = await db.Warehouses.OrderByDescending(w => w.IsMainWarehouse).Select(w => w.Id).FirstAsync();
        host.WalkInId = await db.GetWalkInCustomerIdAsync();
        host.UnitId = await db.Units.OrderBy(u => u.Id).Select(u => u.Id).FirstAsync();
        return host;
    }

    /// <summary>
    /// Opens a shift on the cached terminal for the cached user with a zero amount; the returned
    /// int is what invoices take as their shift.
    /// </summary>
    public Task<int> OpenShiftAsync() =>
        Get<IShiftService>().OpenShiftAsync(new OpenShiftRequest(TerminalId, UserId, 0m));

    /// <summary>A product on the first unit, tax-free, in a test category.</summary>
    public async Task<Product> AddProductAsync(string name, decimal price, decimal cost = 0m, bool batches = false)
    {
        var db = Db;
        // The test category is created on first use and reused by every later product in the same
        // database.
        var category = await db.Categories.FirstOrDefaultAsync(c => c.Code == "T-CAT");
        if (category is null) db.Categories.Add(category = new Category { Code = "T-CAT", Name = "Test goods" });
        // Takes the lowest seeded tax rate for the new product.
        var tax = await db.TaxRates.OrderBy(t => t.Rate).FirstAsync();
        // Codes run T-1, T-2 and so on from a count that ignores query filters, so rows hidden by
        // a filter still advance the number; with 3 existing products the code is T-4.
        var product = new Product
        {
            Code = "T-" + (await db.Products.IgnoreQueryFilters().CountAsync() + 1), Name = name,
            Category = category, BaseUnitId = UnitId, SalesUnitId = UnitId, PurchaseUnitId = UnitId,
            TaxRateId = tax.Id, SalePrice = price, CostPrice = cost, TracksBatches = batches,
        };
        db.Products.Add(product);
        // A newly created category is saved in this same call together with the product.
        await db.SaveChangesAsync();
        return product;
    }

    /// <summary>Receives opening stock the way the stock screens do, inside a transaction.</summary>
    public async Task ReceiveAsync(Product product, decimal qty, int? batchId = null)
    {
        // The movement and its save share one transaction, so both commit together or neither
        // does.
        await using var tx = await Db.Database.BeginTransactionAsync();
        await Get<IStockService>().RecordMovementAsync(product.Id, batchId, WarehouseId, qty, UnitId,
            product.CostPrice, StockReferenceType.OpeningStock, 0, DateTime.Now);
        await Db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await _scope.DisposeAsync();
        await _root.DisposeAsync();
        // Pooled SQLite connections hold the file open, so the pools are cleared before the folder
        // is deleted; a failed delete is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
