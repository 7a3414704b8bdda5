/*
 * Builds a fuel gain/loss report with one line per pool of active tanks that share a product and
 * warehouse. Each pool's stock ledger entries are split into opening balance, period sales,
 * variance and adjustment movements, and receipts taken as the remainder. The computed closing
 * stock is then compared with the summed latest dip readings of the pool's tanks.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelStationService : IFuelStationService
{
    public async Task<IReadOnlyList<FuelGainLossReportLineDto>> GetFuelGainLossReportAsync(
        DateTime fromDate,
        DateTime toDate,
        CancellationToken ct = default)
    {
        // Using the next midnight as an exclusive bound includes all of toDate's day, whatever its
        // time of day.
        DateTime toExclusive = toDate.Date.AddDays(1);
        List<Tank> tanks = await _db.Tanks
            .AsNoTracking()
            .Include(t => t.Product)
            .Where(t => t.IsActive)
            .ToListAsync(ct);
        // Tanks sharing a product and warehouse share one ledger stream, so their stock can only
        // be reported together.
        var groups = tanks.GroupBy(t => (t.ProductId, t.WarehouseId)).ToList();
        var list = new List<FuelGainLossReportLineDto>();
        foreach (var g in groups)
        {
            List<Tank> pool = g.ToList();
            Tank first = pool[0];
            string poolName = string.Join(" + ", pool.Select(t => t.Name));

            var tankEntries = await _db.StockLedgerEntries
                .AsNoTracking()
                .Where(e => e.ProductId == g.Key.ProductId && e.WarehouseId == g.Key.WarehouseId)
                .Select(e => new { e.QuantityChangeBaseUnit, e.ReferenceType, e.TransactionDate })
                .ToListAsync(ct);

            decimal openingLiters = tankEntries.Where(e => e.TransactionDate < fromDate.Date).Sum(e => e.QuantityChangeBaseUnit);
            var inPeriod = tankEntries.Where(e => e.TransactionDate >= fromDate.Date && e.TransactionDate < toExclusive).ToList();
            // Sale entries reduce stock and are negative, so negating gives positive liters sold;
            // voids are positive and lower the total.
            decimal soldLiters = -inPeriod.Where(e => e.ReferenceType == StockReferenceType.SaleInvoice || e.ReferenceType == StockReferenceType.SaleVoid).Sum(e => e.QuantityChangeBaseUnit);
            decimal gainLossAdj = inPeriod.Where(e => e.ReferenceType == StockReferenceType.StockCountVariance || e.ReferenceType == StockReferenceType.StockAdjustment).Sum(e => e.QuantityChangeBaseUnit);
            // Receipts are the remainder of the net change: with net +200, adjustments -5 and sold
            // 800, received is 200 + 5 + 800 = 1005.
            decimal receivedLiters = inPeriod.Sum(e => e.QuantityChangeBaseUnit) - gainLossAdj + soldLiters;
            decimal closingLiters = openingLiters + inPeriod.Sum(e => e.QuantityChangeBaseUnit);

            // Stays null when no tank in the pool has a dip, so the variance is null rather than a
            // misleading figure.
            decimal? physicalInDip = null;
            DateTime? lastDipAt = null;
            foreach (Tank t in pool)
            {
                // Takes each tank's latest dip on or before the end of the period.
                TankDipReading? dip = await _db.TankDipReadings
                    .AsNoTracking()
                    .Where(d => d.TankId == t.Id && d.DipDate < toExclusive)
                    .OrderByDescending(d => d.DipDate)
                    .FirstOrDefaultAsync(ct);
                if (dip == null)
                    continue;
                physicalInDip = (physicalInDip ?? 0m) + dip.DipValueLiters;
                if (lastDipAt == null || dip.DipDate > lastDipAt.Value)
                    lastDipAt = dip.DipDate;
            }

            // The first tank's Id stands for the pool, and a positive variance means the dip
            // exceeds the book stock.
            list.Add(new FuelGainLossReportLineDto(
                first.Id,
                poolName,
                first.Product?.Name ?? string.Empty,
                openingLiters,
                receivedLiters,
                soldLiters,
                gainLossAdj,
                closingLiters,
                physicalInDip,
                lastDipAt,
                physicalInDip == null ? null : physicalInDip.Value - closingLiters));
        }

        return list;
    }
}
