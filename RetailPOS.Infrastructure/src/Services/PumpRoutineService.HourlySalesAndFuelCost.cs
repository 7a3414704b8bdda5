/*
 * Builds two read-only fuel reports from _db: sales grouped by hour of day, and a product's latest
 * confirmed purchase cost. Counter sales and nozzle credit sales are merged into one local-time
 * list before bucketing.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<IReadOnlyList<HourlySalesDto>> GetHourlySalesAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        // This is an exclusive upper bound at midnight after the to day, so that whole day is
        // included.
        var end = to.Date.AddDays(1);
        var times = new List<(DateTime SoldAt, decimal Amount)>();

        var counter = await _db.FuelCounterSales.AsNoTracking()
            .Where(s => s.SoldAt >= from.Date && s.SoldAt < end)
            .Select(s => new { s.SoldAt, s.Amount })
            .ToListAsync(ct);
        times.AddRange(counter.Select(s => (s.SoldAt, s.Amount)));

        // Credit entry times are compared in UTC and then converted back to local time, so both
        // sources share local hours.
        var credits = await _db.NozzleCreditSales.AsNoTracking()
            .Where(s => s.EntryTime >= from.Date.ToUniversalTime() && s.EntryTime < end.ToUniversalTime())
            .Select(s => new { s.EntryTime, s.Amount })
            .ToListAsync(ct);
        times.AddRange(credits.Select(s => (s.EntryTime.ToLocalTime(), s.Amount)));

        var total = times.Sum(t => t.Amount);
        // Buckets merge the same hour across all days. For example, 50 out of a total of 200 gives
        // 25 percent, and a zero total gives 0.
        return Enumerable.Range(0, 24)
            .Select(h =>
            {
                var amt = times.Where(t => t.SoldAt.Hour == h).Sum(t => t.Amount);
                return new HourlySalesDto(h, times.Count(t => t.SoldAt.Hour == h), amt, total > 0 ? amt / total * 100 : 0);
            }).ToList();
    }

    public async Task<decimal?> GetLastFuelCostAsync(int productId, CancellationToken ct)
    {
        // Picks the newest positive cost whose invoice has a receipt that is not cost-pending.
        // Lines on the same date are ordered by higher Id, and the result is null if none match.
        return await _db.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => l.ProductId == productId
                     && l.UnitCost > 0
                     && _db.TankReceipts.Any(r => r.PurchaseInvoiceId == l.PurchaseInvoiceId && !r.CostPending))
            .OrderByDescending(l => l.PurchaseInvoice.InvoiceDate)
            .ThenByDescending(l => l.Id)
            .Select(l => (decimal?)l.UnitCost)
            .FirstOrDefaultAsync(ct);
    }
}
