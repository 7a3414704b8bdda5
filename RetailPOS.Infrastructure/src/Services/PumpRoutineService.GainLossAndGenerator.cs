/*
 * Builds two monthly reports. The gain/loss trend reads fuel stock ledger entries over a window of
 * months and sums dip variances, sales and nozzle test losses per year, month and product. The
 * generator summary groups one year's generator register entries by month and pairs each month
 * with the own-use diesel issued to the generator. Both run untracked queries and group the rows
 * in memory.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    // ---------------- Gain/Loss by month, per fuel ----------------
    public async Task<IReadOnlyList<GainLossMonthDto>> GetGainLossTrendAsync(int months, CancellationToken ct = default)
    {
        // These ids limit both the ledger query and the product name lookup.
        var fuel = await FuelIdsAsync(ct);
        // Months is clamped to 1–36 and the window starts on the first day of a month, so months =
        // 3 in May starts on 1 March, and 0 or less gives only the current month.
        var start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-(Math.Clamp(months, 1, 36) - 1));
        var rows = await _db.StockLedgerEntries.AsNoTracking()
            .Where(e => fuel.Contains(e.ProductId) && e.TransactionDate >= start
                        && (e.ReferenceType == StockReferenceType.DipVariance
                            || e.ReferenceType == StockReferenceType.SaleInvoice
                            || e.ReferenceType == StockReferenceType.NozzleTestLoss))
            .Select(e => new
            {
                e.ProductId,
                e.TransactionDate.Year,
                e.TransactionDate.Month,
                e.ReferenceType,
                e.QuantityChangeBaseUnit
            }).ToListAsync(ct);
        var names = await _db.Products.AsNoTracking().Where(p => fuel.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        return rows.GroupBy(r => new { r.Year, r.Month, r.ProductId })
            .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month)
            .Select(g =>
            {
                decimal gain = g.Where(r => r.ReferenceType == StockReferenceType.DipVariance).Sum(r => r.QuantityChangeBaseUnit);
                // Negating the sale sum turns stock decreases into a positive sold figure.
                decimal sold = -g.Where(r => r.ReferenceType == StockReferenceType.SaleInvoice).Sum(r => r.QuantityChangeBaseUnit);
                // Gain and nozzle loss are signed sums added together, e.g. gain −20 and nozzle −5
                // on 5000 sold gives −25 and −0.5 percent.
                decimal nozzle = g.Where(r => r.ReferenceType == StockReferenceType.NozzleTestLoss).Sum(r => r.QuantityChangeBaseUnit);
                // A product missing from names shows as "?". The percent is of the litres sold.
                return new GainLossMonthDto(g.Key.Year, g.Key.Month, names.GetValueOrDefault(g.Key.ProductId, "?"),
                    sold, gain + nozzle, sold > 0 ? Math.Round((gain + nozzle) / sold * 100, 2) : 0);
            }).ToList();
    }

    // ---------------- Generator: fuel taken + paid, by month, per year ----------------
    public async Task<IReadOnlyList<GeneratorMonthDto>> GetGeneratorSummaryAsync(int year, CancellationToken ct)
    {
        var start = new DateTime(year, 1, 1);
        // The year is the half-open range from 1 January up to the next 1 January. Register kind
        // must equal "Generator" exactly, while own-use rows only need to contain it.
        var rows = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == "Generator" && e.EntryDate >= start && e.EntryDate < start.AddYears(1))
            .Select(e => new { Month = e.EntryDate.Month, e.Quantity, e.Amount }).ToListAsync(ct);
        // The register's quantity is the hours run; the diesel is the own-use fuel issued to the generator.
        var diesel = await _db.FuelOwnUses.AsNoTracking()
            .Where(u => u.IssuedTo.Contains("Generator") && u.IssuedAt >= start && u.IssuedAt < start.AddYears(1))
            .Select(u => new { u.IssuedAt.Month, u.Liters }).ToListAsync(ct);
        // Only months with register entries appear, so diesel issued in other months is dropped.
        // For example, 120 litres over 40 hours gives 3.00 per hour, and zero hours gives 0. The
        // last value is the month's entry count.
        return rows.GroupBy(r => r.Month).OrderBy(g => g.Key)
            .Select(g => (g, hours: g.Sum(r => r.Quantity), liters: diesel.Where(d => d.Month == g.Key).Sum(d => d.Liters)))
            .Select(x => new GeneratorMonthDto(year, x.g.Key, x.hours, x.liters,
                x.hours > 0 ? Math.Round(x.liters / x.hours, 2) : 0, x.g.Count())).ToList();
    }
}
