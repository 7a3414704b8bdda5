/*
 * Builds the flat, typed row lists that Report Studio data sources read, one loader per subject:
 * sales, purchases, inventory, parties, payments, expenses, shifts, payroll, audit, orders and
 * fuel. Most loaders follow the same pattern. They narrow an EF Core query by the caller's scope
 * (ApplyStudioFilterAsync, ApplyEntityFilterAsync, PostableFilter, or explicit
 * Divisions/HeadOfAccountId/TenantId branches), project it to an anonymous shape in SQL, and
 * materialize it with ctx.Ct. They then map it in memory to a row record, filling names from
 * id-keyed dictionaries, and sort it. ProductsAsync and CustomersAsync build the shared product
 * and customer lookups. Every query is awaited before the next one starts, because one DbContext
 * runs only one operation at a time.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Services.Reports;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>Loads the typed row models the Report Studio data sources read from.</summary>
internal static partial class StudioSources
{
    // ───────────────────────────── sales ─────────────────────────────

    internal async static Task<List<SaleRow>> SalesAsync(StudioLoadContext ctx)
    {
        // Lookups are loaded in full and matched in memory.
        var products = await ProductsAsync(ctx);
        // The customer dictionary is keyed by id and holds only postable customers, so a line
        // whose customer was filtered out ends up with no customer on the row.
        var customers = await CustomersAsync(ctx);
        // Invoice heads are keyed by invoice id and supply the warehouse, terminal and payment
        // mode for each line. ToDictionary would throw if the projection ever produced the same id
        // twice.
        var heads = (await ctx.Facts.Sales()
                .Select(s => new { s.Id, Warehouse = s.Warehouse.Name, Terminal = s.ShiftSession.Terminal.Name, s.PaymentMode })
                .ToListAsync(ctx.Ct))
            .ToDictionary(h => h.Id);
        // The line facts carry all the amounts, such as net, cost, profit, tax and discount, per
        // invoice line.
        var lines = await ctx.Facts.SaleLineFactsAsync(true);
        return lines.Select(l =>
        {
            // A null ProductId, or a product outside the filtered product dictionary, gives null
            // here. The row then reads product id 0 and name "Service", with no item type or
            // category.
            var product = l.ProductId is { } pid && products.TryGetValue(pid, out var p) ? p : null;
            // A missing or filtered-out customer leaves the customer id null and the name an empty
            // string.
            var customer = l.CustomerId is { } cid && customers.TryGetValue(cid, out var c) ? c : null;
            // The indexer throws KeyNotFoundException if a line refers to an invoice that Sales()
            // did not return, so both queries must be scoped the same way.
            var head = heads[l.SalesInvoiceId];
            // PaymentMode is stored on the row as its integer enum value, not as text.
            return new SaleRow(l.SalesInvoiceId, l.InvoiceNumber, l.InvoiceDate, l.Status, customer?.Id, customer?.Name ?? "",
                product?.Id ?? 0, product?.Name ?? "Service", product?.ItemType, product?.CategoryId, product?.CategoryName,
                null, (int)head.PaymentMode, head.Warehouse, head.Terminal, l.ShiftSessionId,
                l.NetTotal, l.CostAmount, l.GrossProfit, l.LineTotal, l.TaxAmount, l.TaxableAmount, l.LineDiscount, l.Quantity, l.UnitPrice);
        }).ToList();
    }

    /// <summary>
    /// One query per invoice header, with customer, warehouse and terminal names pulled through
    /// navigations in SQL. Sorting newest-first happens in memory, after the projection, on the
    /// row's Date.
    /// </summary>
    internal async static Task<List<InvoiceRow>> InvoicesAsync(StudioLoadContext ctx) =>
        (await ctx.Facts.Sales()
                .Select(s => new
                {
                    s.Id, s.InvoiceNumber, s.InvoiceDate, s.Status, CustomerId = (int?)s.CustomerId, Customer = s.Customer.Name,
                    Warehouse = s.Warehouse.Name, Terminal = s.ShiftSession.Terminal.Name, s.PaymentMode, s.IsCreditInvoice, s.ShiftSessionId,
                    s.TotalAmount, s.DiscountAmount, s.ProductDiscount, s.TaxAmount, s.AdditionalCharges, s.SRBAmount,
                    s.NetTotal, s.PaidAmount, s.RefundAmount, s.ReferenceNumber
                })
                .ToListAsync(ctx.Ct))
            .Select(r => new InvoiceRow(r.Id, r.InvoiceNumber, r.InvoiceDate, r.Status, r.CustomerId, r.Customer,
                (int)r.PaymentMode, r.IsCreditInvoice, r.Warehouse, r.Terminal, r.ShiftSessionId,
                r.TotalAmount, r.DiscountAmount, r.ProductDiscount, r.TaxAmount, r.AdditionalCharges, r.SRBAmount,
                r.NetTotal, r.PaidAmount, r.RefundAmount, r.ReferenceNumber))
            .OrderByDescending(r => r.Date).ToList();

    /// <summary>
    /// Reads invoice lines directly from the table under the studio filter, including the product's
    /// unit-of-measure name. No ordering is applied, so rows come back in database order.
    /// </summary>
    internal async static Task<List<SaleLineRow>> SaleLinesAsync(StudioLoadContext ctx) =>
        (await ctx.Db.SalesInvoiceLines.AsNoTracking().ApplyStudioFilterAsync(ctx)
                .Select(l => new { l.Id, l.SalesInvoiceId, l.ProductId, l.Product.Name, Unit = l.Product.UnitOfMeasurement.Name, l.Quantity, l.UnitPrice, l.LineDiscount, l.LineTotal })
                .ToListAsync(ctx.Ct))
            .Select(l => new SaleLineRow(l.Id, l.SalesInvoiceId, l.ProductId, l.Name, l.Unit, l.Quantity, l.UnitPrice, l.LineDiscount, l.LineTotal))
            .ToList();

    /// <summary>
    /// Returns come from ReportContext.PosReturns under the same studio filter, with the customer
    /// name joined in SQL, and are ordered newest first in memory.
    /// </summary>
    internal async static Task<List<ReturnRow>> ReturnsAsync(StudioLoadContext ctx) =>
        (await ReportContext.PosReturns(ctx.Db).AsNoTracking().ApplyStudioFilterAsync(ctx)
                .Select(r => new { r.Id, r.ReturnNumber, r.ReturnDate, r.OriginalSalesInvoiceId, r.CustomerId, Customer = r.Customer.Name, r.TotalAmount, r.RefundAmount })
                .ToListAsync(ctx.Ct))
            .Select(r => new ReturnRow(r.Id, r.ReturnNumber, r.ReturnDate, r.OriginalSalesInvoiceId, r.CustomerId, r.Customer, r.TotalAmount, r.RefundAmount))
            .OrderByDescending(r => r.Date).ToList();

    // ──────────────────────────── purchases ───────────────────────────

    internal async static Task<List<PurchaseRow>> PurchasesAsync(StudioLoadContext ctx)
    {
        // Purchase rows reuse the same filtered product dictionary as sales. Lines for products
        // outside it become "Service" rows with product id 0.
        var products = await ProductsAsync(ctx);
        // All warehouses are loaded unfiltered as an id→name map. The warehouse name is resolved
        // here rather than through a navigation.
        var warehouses = (await ctx.Db.Warehouses.AsNoTracking().ToListAsync(ctx.Ct)).ToDictionary(w => w.Id, w => w.Name);
        // Purchase heads are keyed by purchase invoice id and carry the supplier id, supplier name
        // and warehouse id.
        var heads = (await ctx.Facts.Purchases()
                .Select(p => new { p.Id, p.SupplierId, Supplier = p.Supplier.Name, p.WarehouseId }).ToListAsync(ctx.Ct))
            .ToDictionary(h => h.Id);
        // Each line fact supplies the invoice number, date, status and all cost figures used on
        // the row.
        var lines = await ctx.Facts.PurchaseLineFactsAsync();
        return lines.Select(l =>
        {
            var product = l.ProductId is { } pid && products.TryGetValue(pid, out var p) ? p : null;
            // Uses the head whose key equals the line's SupplierId when the line has one and such
            // a key exists, otherwise the line's own invoice head. The supplier and warehouse
            // columns of the row come from whichever head is picked. The fallback indexer throws
            // if the invoice id is absent.
            var supplier = l.SupplierId is { } sid && heads.TryGetValue(sid, out var h) ? h : heads[l.PurchaseInvoiceId];
            // An unknown warehouse id gives an empty name here, where PurchaseInvoicesAsync shows
            // "?".
            return new PurchaseRow(l.PurchaseInvoiceId, l.InvoiceNumber, l.InvoiceDate, l.Status, supplier.SupplierId, supplier.Supplier,
                product?.Id ?? 0, product?.Name ?? "Service", product?.ItemType, product?.CategoryId, product?.CategoryName,
                warehouses.TryGetValue(supplier.WarehouseId, out var w) ? w : "", supplier.WarehouseId, l.ShiftSessionId,
                l.NetLandedCost, l.TotalAdditionalCost, l.TotalCost, l.UnitPrice, l.DiscountPercent, l.ReturnQuantity);
        }).ToList();
    }

    /// <summary>
    /// Produces one row per purchase invoice header, unlike PurchasesAsync, which produces one row
    /// per line.
    /// </summary>
    internal async static Task<List<PurchaseInvoiceRow>> PurchaseInvoicesAsync(StudioLoadContext ctx)
    {
        // Warehouses not found in this map show as "?" on the row.
        var warehouses = (await ctx.Db.Warehouses.AsNoTracking().ToListAsync(ctx.Ct)).ToDictionary(w => w.Id, w => w.Name);
        // Only postable accounts (PostableFilter) go into the name lookup. An invoice whose
        // HeadOfAccountId falls outside that set, or is null, gets an empty account name.
        var accounts = await ctx.Db.HeadOfAccounts.AsNoTracking().PostableFilter()
            .Select(a => new { a.Id, a.Name }).ToListAsync(ctx.Ct);
        var lookup = accounts.ToDictionary(a => a.Id, a => a.Name);
        // Status is turned into its enum name text on the row, and rows are sorted by date, newest
        // first, after loading.
        return (await ctx.Db.PurchaseInvoices.AsNoTracking().ApplyStudioFilterAsync(ctx)
                .Select(p => new { p.Id, p.InvoiceNumber, p.InvoiceDate, p.SupplierId, Supplier = p.Supplier.Name, p.WarehouseId, p.Status, p.HeadOfAccountId, p.ShiftSessionId,
                    p.TotalAmount, p.AdditionalCharges, p.TaxAmount, p.NetAmount, p.ReturnNetAmount, p.SRBAmount, p.ShopAndCommercialTax })
                .ToListAsync(ctx.Ct))
            .Select(p => new PurchaseInvoiceRow(p.Id, p.InvoiceNumber, p.InvoiceDate, p.SupplierId, p.Supplier,
                warehouses.TryGetValue(p.WarehouseId, out var w) ? w : "?", p.WarehouseId, p.Status.ToString(),
                p.HeadOfAccountId, p.HeadOfAccountId is { } a && lookup.TryGetValue(a, out var n) ? n : "", p.ShiftSessionId,
                p.TotalAmount, p.AdditionalCharges, p.TaxAmount, p.NetAmount, p.ReturnNetAmount, p.SRBAmount, p.ShopAndCommercialTax))
            .OrderByDescending(p => p.Date).ToList();
    }

    // ──────────────────────────── inventory ───────────────────────────

    internal async static Task<List<StockRow>> StockAsync(StudioLoadContext ctx)
    {
        // Stock rows come from every ProductStockBalances row, and the product dictionary only
        // adds names. Balances for products outside the filtered dictionary still appear, named
        // "?" with item type 0.
        var products = await ProductsAsync(ctx);
        // Warehouse names are resolved in memory, and an unknown id shows as "?".
        var warehouses = (await ctx.Db.Warehouses.AsNoTracking().ToListAsync(ctx.Ct)).ToDictionary(w => w.Id, w => w.Name);
        var balances = await ctx.Db.ProductStockBalances.AsNoTracking()
            .Select(b => new { b.ProductId, b.WarehouseId, b.QuantityOnHand, b.AverageCost }).ToListAsync(ctx.Ct);
        return balances.Select(b =>
        {
            products.TryGetValue(b.ProductId, out var p);
            // Stock value is quantity on hand times average cost, for example 12 × 3.50 = 42.00.
            // Reorder level falls back to 0 when the product is unknown.
            return new StockRow(b.ProductId, p?.Name ?? "?", p?.ItemType ?? 0, p?.CategoryId, p?.CategoryName,
                warehouses.TryGetValue(b.WarehouseId, out var w) ? w : "?", b.WarehouseId,
                b.QuantityOnHand, b.AverageCost, b.QuantityOnHand * b.AverageCost, p?.ReorderLevel ?? 0);
        }).OrderBy(r => r.P.Name).ThenBy(r => r.Warehouse).ToList();
    }

    /// <summary>
    /// Move facts already carry warehouse and product names, so this only reshapes them into rows
    /// and sorts them newest first.
    /// </summary>
    internal async static Task<List<MoveRow>> MovesAsync(StudioLoadContext ctx) =>
        (await ctx.Facts.InventoryMoveFactsAsync())
            .Select(m => new MoveRow(m.Id, m.TransactionDate, m.WarehouseId, m.Warehouse, m.ReferenceType, m.ReferenceId, m.ProductId, m.Product,
                m.MovementType, m.Quantity, m.UnitCost, m.TotalCost, m.Direction))
            .OrderByDescending(m => m.Date).ToList();

    /// <summary>
    /// Batches are filtered by the studio scope in SQL. Product and warehouse names are matched in
    /// memory, with "?" when missing.
    /// </summary>
    internal async static Task<List<BatchRow>> BatchesAsync(StudioLoadContext ctx)
    {
        var products = await ProductsAsync(ctx);
        var warehouses = (await ctx.Db.Warehouses.AsNoTracking().ToListAsync(ctx.Ct)).ToDictionary(w => w.Id, w => w.Name);
        var batches = await ctx.Db.ProductBatches.AsNoTracking().ApplyStudioFilterAsync(ctx)
            .Select(b => new { b.Id, b.ProductId, b.WarehouseId, b.BatchNumber, b.ExpiryDate, b.ReceivedQuantity, b.AvailableQuantity, b.UnitCost })
            .ToListAsync(ctx.Ct);
        return batches.Select(b =>
        {
            products.TryGetValue(b.ProductId, out var p);
            // Days to expiry is null when the batch has no expiry date. Otherwise it is
            // TimeSpan.Days from now (UTC) to the expiry, which truncates toward zero: 10 days 6
            // hours ahead gives 10, and 1.5 days past gives -1.
            int? days = (b.ExpiryDate.HasValue, (b.ExpiryDate ?? DateTime.MaxValue).Subtract(DateTime.UtcNow).Days) switch { (true, var d) => d, _ => null };
            // Sorting uses DateTime.MaxValue for a missing expiry, so batches that never expire
            // sort after every dated batch.
            return new BatchRow(b.Id, b.ProductId, p?.Name ?? "?", warehouses.TryGetValue(b.WarehouseId, out var w) ? w : "?", b.WarehouseId,
                b.BatchNumber, b.ExpiryDate, b.ReceivedQuantity, b.AvailableQuantity, b.UnitCost, days);
        }).OrderBy(b => b.Expiry ?? DateTime.MaxValue).ToList();
    }

    // ────────────────────────── people & money ────────────────────────

    internal async static Task<List<CustomerRow>> CustomerActivityAsync(StudioLoadContext ctx)
    {
        // Customer names and details come from the postable customer dictionary. Facts for
        // customers outside it are dropped further down.
        var customers = await CustomersAsync(ctx);

        // Only posted invoices that have a customer count. Grouping runs in memory per customer:
        // for example, three invoices of 100, 250 and 50 give Bills 3, NetTotal 400, and the first
        // and last invoice dates.
        var facts = (await ctx.Facts.Sales()
                .Where(s => s.CustomerId != null && s.InvoiceStatus == SalesInvoiceStatus.Posted)
                .Select(s => new { CustomerId = s.CustomerId!.Value, s.InvoiceDate, s.NetTotal })
                .ToListAsync(ctx.Ct))
            .GroupBy(s => s.CustomerId)
            .Select(g => new { CustomerId = g.Key, Bills = g.Count(), LastSaleDate = g.Max(s => s.InvoiceDate), FirstSale = g.Min(s => s.InvoiceDate), NetTotal = g.Sum(s => s.NetTotal) })
            .ToList();
        // Receipts are grouped in SQL by ReferenceId, which is read here as the customer id, and
        // summed into Received. The ! and .Value assume every receipt fact carries a reference.
        var receipts = await ctx.Facts.CustomerReceipts().ApplyEntityFilterAsync(ctx.Divisions, ctx.HeadOfAccountId)
            .GroupBy(r => r.ReferenceId!.Value)
            .Select(g => new { CustomerId = g.Key, Received = g.Sum(r => r.Amount) })
            .ToListAsync(ctx.Ct);

        // Rows are built from the sales facts, so a customer with receipts but no posted sales
        // does not appear. Each customer's receipt total is found with a linear FirstOrDefault,
        // defaulting to 0, and unknown customers become null and are filtered out.
        return facts.Select(f => customers.TryGetValue(f.CustomerId, out var c)
                ? new CustomerRow(c, f.Bills, f.LastSaleDate, f.FirstSale, f.NetTotal,
                    receipts.FirstOrDefault(r => r.CustomerId == c.Id)?.Received ?? 0)
                : null!)
            .Where(r => r != null).OrderBy(r => r.C.Name).ToList();
    }

    /// <summary>
    /// Supplier rows start from the postable suppliers, so every one of them appears even with no
    /// purchases.
    /// </summary>
    internal async static Task<List<SupplierRow>> SuppliersAsync(StudioLoadContext ctx)
    {
        var suppliers = (await ctx.Db.Suppliers.AsNoTracking().PostableFilter()
            .Select(s => new { s.Id, s.Code, s.Name, s.Phone, s.IsActive }).ToListAsync(ctx.Ct))
            .ToDictionary(s => s.Id, s => new { s.Id, s.Code, s.Name, s.Phone, s.IsActive });
        // Purchase counts and the latest purchase date are grouped per supplier in memory over all
        // scoped purchases.
        var facts = (await ctx.Facts.Purchases().Select(p => new { p.SupplierId, p.InvoiceDate }).ToListAsync(ctx.Ct))
            .GroupBy(p => p.SupplierId)
            .Select(g => new { SupplierId = g.Key, Bills = g.Count(), LastPurchaseDate = g.Max(b => b.InvoiceDate) })
            .ToDictionary(f => f.SupplierId);
        // A supplier with no purchases gets Bills 0 and a null last-purchase date. Purchase facts
        // for suppliers outside the postable set are never read.
        return suppliers.Values.Select(s => new SupplierRow(s.Id, s.Code, s.Name, s.Phone,
                facts.TryGetValue(s.Id, out var f) ? f.Bills : 0, facts.TryGetValue(s.Id, out f) ? f.LastPurchaseDate : null, s.IsActive))
            .OrderBy(s => s.Name).ToList();
    }

    /// <summary>
    /// Supplier payments and customer receipts share one loader and differ only by the fact query
    /// and the direction tag.
    /// </summary>
    internal static Task<List<PaymentRow>> PaymentsAsync(StudioLoadContext ctx)
        => PartyReceiptsAsync(ctx, ctx.Facts.SupplierPayments(), PaymentDirection.Paid);

    /// <summary>
    /// Receipts use the customer-receipt facts with direction Received. Row shape and amount rules
    /// are the same as for payments.
    /// </summary>
    internal static Task<List<PaymentRow>> ReceiptsAsync(StudioLoadContext ctx)
        => PartyReceiptsAsync(ctx, ctx.Facts.CustomerReceipts(), PaymentDirection.Received);

    // ───────────────────────────── expenses ───────────────────────────

    internal async static Task<List<ExpenseRow>> ExpensesAsync(StudioLoadContext ctx)
    {
        // All accounts are loaded unfiltered, keyed by id, each with a "Group › SubGroup" posting
        // label built in SQL.
        var heads = (await ctx.Db.HeadOfAccounts.AsNoTracking()
                .Select(a => new
                {
                    a.Id, a.Name, a.AccountType, a.ReceivableRelatedTo, a.PayableRelatedTo,
                    Posting = a.Group!.Name + " › " + a.SubGroup!.Name
                }).ToListAsync(ctx.Ct))
            .ToDictionary(a => a.Id);
        // Takes Payment vouchers that are not Reversed or Cancelled, and makes one row per voucher
        // line with a positive debit (SelectMany). A voucher with two debit lines yields two
        // expense rows.
        return (await ctx.Db.Vouchers.AsNoTracking().ApplyStudioFilterAsync(ctx)
                .Where(v => v.VoucherType == VoucherType.Payment
                    && v.Status != VoucherStatus.Reversed && v.Status != VoucherStatus.Cancelled)
                .SelectMany(v => v.Lines.Where(l => l.Debit > 0).Select(l => new
                {
                    v.Id, v.VoucherNumber, v.VoucherDate, l.HeadOfAccountId, l.Narration,
                    v.PartyName, v.ChequeNumber, v.ChequeDate, l.Debit
                })).ToListAsync(ctx.Ct))
            .Select(r => heads.TryGetValue(r.HeadOfAccountId, out var h)
                ? new ExpenseRow(r.Id, r.VoucherNumber, r.VoucherDate, h.Id, h.Name, h.Posting,
                    h.AccountType, h.ReceivableRelatedTo == true || h.PayableRelatedTo == true,
                    r.PartyName, r.Narration, r.Debit, r.ChequeNumber, r.ChequeDate) : null!)
            .Where(r => r != null).OrderByDescending(r => r.Date).ToList();
    }

    // ──────────────────────────────── HR ──────────────────────────────

    // Shifts are joined with the people/terminals/cash desks needed for grouping and
    // filtering, so a cashier- or terminal-scoped user sees only their own shifts.
    internal async static Task<List<ShiftRow>> ShiftsAsync(StudioLoadContext ctx) =>
        (await ctx.Db.ShiftSessions.AsNoTracking().ApplyStudioFilterAsync(ctx)
                .Select(s => new { s.Id, s.UserId, User = s.User.FullName, s.TerminalId, Terminal = s.Terminal.Name, s.CashDeskId, s.OpenedAt })
                .ToListAsync(ctx.Ct))
            .Select(s => new ShiftRow(s.Id, s.UserId, s.User ?? "", s.TerminalId, s.Terminal ?? "", s.CashDeskId, s.OpenedAt))
            .OrderByDescending(s => s.OpenedAt).ToList();

    /// <summary>
    /// The period key is built as year-month with a zero-padded month, so month 7 gives "-07". That
    /// makes the descending text sort follow calendar order, with employee name as the tie-break.
    /// </summary>
    internal async static Task<List<PayrollRow>> PayrollAsync(StudioLoadContext ctx) =>
        (await ctx.Facts.Payroll()
                .Select(s => new
                {
                    s.PeriodYear, s.PeriodMonth, Employee = s.Employee.FullName, Department = s.Employee.Department!.Name,
                    Designation = s.Employee.Designation!.Name, s.BasicSalary, s.Allowances, s.Deductions, s.NetSalary,
                    s.Status, s.PaidDate, s.DaysPresent, s.DaysAbsent, s.DaysLeave
                })
                .ToListAsync(ctx.Ct))
            .Select(s => new PayrollRow($"{s.PeriodYear}-{s.PeriodMonth:00}", s.Employee, s.Department, s.Designation,
                s.BasicSalary, s.Allowances, s.Deductions, s.NetSalary, s.Status.ToString(), s.PaidDate,
                s.DaysPresent, s.DaysAbsent, s.DaysLeave))
            .OrderByDescending(s => s.Month).ThenBy(s => s.Employee).ToList();

    // ────────────────────── audit · orders · fuel ────────────────────

    internal async static Task<List<AuditRow>> AuditAsync(StudioLoadContext ctx)
    {
        // Every user is loaded as an id→full-name map. A log row whose user is null (looked up as
        // 0) or unknown shows an empty name.
        var users = (await ctx.Db.Users.AsNoTracking().Select(u => new { u.Id, u.FullName }).ToListAsync(ctx.Ct))
            .ToDictionary(u => u.Id, u => u.FullName);
        // Users are global, but a scoped caller only sees trail rows of their own
        // customers/terminals.
        var q = ctx.Db.InvoiceAuditLogs.AsNoTracking();
        // Only scoped callers are narrowed. Unscoped callers read every audit log row.
        if (ctx.Scoped)
        {
            // The id collections are copied to locals so the Contains calls below are built over
            // them.
            var customers = ctx.CustomerIds;
            var terminals = ctx.TerminalIds;
            // With divisions set, a log row qualifies if its customer or its terminal is in the
            // caller's lists.
            if (ctx.Divisions != null)
                q = q.Where(l => customers.Contains(l.CustomerId) || terminals.Contains(l.TerminalId));
            else if (ctx.HeadOfAccountId is { } f)
            {
                // The desk query is left unmaterialized so it composes into the log query as a
                // subquery. It holds the cash desks of the single head of account.
                var desks = ctx.Db.CashDesks.Where(d => d.HeadOfAccountId == f).Select(d => d.Id);
                // For a head-of-account scope, a row qualifies by customer or by one of that
                // account's cash desks. A scoped caller with neither divisions nor a head of
                // account gets no extra filter.
                q = q.Where(l => customers.Contains(l.CustomerId) || desks.Contains(l.CashDeskId));
            }
        }
        // Rows are sorted newest first in memory after the name lookup.
        return (await q
                .Select(l => new { l.Id, l.UserId, l.Time, l.InvoiceType, l.InvoiceId, l.InvoiceNumber, l.CustomerId, l.CashDeskId, l.Action, l.Source })
                .ToListAsync(ctx.Ct))
            .Select(l => new AuditRow(l.Id, users.TryGetValue(l.UserId ?? 0, out var u) ? u : "", l.Time, l.InvoiceType,
                l.InvoiceId, l.InvoiceNumber, l.CustomerId, l.CashDeskId, l.Action, l.Source))
            .OrderByDescending(a => a.Time).ToList();
    }

    // Orders resolve their cash desk through the terminal→desk lineage (terminal preferred,
    // else the user's cash desk on that day).
    internal async static Task<List<OrderRow>> OrdersAsync(StudioLoadContext ctx)
    {
        // Load every head and every user the distinct shift ids can reference — never an
        // active-only subset (a past order on a since-retired shift would otherwise drop its chain).
        var users = (await ctx.Db.Users.AsNoTracking().Select(u => new { u.Id, u.FullName }).ToListAsync(ctx.Ct))
            .ToDictionary(u => u.Id, u => u.FullName);

        // Every sales invoice maps to its shift id. This map also decides which orders are read at
        // all, since orders without an invoice in it are excluded below.
        var invoiceHeads = (await ctx.Db.SalesInvoices.AsNoTracking().Select(s => new { s.Id, s.ShiftSessionId }).ToListAsync(ctx.Ct))
            .ToDictionary(s => s.Id, s => s.ShiftSessionId);
        // This distinct shift-id sequence is used in the Contains filter of the next query.
        var shiftIds = invoiceHeads.Select(h => h.Value).Distinct();
        // Shifts supply the user, the terminal and the opening time that date the desk lookups.
        var shifts = (await ctx.Db.ShiftSessions.AsNoTracking().Where(s => shiftIds.Contains(s.Id))
            .Select(s => new { s.Id, s.UserId, s.TerminalId, s.OpenedAt }).ToListAsync(ctx.Ct))
            .ToDictionary(s => s.Id);
        // Terminal→desk mappings are grouped per terminal, each with its effective range, so a
        // desk can be picked for a given day.
        var lineage = (await ctx.Db.TerminalCashDeskMappings.AsNoTracking()
                .Select(m => new { m.TerminalId, m.CashDeskId, m.EffectiveFrom, m.EffectiveTo })
                .ToListAsync(ctx.Ct))
            .GroupBy(m => m.TerminalId).ToDictionary(g => g.Key, g => g.ToList());
        // User→desk mappings are grouped per user in the same way. They are the third choice when
        // resolving an order's desk.
        var desksByUser = (await ctx.Db.UserCashDeskMappings.AsNoTracking()
                .Select(m => new { m.UserId, m.CashDeskId, m.EffectiveFrom, m.EffectiveTo })
                .ToListAsync(ctx.Ct))
            .GroupBy(m => m.UserId).ToDictionary(g => g.Key, g => g.ToList());
        // Fall back when the date-valid desk assignment has been deleted.
        var activeDeskPerUser = (await ctx.Db.UserCashDeskMappings.AsNoTracking().ActiveMappingFilter()
                .Select(m => new { m.UserId, m.CashDeskId }).ToListAsync(ctx.Ct))
            .ToDictionary(m => m.UserId, m => m.CashDeskId);
        // Each invoice maps to the terminal of its shift, or null when the shift was not loaded.
        // The scope filters below use it to match desks by terminal.
        var terminalByInvoice = invoiceHeads.ToDictionary(h => h.Key,
            h => shifts.TryGetValue(h.Value, out var sh) ? sh.TerminalId : (int?)null);

        // Only orders linked to a known sales invoice are considered.
        var q = ctx.Db.Orders.AsNoTracking()
            .Where(o => o.SalesInvoiceId != null && invoiceHeads.ContainsKey(o.SalesInvoiceId!.Value));
        // The scope is chosen in order: divisions, then a single head of account, then tenant. A
        // desk qualifies if it is the order's own desk or the desk bound to the terminal behind
        // the order's invoice. With none of these set, orders are not narrowed.
        if (ctx.Divisions != null)
            q = q.Where(o => ctx.Db.CashDesks.Any(d => ctx.Divisions.Contains(d.HeadOfAccountId)
                && (o.CashDeskId == d.Id || terminalByInvoice[o.SalesInvoiceId!.Value] == d.TerminalId)));
        else if (ctx.HeadOfAccountId is { } f)
            q = q.Where(o => ctx.Db.CashDesks.Any(d => d.HeadOfAccountId == f
                && (o.CashDeskId == d.Id || terminalByInvoice[o.SalesInvoiceId!.Value] == d.TerminalId)));
        else if (ctx.TenantId is { } tenant)
            q = q.Where(o => ctx.Db.CashDesks.Any(d => d.HeadOfAccounts!.TenantId == tenant
                && (o.CashDeskId == d.Id || terminalByInvoice[o.SalesInvoiceId!.Value] == d.TerminalId)));

        // Quantity is summed as decimal? so an order with no lines yields null instead of failing,
        // and it is coalesced to 0 on the row.
        var orders = await q.Select(o => new
        {
            o.Id, o.OrderNumber, o.OpenedAt, o.SalesInvoiceId, o.CashDeskId, o.TotalAmount, o.DiscountAmount, o.Status,
            LineCount = o.OrderLines.Count, Quantity = o.OrderLines.Select(l => (decimal?)l.Quantity).Sum()
        }).ToListAsync(ctx.Ct);
        // The desk is taken from the first of these that gives one: the terminal lineage on the
        // shift's day, the order's own CashDeskId, the user's dated desk mapping, then the user's
        // active mapping.
        return orders.Select(o =>
        {
            // The shift id falls to 0 when the order's invoice is not in the head map, so the
            // shift lookup that follows finds nothing.
            var shiftId = o.SalesInvoiceId is { } i && invoiceHeads.TryGetValue(i, out var sid) ? sid : 0;
            var shift = shifts.TryGetValue(shiftId, out var s) ? s : null;
            // The lookup day is the shift's opening date, or the order's own opening date when
            // there is no shift, with the time stripped.
            var date = (shift?.OpenedAt ?? o.OpenedAt).Date;
            return new OrderRow(o.Id, o.OrderNumber, o.OpenedAt,
                ResolveCashDesk(lineage.GetValueOrDefault(shift?.TerminalId ?? 0), date) ?? o.CashDeskId
                    ?? (shift != null && desksByUser.TryGetValue(shift.UserId, out var desks)
                        ? ResolveCashDesk(desks, date) : null)
                    ?? (shift != null && activeDeskPerUser.TryGetValue(shift.UserId, out var desk) ? desk : null),
                shift?.TerminalId, shift?.UserId ?? 0, shift != null && users.TryGetValue(shift.UserId, out var u) ? u : "",
                 o.TotalAmount, o.DiscountAmount, o.Status.ToString(), o.LineCount, o.Quantity ?? 0);
        }).OrderByDescending(o => o.OpenedAt).ToList();
    }

    /// <summary>
    /// One row per shift pump assignment, with nozzle, dispenser, product, user and terminal names
    /// joined in SQL. A null user or terminal name becomes an empty string.
    /// </summary>
    internal async static Task<List<NozzleRow>> NozzlesAsync(StudioLoadContext ctx) =>
        (await ctx.Db.ShiftPumpAssignments.AsNoTracking().ApplyStudioFilterAsync(ctx)
                .Select(a => new
                {
                    a.Id, a.ShiftSessionId, a.PumpDispenserNozzleId, Nozzle = a.PumpDispenserNozzle.NozzleNumber,
                    Dispenser = a.PumpDispenserNozzle.PumpDispenser.Name, Product = a.PumpDispenserNozzle.PumpDispenser.Product.Name,
                    a.Shift.UserId, User = a.Shift.User.FullName, a.Shift.TerminalId, Terminal = a.Shift.Terminal.Name,
                    a.OpeningReading, a.ClosingReading, a.SalesQuantity, a.UnitPrice, a.CostPrice, a.SalesAmount, a.CostAmount,
                    a.SalesMargin, a.StatusType, a.OpenedAt
                })
                .ToListAsync(ctx.Ct))
            .Select(r => new NozzleRow(r.Id, r.ShiftSessionId, r.PumpDispenserNozzleId, r.Nozzle, r.Dispenser, r.Product,
                r.UserId, r.User ?? "", r.TerminalId, r.Terminal ?? "", r.OpeningReading, r.ClosingReading, r.SalesQuantity,
                r.UnitPrice, r.CostPrice, r.SalesAmount, r.CostAmount, r.SalesMargin, r.StatusType, r.OpenedAt))
            .OrderByDescending(r => r.OpenedAt).ToList();

    /// <summary>
    /// Builds fuel delivery rows in three stages. It first loads the scoped lines, then resolves
    /// rate, tax and dip quantity once per unique (day, has-actual, tank) key, and finally derives
    /// quantity, sale amount, cost and margin per line.
    /// </summary>
    internal async static Task<List<FuelDeliveryRow>> FuelDeliveryAsync(StudioLoadContext ctx)
    {
        // Varying-OBJ lines need product/tank rates that depend on the line's own date
        // and product, which no single join can carry — so each unique
        // (date, product, tank) combination is resolved once (rate as-of + per-unit tax +
        // latest dip), and the base rows supply quantity, amounts and cost mode.
        var lines = (await ctx.Db.FuelDeliveryLines.AsNoTracking().ApplyStudioFilterAsync(ctx)
                .Select(l => new
                {
                    l.Id, l.FuelDeliveryId, l.PumpTankId, Tank = l.PumpTank.Name, l.FuelDelivery.Date, l.Product.Name,
                    l.FuelDelivery.VariableOneObj, l.DeliveredQuantity, l.ActualReceivedQuantity, l.MeterQuantity,
                    l.MeterSaleAmount, l.RatePerUnit, l.TaxPerUnit, l.ActualQuantity, l.TotalAmount, l.LineDiscountAmount,
                    l.FuelDelivery.AdditionalCharges, l.FuelDelivery.AmountAdj, l.LineCostAmount
                })
                .ToListAsync(ctx.Ct))
            .Select(l => new
            {
                l.Id, l.FuelDeliveryId, l.PumpTankId, l.Tank, l.Date, l.Name, l.VariableOneObj, l.DeliveredQuantity,
                l.ActualReceivedQuantity, l.MeterQuantity, l.MeterSaleAmount, l.RatePerUnit, l.TaxPerUnit, l.ActualQuantity,
                l.TotalAmount, l.LineDiscountAmount, l.AdditionalCharges, l.AmountAdj, l.LineCostAmount,
                DayStart = l.Date.Date, Day = l.Date.Date.AddDays(1)
            }).ToList();
        // Global reference data — the caller's own rates/dips only, with the
        // date filter in SQL rather than over the whole unfiltered table in memory.
        var unique = lines.Where(l => l.VariableOneObj).Select(l => (l.Date.Date, l.ActualReceivedQuantity is not null, l.PumpTankId)).Distinct().ToList();
        // The current time is captured once, so the rate cut-off is the same for the whole load.
        var now = DateTime.UtcNow;
        // Only rates dated at or before now are considered, under the caller's studio scope.
        var rateQ = ctx.Db.FuelProductRates.AsNoTracking().ApplyStudioFilterAsync(ctx).Where(r => r.Date <= now);
        // The rate query is further limited to rates whose calendar day matches a day from the
        // unique keys.
        var dates = unique.Select(k => k.Date).Distinct();
        rateQ = rateQ.Where(r => dates.Contains(r.Date.Date));
        var rates = await rateQ.ToListAsync(ctx.Ct);
        // Dips are limited to the tanks that appear in the unique keys.
        var dipQ = ctx.Db.FuelTankDips.AsNoTracking().ApplyStudioFilterAsync(ctx);
        dipQ = dipQ.Where(d => unique.Select(k => k.PumpTankId).Contains(d.PumpTankId));
        var dips = await dipQ.ToListAsync(ctx.Ct);

        // Each key maps to (rate, tax, quantity). The quantity starts as the latest dip and may be
        // replaced by a computed difference below.
        var resolved = new Dictionary<(DateTime date, bool hasActual, int tankId), (decimal? rate, decimal? tax, decimal dip)>();

        // Every key is resolved on its own, and the day, the has-actual flag and the tank all form
        // part of the key.
        foreach (var (date, hasActual, tankId) in unique)
        {
            // Newest rate as at the delivery date (default target, else latest).
            var rate = rates.Where(r => r.Date.Date == date)
                .OrderByDescending(r => r.IsDefault).ThenByDescending(r => r.Date).FirstOrDefault()
                ?? rates.FirstOrDefault(r => r.IsDefault)
                ?? rates.MaxBy(r => r.Date);
            // The latest dip for the tank is taken across all loaded dips, whatever their date.
            var dip = dips.Where(d => d.PumpTankId == tankId).MaxBy(d => d.Date);
            // A tank with no dip stores a quantity of 0, which later makes the line fall back to
            // its delivered quantity.
            resolved[(date, hasActual, tankId)] = (rate?.UnitPrice, rate?.Tax, dip?.DipQuantity ?? 0);
            // Without any dip there is nothing to reconcile, so the initial entry stands.
            if (dip == null)
                continue;

            // Co-located lines share the previous reading: earlier lines in the same
            // delivery-date day get the residual (dip diffs only reconcile the last).
            var block = lines.Where(l => l.PumpTankId == tankId && l.Date >= date.Date && l.Date < date.Date.AddDays(1)).ToList();
            // The previous reading is the latest dip at or before the key's date. That date is
            // midnight, so dips later on that same day are not counted.
            Func<decimal?> prevF = () => dips.Where(d => d.PumpTankId == tankId && d.Date <= date).MaxBy(d => d.Date)?.DipQuantity;
            var prev = prevF();
            // With no reading before the day, the entry keeps the plain latest-dip quantity.
            if (prev == null)
                continue;
            // Each line of this tank on this day overwrites the same key in turn, so the value
            // left behind comes from the last line in the block.
            foreach (var l in block)
            {
                decimal diff;
                // Lines that do not belong to the delivery of the block's last line take their
                // delivered quantity, or 0 if it is null.
                if (l.FuelDeliveryId != block.Last().FuelDeliveryId)
                {
                    diff = l.DeliveredQuantity ?? 0;
                }
                else
                {
                    // Lines of the last delivery get previous reading + the other lines' received
                    // quantities − latest dip. For example, 5000 + 2000 − 6500 = 500.
                    diff = prev.Value + block.Where(o => o != l).Sum(o => o.ActualReceivedQuantity ?? 0) - dip.DipQuantity;
                }

                resolved[(date, hasActual, tankId)] = (rate?.UnitPrice, rate?.Tax, diff);
                // The previous reading is moved to the latest dip at or before this line's own
                // timestamp, for the next line.
                prevF = () => dips.Where(d => d.PumpTankId == tankId && d.Date <= l.Date).MaxBy(d => d.Date)?.DipQuantity;
                prev = prevF();
            }
        }

        return lines.Select(l =>
        {
            // Lines that are not variable-OBJ, or whose key was not resolved, get the default
            // tuple: null rate, null tax and quantity 0.
            var r = l.VariableOneObj && resolved.TryGetValue((l.Date.Date, l.ActualReceivedQuantity is not null, l.PumpTankId), out var x) ? x : default;
            // Variable OBJ: quantity from the meter diff (delivered when unresolved);
            // else the actual receipt, else the delivered quantity.
            var qty = (l.VariableOneObj ? (r.dip > 0 ? r.dip : l.DeliveredQuantity ?? 0) : (decimal?)null) ?? l.ActualReceivedQuantity ?? l.DeliveredQuantity;
            // The sale amount is the line rate times qty when that rate is positive. Otherwise,
            // for variable-OBJ lines with a resolved rate, it uses that rate net of tax. Otherwise
            // it is the meter sale amount.
            var saleAmt = l.RatePerUnit > 0 ? l.RatePerUnit * qty : l.VariableOneObj && r.rate != null ? (r.rate.Value - r.tax ?? 0) * qty : l.MeterSaleAmount;
            // Rate-fallback saleAmt already nets the tax out, so the amount->dip fallback's
            // unit cost must not subtract it a second time.
            var taxNetted = saleAmt != null && l.RatePerUnit <= 0 && l.VariableOneObj && r.rate != null;
            // Cost is (line rate + tax per unit) × qty when the line rate is positive, for example
            // (100 + 5) × 10 = 1050. Otherwise it is the resolved rate × qty, otherwise the line's
            // total amount.
            var cost = l.RatePerUnit > 0 ? (l.RatePerUnit + l.TaxPerUnit ?? 0) * qty : l.VariableOneObj && r.rate != null ? r.rate.Value * qty : l.TotalAmount;
            // Margin, for example, is the resolved rate 110 minus (100 + 5), times 10, which gives
            // 50. Non-variable lines without an actual receipt use the meter sale minus delivered
            // × rate. Any other case gives 0.
            var margin = l.RatePerUnit > 0 && l.VariableOneObj && r.rate != null ? (r.rate.Value - (l.RatePerUnit + l.TaxPerUnit ?? 0)) * qty
                : l.VariableOneObj && r.rate != null ? r.rate.Value * qty - l.MeterSaleAmount
                : l.ActualReceivedQuantity == null && l.MeterSaleAmount != null ? l.MeterSaleAmount.Value - l.DeliveredQuantity * l.RatePerUnit ?? 0
                : 0;
            // The row's amount column falls back from sale amount to cost, then to the total
            // amount, then to 0.
            return new FuelDeliveryRow(l.Id, l.FuelDeliveryId, l.PumpTankId, l.Tank, l.Date, l.Name, l.VariableOneObj, qty,
                l.ActualReceivedQuantity, l.MeterQuantity, saleAmt, l.RatePerUnit, cost, margin,
                saleAmt ?? cost ?? l.TotalAmount ?? 0, l.TotalAmount, l.LineDiscountAmount,
                l.AdditionalCharges, l.AmountAdj, l.LineCostAmount);
        }).OrderByDescending(d => d.Date).ToList();
    }

    // --- internals ------------------------------------------------------

    private async static Task<Dictionary<int, ProductX>> ProductsAsync(StudioLoadContext ctx)
    {
        // All categories are loaded as an id→name map. A product without a category, or with an
        // unknown one, gets an empty category name.
        var cats = (await ctx.Db.ProductCategories.AsNoTracking().Select(c => new { c.Id, c.Name }).ToListAsync(ctx.Ct))
            .ToDictionary(c => c.Id, c => c.Name);
        // Products are narrowed by the caller's divisions or head of account. The resulting
        // dictionary is keyed by product id and records whether the item type is Service, along
        // with its integer value.
        return (await ctx.Db.Products.AsNoTracking().ApplyEntityFilterAsync(ctx.Divisions, ctx.HeadOfAccountId)
                .Select(p => new { p.Id, p.Name, p.ItemType, p.CategoryId, p.ReorderLevel, p.IsActive })
                .ToListAsync(ctx.Ct))
            .Select(p => new ProductX(p.Id, p.Name, p.ItemType == ItemType.Service, (int)p.ItemType,
                p.CategoryId is { } c && cats.TryGetValue(c, out var n) ? n : "", p.ReorderLevel, p.IsActive))
            .ToDictionary(p => p.Id);
    }

    /// <summary>
    /// Only postable customers are included. The tax number is the VAT number when present, else
    /// the CNIC/tax field, and the customer type is stored as its enum name.
    /// </summary>
    private async static Task<Dictionary<int, CustomerX>> CustomersAsync(StudioLoadContext ctx) =>
        (await ctx.Db.Customers.AsNoTracking().PostableFilter()
            .Select(c => new { c.Id, c.Code, c.Name, c.Phone, c.City, c.Type, c.Group, c.Route, c.OutletChannel, c.VatNumber, c.CnicOrTaxNo, c.CreditLimit, c.LoyaltyPoints, c.DiscountPct, c.IsActive })
            .ToListAsync(ctx.Ct))
            .ToDictionary(c => c.Id, c => new CustomerX(c.Id, c.Code, c.Name, c.Phone, c.City, c.Type.ToString(), c.Group, c.Route, c.OutletChannel,
                c.VatNumber ?? c.CnicOrTaxNo, c.CreditLimit, c.LoyaltyPoints, c.DiscountPct, c.IsActive));

    /// <summary>
    /// Shared by PaymentsAsync and ReceiptsAsync. The caller passes the voucher-line facts and the
    /// direction, and this method applies the entity scope, resolves the names and builds the rows.
    /// </summary>
    private async static Task<List<PaymentRow>> PartyReceiptsAsync(StudioLoadContext ctx,
        IQueryable<ReportContext.VoucherLineFact> q, PaymentDirection direction)
    {
        // Desk and account names are looked up from unfiltered id→name maps.
        var desks = (await ctx.Db.CashDesks.AsNoTracking().Select(d => new { d.Id, d.Name }).ToListAsync(ctx.Ct))
            .ToDictionary(d => d.Id, d => d.Name);
        var accounts = await ctx.Db.HeadOfAccounts.AsNoTracking().Select(a => new { a.Id, a.Name }).ToListAsync(ctx.Ct);
        var lookup = accounts.ToDictionary(a => a.Id, a => a.Name);
        // The party type is "Customer" when PartyReferenceType starts with "Customer", otherwise
        // "Supplier". ReferenceId!.Value throws if a fact has no reference. A desk id of null or 0
        // gives an empty desk name. The amount is Debit − Credit, for example 500 − 0 = 500.
        return (await q.ApplyEntityFilterAsync(ctx.Divisions, ctx.HeadOfAccountId)
                .Select(v => new
                {
                    v.VoucherId, v.VoucherNumber, v.VoucherDate, v.PartyReferenceType, v.ReferenceId, v.PartyName,
                    v.CashDeskId, v.HeadOfAccountId, v.Narration, v.ChequeNumber, v.ChequeDate, v.DraweeBankName,
                    v.Debit, v.Credit
                })
                .ToListAsync(ctx.Ct))
            .Select(v => new PaymentRow(v.VoucherId, v.VoucherNumber, v.VoucherDate, direction,
                v.PartyReferenceType.StartsWith("Customer") ? "Customer" : "Supplier", v.ReferenceId!.Value, v.PartyName ?? "",
                v.CashDeskId is { } d && v.CashDeskId != 0 && desks.TryGetValue(d, out var dn) ? dn : "",
                v.CashDeskId ?? 0, v.HeadOfAccountId is { } a && lookup.TryGetValue(a, out var an) ? an : "", v.HeadOfAccountId ?? 0,
                v.Narration, v.ChequeNumber, v.ChequeDate, v.DraweeBankName ?? "",
                direction == PaymentDirection.Received ? v.Debit - v.Credit : v.Debit - v.Credit))
            .OrderByDescending(p => p.Date).ToList();
    }
}
