using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Services.Reports;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// الواقعات الخام من الناتـج الموحّد. كل واحدة = سطر واحد في الجدول، واللي
/// هو نفسه متغيّرات القالب. ربط الموديلات بيتعمل هنا مرة واحدة، والحساب من
/// <see cref="ReportContext"/> نفسه اللي بيغذّي التقارير الجاهزة.
/// </summary>
internal static partial class StudioSources
{
    // ── المبيعات ───────────────────────────────────────────────────────────

    public static async Task<List<SaleRow>> SalesAsync(StudioLoadContext ctx)
    {
        var facts = await ctx.Facts.SaleLineFactsAsync();
        var products = await LoadProductsAsync(ctx);
        var customers = await CustomerMapAsync(ctx);

        // Only the invoices in the period are loaded, and they are used just to supply the
        // warehouse, terminal and payment mode for each line. If a line's invoice is not found,
        // those three fields become empty strings instead of null.
        var heads = await ctx.Facts.Sales()
            .Select(i => new { i.Id, Warehouse = i.Warehouse!.Name, Terminal = i.ShiftSession!.Terminal!.Name, i.PaymentMode })
            .ToDictionaryAsync(x => x.Id, x => x, ctx.Ct);

        return facts.Select(l =>
        {
            var p = products.GetValueOrDefault(l.ProductId);
            var h = heads.GetValueOrDefault(l.InvoiceId);
            return new SaleRow(l, p, customers.GetValueOrDefault(l.CustomerId),
                h?.Warehouse ?? "", h?.Terminal ?? "", h?.PaymentMode.ToString() ?? "", LocalName(ctx, p));
        }).ToList();
    }

    /// <summary>
    /// «فواتير المبيعات».
    ///
    /// ليست مبيعات مُسقَّطَة، لأن التقرير عن «فاتورة» لا عن بند: فاتورة بلا بنود
    /// أو قيمتها صفر هي فاتورة موجودة أيضاً، ولا تظهر بإسقاط البنود.
    /// </summary>
    public static async Task<List<InvoiceRow>> InvoicesAsync(StudioLoadContext ctx)
    {
        var heads = await ctx.Db.SalesInvoices.AsNoTracking()
            .Where(i => i.InvoiceDate >= ctx.From && i.InvoiceDate < ctx.To)
            .Select(i => new
            {
                i.Id, i.InvoiceNo, i.InvoiceDate, i.Status, i.CustomerId, User = i.SalesPerson!.FullName,
                Warehouse = i.Warehouse!.Name, Terminal = i.ShiftSession!.Terminal!.Name, i.PaymentMode, i.IsB2B,
                Items = i.Lines.Count, i.SubTotal, i.DiscountAmount, i.TaxAmount, i.RoundingAmount,
                i.NetTotal, i.AmountPaid, i.ChangeGiven, i.VoidReason, i.VoidedAt,
            })
            .OrderBy(i => i.InvoiceDate).ToListAsync(ctx.Ct);

        var customers = await CustomerMapAsync(ctx);
        // Every invoice is given a quantity of zero here, so the quantity column of InvoiceRow is
        // always 0m from this source.
        var qty = heads.ToDictionary(h => h.Id, _ => 0m);
        return heads.Select(s => new InvoiceRow(s.Id, s.InvoiceNo, s.InvoiceDate, s.Status.ToString(),
            customers.GetValueOrDefault(s.CustomerId), s.User, s.Warehouse, s.Terminal,
            s.PaymentMode.ToString(), s.IsB2B, s.Items, qty.GetValueOrDefault(s.Id),
            s.SubTotal, s.DiscountAmount, s.TaxAmount, s.RoundingAmount, s.NetTotal,
            s.AmountPaid, s.ChangeGiven, s.VoidReason, s.VoidedAt)).ToList();
    }

