/*
 * Builds a month-by-month margin report for each product stocked in a tank. Posted sales invoice
 * lines supply litres and revenue, and sales or sale-return ledger entries supply cost. Each query
 * loads the whole range once, and the rows are then filtered in memory per month and product.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    // ── Monthly fuel margins ───────────────────────────────────────────────
    /// <summary>
    /// Per fuel product, per calendar month in the range: sold quantity, revenue (ex-tax),
    /// cost from the inventory cost ledger (sales and sales returns), gross margin,
    /// and margin per unit sold.
    /// </summary>
    public async Task<IReadOnlyList<FuelMarginDto>> GetFuelMarginAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Widens the range to whole calendar months: a from in mid-March and a to in early May
        // give a start at the first of March and an exclusive end at the first of June.
        var start = new DateTime(from.Year, from.Month, 1);
        var end = new DateTime(to.Year, to.Month, 1).AddMonths(1);

        // A product counts as fuel when any tank references it, and Distinct keeps it to one row
        // set per month.
        var fuelIds = await _db.Tanks.AsNoTracking()
            .Select(t => t.ProductId)
            .Distinct()
            .ToListAsync(ct);

        var lines = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => fuelIds.Contains(l.ProductId)
                && l.SalesInvoice.Status == SalesInvoiceStatus.Posted
                && l.SalesInvoice.InvoiceDate >= start
                && l.SalesInvoice.InvoiceDate < end)
            .Select(l => new
            {
                l.ProductId,
                l.SalesInvoice.InvoiceDate,
                l.Qty,
                l.LineTotal,
                l.TaxPct
            })
            .ToListAsync(ct);

        // Only sales and sale-return movements count as cost here.
        var cogsLines = await _db.StockLedgerEntries.AsNoTracking()
            .Where(e => fuelIds.Contains(e.ProductId)
                && e.TransactionDate >= start && e.TransactionDate < end
                && (e.ReferenceType == StockReferenceType.SalesInvoice || e.ReferenceType == StockReferenceType.SaleReturn))
            .Select(e => new
            {
                e.ProductId,
                e.TransactionDate,
                e.QuantityChangeBaseUnit,
                e.UnitCostAtTransaction
            })
            .ToListAsync(ct);

        var names = await _db.Products.AsNoTracking()
            .Where(p => fuelIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        var result = new List<FuelMarginDto>();
        for (var m = start; m < end; m = m.AddMonths(1))
        {
            var next = m.AddMonths(1);
            foreach (var id in fuelIds)
            {
                var ls = lines.Where(l => l.ProductId == id && l.InvoiceDate >= m && l.InvoiceDate < next).ToList();
                var cs = cogsLines.Where(c => c.ProductId == id && c.TransactionDate >= m && c.TransactionDate < next).ToList();
                // A month with neither sales nor ledger entries for a product gets no row, not a
                // zero row.
                if (ls.Count == 0 && cs.Count == 0) continue;

                var qty = ls.Sum(l => l.Qty);
                // Strips tax from the line total, so 115.00 at 15% becomes 100.00, and untaxed
                // lines are used as they are.
                var revenue = Math.Round(ls.Sum(l => l.TaxPct > 0 ? l.LineTotal / (1m + l.TaxPct / 100m) : l.LineTotal), 2);
                // Negates the signed sum, so an entry of -10 at 2.00 adds 20.00 of cost and +2 at
                // 2.00 takes 4.00 off.
                var cogs = Math.Round(-cs.Sum(c => c.QuantityChangeBaseUnit * c.UnitCostAtTransaction), 2);
                var margin = revenue - cogs;
                // Missing names show as "?", and margin per litre is 0 when the month's quantity
                // is not positive.
                result.Add(new FuelMarginDto(
                    Year: m.Year,
                    Month: m.Month,
                    ProductName: names.GetValueOrDefault(id, "?"),
                    Liters: qty,
                    Sales: revenue,
                    Cost: cogs,
                    Margin: margin,
                    MarginPerLiter: qty > 0 ? Math.Round(margin / qty, 2) : 0));
            }
        }

        return result;
    }
}
