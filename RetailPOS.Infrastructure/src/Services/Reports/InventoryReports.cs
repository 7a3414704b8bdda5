/*
 * Builds the inventory report catalogue. All yields one definition per report, each pairing a
 * column layout with an async row builder that receives a ReportContext. Stock-position reports
 * combine a product-id-to-quantity map from StockOnHandAsync with the product list, then filter
 * each product and price it at cost and sale price; ValuationBy does the same per category or
 * brand. Movement, adjustment, transfer and count reports query the EF Core sets directly over the
 * half-open [From, To) window, project only the fields they use into anonymous types, and do
 * grouping, signing and ordering in memory. Turnover and ABC work from sale-line facts, and the
 * hygiene reports check product master data field by field.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Application.DTOs;
using PM = RetailPOS.Domain.Enums.PermissionModule;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// Inventory domain — current stock position, movement, stock-taking and
/// product-data-hygiene reports.
///
/// Where a report reads the ledger or document lines directly, its dimension
/// filters are pushed into the SQL query and only the columns it uses are
/// projected.
/// </summary>
internal static class InventoryReports
{
    /// <summary>
    /// Group name passed to each definition in this class.
    /// </summary>
    private const string G = "Inventory";
    /// <summary>
    /// Every report here asks for this one permission, including the pricing and data-quality
    /// reports.
    /// </summary>
    private const PM View  = PM.Reports_InventoryView;

    /// <summary>
    /// An iterator, so the definitions are created afresh each time the sequence is enumerated, in
    /// the order they are yielded.
    /// </summary>
    public static IEnumerable<ReportDefinition> All()
    {
        // ── Stock ────────────────────────────────────────────────────────
        yield return R.Def("stock.on-hand", G, View).F(ReportFilterKind.Warehouse)
            .Cols(C.Text("Code"), C.Text("Product"), C.Text("Category"),
                C.Text("Unit"), C.Qty("Qty", false), C.Money("Cost", false),
                C.Money("StockValue"), C.Money("SaleValue"))
            .Rows(async ctx =>
            {
                // Stock is taken as of the end of the range. Products with a missing or zero entry
                // are dropped, while negative positions stay in the report.
                var stock = await ctx.StockOnHandAsync(ctx.AsOfEnd);
                return (await ctx.ProductsAsync()).Where(p => stock.GetValueOrDefault(p.Id) != 0).Select(p =>
                {
                    // Indexing cannot miss: the filter passed only ids with a nonzero entry, which
                    // a missing key cannot give. StockValue uses cost and SaleValue uses price, so
                    // 5 units at cost 2 and price 3 give 10 and 15.
                    var q = stock[p.Id];
                    return ReportContext.Row(p.Code, p.Name, p.Category, p.Unit, q, p.Cost, q * p.Cost, q * p.Price);
                });
            });

        yield return R.Def("stock.valuation", G, View).F(ReportFilterKind.Warehouse, ReportFilterKind.Category)
            .Cols(C.Text("Warehouse"), C.Text("Product"), C.Text("Unit"),
                C.Qty("Qty", false), C.Money("Value", false))
            .Rows(async ctx =>
            {
                // Keyed by id so that ledger rows for products the product list doesn't return are
                // discarded before grouping.
                var products = (await ctx.ProductsAsync()).ToDictionary(p => p.Id);
                // The whole ledger is read with no date bound, so each balance is the sum of every
                // entry posted for that warehouse and product.
                var qLedger  = ctx.Db.StockLedgerEntries.AsNoTracking().AsQueryable();
                if (ctx.P.WarehouseId is { } w) qLedger = qLedger.Where(e => e.WarehouseId == w);
                var moves = await qLedger.Select(e => new { e.WarehouseId, Warehouse = e.Warehouse.Name, e.ProductId, e.QuantityChangeBaseUnit }).ToListAsync(ctx.Ct);
                // One row per warehouse-and-product pair. The name comes from the group's first
                // entry because every entry in the group shares the warehouse id. Pairs netting to
                // zero are dropped, and the value uses the product's current cost, so 12 units at
                // cost 4 give 48.
                return moves.Where(e => products.ContainsKey(e.ProductId))
                    .GroupBy(e => (e.WarehouseId, e.ProductId))
                    .Select(g => new { g.First().Warehouse, P = products[g.Key.ProductId], Qty = g.Sum(e => e.QuantityChangeBaseUnit) })
                    .Where(x => x.Qty != 0)
                    .OrderBy(x => x.Warehouse).ThenBy(x => x.P.Name)
                    .Select(x => ReportContext.Row(x.Warehouse, x.P.Name, x.P.Unit, x.Qty, x.Qty * x.P.Cost));
            });

        // The category and brand variants share ValuationBy and differ only in the grouping key.
        yield return R.Def("stock.by-category", G, View).F(ReportFilterKind.Warehouse)
            .Cols(C.Text("Category"), C.Int("Items", false), C.Qty("Qty", false),
                C.Money("Value"), C.Money("SaleValue"),
                C.Text("Share"))
            .Rows(async ctx => await ValuationBy(ctx, p => p.Category));

        // Null and empty brands both map to "-", so they form one bucket rather than separate null
        // and empty groups.
        yield return R.Def("stock.by-brand", G, View).F(ReportFilterKind.Warehouse)
            .Cols(C.Text("Brand"), C.Int("Items", false), C.Qty("Qty", false),
                C.Money("Value"), C.Money("SaleValue"),
                C.Text("Share"))
            .Rows(async ctx => await ValuationBy(ctx, p => string.IsNullOrEmpty(p.Brand) ? "-" : p.Brand));

        yield return R.Def("stock.low", G, View).F(ReportFilterKind.Warehouse)
            .Cols(C.Text("Code"), C.Text("Product"), C.Qty("OnHand", false),
                C.Qty("ReorderLevel", false), C.Qty("MaxLevel", false),
                C.Qty("ToOrder", false), C.Money("Cost", false), C.Money("OrderValue"))
            .Rows(async ctx =>
            {
                var stock = await ctx.StockOnHandAsync();
                // Only active products with a positive reorder level are checked, and a product
                // sitting exactly at its reorder level is included.
                return (await ctx.ProductsAsync()).Where(p => p.IsActive && p.ReorderLevel > 0 && stock.GetValueOrDefault(p.Id) <= p.ReorderLevel).Select(p =>
                {
                    var onHand   = stock.GetValueOrDefault(p.Id);
                    // Order up to the product's maximum level — when one is
                    // configured and above the reorder point — otherwise restock
                    // to twice the reorder level; the order quantity never goes below zero.
                    var target   = p.MaxLevel > p.ReorderLevel ? p.MaxLevel : p.ReorderLevel * 2m;
                    // Example: reorder level 10, no maximum and 4 on hand give a target of 20 and
                    // 16 to order; with a maximum of 25 the order is 21.
                    var toOrder  = Math.Max(0m, target - onHand);
                    return ReportContext.Row(p.Code, p.Name, onHand, p.ReorderLevel, p.MaxLevel, toOrder, p.Cost, toOrder * p.Cost);
                });
            });

        yield return R.Def("stock.above-max", G, View).F(ReportFilterKind.Warehouse)
            .Cols(C.Text("Product"), C.Qty("OnHand", false), C.Qty("MaxLevel", false),
                C.Qty("Excess", false), C.Money("Cost", false), C.Money("ExcessValue"))
            .Rows(async ctx =>
            {
                var stock = await ctx.StockOnHandAsync();
                // Products without a positive MaxLevel are skipped.
                return (await ctx.ProductsAsync()).Where(p => p.MaxLevel > 0 && stock.GetValueOrDefault(p.Id) > p.MaxLevel).Select(p =>
                {
                    // Direct indexing is safe because passing the filter requires a stock entry
                    // above a positive maximum. For example, 30 on hand against a maximum of 20
                    // gives an excess of 10, valued at 10 × cost.
                    var onHand = stock[p.Id];
                    return ReportContext.Row(p.Name, onHand, p.MaxLevel, onHand - p.MaxLevel, (onHand - p.MaxLevel) * p.Cost);
                });
            });

        yield return R.Def("stock.no-movement", G, View).F(ReportFilterKind.Warehouse)
            .Cols(C.Text("Code"), C.Text("Product"), C.Text("Category"),
                C.Date("LastSale"), C.Money("Price", false))
            .Rows(async ctx =>
            {
                var stock = await ctx.StockOnHandAsync();
                var last  = await ctx.LastSaleDateAsync();
                // Active products with no stock are listed, a missing map entry counting as zero.
                // LastSale stays null when LastSaleDateAsync has no entry for the product.
                return (await ctx.ProductsAsync()).Where(p => p.IsActive && stock.GetValueOrDefault(p.Id) == 0).Select(p =>
                    ReportContext.Row(p.Code, p.Name, p.Category, last.TryGetValue(p.Id, out var d) ? (object)d : null, p.Price));
            });

        yield return R.Def("stock.negative", G, View).F(ReportFilterKind.Warehouse)
            .Cols(C.Text("Code"), C.Text("Product"), C.Qty("OnHand", false), C.Money("Value", false))
            .Rows(async ctx =>
            {
                var stock = await ctx.StockOnHandAsync();
                // Indexing cannot miss because a negative value can only come from an existing
                // entry. The value is negative too: −3 at cost 5 gives −15.
                return (await ctx.ProductsAsync()).Where(p => stock.GetValueOrDefault(p.Id) < 0)
                    .Select(p => ReportContext.Row(p.Code, p.Name, stock[p.Id], stock[p.Id] * p.Cost));
            });

        yield return R.Def("stock.slow-moving", G, View).F(ReportFilterKind.Warehouse, ReportFilterKind.Category).DefaultDays(90)
            .Cols(C.Text("Product"), C.Qty("OnHand", false), C.Money("Value"),
                C.Date("LastSale"), C.Int("DaysSinceSale", false))
            .Rows(async ctx =>
            {
                var stock  = await ctx.StockOnHandAsync();
                var last   = await ctx.LastSaleDateAsync();
                // Days defaults to 90 for this report. The cutoff is midnight of a calendar day,
                // so a last sale at any time on the cutoff day keeps the product off the report.
                var cutoff = DateTime.Today.AddDays(-ctx.P.Days);
                // A product is included when it has positive stock and was either never sold or
                // last sold before the cutoff. Rows are sorted by stock value, largest first.
                // DaysSinceSale compares calendar dates, so a sale 120 days ago shows 120 and a
                // never-sold product shows null.
                return (await ctx.ProductsAsync())
                    .Where(p => stock.GetValueOrDefault(p.Id) > 0 && (!last.TryGetValue(p.Id, out var d) || d < cutoff))
                    .Select(p => (p, q: stock[p.Id], d: last.TryGetValue(p.Id, out var dd) ? (DateTime?)dd : null))
                    .OrderByDescending(x => x.q * x.p.Cost)
                    .Select(x => ReportContext.Row(x.p.Name, x.q, x.q * x.p.Cost, x.d, x.d is { } t ? (object)(DateTime.Today - t.Date).Days : null));
            });

        // ── Movements ────────────────────────────────────────────────────
        yield return R.Def("stock.movements", G, View).F(ReportFilterKind.Product, ReportFilterKind.Warehouse)
            .Cols(C.Date("Date"), C.Text("Product"), C.Text("Warehouse"),
                C.Text("Type"), C.Int("Reference", false),
                C.Qty("In", false), C.Qty("Out", false), C.Qty("Balance", false),
                C.Money("Cost", false))
            .Rows(async ctx =>
            {
                var opening   = await ctx.StockOnHandAsync(ctx.From);                                       // qty before From
                // The window is half-open: entries at From are included and entries at To are not.
                var qTo  = ctx.Db.StockLedgerEntries.AsNoTracking().Where(e => e.TransactionDate >= ctx.From && e.TransactionDate < ctx.To);
                if (ctx.P.ProductId is { } pp) qTo = qTo.Where(e => e.ProductId == pp);
                if (ctx.P.WarehouseId is { } ww) qTo = qTo.Where(e => e.WarehouseId == ww);
                var moves     = await qTo.Select(e => new { e.Id, e.TransactionDate, e.ProductId, Product = e.Product.Name, Warehouse = e.Warehouse.Name, e.ReferenceType, e.ReferenceId, e.QuantityChangeBaseUnit, e.UnitCostAtTransaction }).ToListAsync(ctx.Ct);
                // Running balance per product, seeded from its position at From.
                var balances  = new Dictionary<int, decimal>();
                var rows      = new List<object?[]>();
                // Sorting by product, then date, then Id keeps each product's movements together
                // and in posting order. Id breaks ties between entries with the same timestamp,
                // and the running balance depends on that order.
                foreach (var m in moves.OrderBy(e => e.Product).ThenBy(e => e.TransactionDate).ThenBy(e => e.Id))
                {
                    // A product's first movement seeds from its opening quantity and later ones
                    // from the stored balance. Example: opening 5, then +10 and −3, give rows In
                    // 10 Balance 15, then Out 3 Balance 12.
                    var balance = balances.TryGetValue(m.ProductId, out var b) ? b : opening.GetValueOrDefault(m.ProductId);
                    balance += m.QuantityChangeBaseUnit;
                    balances[m.ProductId] = balance;
                    // In and Out are both non-negative: each change goes to exactly one of them
                    // and the other gets 0.
                    rows.Add(ReportContext.Row(m.TransactionDate, m.Product, m.Warehouse, m.ReferenceType.ToString(), m.ReferenceId,
                        m.QuantityChangeBaseUnit > 0 ? m.QuantityChangeBaseUnit : 0m, m.QuantityChangeBaseUnit < 0 ? -m.QuantityChangeBaseUnit : 0m, balance, m.UnitCostAtTransaction));
                }
                return rows;
            });

        yield return R.Def("stock.movement-by-type", G, View).F(ReportFilterKind.Product, ReportFilterKind.Warehouse)
            .Cols(C.Text("Type"), C.Int("Count", false), C.Qty("QtyIn", false),
                C.Qty("QtyOut", false), C.Money("Value"))
            .Rows(async ctx =>
            {
                var wRef = ctx.P.WarehouseId;
                var qMove = ctx.Db.StockLedgerEntries.AsNoTracking().Where(e => e.TransactionDate >= ctx.From && e.TransactionDate < ctx.To);
                if (wRef is { } ww) qMove = qMove.Where(e => e.WarehouseId == ww);
                if (ctx.P.ProductId is { } pp) qMove = qMove.Where(e => e.ProductId == pp);
                var moves = await qMove.Select(e => new { e.ReferenceType, e.QuantityChangeBaseUnit, e.UnitCostAtTransaction }).ToListAsync(ctx.Ct);
                // Groups are ordered by enum value, not by name. QtyIn sums the positive changes,
                // QtyOut negates the sum of the negative ones, and Value is the signed net cost:
                // +10 and −4 at cost 2 give In 10, Out 4 and Value 12.
                return moves.GroupBy(e => e.ReferenceType)
                    .OrderBy(g => g.Key).Select(g => ReportContext.Row(g.Key.ToString(), g.Count(), g.Where(e => e.QuantityChangeBaseUnit > 0).Sum(e => e.QuantityChangeBaseUnit),
                        -g.Where(e => e.QuantityChangeBaseUnit < 0).Sum(e => e.QuantityChangeBaseUnit), g.Sum(e => e.QuantityChangeBaseUnit * e.UnitCostAtTransaction)));
            });

        yield return R.Def("stock.adjustments", G, View).F(ReportFilterKind.Product)
            .Cols(C.Text("Ref"), C.Date("Date"), C.Text("Warehouse"), C.Text("Type"),
                C.Text("Reason"), C.Text("Product"),
                C.Qty("Delta", false), C.Money("Cost", false), C.Money("Value"),
                C.Code("Status"))
            .Rows(async ctx =>
            {
                var p = ctx.P.ProductId;
                var q = ctx.Db.StockAdjustmentLines.AsNoTracking().Where(l => l.StockAdjustment.AdjustmentDate >= ctx.From && l.StockAdjustment.AdjustmentDate < ctx.To);
                var wRef = ctx.P.WarehouseId;
                if (wRef is { } w) q = q.Where(l => l.StockAdjustment.WarehouseId == w);
                if (p is { } pp) q = q.Where(l => l.ProductId == pp);
                // A line's own reason wins, and the header reason is used only when the line's is
                // null.
                var lines = await q.Select(l => new { l.StockAdjustment.AdjustmentNo, l.StockAdjustment.AdjustmentDate, Warehouse = l.StockAdjustment.Warehouse.Name, l.StockAdjustment.Type, Reason = l.Reason ?? l.StockAdjustment.Reason, Product = l.Product.Name, l.QuantityBaseUnit, l.UnitCost, l.StockAdjustment.ApprovalStatus }).ToListAsync(ctx.Ct);
                // Decrease lines are made negative, so Delta and Value carry the direction. For
                // example, 3 units at cost 4 on a Decrease adjustment give −3 and −12, while other
                // types keep the stored quantity.
                return lines.OrderBy(l => l.AdjustmentDate).Select(l => { var d = l.Type == StockAdjustmentType.Decrease ? -l.QuantityBaseUnit : l.QuantityBaseUnit; return ReportContext.Row(l.AdjustmentNo, l.AdjustmentDate, l.Warehouse, l.Type.ToString(), l.Reason, l.Product, d, l.UnitCost, d * l.UnitCost, l.ApprovalStatus.ToString()); });
            });

        yield return R.Def("stock.adjustments-by-reason", G, View).F(ReportFilterKind.Product, ReportFilterKind.Warehouse)
            .Cols(C.Text("Reason"), C.Int("Count", false), C.Money("Increase", false),
                C.Money("Decrease", false), C.Money("Net"))
            .Rows(async ctx =>
            {
                // Cancelled adjustments are excluded from these totals.
                var q = ctx.Db.StockAdjustmentLines.AsNoTracking().Where(l => l.StockAdjustment.AdjustmentDate >= ctx.From && l.StockAdjustment.AdjustmentDate < ctx.To && l.StockAdjustment.ApprovalStatus != RetailPOS.Domain.Enums.ApprovalStatus.Cancelled);
                var wRef = ctx.P.WarehouseId;
                if (wRef is { } w) q = q.Where(l => l.StockAdjustment.WarehouseId == w);
                if (ctx.P.ProductId is { } pp) q = q.Where(l => l.ProductId == pp);
                // Aggregated client-side: the header reason is the bucket, blank
                // ones pooled under "-".
                var lines = await q.Select(l => new { l.StockAdjustment.Reason, l.StockAdjustment.Type, Value = l.QuantityBaseUnit * l.UnitCost}).ToListAsync(ctx.Ct);
                // Reasons are trimmed before grouping, so " Damage" and "Damage" share a bucket,
                // but the comparison is case-sensitive. Increase and Decrease are both positive
                // sums and Net subtracts them: 30 up and 50 down give Net −20. A line whose type
                // is neither Increase nor Decrease adds to Count only.
                return lines.GroupBy(l => string.IsNullOrWhiteSpace(l.Reason) ? "-" : l.Reason!.Trim())
                    .Select(g => ReportContext.Row(g.Key, g.Count(), g.Where(l => l.Type == StockAdjustmentType.Increase).Sum(l => l.Value),
                        g.Where(l => l.Type == StockAdjustmentType.Decrease).Sum(l => l.Value),
                        g.Where(l => l.Type == StockAdjustmentType.Increase).Sum(l => l.Value) - g.Where(l => l.Type == StockAdjustmentType.Decrease).Sum(l => l.Value)));
            });

        yield return R.Def("stock.transfers", G, View).F(ReportFilterKind.Product)
            .Cols(C.Text("Ref"), C.Date("Date"), C.Text("From"), C.Text("To"),
                C.Text("Product"), C.Qty("Qty", false), C.Money("Value"),
                C.Code("Status"))
            .Rows(async ctx =>
            {
                var p = ctx.P.ProductId;
                // One row per transfer line, ordered by transfer date, valued at quantity times
                // the line's own unit cost.
                var q = ctx.Db.StockTransferLines.AsNoTracking().Where(l => l.StockTransfer.TransferDate >= ctx.From && l.StockTransfer.TransferDate < ctx.To);
                if (p is { } pp) q = q.Where(l => l.ProductId == pp);
                var lines = await q.Select(l => new { l.StockTransfer.TransferNo, l.StockTransfer.TransferDate, From = l.StockTransfer.FromWarehouse.Name, To = l.StockTransfer.ToWarehouse.Name, Product = l.Product.Name, l.QuantityBaseUnit, l.UnitCost, l.StockTransfer.Status }).ToListAsync(ctx.Ct);
                return lines.OrderBy(l => l.TransferDate).Select(l => ReportContext.Row(l.TransferNo, l.TransferDate, l.From, l.To, l.Product, l.QuantityBaseUnit, l.QuantityBaseUnit * l.UnitCost, l.Status.ToString()));
            });

        yield return R.Def("stock.count-variance", G, View).F(ReportFilterKind.Warehouse)
            .Cols(C.Text("Ref"), C.Date("Date"), C.Text("Warehouse"), C.Text("Product"),
                C.Qty("System", false), C.Qty("Counted", false), C.Qty("Variance", false),
                C.Money("Value"), C.Code("Status"))
            .Rows(async ctx =>
            {
                var wRef = ctx.P.WarehouseId;
                var q = ctx.Db.StockCountLines.AsNoTracking().Where(l => l.StockCount.CountDate >= ctx.From && l.StockCount.CountDate < ctx.To);
                if (wRef is { } w) q = q.Where(l => l.StockCount.WarehouseId == w);
                // Cost is the product's current CostPrice, not a cost captured at count time.
                var lines = await q.Select(l => new { l.StockCount.CountNo, l.StockCount.CountDate, Warehouse = l.StockCount.Warehouse.Name, Product = l.Product.Name, Cost = l.Product.CostPrice, l.SystemQty, l.CountedQty, l.StockCount.Status }).ToListAsync(ctx.Ct);
                // Lines where the counted and system quantities match are dropped in memory.
                // Variance is counted minus system, so 8 counted against 10 recorded gives −2,
                // valued at −2 × cost; a positive variance is a surplus.
                return lines.Where(l => l.CountedQty != l.SystemQty).OrderBy(l => l.CountDate)
                    .Select(l => ReportContext.Row(l.CountNo, l.CountDate, l.Warehouse, l.Product, l.SystemQty, l.CountedQty, l.CountedQty - l.SystemQty, (l.CountedQty - l.SystemQty) * l.Cost, l.Status.ToString()));
            });

        yield return R.Def("stock.batches-expiring", G, View).F(ReportFilterKind.Category).DefaultDays(30)
            .Cols(C.Text("Product"), C.Text("Batch"), C.Date("Expiry"),
                C.Int("DaysLeft", false), C.Qty("OnHand", false),
                C.Money("Value"))
            .Rows(async ctx =>
            {
                // The cutoff is exclusive, so it sits one day past the window
                // to keep batches that expire on its last day.
                var cutoff = DateTime.Today.AddDays(Math.Max(0, ctx.P.Days) + 1);
                var cat = ctx.P.CategoryId;
                // Only batches with stock on hand and an expiry date are read. There is no lower
                // bound, so batches already past expiry are listed too.
                var q = ctx.Db.ProductBatches.AsNoTracking().Where(b => b.QuantityOnHandBaseUnit > 0 && b.ExpiryDate != null && b.ExpiryDate < cutoff);
                if (cat is { } c) q = q.Where(b => b.Product.CategoryId == c);
                var batches = await q.Select(b => new { Product = b.Product.Name, b.BatchNo, b.ExpiryDate, b.QuantityOnHandBaseUnit, b.CostPriceAtReceipt }).ToListAsync(ctx.Ct);
                // DaysLeft compares calendar dates. With Days 30 the cutoff is today plus 31, so a
                // batch expiring in 30 days is kept and shows 30, and one that expired yesterday
                // shows −1. Value uses the batch's receipt cost.
                return batches.OrderBy(b => b.ExpiryDate).Select(b => ReportContext.Row(b.Product, b.BatchNo, b.ExpiryDate, (b.ExpiryDate!.Value.Date - DateTime.Today).Days, b.QuantityOnHandBaseUnit, b.QuantityOnHandBaseUnit * b.CostPriceAtReceipt));
            });

        yield return R.Def("stock.turnover", G, View).F(ReportFilterKind.Warehouse, ReportFilterKind.Category)
            .Cols(C.Text("Product"), C.Qty("Sold", false), C.Money("COGS", false),
                C.Money("OnHandValue", false), C.Int("Turns", false),
                C.Int("DaysOfCover", false))
            .Rows(async ctx =>
            {
                var products = (await ctx.ProductsAsync()).ToDictionary(p => p.Id);
                // Stock is valued as of To.
                var stock    = await ctx.StockOnHandAsync(ctx.To);
                // Category-limited in the join (sales + POS, returns offsetting,
                // there being no dedicated return-line table) — only the matching
                // products' lines are read.
                var lines    = await ctx.SaleLineFactsAsync(true);
                // Units sold and their line cost (cost of goods sold), per product.
                var units    = lines.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Qty));
                // The per-product COGS feeds the COGS column and the cover rate, while the unit
                // totals go into the Sold column.
                var cogs     = lines.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Cost));
                // An inclusive day count of at least 1: a same-day window counts 1, and a window
                // ending 29 days after it starts counts 30.
                var days     = Math.Max(1, (ctx.P.ToDate.Date - ctx.P.FromDate.Date).Days + 1);
                // Products appear if they have sale lines or positive stock.
                return products.Values.Where(p => cogs.ContainsKey(p.Id) || stock.GetValueOrDefault(p.Id) > 0).Select(p =>
                {
                    var sold = cogs.GetValueOrDefault(p.Id);
                    // Negative stock is valued as zero.
                    var value = Math.Max(0m, stock.GetValueOrDefault(p.Id)) * p.Cost;
                    var daily = sold / days;
                    // Turns is COGS over stock value. Cover is days of stock at the daily COGS
                    // rate: COGS of 300 over 30 days is 10 a day, so a value of 150 covers 15
                    // days. Math.Round uses banker's rounding, so 12.5 becomes 12. Cover is null
                    // with no sales, and rows sort by COGS.
                    return (Name: p.Name, Units: units.GetValueOrDefault(p.Id), Sold: sold, Value: value, Turns: ReportContext.Div(sold, value), Cover: daily > 0 ? (int?)Math.Round(value / daily) : null);
                }).OrderByDescending(x => x.Sold)
                  .Select(x => ReportContext.Row(x.Name, x.Units, x.Sold, x.Value, x.Turns, x.Cover));
            });

        // ABC (Pareto) — rank products by sales revenue over the window; the
        // running cumulative share decides each product's class.
        yield return R.Def("stock.abc", G, View).F(ReportFilterKind.Warehouse, ReportFilterKind.Category)
            .Cols(C.Text("Product"), C.Money("Sales"),
                C.Text("Share"), C.Text("Cumulative"), C.Code("Class"))
            .Rows(async ctx =>
            {
                var lines = await ctx.SaleLineFactsAsync(false);
                // Products are ordered by revenue, highest first, which the running cumulative
                // share relies on.
                var bySold = lines.GroupBy(l => l.ProductId)
                    .Select(g => (product: g.First().Product, sales: g.Sum(l => l.Revenue))).OrderByDescending(x => x.sales).ToList();
                var total = bySold.Sum(x => x.sales);
                decimal running = 0;
                // A counter (`running++`) under LINQ's deferred evaluation would
                // tally every bucket assigned over the window's life — realise
                // it as a loop so the increment happens exactly once per product.
                var rows = new List<object?[]>();
                foreach (var (product, sales) in bySold)
                {
                    running += sales;
                    var cum = ReportContext.Pct(running, total);
                    var cumBefore = ReportContext.Pct(running - sales, total);
                    // The class depends on the share before this product is added, so the product
                    // that crosses 80 still gets A. Reading the thresholds as percentages, sales
                    // of 70, 20 and 10 out of 100 give prior shares of 0, 70 and 90, hence A, A
                    // and B.
                    var cls = cumBefore < 80 ? "A" : cumBefore < 95 ? "B" : "C";
                    rows.Add(ReportContext.Row(product, sales, ReportContext.Pct(sales, total), cum, cls));
                }
                return rows;
            });

        // ── Product data hygiene ─────────────────────────────────────────
        yield return R.Def("stock.price-check", G, View)
            .Cols(C.Text("Code"), C.Text("Barcode"), C.Text("Product"), C.Text("Category"),
                C.Text("Unit"), C.Money("Cost", false), C.Money("Price", false),
                C.Money("MinPrice", false), C.Pct("Margin"), C.Pct("Tax"))
            .Rows(async ctx => (await ctx.ProductsAsync(true)).Where(p => p.IsActive).Select(p =>
                ReportContext.Row(p.Code, p.Barcode, p.Name, p.Category, p.Unit, p.Cost, p.Price, p.MinPrice, ReportContext.Pct(p.Price - p.Cost, p.Price), p.TaxRate)));

        // Flags active products priced at or below cost, or with a set minimum price below cost; a
        // MinPrice of zero is not checked. When both conditions hold, Issue names the price.
        // Margin is measured on the selling price, so price 10 and cost 7 give 3 over 10.
        yield return R.Def("stock.below-cost", G, View)
            .Cols(C.Text("Product"), C.Money("Cost", false), C.Money("Price", false),
                C.Money("MinPrice", false), C.Pct("Margin"), C.Text("Issue"))
            .Rows(async ctx => (await ctx.ProductsAsync()).Where(p => p.IsActive && (p.Price <= p.Cost || (p.MinPrice > 0 && p.MinPrice < p.Cost))).Select(p =>
                ReportContext.Row(p.Name, p.Cost, p.Price, p.MinPrice, ReportContext.Pct(p.Price - p.Cost, p.Price),
                    p.Price <= p.Cost ? "PriceAtOrBelowCost" : "MinPriceBelowCost")));

        yield return R.Def("stock.data-quality", G, View)
            .Cols(C.Text("Code"), C.Text("Product"), C.Text("Issue"))
            .Rows(async ctx =>
            {
                var rows = new List<object?[]>();
                // Each active product is checked on its own, so one product can produce several
                // rows, one per issue. Services skip the cost and reorder checks.
                foreach (var p in (await ctx.ProductsAsync(true)).Where(p => p.IsActive))
                {
                    if (string.IsNullOrWhiteSpace(p.Barcode)) rows.Add(ReportContext.Row(p.Code, p.Name, "NoBarcode"));
                    if (p.Price <= 0)                          rows.Add(ReportContext.Row(p.Code, p.Name, "NoSalePrice"));
                    if (!p.IsService && p.Cost <= 0)           rows.Add(ReportContext.Row(p.Code, p.Name, "NoCostPrice"));
                    if (!p.IsService && p.ReorderLevel <= 0)   rows.Add(ReportContext.Row(p.Code, p.Name, "NoReorderLevel"));
                }
                // Duplicates are searched across the whole products table, inactive products
                // included, leaving out empty barcodes and grouping by exact match. Every product
                // in a shared-barcode group gets its own row, so two products sharing a barcode
                // produce two rows.
                foreach (var dup in (await ctx.Db.Products.AsNoTracking().Where(p => p.Barcode != "").Select(p => new { p.Code, p.Name, p.Barcode }).ToListAsync(ctx.Ct))
                    .GroupBy(p => p.Barcode).Where(g => g.Count() > 1).SelectMany(g => g))
                    rows.Add(ReportContext.Row(dup.Code, dup.Name, "DuplicateBarcode"));
                return rows;
            });
    }

    // One-pass valuation grouped by an arbitrary key (category / brand).
    private static async Task<IEnumerable<object?[]>> ValuationBy(ReportContext ctx, Func<ReportContext.ProductInfo, string> key)
    {
        // Only positive stock counts, so negative positions neither add items nor reduce the
        // total.
        var stock = await ctx.StockOnHandAsync(ctx.AsOfEnd);
        var rows  = (await ctx.ProductsAsync()).Where(p => stock.GetValueOrDefault(p.Id) > 0).Select(p => (p, q: stock[p.Id])).ToList();
        // The total cost value of all included products is the denominator of each group's Share:
        // groups valued at 600 and 400 give 600 and 400 out of 1000.
        var total = rows.Sum(x => x.q * x.p.Cost);
        // Groups are sorted by cost value, largest first.
        return rows.GroupBy(x => key(x.p)).Select(g =>
            (Key: g.Key, Count: g.Count(), Qty: g.Sum(x => x.q), Cost: g.Sum(x => x.q * x.p.Cost), Sale: g.Sum(x => x.q * x.p.Price)))
            .OrderByDescending(x => x.Cost)
            .Select(x => ReportContext.Row(x.Key, x.Count, x.Qty, x.Cost, x.Sale, ReportContext.Pct(x.Cost, total)));
    }
}
