using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Mechanical reports and maintenance: fuel price-change effect and recurring-expense listing
/// (placed in Infrastructure since it touches the DbContext).
/// </summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    /// <summary>
    /// Fuel price-change effect for a window: for each fuel held in tanks, every
    /// change in the active per-litre price within [from, to] → old→new, ₨ per litre, and the
    /// estimated ₨ impact = leftover litres × the new−old difference, where leftover litres is
    /// recomputed AS OF the change moment from the stock ledger across the fuel's tank warehouses
    /// (so far-later deliveries don't distort it); unchanged prices are skipped.
    /// </summary>
    public async Task<IReadOnlyList<PriceChangeEffectDto>> GetPriceChangeEffectAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Midnight after `to`, so every change on the last day is included.
        var end = to.Date.AddDays(1);
        var now = DateTime.Now;

        var supplied = await _db.Tanks.AsNoTracking().Select(t => new { t.ProductId, t.WarehouseId }).Distinct().ToListAsync(ct);
        var fuelIds = supplied.Select(t => t.ProductId).Distinct().ToList();

        // All active prices for relevant fuels up to end of window (need one before `from` as baseline).
        var prices = await _db.FuelPrices.AsNoTracking()
            .Where(p => fuelIds.Contains(p.ProductId) && p.EffectiveFrom < end && p.EffectiveFrom <= now)
            .OrderBy(p => p.EffectiveFrom).ThenBy(p => p.Id)
            .Select(p => new { p.ProductId, p.EffectiveFrom, p.PricePerLiter }).ToListAsync(ct);

        var fuelNames = await _db.Products.AsNoTracking().Where(p => fuelIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        var result = new List<PriceChangeEffectDto>();
        foreach (var grp in prices.GroupBy(p => p.ProductId))
        {
            var series = grp.ToList();
            var warehouses = supplied.Where(t => t.ProductId == grp.Key).Select(t => t.WarehouseId).Distinct().ToList();
            // Index 0 is only the baseline; a fuel with a single price in range yields no rows.
            // Earlier prices stay in the series so the first change inside the window still has an
            // old price.
            for (var i = 1; i < series.Count; i++)
            {
                var cur = series[i];
                // Unchanged prices and changes dated before `from` are skipped.
                if (cur.EffectiveFrom < from.Date || cur.PricePerLiter == series[i - 1].PricePerLiter) continue;
                var at = cur.EffectiveFrom;

                // Leftover AS OF the change moment — recomputed from the stock ledger.
                var asOfQty = await _db.StockLedgerEntries.AsNoTracking()
                    .Where(e => e.ProductId == grp.Key && warehouses.Contains(e.WarehouseId) && e.TransactionDate < at)
                    .SumAsync(e => (decimal?)e.QuantityChangeBaseUnit, ct) ?? 0m;
                // A negative ledger balance counts as zero stock, so the impact is zero rather
                // than sign-flipped.
                var leftover = Math.Max(0m, asOfQty);

                var oldP = series[i - 1].PricePerLiter;
                var newP = cur.PricePerLiter;
                // Example: old 250, new 262, leftover 1200 L gives a delta of 12 and an impact of
                // 14400.
                var delta = newP - oldP;
                // A fuel with no product row shows as "?".
                result.Add(new PriceChangeEffectDto(at, fuelNames.GetValueOrDefault(grp.Key, "?"), oldP, newP, delta,
                    Math.Round(leftover, 2), Math.Round(leftover * delta, 2)));
            }
        }
        return result.OrderBy(r => r.At).ThenBy(r => r.ProductName).ToList();
    }

    /// <summary>
    /// Lists recurring expenses sorted by next due date (read-only); a missing rule shows as "Monthly".
    /// </summary>
    public async Task<IReadOnlyList<RecurringExpenseDto>> GetRecurringExpensesAsync(CancellationToken ct = default)
    {
        return await _db.Expenses.AsNoTracking().Where(e => e.IsRecurring).OrderBy(e => e.NextDueDate)
            .Select(e => new RecurringExpenseDto(e.Id, e.Category.Name, e.PaidTo, e.Amount, e.RecurrenceRule ?? "Monthly", e.NextDueDate))
            .ToListAsync(ct);
    }
}
