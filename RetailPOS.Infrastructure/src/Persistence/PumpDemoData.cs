/*
 * Seeds and removes a demo fuel station through the EF Core context. SeedAsync reuses a litre
 * unit, the cheapest active tax rate and the main active warehouse. It then builds a category,
 * products, prices, opening stock, tanks, pumps, nozzles, a fleet customer, a supplier and
 * vehicles, saving after each stage so generated Ids can feed the next stage. RemoveAsync works in
 * the reverse dependency order and deletes only DEMO- rows that no other row still refers to. It
 * keeps products, ledger rows, the customer and the supplier.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Persistence;

/// <summary>
/// Builds a believable, fully-wired "demo fuel station" on demand so reports
/// (Tank Stock, Stock Ledger per product, Customer Statement, Income / P&amp;L)
/// have real rows: a fuel category and products, prices, opening stock, tanks,
/// pumps with nozzles, a fleet customer with vehicles and a supplier.
///
/// Everything it creates carries a distinctive "DEMO-" code prefix so you can
/// tell it's demo rather than production data.
/// </summary>
public static class PumpDemoData
{
    /// <summary>
    /// The arabian flag chooses the price scale, names, phone number, credit limit and plate
    /// numbers; the structure of the seeded data is the same either way.
    /// </summary>
    public static async Task SeedAsync(RetailPosDbContext db, bool arabian)
    {
        // The guard checks for any tank, not just demo tanks, so a database that already has real
        // tanks gets no demo data at all.
        if (await db.Tanks.AnyAsync()) return; // already have some — don't duplicate

        // If no unit is abbreviated "Ltr", the lowest-Id unit is used; FirstAsync throws when the
        // Units table is empty.
        var ltr = await db.Units.FirstOrDefaultAsync(u => u.Abbreviation == "Ltr")
                  ?? await db.Units.OrderBy(u => u.Id).FirstAsync();
        // FirstAsync throws here when there is no active tax rate.
        var tax = await db.TaxRates.Where(t => t.IsActive).OrderBy(t => t.Rate).FirstAsync();
        // Ordering by IsMainWarehouse descending puts a main warehouse first; otherwise any active
        // warehouse is taken, and FirstAsync throws when none is active.
        var warehouse = await db.Warehouses.Where(w => w.IsActive)
            .OrderByDescending(w => w.IsMainWarehouse).FirstAsync();

        var fuelCategory = await db.Categories.FirstOrDefaultAsync(c => c.Code == "DEMO-FUEL") ?? new Category
        {
            Code = "DEMO-FUEL",
            Name = "Fuel",
            Description = "Fuel sold through the nozzles",
            IsActive = true,
        };
        // An Id of 0 means the category was not found and is new; saving it here gives it the Id
        // that each product's CategoryId needs.
        if (fuelCategory.Id == 0) db.Categories.Add(fuelCategory);
        await db.SaveChangesAsync();

        // (code, name, cost price /L, sell price /L, tank capacity L, opening stock L)
        var fuels = arabian
            ? new[]
            {
                ("PMG", "Petrol 91", 2.18m, 2.33m, 30000m, 18000m),
                ("HSD", "Diesel", 1.51m, 1.66m, 40000m, 25000m),
            }
            : new[]
            {
                ("PMG", "Petrol", 255.00m, 265.00m, 30000m, 18000m),
                ("HSD", "Diesel (HSD)", 266.00m, 277.00m, 40000m, 25000m),
            };

        // The tuples carry each tank's capacity and opening litres from the product loop to the
        // tank loop.
        var products = new List<(Product P, decimal Capacity, decimal Opening)>();
        foreach (var (code, name, cost, sale, capacity, opening) in fuels)
        {
            // The lookup matches both code and category, so a product from an earlier run is
            // reused and keeps its stored prices rather than the ones in the table above.
            var p = await db.Products.FirstOrDefaultAsync(x => x.Code == "DEMO-" + code && x.CategoryId == fuelCategory.Id) ?? new Product
            {
                Code = "DEMO-" + code,
                Barcode = "DEMO-" + code,
                Name = name,
                CategoryId = fuelCategory.Id,
                BaseUnitId = ltr.Id,
                SalesUnitId = ltr.Id,
                PurchaseUnitId = ltr.Id,
                CostPrice = cost,
                SalePrice = sale,
                MinSalePrice = 0,
                TaxRateId = tax.Id,
                IsActive = true,
            };
            if (p.Id == 0) db.Products.Add(p);
            products.Add((p, capacity, opening));
        }
        // Saving here gives new products their Ids for the prices, ledger rows and tanks below.
        await db.SaveChangesAsync();

        var tanks = new List<Tank>();
        var tnum = 0;
        foreach (var (p, capacity, opening) in products)
        {
            tnum++;
            // The price takes effect seven days back, on the same date as the opening balance, so
            // the whole demo window is priced.
            db.FuelPrices.Add(new FuelPrice
            {
                ProductId = p.Id,
                PricePerLiter = p.SalePrice,
                EffectiveFrom = DateTime.Today.AddDays(-7),
            });
            // Stock at the start of the 7-day demo window.
            if (!await db.StockLedgerEntries.AnyAsync(e => e.ProductId == p.Id && e.ReferenceType == StockReferenceType.OpeningBalance))
            db.StockLedgerEntries.Add(new StockLedgerEntry
            {
                ProductId = p.Id,
                WarehouseId = warehouse.Id,
                QuantityChangeBaseUnit = opening,
                UnitCostAtTransaction = p.CostPrice,
                ReferenceType = StockReferenceType.OpeningBalance,
                ReferenceId = 0,
                TransactionDate = DateTime.Today.AddDays(-7),
            });
            // Tanks are numbered DEMO-T1 and DEMO-T2 in fuel order; the safe level is 15% of
            // capacity, for example 30000 × 0.15 = 4500 L for petrol.
            var tank = new Tank
            {
                Code = $"DEMO-T{tnum}",
                Name = p.Name + " Tank",
                WarehouseId = warehouse.Id,
                ProductId = p.Id,
                CapacityLiters = capacity,
                DeadStockLiters = 500m,
                SafeStockLiters = capacity * 0.15m,
                IsActive = true,
            };
            db.Tanks.Add(tank);
            tanks.Add(tank);
        }
        // Tank Ids must exist before the nozzles can reference them.
        await db.SaveChangesAsync();

        // 2 pumps x 2 nozzles (one nozzle per fuel). Save the pump first so
        // its generated Id exists before its nozzles.
        for (var pn = 1; pn <= 2; pn++)
        {
            var pump = new Pump { Code = $"DEMO-P{pn}", Name = $"Pump {pn}", WarehouseId = warehouse.Id, IsActive = true };
            db.Pumps.Add(pump);
            await db.SaveChangesAsync();

            // seq restarts for each pump, so nozzle 1 is always on the first tank and nozzle 2 on
            // the second. Pump 2, nozzle 1 starts at 200000 + 10000 = 210000.
            var seq = 0;
            foreach (var tank in tanks)
                db.Nozzles.Add(new Nozzle
                {
                    PumpId = pump.Id,
                    TankId = tank.Id,
                    NozzleNumber = (++seq).ToString(),
                    LastMeterReading = 100000m * pn + 10000m * seq,
                    Status = NozzleStatus.Open,
                });
        }

        // Fleet customer.
        var fleet = await db.Customers.FirstOrDefaultAsync(c => c.Code == "DEMO-F001") ?? new Customer
        {
            Code = "DEMO-F001",
            Name = arabian ? "Al Noor Transport - النور للنقل" : "Al-Noor Goods Transport",
            Type = CustomerAccountType.Fleet,
            Phone = arabian ? "0501112233" : "03001234567",
            CreditLimit = arabian ? 20000m : 2000000m,
            OpeningBalance = 0,
            IsActive = true,
        };
        // The second pump's nozzles are saved together with this customer and the supplier.
        if (fleet.Id == 0) db.Customers.Add(fleet);

        // A supplier so the demo product can be received like any other stock.
        if (!await db.Suppliers.AnyAsync(s => s.Code == "DEMO-FS01"))
            db.Suppliers.Add(new Supplier { Code = "DEMO-FS01", Name = arabian ? "Fuel Company Depot" : "PSO Depot", IsActive = true });
        await db.SaveChangesAsync();

        // Vehicles are added only when the customer has none, so a rerun does not duplicate them.
        if (!await db.CreditVehicles.AnyAsync(v => v.CustomerId == fleet.Id))
        db.CreditVehicles.AddRange(
            new CreditVehicle { CustomerId = fleet.Id, PlateNumber = arabian ? "ABC 1234" : "LES-1234", VehicleType = "Truck", VehicleCode = 1, IsActive = true },
            new CreditVehicle { CustomerId = fleet.Id, PlateNumber = arabian ? "XYZ 5678" : "LHR-5678", VehicleType = "Bus", VehicleCode = 2, IsActive = true });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Each stage saves before the next one queries, because the AnyAsync checks read the database
    /// and do not see deletions that are only tracked.
    /// </summary>
    public static async Task RemoveAsync(RetailPosDbContext db)
    {
        // Children first, scoped to the demo rows only.
        var demoVehicles = await db.CreditVehicles.Where(v => v.Customer.Code.StartsWith("DEMO-")).ToListAsync();
        foreach (var vehicle in demoVehicles)
        {
            // A vehicle referenced by any credit sale or shift reading is left in place.
            var used = await db.NozzleCreditSales.AnyAsync(s => s.CreditVehicleId == vehicle.Id)
                       || await db.NozzleShiftReadings.AnyAsync(r => r.CreditVehicleId == vehicle.Id);
            if (!used) db.CreditVehicles.Remove(vehicle);
        }
        await db.SaveChangesAsync();

        // Only Ids are loaded, for use in the Contains filter on the next line.
        var demoPumps = await db.Pumps.Where(p => p.Code.StartsWith("DEMO-")).Select(p => p.Id).ToListAsync();
        var nozzles = await db.Nozzles.Where(z => demoPumps.Contains(z.PumpId)).ToListAsync();
        foreach (var nozzle in nozzles)
        {
            var used = await db.NozzleShiftReadings.AnyAsync(r => r.NozzleId == nozzle.Id)
                       || await db.NozzleTests.AnyAsync(t => t.NozzleId == nozzle.Id);
            if (!used) db.Nozzles.Remove(nozzle);
        }
        await db.SaveChangesAsync();

        var pumps = await db.Pumps.Where(p => p.Code.StartsWith("DEMO-")).ToListAsync();
        // A pump is removed only once none of its nozzles remain after the save above.
        foreach (var pump in pumps) if (!await db.Nozzles.AnyAsync(z => z.PumpId == pump.Id)) db.Pumps.Remove(pump);
        await db.SaveChangesAsync();

        var tanks = await db.Tanks.Where(t => t.Code.StartsWith("DEMO-")).ToListAsync();
        foreach (var tank in tanks)
        {
            // A tank that still has nozzles, receipts or dip readings is kept; otherwise its dip
            // chart rows are removed together with it.
            var used = await db.Nozzles.AnyAsync(z => z.TankId == tank.Id)
                    || await db.TankReceipts.AnyAsync(r => r.TankId == tank.Id)
                    || await db.TankDipReadings.AnyAsync(d => d.TankId == tank.Id);
            if (!used)
            {
                var chart = await db.TankDipChartEntries.Where(e => e.TankId == tank.Id).ToListAsync();
                db.TankDipChartEntries.RemoveRange(chart);
                db.Tanks.Remove(tank);
            }
        }
        await db.SaveChangesAsync();

        // Only fuel prices are deleted here, and only for products with no remaining tank.
        var products = await db.Products.Where(p => p.Code.StartsWith("DEMO-") && p.Category.Code == "DEMO-FUEL").ToListAsync();
        foreach (var product in products)
        {
            var boundToTank = await db.Tanks.AnyAsync(t => t.ProductId == product.Id);
            if (boundToTank) continue; // a tank still holds this fuel
            var prices = await db.FuelPrices.Where(f => f.ProductId == product.Id).ToListAsync();
            db.FuelPrices.RemoveRange(prices);
            // the product itself and its ledger rows are kept
        }
        await db.SaveChangesAsync();
        // Clearing the tracker detaches every entity loaded here, so later work on this context
        // starts with no tracked entities.
        db.ChangeTracker.Clear();
    }
}
