using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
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
    private const string G = "Inventory";
    private const PM View  = PM.Reports_InventoryView;

    public static IEnumerable<ReportDefinition> All()
    {
        // ── Stock ────────────────────────────────────────────────────────
        yield return new(
            Id: "stock.on-hand", Category: "Inventory", NameKey: "Report.StockOnHand", Icon: "Package",
            GroupKey: G, Permission: View, Kind: ReportKind.Summary,
            Columns:
            [
                new("Code", "Column.Code"), new("Product", "Column.Product"), new("Category", "Column.Category"),
                new("Unit", "Column.Unit"), new("Qty", "Column.Qty", ColumnFormat.Quantity), new("Cost", "Column.Cost", ColumnFormat.Money),
                new("StockValue", "Column.StockValueCost", ColumnFormat.Money, IsTotal: true), new("SaleValue", "Column.SaleValue", ColumnFormat.Money, IsTotal: true)
            ],
            Filters: [ReportFilter.Warehouse],
            Source: async ctx =>
            {
                var stock = await ctx.StockOnHandAsync(ctx.AsOfEnd);
                // Nonzero includes negative stock, so those rows carry negative quantity and value
                // and reduce the totals.
                return (await ctx.ProductsAsync()).Where(p => stock.GetValueOrDefault(p.Id) != 0).Select(p =>
                {
                    // The indexer always finds the key here, because the filter passed only
                    // products whose stock entry is nonzero.
                    var q = stock[p.Id];
                    return ReportContext.Row(p.Code, p.Name, p.Category, p.Unit, q, p.Cost, q * p.Cost, q * p.Price);
                });
            });

        yield return new(
            Id: "stock.valuation", Category: "Inventory", NameKey: "Report.StockValuation", Icon: "Package",
            GroupKey: G, Permission: View, Kind: ReportKind.Summary,
            Columns:
            [
                new("Warehouse", "Column.Warehouse"), new("Product", "Column.Product"), new("Unit", "Column.Unit"),
                new("Qty", "Column.Qty", ColumnFormat.Quantity), new("Value", "Column.Value", ColumnFormat.Money)
            ],
            Filters: [ReportFilter.Warehouse, ReportFilter.Category],
            Source: async ctx =>
            {
                var products = (await ctx.ProductsAsync()).ToDictionary(p => p.Id);
                var qLedger  = ctx.Db.StockLedgerEntries.AsNoTracking().AsQueryable();
                if (ctx.P.WarehouseId is { } w) qLedger = qLedger.Where(e => e.WarehouseId == w);
                // Only the four columns used are projected, and the warehouse filter runs in SQL
                // before rows are loaded.
                var moves = await qLedger.Select(e => new { e.WarehouseId, Warehouse = e.Warehouse.Name, e.ProductId, e.QuantityChangeBaseUnit }).ToListAsync(ctx.Ct);
                // Ledger rows for products not returned by ProductsAsync are dropped. The
                // warehouse name comes from the group's first entry, and the sum runs over the
                // whole ledger with no date bound.
                return moves.Where(e => products.ContainsKey(e.ProductId))
                    .GroupBy(e => (e.WarehouseId, e.ProductId))
                    .Select(g => new { g.First().Warehouse, P = products[g.Key.ProductId], Qty = g.Sum(e => e.QuantityChangeBaseUnit) })
                    .Where(x => x.Qty != 0)
                    .OrderBy(x => x.Warehouse).ThenBy(x => x.P.Name)
                    .Select(x => ReportContext.Row(x.Warehouse, x.P.Name, x.P.Unit, x.Qty, x.Qty * x.P.Cost));
            });

        yield return new(
            Id: "stock.by-category", Category: "Inventory", NameKey: "Report.StockValuationByCategory", Icon: "Package",
            GroupKey: G, Permission: View, Kind: ReportKind.Grouped,
            Columns:
            [
                new("Category", "Column.Category"), new("Items", "Column.Items", ColumnFormat.Number), new("Qty", "Column.Qty", ColumnFormat.Quantity),
                new("Value", "Column.ValueCost", ColumnFormat.Money, IsTotal: true), new("SaleValue", "Column.SaleValue", ColumnFormat.Money, IsTotal: true),
                new("Share", "Column.SharePct")
            ],
            ChartOptions: [new("Value", "Column.ValueCost")], DefaultChart: "bar", CanPrint: true,
            Filters: [ReportFilter.Warehouse], Source: async ctx => await ValuationBy(ctx, p => p.Category));

        yield return new(
            Id: "stock.by-brand", Category: "Inventory", NameKey: "Report.StockValuationByBrand", Icon: "Package",
            GroupKey: G, Permission: View, Kind: ReportKind.Grouped,
            Columns:
            [
                new("Brand", "Column.Brand"), new("Items", "Column.Items", ColumnFormat.Number), new("Qty", "Column.Qty", ColumnFormat.Quantity),
                new("Value", "Column.ValueCost", ColumnFormat.Money, IsTotal: true), new("SaleValue", "Column.SaleValue", ColumnFormat.Money, IsTotal: true),
                new("Share", "Column.SharePct")
            ],
            ChartOptions: [new("Value", "Column.ValueCost")], DefaultChart: "bar", CanPrint: true,
            Filters: [ReportFilter.Warehouse], Source: async ctx => await ValuationBy(ctx, p => string.IsNullOrEmpty(p.Brand) ? "-" : p.Brand));

        yield return new(
            Id: "stock.low", Category: "Inventory", NameKey: "Report.StockLow", Icon: "AlertTriangle",
            GroupKey: G, Permission: View, Kind: ReportKind.Audit,
            Columns:
            [
                new("Code", "Column.Code"), new("Product", "Column.Product"), new("OnHand", "Column.OnHand", ColumnFormat.Quantity),
                new("ReorderLevel", "Column.ReorderLevel", ColumnFormat.Quantity), new("MaxLevel", "Column.MaxLevel", ColumnFormat.Quantity),
                new("ToOrder", "Column.ToOrder", ColumnFormat.Quantity), new("Cost", "Column.Cost", ColumnFormat.Money), new("OrderValue", "Column.OrderValue", ColumnFormat.Money, IsTotal: true)
            ],
            Filters: [ReportFilter.Warehouse],
            Source: async ctx =>
            {
                var stock = await ctx.StockOnHandAsync();
                // A reorder level of 0 or less means none is set, and such products are excluded.
                // A product with no stock entry counts as 0 on hand, so active products never
                // stocked still appear.
                return (await ctx.ProductsAsync()).Where(p => p.IsActive && p.ReorderLevel > 0 && stock.GetValueOrDefault(p.Id) <= p.ReorderLevel).Select(p =>
                {
                    var onHand   = stock.GetValueOrDefault(p.Id);
                    // Order up to the product's maximum level — when one is
                    // configured and above the reorder point — otherwise restock
                    // to twice the reorder level; the order quantity never goes below zero.
                    var target   = p.MaxLevel > p.ReorderLevel ? p.MaxLevel : p.ReorderLevel * 2m;
                    // Because every listed product is at or below its reorder level, the target
                    // exceeds on-hand whenever a level is set. The floor only matters if that ever
                    // changes.
                    var toOrder  = Math.Max(0m, target - onHand);
                    return ReportContext.Row(p.Code, p.Name, onHand, p.ReorderLevel, p.MaxLevel, toOrder, p.Cost, toOrder * p.Cost);
                });
            });

        yield return new(
            Id: "stock.above-max", Category: "Inventory", NameKey: "Report.StockAboveMax", Icon: "AlertTriangle",
            GroupKey: G, Permission: View, Kind: ReportKind.Audit,
            Columns:
            [
                new("Product", "Column.Product"), new("OnHand", "Column.OnHand", ColumnFormat.Quantity), new("MaxLevel", "Column.MaxLevel", ColumnFormat.Quantity),
                new("Excess", "Column.Excess", ColumnFormat.Quantity), new("Cost", "Column.Cost", ColumnFormat.Money), new("ExcessValue", "Column.ExcessValue", ColumnFormat.Money, IsTotal: true)
            ],
            Filters: [ReportFilter.Warehouse],
            Source: async ctx =>
            {
                var stock = await ctx.StockOnHandAsync();
                return (await ctx.ProductsAsync()).Where(p => p.MaxLevel > 0 && stock.GetValueOrDefault(p.Id) > p.MaxLevel).Select(p =>
                {
                    // All products passing the filter have stock above a positive maximum, so the
                    // key exists and Excess is always greater than 0.
                    var onHand = stock[p.Id];
                    return ReportContext.Row(p.Name, onHand, p.MaxLevel, onHand - p.MaxLevel, (onHand - p.MaxLevel) * p.Cost);
                });
            });

        yield return new(
            Id: "stock.no-movement", Category: "Inventory", NameKey: "Report.NoMovement", Icon: "AlertTriangle",
            GroupKey: G, Permission: View, Kind: ReportKind.Audit,
            Columns:
            [
                new("Code", "Column.Code"), new("Product", "Column.Product"), new("Category", "Column.Category"),
                new("LastSale", "Column.LastSale", ColumnFormat.Date), new("Price", "Column.Price", ColumnFormat.Money)
            ],
            Filters: [ReportFilter.Warehouse],
            Source: async ctx =>
            {
                var stock = await ctx.StockOnHandAsync();
                var last  = await ctx.LastSaleDateAsync();
                // This selects active products with zero stock, including those with no entry at
                // all. LastSale stays empty when the product never sold.
                return (await ctx.ProductsAsync()).Where(p => p.IsActive && stock.GetValueOrDefault(p.Id) == 0).Select(p =>
                    ReportContext.Row(p.Code, p.Name, p.Category, last.TryGetValue(p.Id, out var d) ? (object)d : null, p.Price));
            });

        yield return new(
            Id: "stock.negative", Category: "Inventory", NameKey: "Report.StockNegative", Icon: "AlertTriangle",
            GroupKey: G, Permission: View, Kind: ReportKind.Audit,
            Columns:
            [
                new("Code", "Column.Code"), new("Product", "Column.Product"), new("OnHand", "Column.OnHand", ColumnFormat.Quantity), new("Value", "Column.Value", ColumnFormat.Money)
            ],
            Filters: [ReportFilter.Warehouse],
            Source: async ctx =>
            {
                var stock = await ctx.StockOnHandAsync();
                return (await ctx.ProductsAsync()).Where(p => stock.GetValueOrDefault(p.Id) < 0)
                    .Select(p => ReportContext.Row(p.Code, p.Name, stock[p.Id], stock[p.Id] * p.Cost));
            });

        yield return new(
            Id: "stock.slow-moving", Category: "Inventory", NameKey: "Report.SlowMoving", Icon: "AlertTriangle",
            GroupKey: G, Permission: View, Kind: ReportKind.Audit,
            Columns:
            [
                new("Product", "Column.Product"), new("OnHand", "Column.OnHand", ColumnFormat.Quantity), new("Value", "Column.Value", ColumnFormat.Money, IsTotal: true),
                new("LastSale", "Column.LastSale", ColumnFormat.Date), new("DaysSinceSale", "Column.DaysSinceSale", ColumnFormat.Number)
            ],
            ZeroParameters: [new("Days", "Column.Days", ReportParameterKind.Number, "90")],
            Filters: [ReportFilter.Warehouse, ReportFilter.Category],
            Source: async ctx =>
            {
                var stock  = await ctx.StockOnHandAsync();
                var last   = await ctx.LastSaleDateAsync();
                // The cutoff uses today's date, not the report window. A product never sold counts
                // as slow as long as it has positive stock.
                var cutoff = DateTime.Today.AddDays(-ctx.P.Days);
                return (await ctx.ProductsAsync())
                    .Where(p => stock.GetValueOrDefault(p.Id) > 0 && (!last.TryGetValue(p.Id, out var d) || d < cutoff))
                    .Select(p => (p, q: stock[p.Id], d: last.TryGetValue(p.Id, out var dd) ? (DateTime?)dd : null))
                    .OrderByDescending(x => x.q * x.p.Cost)
                    .Select(x => ReportContext.Row(x.p.Name, x.q, x.q * x.p.Cost, x.d, x.d is { } t ? (object)(DateTime.Today - t.Date).Days : null));
            });

        // ── Movements ────────────────────────────────────────────────────
        yield return new(
            Id: "stock.movements", Category: "Inventory", NameKey: "Report.StockMovements", Icon: "Package",
            GroupKey: G, Permission: View, Kind: ReportKind.Detail,
            Columns:
            [
                new("Date", "Column.Date", ColumnFormat.Date), new("Product", "Column.Product"), new("Warehouse", "Column.Warehouse"),
                new("Type", "Column.Type"), new("Reference", "Column.Reference", ColumnFormat.Number),
                new("In", "Column.In", ColumnFormat.Quantity), new("Out", "Column.Out", ColumnFormat.Quantity), new("Balance", "Column.Balance", ColumnFormat.Quantity),
                new("Cost", "Column.Cost", ColumnFormat.Money)
            ],
            Filters: [ReportFilter.Product, ReportFilter.Warehouse],
            Source: async ctx =>
            {
                // Opening stock is taken across all warehouses and products, and the ledger query
                // below applies the product and warehouse filters.
                var opening   = await ctx.StockOnHandAsync(ctx.From);                                       // qty before From
                var qTo  = ctx.Db.StockLedgerEntries.AsNoTracking().Where(e => e.TransactionDate >= ctx.From && e.TransactionDate < ctx.To);
                if (ctx.P.ProductId is { } pp) qTo = qTo.Where(e => e.ProductId == pp);
                if (ctx.P.WarehouseId is { } ww) qTo = qTo.Where(e => e.WarehouseId == ww);
                // Only the needed columns are projected, and the date, product and warehouse
                // filters run in SQL.
                var moves     = await qTo.Select(e => new { e.Id, e.TransactionDate, e.ProductId, Product = e.Product.Name, Warehouse = e.Warehouse.Name, e.ReferenceType, e.ReferenceId, e.QuantityChangeBaseUnit, e.UnitCostAtTransaction }).ToListAsync(ctx.Ct);
                // Running balance per product, seeded from its position at From.
                var balances  = new Dictionary<int, decimal>();
                var rows      = new List<object?[]>();
                // Sorting by product, then date, then Id keeps each product's rows together and in
                // ledger order. Id breaks ties between entries with the same timestamp so the
                // running balance stays the same from run to run.
                foreach (var m in moves.OrderBy(e => e.Product).ThenBy(e => e.TransactionDate).ThenBy(e => e.Id))
                {
                    // The opening position is read only on a product's first move; every later row
                    // builds on the previous row's balance. The balance is keyed by product alone,
                    // so with no warehouse filter it combines all warehouses.
                    var balance = balances.TryGetValue(m.ProductId, out var b) ? b : opening.GetValueOrDefault(m.ProductId);
                    balance += m.QuantityChangeBaseUnit;
                    balances[m.ProductId] = balance;
                    // A movement's sign picks its column: positive goes to In and negative to Out
                    // (as a positive number), so each row fills at most one of the two.
                    rows.Add(ReportContext.Row(m.TransactionDate, m.Product, m.Warehouse, m.ReferenceType.ToString(), m.ReferenceId,
                        m.QuantityChangeBaseUnit > 0 ? m.QuantityChangeBaseUnit : 0m, m.QuantityChangeBaseUnit < 0 ? -m.QuantityChangeBaseUnit : 0m, balance, m.UnitCostAtTransaction));
                }
                return rows;
            });

        yield return new(
            Id: "stock.movement-by-type", Category: "Inventory", NameKey: "Report.MovementByType", Icon: "Package",
            GroupKey: G, Permission: View, Kind: ReportKind.Summary,
            Columns:
            [
                new("Type", "Column.Type"), new("Count", "Column.Count", ColumnFormat.Number), new("QtyIn", "Column.QtyIn", ColumnFormat.Quantity),
                new("QtyOut", "Column.QtyOut", ColumnFormat.Quantity), new("Value", "Column.Value", ColumnFormat.Money, IsTotal: true)
            ],
            Filters: [ReportFilter.Product, ReportFilter.Warehouse],
            Source: async ctx =>
            {
                var wRef = ctx.P.WarehouseId;
                var qMove = ctx.Db.StockLedgerEntries.AsNoTracking().Where(e => e.TransactionDate >= ctx.From && e.TransactionDate < ctx.To);
                if (wRef is { } ww) qMove = qMove.Where(e => e.WarehouseId == ww);
                var moves = await qMove.Select(e => new { e.ReferenceType, e.QuantityChangeBaseUnit, e.UnitCostAtTransaction }).ToListAsync(ctx.Ct);
                // Value is the signed sum of quantity times the cost at transaction, so outflows
                // subtract from inflows within a type.
                return moves.GroupBy(e => e.ReferenceType)
                    .OrderBy(g => g.Key).Select(g => ReportContext.Row(g.Key.ToString(), g.Count(), g.Where(e => e.QuantityChangeBaseUnit > 0).Sum(e => e.QuantityChangeBaseUnit),
                        -g.Where(e => e.QuantityChangeBaseUnit < 0).Sum(e => e.QuantityChangeBaseUnit), g.Sum(e => e.QuantityChangeBaseUnit * e.UnitCostAtTransaction)));
            });

        yield return new(
            Id: "stock.adjustments", Category: "Inventory", NameKey: "Report.StockAdjustments", Icon: "Receipt",
            GroupKey: G, Permission: View, Kind: ReportKind.Detail,
            Columns:
            [
                new("Ref", "Column.Ref"), new("Date", "Column.Date", ColumnFormat.Date), new("Warehouse", "Column.Warehouse"), new("Type", "Column.Type"),
                new("Reason", "Column.Reason"), new("Product", "Column.Product"),
                new("Delta", "Column.Delta", ColumnFormat.Quantity), new("Cost", "Column.Cost", ColumnFormat.Money), new("Value", "Column.Value", ColumnFormat.Money, IsTotal: true),
                new("Status", "Column.Status", ColumnFormat.Badge)
            ],
            Filters: [ReportFilter.Product], Source: async ctx =>
            {
                var p = ctx.P.ProductId;
                var q = ctx.Db.StockAdjustmentLines.AsNoTracking().Where(l => l.StockAdjustment.AdjustmentDate >= ctx.From && l.StockAdjustment.AdjustmentDate < ctx.To);
                var wRef = ctx.P.WarehouseId;
                if (wRef is { } w) q = q.Where(l => l.StockAdjustment.WarehouseId == w);
                if (p is { } pp) q = q.Where(l => l.ProductId == pp);
                var lines = await q.Select(l => new { l.StockAdjustment.AdjustmentNo, l.StockAdjustment.AdjustmentDate, Warehouse = l.StockAdjustment.Warehouse.Name, l.StockAdjustment.Type, Reason = l.Reason ?? l.StockAdjustment.Reason, Product = l.Product.Name, l.QuantityBaseUnit, l.UnitCost, l.StockAdjustment.ApprovalStatus }).ToListAsync(ctx.Ct);
                // Only the Decrease type is negated; every other type keeps the stored quantity's
                // sign. Value is the signed quantity times the line's unit cost.
                return lines.OrderBy(l => l.AdjustmentDate).Select(l => { var d = l.Type == StockAdjustmentType.Decrease ? -l.QuantityBaseUnit : l.QuantityBaseUnit; return ReportContext.Row(l.AdjustmentNo, l.AdjustmentDate, l.Warehouse, l.Type.ToString(), l.Reason, l.Product, d, l.UnitCost, d * l.UnitCost, l.ApprovalStatus.ToString()); });
            });

        yield return new(
            Id: "stock.adjustments-by-reason", Category: "Inventory", NameKey: "Report.AdjustmentsByReason", Icon: "Receipt",
            GroupKey: G, Permission: View, Kind: ReportKind.Summary,
            Columns:
            [
                new("Reason", "Column.Reason"), new("Count", "Column.Count", ColumnFormat.Number), new("Increase", "Column.Increase", ColumnFormat.Money),
                new("Decrease", "Column.Decrease", ColumnFormat.Money), new("Net", "Column.Net", ColumnFormat.Money, IsTotal: true)
            ],
            Filters: [ReportFilter.Product, ReportFilter.Warehouse],
            Source: async ctx =>
            {
                // Cancelled adjustments are excluded at the query level, so they never reach the
                // reason totals.
                var q = ctx.Db.StockAdjustmentLines.AsNoTracking().Where(l => l.StockAdjustment.AdjustmentDate >= ctx.From && l.StockAdjustment.AdjustmentDate < ctx.To && l.StockAdjustment.ApprovalStatus != RetailPOS.Domain.Enums.ApprovalStatus.Cancelled);
                var wRef = ctx.P.WarehouseId;
                if (wRef is { } w) q = q.Where(l => l.StockAdjustment.WarehouseId == w);
                // Aggregated client-side: the header reason is the bucket, blank
                // ones pooled under "-".
                var lines = await q.Select(l => new { l.StockAdjustment.Reason, l.StockAdjustment.Type, Value = l.QuantityBaseUnit * l.UnitCost}).ToListAsync(ctx.Ct);
                // Reasons are trimmed before grouping, so "Damage" and "Damage " fall in one
                // bucket. Count includes every line in the bucket, but only Increase and Decrease
                // types reach the money columns. Net is Increase minus Decrease.
                return lines.GroupBy(l => string.IsNullOrWhiteSpace(l.Reason) ? "-" : l.Reason!.Trim())
                    .Select(g => ReportContext.Row(g.Key, g.Count(), g.Where(l => l.Type == StockAdjustmentType.Increase).Sum(l => l.Value),
                        g.Where(l => l.Type == StockAdjustmentType.Decrease).Sum(l => l.Value),
                        g.Where(l => l.Type == StockAdjustmentType.Increase).Sum(l => l.Value) - g.Where(l => l.Type == StockAdjustmentType.Decrease).Sum(l => l.Value)));
            });

        yield return new(
            Id: "stock.transfers", Category: "Inventory", NameKey: "Report.StockTransfers", Icon: "Package",
            GroupKey: G, Permission: View, Kind: ReportKind.Detail,
            Columns:
            [
                new("Ref", "Column.Ref"), new("Date", "Column.Date", ColumnFormat.Date), new("From", "Column.From"), new("To", "Column.To"),
                new("Product", "Column.Product"), new("Qty", "Column.Qty", ColumnFormat.Quantity), new("Value", "Column.Value", ColumnFormat.Money, IsTotal: true),
                new("Status", "Column.Status", ColumnFormat.Badge)
            ],
            Filters: [ReportFilter.Product], Source: async ctx =>
            {
                var p = ctx.P.ProductId;
                var q = ctx.Db.StockTransferLines.AsNoTracking().Where(l => l.StockTransfer.TransferDate >= ctx.From && l.StockTransfer.TransferDate < ctx.To);
                if (p is { } pp) q = q.Where(l => l.ProductId == pp);
                var lines = await q.Select(l => new { l.StockTransfer.TransferNo, l.StockTransfer.TransferDate, From = l.StockTransfer.FromWarehouse.Name, To = l.StockTransfer.ToWarehouse.Name, Product = l.Product.Name, l.QuantityBaseUnit, l.UnitCost, l.StockTransfer.Status }).ToListAsync(ctx.Ct);
                // Lines are listed as stored with no status filter; the Status badge distinguishes
                // them.
                return lines.OrderBy(l => l.TransferDate).Select(l => ReportContext.Row(l.TransferNo, l.TransferDate, l.From, l.To, l.Product, l.QuantityBaseUnit, l.QuantityBaseUnit * l.UnitCost, l.Status.ToString()));
            });

        yield return new(
            Id: "stock.count-variance", Category: "Inventory", NameKey: "Report.StockCountVariance", Icon: "Package",
            GroupKey: G, Permission: View, Kind: ReportKind.Summary,
            Columns:
            [
                new("Ref", "Column.Ref"), new("Date", "Column.Date", ColumnFormat.Date), new("Warehouse", "Column.Warehouse"), new("Product", "Column.Product"),
                new("System", "Column.SystemQty", ColumnFormat.Quantity), new("Counted", "Column.CountedQty", ColumnFormat.Quantity), new("Variance", "Column.Variance", ColumnFormat.Quantity),
                new("Value", "Column.Value", ColumnFormat.Money, IsTotal: true), new("Status", "Column.Status", ColumnFormat.Badge)
            ],
            Filters: [ReportFilter.Warehouse], Source: async ctx =>
            {
                var wRef = ctx.P.WarehouseId;
                var q = ctx.Db.StockCountLines.AsNoTracking().Where(l => l.StockCount.CountDate >= ctx.From && l.StockCount.CountDate < ctx.To);
                if (wRef is { } w) q = q.Where(l => l.StockCount.WarehouseId == w);
                // Variance is valued at the product's current cost price, not a cost captured at
                // count time.
                var lines = await q.Select(l => new { l.StockCount.CountNo, l.StockCount.CountDate, Warehouse = l.StockCount.Warehouse.Name, Product = l.Product.Name, Cost = l.Product.CostPrice, l.SystemQty, l.CountedQty, l.StockCount.Status }).ToListAsync(ctx.Ct);
                // Only lines whose count differs from the system figure are listed. A positive
                // variance means more was counted than recorded.
                return lines.Where(l => l.CountedQty != l.SystemQty).OrderBy(l => l.CountDate)
                    .Select(l => ReportContext.Row(l.CountNo, l.CountDate, l.Warehouse, l.Product, l.SystemQty, l.CountedQty, l.CountedQty - l.SystemQty, (l.CountedQty - l.SystemQty) * l.Cost, l.Status.ToString()));
            });

        yield return new(
            Id: "stock.batches-expiring", Category: "Inventory", NameKey: "Report.BatchesExpiring", Icon: "AlertTriangle",
            GroupKey: G, Permission: View, Kind: ReportKind.Audit,
            Columns:
            [
                new("Product", "Column.Product"), new("Batch", "Column.Batch"), new("Expiry", "Column.Expiry", ColumnFormat.Date),
                new("DaysLeft", "Column.DaysLeft", ColumnFormat.Number), new("OnHand", "Column.OnHand", ColumnFormat.Quantity),
                new("Value", "Column.Value", ColumnFormat.Money, IsTotal: true)
            ],
            ZeroParameters: [new("Days", "Column.Days", ReportParameterKind.Number, "30")],
            Filters: [ReportFilter.Category],
            Source: async ctx =>
            {
                // The cutoff is exclusive, so it sits one day past the window
                // to keep batches that expire on its last day.
                var cutoff = DateTime.Today.AddDays(Math.Max(0, ctx.P.Days) + 1);
                var cat = ctx.P.CategoryId;
                var q = ctx.Db.ProductBatches.AsNoTracking().Where(b => b.QuantityOnHandBaseUnit > 0 && b.ExpiryDate != null && b.ExpiryDate < cutoff);
                if (cat is { } c) q = q.Where(b => b.Product.CategoryId == c);
                var batches = await q.Select(b => new { Product = b.Product.Name, b.BatchNo, b.ExpiryDate, b.QuantityOnHandBaseUnit, b.CostPriceAtReceipt }).ToListAsync(ctx.Ct);
                // DaysLeft compares calendar dates only and is negative for batches already
                // expired. The ! on ExpiryDate holds because the query dropped rows where it is
                // null.
                return batches.OrderBy(b => b.ExpiryDate).Select(b => ReportContext.Row(b.Product, b.BatchNo, b.ExpiryDate, (b.ExpiryDate!.Value.Date - DateTime.Today).Days, b.QuantityOnHandBaseUnit, b.QuantityOnHandBaseUnit * b.CostPriceAtReceipt));
            });

        yield return new(
            Id: "stock.turnover", Category: "Inventory", NameKey: "Report.StockTurnover", Icon: "Package",
            GroupKey: G, Permission: View, Kind: ReportKind.Grouped,
            Columns:
            [
                new("Product", "Column.Product"), new("Sold", "Column.Sold", ColumnFormat.Quantity), new("COGS", "Column.COGS", ColumnFormat.Money),
                new("OnHandValue", "Column.OnHandValue", ColumnFormat.Money), new("Turns", "Column.Turnover", ColumnFormat.Number),
                new("DaysOfCover", "Column.DaysOfCover", ColumnFormat.Number)
            ],
            ChartOptions: [new("COGS", "Column.COGS"), new("DaysOfCover", "Column.DaysOfCover")], DefaultChart: "bar", CanPrint: true,
            Filters: [ReportFilter.Warehouse, ReportFilter.Category],
            Source: async ctx =>
            {
                var products = (await ctx.ProductsAsync()).ToDictionary(p => p.Id);
                var stock    = await ctx.StockOnHandAsync(ctx.To);
                // Category-limited in the join (sales + POS, returns offsetting,
                // there being no dedicated return-line table) — only the matching
                // products' lines are read.
                var lines    = await ctx.SaleLineFactsAsync(true);
                // Only the line cost is summed per product, so the Sold column is cost of goods
                // sold, not units.
                var cogs     = lines.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Cost));
                // The day count is inclusive and at least 1. From the 1st to the 10th gives 10
                // days, and an inverted range still divides by 1.
                var days     = Math.Max(1, (ctx.P.ToDate.Date - ctx.P.FromDate.Date).Days + 1);
                // Products appear if they sold in the window or still hold positive stock. Stock
                // that sits unsold shows with Sold 0 and no cover.
                return products.Values.Where(p => cogs.ContainsKey(p.Id) || stock.GetValueOrDefault(p.Id) > 0).Select(p =>
                {
                    var sold = cogs.GetValueOrDefault(p.Id);
                    // Negative stock is valued at zero, so it neither lowers the value nor
                    // inflates turns or cover.
                    var value = Math.Max(0m, stock.GetValueOrDefault(p.Id)) * p.Cost;
                    // Both sold and the daily rate are cost amounts, not quantities. For example,
                    // 300 over 30 days gives 10 per day.
                    var daily = sold / days;
                    // Cover is on-hand value divided by the daily cost of goods sold. A value of
                    // 250 at 10 per day gives 25 days. It is empty when nothing sold; Turns
                    // divides sold by value.
                    return (Name: p.Name, Sold: sold, Value: value, Turns: ReportContext.Div(sold, value), Cover: daily > 0 ? (int?)Math.Round(value / daily) : null);
                }).OrderByDescending(x => x.Sold)
                  .Select(x => ReportContext.Row(x.Name, x.Sold, x.Value, x.Turns, x.Cover));
            });

        // ABC (Pareto) — rank products by sales revenue over the window; the
        // running cumulative share decides each product's class.
        yield return new(
            Id: "stock.abc", Category: "Inventory", NameKey: "Report.ABC", Icon: "Package",
            GroupKey: G, Permission: View, Kind: ReportKind.Grouped,
            Columns:
            [
                new("Product", "Column.Product"), new("Sales", "Column.Sales", ColumnFormat.Money, IsTotal: true),
                new("Share", "Column.SharePct"), new("Cumulative", "Column.Cumulative"), new("Class", "Column.ABCClass", ColumnFormat.Badge)
            ],
            ChartOptions: [new("Sales", "Column.Sales"), new("Cumulative", "Column.Cumulative")], DefaultChart: "bar", CanPrint: true,
            Filters: [ReportFilter.Warehouse, ReportFilter.Category],
            Source: async ctx =>
            {
                var lines = await ctx.SaleLineFactsAsync(false);
                var bySold = lines.GroupBy(l => l.ProductId)
                    .Select(g => (product: g.First().Product, sales: g.Sum(l => l.Revenue))).OrderByDescending(x => x.sales).ToList();
                // The total covers every product in the window, so Share and Cumulative are shares
                // of all sales revenue.
                var total = bySold.Sum(x => x.sales);
                decimal running = 0;
                // A counter (`running++`) under LINQ's deferred evaluation would
                // tally every bucket assigned over the window's life — realise
                // it as a loop so the increment happens exactly once per product.
                var rows = new List<object?[]>();
                foreach (var (product, sales) in bySold)
                {
                    // Ranking is already descending by revenue, so the running total only ever
                    // grows and the cumulative share rises monotonically to 100.
                    running += sales;
                    var cum = ReportContext.Pct(running, total);
                    var cumBefore = ReportContext.Pct(running - sales, total);
                    // Each product is classed by the cumulative share before it is added, so the
                    // product that crosses a threshold keeps the better class. With sales of 70,
                    // 15, 10 and 5 out of 100, the shares before each are 0, 70, 85 and 95, which
                    // gives A, A, B and C.
                    var cls = cumBefore < 80 ? "A" : cumBefore < 95 ? "B" : "C";
                    rows.Add(ReportContext.Row(product, sales, ReportContext.Pct(sales, total), cum, cls));
                }
                return rows;
            });

        // ── Product data hygiene ─────────────────────────────────────────
        yield return new(
            Id: "stock.price-check", Category: "Inventory", NameKey: "Report.PriceCheck", Icon: "AlertTriangle",
            GroupKey: G, Permission: View, Kind: ReportKind.Audit,
            Columns:
            [
                new("Code", "Column.Code"), new("Barcode", "Column.Barcode"), new("Product", "Column.Product"), new("Category", "Column.Category"),
                new("Unit", "Column.Unit"), new("Cost", "Column.Cost", ColumnFormat.Money), new("Price", "Column.Price", ColumnFormat.Money),
                new("MinPrice", "Column.MinPrice", ColumnFormat.Money), new("Margin", "Column.Margin", ColumnFormat.Percent), new("Tax", "Column.Tax", ColumnFormat.Percent)
            ],
            Source: async ctx => (await ctx.ProductsAsync(true)).Where(p => p.IsActive).Select(p =>
                ReportContext.Row(p.Code, p.Barcode, p.Name, p.Category, p.Unit, p.Cost, p.Price, p.MinPrice, ReportContext.Pct(p.Price - p.Cost, p.Price), p.TaxRate)));

        yield return new(
            Id: "stock.below-cost", Category: "Inventory", NameKey: "Report.BelowCost", Icon: "AlertTriangle",
            GroupKey: G, Permission: View, Kind: ReportKind.Audit,
            Columns:
            [
                new("Product", "Column.Product"), new("Cost", "Column.Cost", ColumnFormat.Money), new("Price", "Column.Price", ColumnFormat.Money),
                new("MinPrice", "Column.MinPrice", ColumnFormat.Money), new("Margin", "Column.Margin", ColumnFormat.Percent), new("Issue", "Column.Issue")
            ],
            Source: async ctx => (await ctx.ProductsAsync()).Where(p => p.IsActive && (p.Price <= p.Cost || (p.MinPrice > 0 && p.MinPrice < p.Cost))).Select(p =>
                ReportContext.Row(p.Name, p.Cost, p.Price, p.MinPrice, ReportContext.Pct(p.Price - p.Cost, p.Price),
                    p.Price <= p.Cost ? "PriceAtOrBelowCost" : "MinPriceBelowCost")));

        yield return new(
            Id: "stock.data-quality", Category: "Inventory", NameKey: "Report.DataQuality", Icon: "AlertTriangle",
            GroupKey: G, Permission: View, Kind: ReportKind.Audit,
            Columns: [new("Code", "Column.Code"), new("Product", "Column.Product"), new("Issue", "Column.Issue")],
            Source: async ctx =>
            {
                var rows = new List<object?[]>();
                foreach (var p in (await ctx.ProductsAsync(true)).Where(p => p.IsActive))
                {
                    // Each check runs on its own, so one product can produce several rows, one per
                    // issue.
                    if (string.IsNullOrWhiteSpace(p.Barcode)) rows.Add(ReportContext.Row(p.Code, p.Name, "NoBarcode"));
                    if (p.Price <= 0)                          rows.Add(ReportContext.Row(p.Code, p.Name, "NoSalePrice"));
                    // Services are exempt from the cost and reorder checks because they carry no
                    // stock.
                    if (!p.IsService && p.Cost <= 0)           rows.Add(ReportContext.Row(p.Code, p.Name, "NoCostPrice"));
                    if (!p.IsService && p.ReorderLevel <= 0)   rows.Add(ReportContext.Row(p.Code, p.Name, "NoReorderLevel"));
                }
                // The duplicate check reads all products, not only active ones, and skips empty
                // barcodes. Every member of a duplicated group is listed, so a shared barcode
                // yields at least two rows.
                foreach (var dup in (await ctx.Db.Products.AsNoTracking().Where(p => p.Barcode != "").Select(p => new { p.Code, p.Name, p.Barcode }).ToListAsync(ctx.Ct))
                    .GroupBy(p => p.Barcode).Where(g => g.Count() > 1).SelectMany(g => g))
                    rows.Add(ReportContext.Row(dup.Code, dup.Name, "DuplicateBarcode"));
                return rows;
            });
    }

    // One-pass valuation grouped by an arbitrary key (category / brand).
    private static async Task<IEnumerable<object?[]>> ValuationBy(ReportContext ctx, Func<ReportContext.ProductInfo, string> key)
    {
        var stock = await ctx.StockOnHandAsync(ctx.AsOfEnd);
        // Products with zero or negative stock are left out of every group, so Items counts only
        // products holding stock.
        var rows  = (await ctx.ProductsAsync()).Where(p => stock.GetValueOrDefault(p.Id) > 0).Select(p => (p, q: stock[p.Id])).ToList();
        // The total covers only positive stock, the same rows that are grouped, so the Share
        // column sums to about 100.
        var total = rows.Sum(x => x.q * x.p.Cost);
        // Products whose key maps to the same string share one group; the brand report maps empty
        // brands to "-".
        return rows.GroupBy(x => key(x.p)).Select(g =>
            (Key: g.Key, Count: g.Count(), Qty: g.Sum(x => x.q), Cost: g.Sum(x => x.q * x.p.Cost), Sale: g.Sum(x => x.q * x.p.Price)))
            .OrderByDescending(x => x.Cost)
            .Select(x => ReportContext.Row(x.Key, x.Count, x.Qty, x.Cost, x.Sale, ReportContext.Pct(x.Cost, total)));
    }
}
