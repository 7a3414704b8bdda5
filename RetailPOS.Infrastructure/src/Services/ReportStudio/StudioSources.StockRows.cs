/*
 * Builds one stock-report row per product and warehouse pair by merging several queries into a
 * single dictionary keyed by product and warehouse id, using the local Get helper to create rows
 * on first touch. Ledger entries dated before the period start give opening quantities, and
 * entries inside the period are split into movement buckets by reference type. Sale and purchase
 * line facts add values, costs and price ranges, using the warehouse of each invoice. Every
 * non-service product without a row gets one at the main warehouse. Last purchase and last sale
 * details are then copied onto each row.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

internal static partial class StudioSources
{
    public static async Task<IReadOnlyList<StockRow>> LoadStockRowsAsync(StudioLoadContext ctx)
    {
        // Service products are dropped here, so every later lookup against this dictionary also
        // skips their ledger and invoice lines.
        var products = (await LoadProductsAsync(ctx)).Values.Where(p => !p.IsService)
            .ToDictionary(p => p.Id);
        var warehouses = await ctx.Db.Warehouses.AsNoTracking()
            .Select(w => new { w.Id, w.Name }).ToDictionaryAsync(w => w.Id, w => w.Name, ctx.Ct);
        var rows = new Dictionary<(int p, int w), StockRow>();

        // Returns the existing row or creates and stores a new one, so repeated calls for the same
        // pair add to one row. Callers must check the product is in products first, because the
        // indexer throws for an unknown id. A warehouse id with no match gets an empty name.
        StockRow Get(int productId, int warehouseId)
        {
            if (!rows.TryGetValue((productId, warehouseId), out var row))
            {
                row = new StockRow
                {
                    P = products[productId],
                    Warehouse = warehouses.TryGetValue(warehouseId, out var name) ? name : "",
                    Local = LocalName(ctx, products[productId]),
                };
                rows[(productId, warehouseId)] = row;
            }
            return row;
        }

        // ط±طµظٹط¯ ط§ظ„ط§ظپطھطھط§ط­ ظٹظڈظپظ‡طھط­ط³ط¨: آ« آ»آ» ط§ظ„ر‚ ط­ط±ظƒط§طھ ظ‚ط¨ظ„ ط¨ط¯ط§ظٹط© ط§ظ„ظپطھط±ط©
        var before = await ctx.Db.StockLedgerEntries.AsNoTracking()
            .Where(e => e.TransactionDate < ctx.From)
            .GroupBy(e => new { e.ProductId, e.WarehouseId })
            .Select(g => new { g.Key.ProductId, g.Key.WarehouseId, Qty = g.Sum(x => x.QuantityChangeBaseUnit) })
            .ToListAsync(ctx.Ct);
        // Opening is the net sum of all base-unit changes strictly before ctx.From, so a product
        // with +10 and -4 earlier opens at 6.
        foreach (var x in before)
            if (products.ContainsKey(x.ProductId))
                Get(x.ProductId, x.WarehouseId).Opening += x.Qty;

        // آ«ط®ظٹط· STOCK MOVEMENTF ظ…ط¬ظ…ظ‘ط¹ ظ…ظ† ط¯ظپطھط± ط§ظ„ط­ط±ظƒط§طھ ط­ط³ط¨ ظ†ظˆط¹ ط§ظ„ظ…ط±ط¬ط¹ (feedback_abcfg_exclusive_read)
        var moves = await ctx.Db.StockLedgerEntries.AsNoTracking()
            .Where(e => e.TransactionDate >= ctx.From && e.TransactionDate < ctx.To)
            .Select(e => new { e.ProductId, e.WarehouseId, e.ReferenceType, e.QuantityChangeBaseUnit })
            .ToListAsync(ctx.Ct);
        // Moves cover the half-open range from ctx.From up to but excluding ctx.To, which matches
        // the opening cutoff so no entry is counted twice.
        foreach (var m in moves)
        {
            if (!products.ContainsKey(m.ProductId)) continue;
            var row = Get(m.ProductId, m.WarehouseId);
            var q = m.QuantityChangeBaseUnit;
            // Quantities keep their ledger sign, so sales and transfers out normally add negative
            // amounts to their buckets, and reference types not listed fall into Other.
            switch (m.ReferenceType)
            {
                case StockReferenceType.PurchaseInvoice:
                    row.Purchased += q; break;
                case StockReferenceType.PurchaseReturn:
                case StockReferenceType.PurchaseVoid:
                    row.PurchaseReturned += q; break;
                case StockReferenceType.SalesInvoice:
                case StockReferenceType.SaleVoid:
                    row.Sold += q; break;
                case StockReferenceType.SaleReturn:
                    row.SalesReturned += q; break;
                case StockReferenceType.OpeningStock:
                case StockReferenceType.StockCountVariance:
                case StockReferenceType.StockAdjustment:
                    row.Adjusted += q; break;
                case StockReferenceType.StockTransferIn:
                    row.TransferIn += q; break;
                case StockReferenceType.StockTransferOut:
                    row.TransferOut += q; break;
                // feedback_bom_vs_product_taxonomy: ط§ظ„طھطµظ†ظٹط¹ ظ…ظ† ط§ظ„ظˆطµظپط© ظ…ط§ظ„ظٹطھط§ظ‹ ظ„ط§ طھظ‚ظ†ظٹطھط§ظ‹
                case StockReferenceType.ProductionConsumption:
                case StockReferenceType.ProductionOutput:
                    row.Production += q; break;
                default:
                    row.Other += q; break;
            }
        }

        // ط®ظٹط· SALES POS ط§ظ„ظپط§طھظˆط±ط© ظ…ظڈط±ط­ظ‘ظ„ط© + ط¢ط®ط± ط³ط¹ط± ط¨ظٹط¹
        var sales = await ctx.Facts.Sales()
            .Select(s => new { s.Id, s.WarehouseId }).ToListAsync(ctx.Ct);
        var salesWh = sales.ToDictionary(s => s.Id, s => s.WarehouseId);
        // A line is skipped when its invoice is not in salesWh, because without it there is no
        // warehouse to put the line under.
        foreach (var l in await ctx.Facts.SaleLineFactsAsync(true))
        {
            if (!products.ContainsKey(l.ProductId) ||
                !salesWh.TryGetValue(l.InvoiceId, out var wId)) continue;
            var row = Get(l.ProductId, wId);
            row.SalesValue += l.Revenue;
            row.CostOfSales += l.Cost;
            // The first line for a row sets both min and max to its price; later lines only widen
            // the range.
            row.MinSoldPrice = row.MinSoldPrice is { } mn ? Math.Min(mn, l.UnitPrice) : l.UnitPrice;
            row.MaxSoldPrice = row.MaxSoldPrice is { } mx ? Math.Max(mx, l.UnitPrice) : l.UnitPrice;
        }

        // ط®ظٹط· PURCHASES مپ«ظ…ط¬ذ¸ظ…ظڈط¹ ظ…ظ† ط³ط·ظˆط± ط§ظ„ظپظˆط§طھظٹط±
        var purch = await ctx.Facts.Purchases().Select(p => new { p.Id, p.WarehouseId })
            .ToListAsync(ctx.Ct);
        var purchWh = purch.ToDictionary(p => p.Id, p => p.WarehouseId);
        // Purchase values are placed by the warehouse of their invoice, in the same way as sales.
        foreach (var l in await ctx.Facts.PurchaseLineFactsAsync())
        {
            if (!products.ContainsKey(l.ProductId) ||
                !purchWh.TryGetValue(l.InvoiceId, out var wId)) continue;
            Get(l.ProductId, wId).PurchaseValue += l.Value;
        }

        // These lines are not limited to the report period: any non-cancelled invoice dated before
        // ctx.To can be the last purchase.
        var lastBuyRows = await ctx.Db.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => l.PurchaseInvoice!.Status != PurchaseInvoiceStatus.Cancelled &&
                        l.PurchaseInvoice.InvoiceDate < ctx.To)
            .Select(l => new
            {
                l.ProductId,
                l.PurchaseInvoice.InvoiceDate,
                l.PurchaseInvoiceId,
                l.UnitCost,
                l.DiscountPct,
                Supplier = l.PurchaseInvoice.Supplier.Name,
            })
            .ToListAsync(ctx.Ct);
        // Sorting by date and then by invoice id makes the choice fixed when two invoices share a
        // date; the last one wins.
        var lastBuy = lastBuyRows.GroupBy(l => l.ProductId).ToDictionary(
            g => g.Key, g => g.OrderBy(l => l.InvoiceDate)
                .ThenBy(l => l.PurchaseInvoiceId).Last());

        // Only completed sales invoices count here, unlike the purchase query, which excludes only
        // cancelled invoices.
        var lastSaleRows = await ctx.Db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.SalesInvoice!.Status == SalesInvoiceStatus.Completed &&
                        l.SalesInvoice.InvoiceDate < ctx.To)
            .Select(l => new
            {
                l.ProductId, l.SalesInvoice.InvoiceDate, l.SalesInvoiceId, l.UnitPrice,
            })
            .ToListAsync(ctx.Ct);
        var lastSale = lastSaleRows.GroupBy(l => l.ProductId).ToDictionary(
            g => g.Key, g => g.OrderBy(l => l.InvoiceDate)
                .ThenBy(l => l.SalesInvoiceId).Last());

        // ط¯ط¹ظ…: ظٹط®طھظپظٹ ط§ظ„ظ…طµط¯ط± ط§ظ„ظٹطھظٹظ… ط¨ط§ظ„ظƒظ„ظٹط© (Ø§ظ„ر€ Engine)ط› (: ر… خ³ ط­) ظپظ‚ط· = ط¨طµظٹط؛ط© (dened)
        var mainWhId = await ctx.Db.Warehouses.AsNoTracking().OrderByDescending(w => w.IsMainWarehouse)
            .ThenBy(w => w.Id).Select(w => (int?)w.Id).FirstOrDefaultAsync(ctx.Ct) ?? 0;
        var stocked = rows.Keys.Select(k => k.p).ToHashSet();
        // Products with no activity still get a zero row, so every non-service product shows in
        // the report.
        foreach (var p in products.Values.Where(p => !stocked.Contains(p.Id)).ToList())
            Get(p.Id, mainWhId);

        foreach (var row in rows.Values)
        {
            // Last purchase and sale data are per product, so every warehouse row of the same
            // product gets the same values.
            if (lastBuy.TryGetValue(row.P.Id, out var lb))
            {
                // The discount is applied as a percentage and rounded to four places: a unit cost
                // of 10 with 15 percent discount gives 10 × 0.85 = 8.5.
                row.LastPurchaseCost = Math.Round(lb.UnitCost *
                    (1 - lb.DiscountPct / 100m), 4);
                row.LastPurchaseDate = lb.InvoiceDate;
                row.LastSupplier = lb.Supplier;
            }
            if (lastSale.TryGetValue(row.P.Id, out var ls))
            {
                row.LastSalePrice = ls.UnitPrice;
                row.LastSaleDate = ls.InvoiceDate;
            }
        }
        return rows.Values.OrderBy(r => r.P.Name).ThenBy(r => r.Warehouse).ToList();
    }
}