    /// <summary>«مرتجع المبيعات».</summary>
    public static async Task<List<ReturnRow>> ReturnsAsync(StudioLoadContext ctx)
    {
        var lines = await ctx.Db.SalesReturnLines.AsNoTracking()
            .Where(l => l.SalesReturn!.ReturnDate >= ctx.From && l.SalesReturn.ReturnDate < ctx.To)
            .Select(l => new { l.SalesReturn!.ReturnNo, l.SalesReturn.ReturnDate, InvoiceNo = l.SalesReturn.OriginalSalesInvoice!.InvoiceNo,
                l.SalesReturn.CustomerId, l.SalesInvoiceLine!.ProductId, l.ReturnQty, l.Amount, l.Reason,
                l.SalesReturn.RefundMode, l.SalesReturn.ApprovalStatus })
            .ToListAsync(ctx.Ct);
        var products = await LoadProductsAsync(ctx);
        var customers = await CustomerMapAsync(ctx);
        return lines.Select(l =>
        {
            var p = products.GetValueOrDefault(l.ProductId);
            return new ReturnRow(l.ReturnNo, l.ReturnDate, l.InvoiceNo,
                customers.GetValueOrDefault(l.CustomerId), p, LocalName(ctx, p), l.ReturnQty, l.Amount,
                l.Reason, l.RefundMode.ToString(), l.ApprovalStatus.ToString());
        }).ToList();
    }

    // ── المشتريات والمخزون ─────────────────────────────────────────────────

    /// <summary>«المشتريات».</summary>
    public static async Task<List<PurchaseRow>> PurchasesAsync(StudioLoadContext ctx)
    {
        // الفاتورة المؤقّتة التي لم تُضَفْ تبقى بنودها في هذا التقرير — هي شراء حقيقي، ولا ترجع فاتورة جديدة.
        var list = await ctx.Facts.PurchaseLineFactsAsync();
        var products = await LoadProductsAsync(ctx);
        // This map gives each purchase invoice in the period its warehouse name. A line whose
        // invoice is missing from the map gets an empty string.
        var wh = await ctx.Db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.InvoiceDate >= ctx.From && i.InvoiceDate < ctx.To)
            .Select(i => new { i.Id, i.Warehouse!.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name, ctx.Ct);

        return list.Select(l =>
        {
            var p = products.GetValueOrDefault(l.ProductId);
            return new PurchaseRow(l, p, wh.GetValueOrDefault(l.InvoiceId) ?? "", LocalName(ctx, p));
        }).ToList();
    }

    /// <summary>«فواتير المشتريات» — رأس كل فاتورة شراء في الفترة.</summary>
    public static async Task<List<PurchaseInvoiceRow>> PurchaseInvoicesAsync(StudioLoadContext ctx)
    {
        var rows = await ctx.Db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.InvoiceDate >= ctx.From && p.InvoiceDate < ctx.To)
            .Select(p => new PurchaseInvoiceRow(p.InvoiceNo, p.InvoiceDate, p.DueDate, p.Supplier!.Name, p.ReferenceNo,
                p.Status.ToString(), p.PaymentMode.ToString(), p.Warehouse!.Name, p.IsB2B, p.SubTotal,
                p.DiscountAmount, p.TaxAmount, p.OtherCharges, p.TotalAmount, p.PaidAmount))
            .ToListAsync(ctx.Ct);
        // The ordering is done in memory after the projection into PurchaseInvoiceRow, so it sorts
        // by that row's Date rather than in the query.
        return rows.OrderBy(p => p.Date).ToList();
    }

    /// <summary>«حركة المخزون» — خط شراء + خط بيع = سطران في النتائج.</summary>
    public static async Task<List<MoveRow>> MovementsAsync(StudioLoadContext ctx)
    {
        var entries = await ctx.Db.StockLedgerEntries.AsNoTracking()
            .Where(e => e.TransactionDate >= ctx.From && e.TransactionDate < ctx.To)
            .Select(e => new { e.TransactionDate, e.ProductId, Warehouse = e.Warehouse!.Name, e.ReferenceType, e.ReferenceId,
                e.QuantityChangeBaseUnit, e.UnitCostAtTransaction })
            .OrderBy(e => e.TransactionDate).ToListAsync(ctx.Ct);
        var products = await LoadProductsAsync(ctx);
        return entries.Select(e =>
        {
            var p = products.GetValueOrDefault(e.ProductId);
            return new MoveRow(e.TransactionDate, p, LocalName(ctx, p), e.Warehouse, e.ReferenceType.ToString(),
                e.ReferenceId, e.QuantityChangeBaseUnit, e.UnitCostAtTransaction);
        }).ToList();
    }

    /// <summary>«دفعات الأصناف» — صف لكل دفعة برصيدها وتكلفة استلامها.</summary>
    public static async Task<List<BatchRow>> BatchesAsync(StudioLoadContext ctx)
    {
        var products = await LoadProductsAsync(ctx);
        // Batches are not filtered by period or warehouse, so every batch, including empty ones,
        // produces a row.
        var batches = await ctx.Db.ProductBatches.AsNoTracking()
            .Select(b => new { b.ProductId, b.BatchNo, b.ExpiryDate, b.QuantityOnHandBaseUnit, b.CostPriceAtReceipt })
            .ToListAsync(ctx.Ct);
        return batches.Select(b =>
        {
            var p = products.GetValueOrDefault(b.ProductId);
            return new BatchRow(p, LocalName(ctx, p), b.BatchNo, b.ExpiryDate, b.QuantityOnHandBaseUnit, b.CostPriceAtReceipt);
        }).ToList();
    }

