using Microsoft.EntityFrameworkCore;
using RetailPOS.Application;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Reports;

internal sealed partial class ReportContext
{
    /// <summary>
    /// Sums the base-unit stock movements per product, for the given warehouse (or the
    /// report's own warehouse when none is given) and, optionally, only before a date.
    /// </summary>
    public async Task<Dictionary<int, decimal>> LoadStockBalancesAsync(int? warehouseId, DateTime? before)
    {
        var query = Db.StockLedgerEntries.AsNoTracking().AsQueryable();

        // When both this and P.WarehouseId are null, no warehouse filter is applied and movements
        // from every warehouse are summed.
        var warehouse = warehouseId ?? P.WarehouseId;
        if (warehouse.HasValue)
        {
            var wid = warehouse.Value;
            query = query.Where(e => e.WarehouseId == wid);
        }

        if (before.HasValue)
        {
            var b = before.Value;
            // Strictly earlier: movements stamped exactly at the given date are left out.
            query = query.Where(e => e.TransactionDate < b);
        }

        // Only two columns are fetched and then grouped in memory; products with no matching
        // movements get no dictionary entry.
        var rows = await query
            .Select(e => new { e.ProductId, e.QuantityChangeBaseUnit })
            .ToListAsync(Ct);

        return rows
            .GroupBy(e => e.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.QuantityChangeBaseUnit));
    }
}
