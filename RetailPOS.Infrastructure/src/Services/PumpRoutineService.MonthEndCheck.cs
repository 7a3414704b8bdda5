using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<IReadOnlyList<MonthEndCheckDto>> GetMonthEndCheckAsync(int year, int month, CancellationToken ct = default)
    {
        // Range of date-times for the selected month.
        DateTime start = new DateTime(year, month, 1);
        // Exclusive upper bound; AddMonths rolls December over into January of the next year.
        DateTime end = start.AddMonths(1);

        // Active tanks grouped per (product, warehouse) pair.
        var groups =
            await _db.Tanks.AsNoTracking()
                .Where(t => t.IsActive)
                .GroupBy(t => new { t.ProductId, t.WarehouseId })
                .Select(g => new { g.Key.ProductId, g.Key.WarehouseId, Tanks = g.Select(t => t.Id).ToList() })
                .ToListAsync(ct);

        List<MonthEndCheckDto> rows = [];
        // Runs its queries once per group and each tank, and adds one row per group.
        foreach (var grp in groups)
        {
            // FirstAsync throws if the product row is missing, while a missing warehouse still
            // yields a row.
            string productName = await _db.Products.AsNoTracking()
                .Where(x => x.Id == grp.ProductId)
                .Select(x => x.Name)
                .FirstAsync(ct);

            string warehouseName = await _db.Warehouses.AsNoTracking()
                .Where(w => w.Id == grp.WarehouseId)
                .Select(w => w.Name)
                .FirstOrDefaultAsync(ct) ?? "";

            // Sum the latest dip of every tank for this (product, warehouse);
            // a tank without a dip in the month leaves no dip total
            decimal? dipStockTotal = 0m;
            DateTime? dipDateMax = null;
            foreach (int tid in grp.Tanks)
            {
                // Ties on DipDate go to the higher Id, so the most recently inserted reading
                // counts as the tank's latest dip.
                var dipReading = await _db.TankDipReadings.AsNoTracking()
                    .Where(x => x.TankId == tid && x.DipDate >= start && x.DipDate < end)
                    .OrderByDescending(x => x.DipDate)
                    .ThenByDescending(x => x.Id)
                    .Select(x => new { x.DipDate, x.DipValueLiters })
                    .FirstOrDefaultAsync(ct);

                if (dipReading is null)
                {
                    // One tank with no dip in the month makes the whole group's dip total null, so
                    // a partial sum never passes for the group's stock.
                    dipStockTotal = null;
                    // The remaining tanks in the group are not queried.
                    break;
                }

                dipStockTotal = (dipStockTotal ?? 0) + dipReading.DipValueLiters;
                // Keeps the latest dip date across the tanks; it becomes the ledger cutoff.
                if (dipDateMax is null || dipReading.DipDate > dipDateMax.Value)
                    dipDateMax = dipReading.DipDate;
            }

            // Dip date boundary for ledger: use max dip DATE found, or month-end as fallback
            DateTime at = dipDateMax ?? end;

            // Sum all ledger entries up to `at` for this (product, warehouse)
            decimal priorLedger = await _db.StockLedgerEntries.AsNoTracking()
                .Where(e => e.ProductId == grp.ProductId
                         && e.WarehouseId == grp.WarehouseId
                         && e.TransactionDate <= at)
                .SumAsync(e => (decimal?)e.QuantityChangeBaseUnit, ct) ?? 0m;

            // Quantity sold within the month window (outgoing entries, as a positive figure)
            decimal ledgerThisMonth = -(await _db.StockLedgerEntries.AsNoTracking()
                .Where(e => e.ProductId == grp.ProductId
                         && e.WarehouseId == grp.WarehouseId
                         && e.TransactionDate >= start
                         && e.TransactionDate < end
                         && (e.ReferenceType == StockReferenceType.SaleInvoice || e.ReferenceType == StockReferenceType.SaleVoid))
                .SumAsync(e => (decimal?)e.QuantityChangeBaseUnit, ct) ?? 0m);

            // Variance between dip stock and ledger stock; NULL when there is no dip total
            decimal? dlt = dipStockTotal is not null ? dipStockTotal.Value - priorLedger : null;
            // No percentage when the month has no net sales, which avoids dividing by zero. For
            // example, a variance of -50 on 2000 sold gives -2.5.
            decimal? pct = dlt is not null && ledgerThisMonth > 0m
                ? Math.Round(dlt.Value / ledgerThisMonth * 100m, 2)
                : null;

            rows.Add(new MonthEndCheckDto(
                productName,
                warehouseName,
                priorLedger,
                dipStockTotal,
                dlt,
                ledgerThisMonth,
                pct,
                dipDateMax));
        }

        return rows;
    }
}