#if LEGACY_DUPLICATE // another version (on-hand/reserved balances of another model); LoadStockRowsAsync of StudioSources.StockRows.cs builds the stock rows
    /// <summary>«أرصدة الأصناف» — صف لكل (صنف × مخزن) فيه رصيد.</summary>
    public static async Task<List<StockRow>> StockAsync(StudioLoadContext ctx)
    {
        var balances = (await new ReportContext(ctx.Db).StockBalancesAsync(ctx.Warehouse, ctx.Store, ctx.Ct))
            .Where(b => b.InStock > 0 || b.Reserved > 0).ToList();
        var products = await LoadProductsAsync(ctx);
        var warehouses = await ctx.Lookup.WarehouseNamesAsync(ctx.Ct);

        // Rows are keyed by (product, warehouse), so several balance entries for the same product
        // in the same warehouse add into one row instead of producing duplicates.
        var rows = new Dictionary<(int Pid, int Wh), StockRow>();
        // products[p] uses the indexer rather than GetValueOrDefault, so a balance whose product
        // is missing from the lookup throws here. A warehouse that has no name falls back to "-".
        StockRow RowOf(int p, int w) => rows.TryGetValue((p, w), out var r)
            ? r
            : rows[(p, w)] = new StockRow(products[p], warehouses.GetValueOrDefault(w) ?? "-", LocalName(ctx, products[p]));

        foreach (var b in balances)
        {
            var row = RowOf(b.ProductId, b.WarehouseId);
            row.OnHand += b.InStock;
            row.Reserved += b.Reserved;
        }
        foreach (var r in rows.Values)
        {
            // Available is worked out only after every balance is added in. For example, on-hand
            // 10 and reserved 3 over two entries gives 7, and the result can go negative when
            // reservations exceed stock.
            r.Available = r.OnHand - r.Reserved;
        }
        // A pair can pass the filter above on a reserved quantity alone and still be dropped here
        // when its summed on-hand is zero. Sorting by name gives templates a stable order.
        return rows.Values.Where(r => r.OnHand != 0).OrderBy(r => r.Name).ToList();
    }
