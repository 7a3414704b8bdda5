/*
 * Builds two read-only reports from the database context passed in: volume dispensed per nozzle
 * with its share of the period total, and sales before and after each product price change. Both
 * methods include the whole 'to' day by querying up to the midnight after it, and both read rows
 * without change tracking. The nozzle report runs one query and then groups the results in memory.
 * The price report loads the period's sales lines and the price history once, then runs extra
 * queries for each product and for each price change.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class PumpRoutineService : IPumpRoutineService
{
    private readonly AppDbContext _db;

    public PumpRoutineService(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<NozzleShareDto>> GetNozzleShareDetailAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // The end bound is exclusive, so a 'to' of 5 March takes in every reading opened during 5
        // March.
        var end = to.Date.AddDays(1);

        // Open readings with no closing value are left out; liters are closing minus opening minus
        // test liters, e.g. 1500 - 1200 - 10 = 290.
        var readings = await _db.NozzleShiftReadings
            .AsNoTracking()
            .Where(r =>
                r.ClosingReading != null &&
                r.ShiftSession.OpenedAt >= from.Date &&
                r.ShiftSession.OpenedAt < end)
            .Select(r => new
            {
                Name       = r.Nozzle.Pump.Name + " / " + r.Nozzle.NozzleNumber,
                Product    = r.Nozzle.Tank.Product.Name,
                Liters     = (r.ClosingReading!.Value - r.OpeningReading) - r.TestLiters
            })
            .ToListAsync(ct);

        // The grand total is the share denominator; when it is zero or negative, every share is 0
        // instead of a division.
        var total = readings.Sum(r => r.Liters);

        // Readings from several shifts of the same nozzle and product merge into one row; 290 of
        // 1000 total liters gives 29.0 percent.
        return readings
            .GroupBy(r => new { r.Name, r.Product })
            .Select(g => new NozzleShareDto(
                Name:    g.Key.Name,
                Product: g.Key.Product,
                Liters:  g.Sum(r => r.Liters),
                SharePercent: total > 0
                    ? Math.Round(g.Sum(r => r.Liters) / total * 100, 1)
                    : 0))
            .OrderByDescending(n => n.Liters)
            .ToList();
    }

    public async Task<IReadOnlyList<PriceChangeEffectDto>> GetPriceChangeEffectAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        var end = to.Date.AddDays(1);

        var sales = await _db.InvoiceLines
            .AsNoTracking()
            .Where(l => !l.Invoice.IsVoided &&
                        l.Invoice.InvoiceDate >= from.Date &&
                        l.Invoice.InvoiceDate <  end)
            .Select(l => new
            {
                l.ProductId,
                Date  = l.Invoice.InvoiceDate.Date,
                l.Quantity,
                l.UnitPrice
            })
            .ToListAsync(ct);

        // With no sales the price history query is skipped entirely.
        if (sales.Count == 0) return [];

        // Price history for the relevant products
        var productIds = sales.Select(s => s.ProductId).Distinct().ToList();

        // History is not filtered by date, so every recorded change for a product sold in the
        // period produces a row.
        var history = await _db.ProductPriceHistories
            .AsNoTracking()
            .Where(h => productIds.Contains(h.ProductId))
            .OrderBy(h => h.ProductId).ThenBy(h => h.EffectiveFrom)
            .Select(h => new { h.ProductId, h.EffectiveFrom, h.SalePrice })
            .ToListAsync(ct);

        var effects = new List<PriceChangeEffectDto>();

        foreach (var group in sales.GroupBy(s => s.ProductId))
        {
            var changes = history.Where(h => h.ProductId == group.Key).ToList();
            // Products sold without any price history produce no rows.
            if (changes.Count == 0) continue;

            // Load product name once
            var productName = await _db.Products
                .AsNoTracking()
                .Where(p => p.Id == group.Key)
                .Select(p => p.Name)
                .FirstOrDefaultAsync(ct) ?? group.Key.ToString();

            foreach (var c in changes)
            {
                // This is the latest entry dated strictly before the change's day, or null for a
                // product's first recorded price.
                var before = await _db.ProductPriceHistories
                    .AsNoTracking()
                    .Where(h => h.ProductId == group.Key && h.EffectiveFrom < c.EffectiveFrom.Date)
                    .OrderByDescending(h => h.EffectiveFrom)
                    .Select(h => (decimal?)h.SalePrice)
                    .FirstOrDefaultAsync(ct);

                var nextChange = changes.FirstOrDefault(h => h.EffectiveFrom.Date > c.EffectiveFrom.Date);
                // The after window stops at the next change on a later day; the last change stays
                // open-ended.
                var windowEnd  = nextChange?.EffectiveFrom.Date ?? DateTime.MaxValue;

                // The before window starts at the period start, not at the previous change, so it
                // can overlap an earlier change's after window.
                var daysBefore = group.Where(s => s.Date < c.EffectiveFrom.Date && s.Date >= from.Date);
                var daysAfter  = group.Where(s => s.Date >= c.EffectiveFrom.Date && s.Date < windowEnd);

                var qtyBefore   = daysBefore.Sum(s => s.Quantity);
                var qtyAfter    = daysAfter.Sum(s => s.Quantity);
                // These are quantity-weighted averages: 10 sold at 2.00 and 30 at 2.40 give 88 /
                // 40 = 2.20.
                var avgPriceBe  = qtyBefore > 0
                    ? daysBefore.Sum(s => s.Quantity * s.UnitPrice) / qtyBefore : 0m;
                var avgPriceAf  = qtyAfter > 0
                    ? daysAfter.Sum(s => s.Quantity * s.UnitPrice) / qtyAfter : 0m;

                // With before 40 and after 50 the change is (10 / 40) * 100 = 25.0 percent,
                // divided in decimal before the cast to double.
                effects.Add(new PriceChangeEffectDto(
                    ProductName:    productName,
                    ChangeDate:     c.EffectiveFrom,
                    PriceBefore:    before,
                    PriceAfter:     c.SalePrice,
                    QtyBefore:      qtyBefore,
                    QtyAfter:       qtyAfter,
                    AvgSoldPriceBefore: Math.Round(avgPriceBe, 2),
                    AvgSoldPriceAfter:  Math.Round(avgPriceAf, 2),
                    QtyChangePercent:   qtyBefore > 0
                        ? Math.Round((double)((qtyAfter - qtyBefore) / qtyBefore) * 100, 1)
                        : 0));
            }
        }

        // Rows from all products are merged into one list ordered by change date.
        return effects.OrderBy(e => e.ChangeDate).ToList();
    }
}
