/*
 * Builds read-only stock reports: low-stock items, stock valuation, movement history with running
 * balances, and batch and expiry listings. Quantities come from summing ledger quantity changes in
 * base units, except in the low-stock report, which gets its figures from the stock service and
 * then adds product names and units. Each report loads its related product data either with a
 * second query keyed by product id or with Include, and then maps the rows to DTOs in memory.
 * Every query uses AsNoTracking, so the loaded entities are not tracked for changes.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class StockReportService : IStockReportService
{
    private readonly RetailPosDbContext _db;
    private readonly IStockService _stockService;

    public StockReportService(RetailPosDbContext db, IStockService stockService)
    {
        _db = db;
        _stockService = stockService;
    }

    public async Task<IReadOnlyList<LowStockItemDto>> GetLowStockAsync(int? warehouseId = null, CancellationToken ct = default)
    {
        var lowStock = await _stockService.GetLowStockProductsAsync(warehouseId, ct);
        // Returning early skips the product lookup when the stock service found nothing.
        if (lowStock.Count == 0) return Array.Empty<LowStockItemDto>();

        var productIds = lowStock.Select(l => l.ProductId).ToList();
        var products = await _db.Products.AsNoTracking()
            .Include(p => p.BaseUnit)
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        // Rows whose product is missing from the lookup are dropped. The shortfall is clamped at
        // zero: a reorder level of 10 with stock 4 gives 6, and stock 12 gives 0. The emptiest
        // items come first.
        return lowStock
            .Where(l => products.ContainsKey(l.ProductId))
            .Select(l =>
            {
                var product = products[l.ProductId];
                return new LowStockItemDto(
                    l.ProductId,
                    product.Name,
                    product.BaseUnit?.Abbreviation ?? string.Empty,
                    l.CurrentStock,
                    l.ReorderLevel,
                    Math.Max(0m, l.ReorderLevel - l.CurrentStock));
            })
            .OrderBy(l => l.CurrentStock)
            .ToList();
    }

    public async Task<StockValuationDto> GetStockValuationAsync(int? warehouseId = null, DateTime? asOfDate = null, CancellationToken ct = default)
    {
        var query = _db.StockLedgerEntries.AsNoTracking().AsQueryable();

        if (warehouseId.HasValue)
            query = query.Where(s => s.WarehouseId == warehouseId.Value);

        if (asOfDate.HasValue)
            query = query.Where(s => s.TransactionDate <= asOfDate.Value);

        // Net stock per product is the sum of its ledger changes up to and including asOfDate,
        // compared against the full timestamp. Products with zero or negative net stock are left
        // out of the valuation.
        var grouped = await query
            .GroupBy(s => s.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                CurrentStock = g.Sum(x => x.QuantityChangeBaseUnit)
            })
            .Where(g => g.CurrentStock > 0)
            .ToListAsync(ct);

        var productIds = grouped.Select(s => s.ProductId).ToList();
        var products = await _db.Products.AsNoTracking()
            .Include(p => p.Category)
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        var lines = new List<StockValuationLineDto>();
        foreach (var row in grouped)
        {
            if (!products.TryGetValue(row.ProductId, out var product)) continue;

            // Value uses the product's current CostPrice rather than the cost recorded on each
            // ledger entry, so 5 units at 2.50 give 12.50.
            lines.Add(new StockValuationLineDto(
                product.Name,
                product.Category?.Name ?? string.Empty,
                row.CurrentStock,
                product.CostPrice,
                row.CurrentStock * product.CostPrice));
        }

        var sortedLines = lines.OrderByDescending(l => l.StockValue).ToList();
        // The total is summed over the unsorted list, which gives the same result as summing the
        // sorted one.
        return new StockValuationDto(sortedLines, lines.Sum(l => l.StockValue));
    }

    public async Task<IReadOnlyList<StockMovementLineDto>> GetStockMovementAsync(int? productId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // toDate is cut to midnight and moved forward one day, so the exclusive upper bound covers
        // all of toDate. For example, 14:00 on the 3rd becomes midnight on the 4th. fromDate keeps
        // its time part.
        var toDateInclusive = toDate.Date.AddDays(1);

        var query = _db.StockLedgerEntries.AsNoTracking()
            .Include(s => s.Product)
            .Where(s => s.TransactionDate >= fromDate && s.TransactionDate < toDateInclusive);

        if (productId.HasValue)
            query = query.Where(s => s.ProductId == productId.Value);

        var entries = await query.OrderBy(s => s.TransactionDate).ToListAsync(ct);

        // Balances start at zero for each product within the window rather than at the stock held
        // before fromDate. Entries are walked in date order, so each line shows the cumulative
        // change so far.
        var running = new Dictionary<int, decimal>();
        var result = new List<StockMovementLineDto>();

        foreach (var e in entries)
        {
            // For a product's first entry, TryGetValue leaves bal at 0.
            running.TryGetValue(e.ProductId, out var bal);
            bal += e.QuantityChangeBaseUnit;
            running[e.ProductId] = bal;

            result.Add(new StockMovementLineDto(
                e.TransactionDate,
                e.Product?.Name ?? string.Empty,
                e.ReferenceType.ToString(),
                e.QuantityChangeBaseUnit,
                bal,
                e.UnitCostAtTransaction));
        }

        return result;
    }

    public async Task<IReadOnlyList<BatchStockLineDto>> GetBatchStockReportAsync(CancellationToken ct = default)
    {
        // Sorting on the null flag first puts batches without an expiry date after all dated
        // batches, and the dated batches run from the earliest expiry.
        var batches = await _db.ProductBatches.AsNoTracking()
            .Include(b => b.Product).ThenInclude(p => p.SalesUnit)
            .Where(b => b.QuantityOnHandBaseUnit > 0)
            .OrderBy(b => b.ExpiryDate == null ? 1 : 0)
            .ThenBy(b => b.ExpiryDate)
            .ToListAsync(ct);

        return MapBatchLines(batches);
    }

    public async Task<IReadOnlyList<BatchStockLineDto>> GetExpiryReportAsync(int daysAhead, CancellationToken ct = default)
    {
        // There is no lower bound, so batches that have already expired are included. The cutoff
        // is midnight, so an expiry time later on the cutoff day falls outside it.
        var cutoff = DateTime.Today.AddDays(daysAhead);

        var batches = await _db.ProductBatches.AsNoTracking()
            .Include(b => b.Product).ThenInclude(p => p.SalesUnit)
            .Where(b => b.QuantityOnHandBaseUnit > 0
                        && b.ExpiryDate != null
                        && b.ExpiryDate <= cutoff)
            .OrderBy(b => b.ExpiryDate)
            .ToListAsync(ct);

        return MapBatchLines(batches);
    }

    private static List<BatchStockLineDto> MapBatchLines(List<ProductBatch> batches)
    {
        // Days to expiry is the whole-day difference from today and is negative once expired, so a
        // batch that expired yesterday gives -1. It is null when the batch has no expiry date.
        return batches.Select(b => new BatchStockLineDto(
            b.ProductId,
            b.Product?.Name ?? string.Empty,
            b.Product?.DrugSchedule.ToString(),
            b.BatchNo,
            b.ExpiryDate,
            b.ExpiryDate.HasValue ? (int)(b.ExpiryDate.Value.Date - DateTime.Today).TotalDays : null,
            b.QuantityOnHandBaseUnit,
            b.Product?.SalesUnit?.Abbreviation ?? string.Empty
        )).ToList();
    }
}