#endif

    /// <summary>«الموردون».</summary>
    public static async Task<List<SupplierRow>> SuppliersAsync(StudioLoadContext ctx)
    {
        var moves = await ctx.Facts.SupplierMovementsAsync(ctx.From, ctx.To);
        var buys = (await ctx.Db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.Status != PurchaseInvoiceStatus.Cancelled && i.InvoiceDate < ctx.To)
            .Select(i => new { i.SupplierId, i.InvoiceDate }).ToListAsync(ctx.Ct))
            .ToLookup(x => x.SupplierId);

        var suppliers = await ctx.Db.Suppliers.AsNoTracking()
            .Select(s => new { s.Id, s.Code, s.Name, s.Phone, s.City, Term = s.PaymentTerm != null ? s.PaymentTerm.Name : null, s.CreditLimit, s.IsActive })
            .OrderBy(s => s.Name)
            .ToListAsync(ctx.Ct);
        // The indexer on an ILookup returns an empty sequence for an unknown key and never throws.
        // A supplier with no invoices therefore gets a count of 0 and a null last date.
        return suppliers.Select(s => new SupplierRow(
            s.Id, s.Code, s.Name, s.Phone, s.City, s.Term, s.CreditLimit, s.IsActive,
            moves[s.Id],
            buys[s.Id].Count(b => b.InvoiceDate >= ctx.From),
            buys[s.Id].Any() ? buys[s.Id].Max(b => b.InvoiceDate) : null)).ToList();
    }

    /// <summary>«العملاء».</summary>
    public static async Task<List<CustomerRow>> CustomersAsync(StudioLoadContext ctx)
    {
        var customers = await CustomerMapAsync(ctx);

        var moves = await ctx.Facts.CustomerMovementsAsync(ctx.From, ctx.To);
        var sales = (await ctx.Db.SalesInvoices.AsNoTracking()
            .Where(i => i.Status == SalesInvoiceStatus.Completed && i.InvoiceDate < ctx.To)
            .Select(i => new { i.CustomerId, i.InvoiceDate, TotalAmount = i.NetTotal }).ToListAsync(ctx.Ct))
            .ToLookup(x => x.CustomerId);

        // Every customer in the lookup produces a row, including customers with no sales. Their
        // first and last dates are null and their total is 0.
        return customers.Values.Select(c =>
        {
            var all = sales[c.Id].ToList();
            // Only the invoice count is limited to the period. The first date, last date and total
            // all use every invoice the ledger query returned for the customer.
            var inPeriod = all.Where(s => s.InvoiceDate >= ctx.From).ToList();
            return new CustomerRow(c, moves[c.Id], inPeriod.Count,
                all.Count != 0 ? all.Min(s => s.InvoiceDate) : null,
                all.Count != 0 ? all.Max(s => s.InvoiceDate) : null,
                all.Sum(s => s.TotalAmount));
        }).ToList();
    }

    // ── الطلبات ────────────────────────────────────────────────────────────

    /// <summary>«الطلبات» — رأس طلب مطعم. بنوده في النتائج.</summary>
    public static async Task<List<OrderRow>> OrdersAsync(StudioLoadContext ctx)
    {
        var users = await ctx.Db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.FullName, ctx.Ct);
        var orders = await ctx.Db.RestaurantOrders.AsNoTracking()
            .Where(o => o.OpenedAt >= ctx.From && o.OpenedAt < ctx.To)
            .OrderByDescending(o => o.OpenedAt).ThenByDescending(o => o.OrderNo)
            .Select(o => new
            {
                o.OrderNo, o.OpenedAt, o.SettledAt, o.OrderType, o.Status, Table = o.Table != null ? o.Table.Name : "", Section = o.Table != null ? o.Table.SectionName : "",
                o.WaiterUserId, o.GuestCount, Lines = o.Lines.Select(l => new { l.Qty, l.UnitPrice }).ToList()
            })
            .ToListAsync(ctx.Ct);
        return orders.Select(o => new OrderRow(o.OrderNo, o.OpenedAt, o.SettledAt, o.OrderType.ToString(), o.Status.ToString(),
            o.Table, o.Section, users.GetValueOrDefault(o.WaiterUserId), o.GuestCount,
            o.Lines.Count, o.Lines.Sum(l => l.Qty * l.UnitPrice))).ToList();
    }

    // ── السجلّ والملفّ ──────────────────────────────────────────────────────

    /// <summary>«سجل الأخطاء والأحداث».</summary>
    static async Task<List<AuditRow>> AuditEvents(StudioLoadContext ctx)
    {
        // The audit timestamps are compared in UTC, so the period bounds are converted first. The
        // times are turned back to local time for display further down.
        var f = ctx.From.ToUniversalTime();
        var t = ctx.To.ToUniversalTime();
        var rows = await ctx.Db.AuditLogEntries.AsNoTracking().Where(a => a.Timestamp >= f && a.Timestamp < t)
            .OrderByDescending(a => a.Timestamp).Take(2000)
            .Select(a => new { a.Timestamp, a.UserId, a.Module, a.Action, a.RecordType, a.RecordId })
            .ToListAsync(ctx.Ct);
        var users = await ctx.Db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.FullName, ctx.Ct);
        return rows.Select(r => new AuditRow(r.Timestamp.ToLocalTime(),
            r.UserId is int id ? users.GetValueOrDefault(id) : null,
            r.Module, r.Action.ToString(), r.RecordType, r.RecordId)).ToList();
    }
}
