/*
 * Builds a month-by-month comparison of liters sold per fuel product in a given year against the
 * same month of the previous year. It runs one database query over both years of sale and void
 * stock-ledger entries, then sums them in memory by product and month, flipping the sign of the
 * summed quantity change.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    // ---------------------------------------------------------------
    // GetCumulativeLitersWithDiffAsync
    // ---------------------------------------------------------------
    public async Task<IReadOnlyList<LitersByMonthDto>> GetLitersByMonthAsync(
        int year, CancellationToken ct = default)
    {
        var fuel = await FuelIdsAsync(ct);

        // For year Y the window runs from January 1 of Y-1 up to, but not including, January 1 of
        // Y+1.
        var from = new DateTime(year - 1, 1, 1);
        var to   = new DateTime(year + 1, 1, 1);

        // Month-grouped quantity changes per fuel for this year and the
        // previous one, limited to the SaleInvoice and SaleVoid reference types.
        var raw = await _db.StockLedgerEntries.AsNoTracking()
            .Where(e => fuel.Contains(e.ProductId)
                     && e.TransactionDate >= from
                     && e.TransactionDate <  to
                     && (e.ReferenceType == StockReferenceType.SaleInvoice || e.ReferenceType == StockReferenceType.SaleVoid))
            .Select(e => new
            {
                e.ProductId,
                Year  = e.TransactionDate.Year,
                Month = e.TransactionDate.Month,
                e.QuantityChangeBaseUnit
            })
            .ToListAsync(ct);

        // If a fuel id has no product row, its name shows as "?" below.
        var names = await _db.Products.AsNoTracking()
            .Where(p => fuel.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        var result = new List<LitersByMonthDto>();
        // Rows come out ordered by month, then by the order of the fuel ids.
        for (int m = 1; m <= 12; m++)
        {
            foreach (var id in fuel)
            {
                var sales    = -raw.Where(r => r.ProductId == id && r.Year == year && r.Month == m)
                                   .Sum(r => r.QuantityChangeBaseUnit);
                var prevYear = -raw.Where(r => r.ProductId == id && r.Year == year - 1 && r.Month == m)
                                   .Sum(r => r.QuantityChangeBaseUnit);
                // A month whose totals are zero in both years is left out, including when sales
                // and voids net to zero.
                if (sales == 0 && prevYear == 0) continue;

                // The change is measured against last year and rounded to one decimal. For
                // example, 110 this year against 100 last year gives 10.0. A last-year total of
                // zero or less gives 0.
                var pct = prevYear > 0
                    ? Math.Round((sales - prevYear) / prevYear * 100m, 1)
                    : 0m;
                result.Add(new LitersByMonthDto(
                    Month:                 m,
                    ProductName:           names.GetValueOrDefault(id, "?"),
                    ThisYear:              sales,
                    LastYear:              prevYear,
                    ChangePct:             pct));
            }
        }
        return result;
    }
}
