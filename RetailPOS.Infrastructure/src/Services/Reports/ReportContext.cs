using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// Shared context for the report engine: the parameters, the date window (inclusive of the end
/// date), and a handful of helpers both the definition registry and the individual report
/// generators use.
///
/// Everything here is read-only and derived from the <b>live</b> transactional tables
/// (SalesInvoices, PurchaseInvoices, StockMovements, Products, JournalEntryLines…) – there is
/// deliberately no separate reporting store to keep in sync with the POS, so a report is always as
/// fresh as the last sale and always reflects the same numbers the invoices themselves show.
/// </summary>
internal sealed partial class ReportContext(RetailPosDbContext db, ReportParametersDto p, CancellationToken ct)
{
    public RetailPosDbContext Db { get; } = db;
    public ReportParametersDto P { get; } = p;
    public CancellationToken Ct { get; } = ct;

    /// <summary>Inclusive start of the range (date at 00:00).</summary>
    public DateTime From => P.FromDate.Date;

    /// <summary>
    /// Exclusive end of the range – the day <i>after</i> <see cref="ReportParametersDto.ToDate"/>, so a
    /// report run "from X to Y" covers every minute of Y.
    /// </summary>
    public DateTime To => P.ToDate.Date.AddDays(1);

    /// <summary>Exclusive "as of" bound for snapshots (stock on hand, balances) – the end of the AsOfDate day.</summary>
    public DateTime AsOfEnd => P.AsOfDate.Date.AddDays(1);

    /// <summary>
    /// <see cref="From"/> and <see cref="To"/> converted to UTC, for queries against columns whose
    /// values are persisted in UTC.
    /// </summary>
    public DateTime FromUtc => From.ToUniversalTime();
    /// <summary>
    /// These follow DateTime.ToUniversalTime, so a Kind of Unspecified is treated as server local
    /// time.
    /// </summary>
    public DateTime ToUtc => To.ToUniversalTime();

    /// <summary>The optional payment-mode narrowing, parsed once.</summary>
    public PaymentMode? PaymentModeFilter =>
        !string.IsNullOrWhiteSpace(P.PaymentMode) && Enum.TryParse<PaymentMode>(P.PaymentMode, out var m)
            ? m : null;

    /// <summary>The date/warehouse/user/customer/payment-mode-filtered, <b>issued</b> sales for the period.</summary>
    public IQueryable<SalesInvoice> Sales()
    {
        var q = Db.SalesInvoices.AsNoTracking()
                  .Where(s => s.Status == SalesInvoiceStatus.Completed && s.InvoiceDate >= From && s.InvoiceDate < To);
        // Each filter applies only when its parameter is set. With none set, every issued sale in
        // the window is returned.
        if (P.WarehouseId is int w) q = q.Where(s => s.WarehouseId == w);
        if (P.UserId is int u) q = q.Where(s => s.SalesPersonUserId == u);
        if (P.CustomerId is int c) q = q.Where(s => s.CustomerId == c);
        if (PaymentModeFilter is PaymentMode m) q = q.Where(s => s.PaymentMode == m);
        return q;
    }

    /// <summary>
    /// The sale fact table – one row per issued sale with the money that will be needed two or three
    /// different ways (sold / collected / booked) so no report has to re-derive it.
    ///
    /// Paid and change are clamped so that what is kept never exceeds the bill. The rounding adjustment is already
    /// inside <c>Net</c> (<c>NetAmount = Total + Rounding</c>).
    /// </summary>
    public async Task<List<SaleFact>> SaleFactsAsync()
    {
        var raw = await Sales().Select(s => new
        {
            s.Id, DocumentNo = s.InvoiceNo, s.InvoiceDate, s.CustomerId, Cust = (string?)s.Customer!.Name,
            s.SalesPersonUserId, User = (string?)s.SalesPerson!.FullName,
            s.WarehouseId, Warehouse = (string?)s.Warehouse!.Name, s.ShiftSessionId, s.PaymentMode,
            SubTotalAmount = s.SubTotal, s.DiscountAmount, s.TaxAmount, RoundingAdjustment = s.RoundingAmount,
            NetAmount = s.NetTotal, PaidAmount = s.AmountPaid, ChangeAmount = s.ChangeGiven, s.IsB2B,
        }).ToListAsync(Ct);

        return raw.Select(r =>
        {
            var net = r.NetAmount;
            // Both are clamped below at zero; paid is capped at the bill plus the change handed back.
            // For example, net 100, paid 120 and change 20 give paid 120 and change 20.
            var paid = Math.Min(Math.Max(r.PaidAmount, 0m), net + Math.Max(r.ChangeAmount, 0m)); // can't have kept more than was billed
            // Change is capped by the already-clamped paid amount, not by the raw one.
            var change = Math.Min(Math.Max(r.ChangeAmount, 0m), paid);     // or returned more than was paid
            return new SaleFact(r.Id, r.DocumentNo, r.InvoiceDate, r.CustomerId, r.Cust ?? "(Walk-in)",
                r.SalesPersonUserId, r.User ?? "-", r.WarehouseId, r.Warehouse ?? "-", r.ShiftSessionId,
                r.PaymentMode, r.SubTotalAmount, r.DiscountAmount, r.TaxAmount, r.RoundingAdjustment,
                net, paid, change, r.IsB2B);
        }).ToList();
    }

#if LEGACY_DUPLICATE // another data model (SaleLines, StockMovements, a SaleLineFact of eleven fields); ReportService.Sales.cs loads the sale lines
    /// <summary>
    /// One row per <i>sale line</i> for the period, with the cost the line actually consumed.
    /// </summary>
    public async Task<List<SaleLineFact>> SaleLineFactsAsync(bool withCost = true)
    {
        var lines = await Db.SaleLines.AsNoTracking()
            .Where(l => l.SalesInvoice!.Status == InvoiceStatus.Issued
                     && l.SalesInvoice.InvoiceDate >= From && l.SalesInvoice.InvoiceDate < To)
            .Select(l => new
            {
                l.SalesInvoiceId, l.ProductId, l.Quantity, l.TaxAmount, l.LineTotal,
                l.Product!.CategoryId, Category = (string?)l.Product.Category!.Name,
                l.Product.SupplierId, Supplier = (string?)l.Product.Supplier!.Name,
                l.SalesInvoice.InvoiceDate,
            }).ToListAsync(Ct);

        // Only the invoices in this report's date window, so the cost lookup stays bounded.
        var invoiceIds = lines.Select(l => l.SalesInvoiceId).Distinct().ToArray();
        // With cost off, the empty dictionary makes every line's cost default to 0.
        var cost = withCost ? await SaleCostByInvoiceProductAsync(invoiceIds) : [];

        return lines.Select(l => new SaleLineFact(l.SalesInvoiceId, l.ProductId, l.CategoryId, l.Category ?? "-",
            l.SupplierId, l.Supplier ?? "-", l.Quantity, l.TaxAmount, l.LineTotal,
            cost.GetValueOrDefault((l.SalesInvoiceId, l.ProductId)), l.InvoiceDate)).ToList();
    }

    /// <summary>
    /// Total cost consumed (positive out-movements weighted by their unit cost) for the given product lines.
    /// </summary>
    /// <param name="invoiceIds">The invoices being reported on.</param>
    public async Task<Dictionary<(int InvoiceId, int ProductId), decimal>> SaleCostByInvoiceProductAsync(
        IReadOnlyCollection<int> invoiceIds)
    {
        // No invoices means no query at all, and the result is an empty map.
        if (invoiceIds.Count == 0) return new();
        var rows = await Db.StockMovements.AsNoTracking()
            .Where(m => m.ReferenceType == StockReferenceType.Sale && m.ReferenceId != null
                     && invoiceIds.Contains(m.ReferenceId!.Value) && m.Quantity > 0)
            .Select(m => new { m.ReferenceId, m.ProductId, m.Quantity, m.UnitCost })
            .ToListAsync(Ct);
        // ReferenceId is non-null here because the query excluded nulls. Several movements for the
        // same invoice and product are summed into one cost.
        return rows.GroupBy(m => ((int)m.ReferenceId!, m.ProductId))
                   .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity * x.UnitCost));
    }

#endif

    /// <summary>The date/supplier/warehouse/payment-mode-filtered, non-cancelled purchases for the period.</summary>
    public IQueryable<PurchaseInvoice> Purchases()
    {
        var q = Db.PurchaseInvoices.AsNoTracking()
                  .Where(p => p.Status != PurchaseInvoiceStatus.Cancelled && p.InvoiceDate >= From && p.InvoiceDate < To);
        if (P.SupplierId is int s) q = q.Where(p => p.SupplierId == s);
        if (P.WarehouseId is int w) q = q.Where(p => p.WarehouseId == w);
        if (PaymentModeFilter is PaymentMode m) q = q.Where(p => p.PaymentMode == m);
        return q;
    }

#if LEGACY_DUPLICATE // another data model (PurchaseLines, LandedCost, a PurchaseLineFact of other fields); ReportContext.PurchaseLines loads the purchase lines
    /// <summary>Purchase lines of the period, flattened to what the procurement reports need.</summary>
    public async Task<List<PurchaseLineFact>> PurchaseLineFactsAsync()
    {
        var lines = await Db.PurchaseLines.AsNoTracking()
            .Where(l => l.PurchaseInvoice!.Status != InvoiceStatus.Cancelled
                     && l.PurchaseInvoice.InvoiceDate >= From && l.PurchaseInvoice.InvoiceDate < To)
            .Select(l => new
            {
                l.PurchaseInvoiceId, l.ProductId, l.Quantity, l.TaxAmount, l.FreightAmount, l.LineTotal, l.LandedCost,
                l.Product!.CategoryId, Category = (string?)l.Product.Category!.Name,
                l.PurchaseInvoice.SupplierId, Supplier = (string?)l.PurchaseInvoice.Supplier!.Name,
                l.PurchaseInvoice.WarehouseId, Warehouse = (string?)l.PurchaseInvoice.Warehouse!.Name,
                l.PurchaseInvoice.InvoiceDate,
            }).ToListAsync(Ct);

        return lines.Select(l => new PurchaseLineFact(l.PurchaseInvoiceId, l.ProductId, l.CategoryId, l.Category ?? "-",
            l.SupplierId, l.Supplier ?? "-", l.WarehouseId, l.Warehouse ?? "-",
            l.Quantity, l.TaxAmount, l.FreightAmount, l.LineTotal, l.LandedCost, l.InvoiceDate)).ToList();
    }

#endif

    /// <summary>All products (optionally including services) – the SKU spine most product reports start from.</summary>
    public async Task<List<ProductInfo>> ProductsAsync(bool includeServices = false) =>
        await GetProductsDataAsync(includeServices);

    /// <summary>
    /// Stock on hand per product as of <paramref name="before"/>, optionally per warehouse – built from
    /// the full movement ledger, so it stays correct even for old opening balances the Products grid
    /// no longer shows.
    /// </summary>
    public Task<Dictionary<int, decimal>> StockOnHandAsync(DateTime? before = null, int? warehouseId = null) =>
        LoadStockBalancesAsync(warehouseId, before);
#if LEGACY_DUPLICATE // another data model (StockMovements); ReportContext.StockBalances reads the stock ledger
    {
        var q = Db.StockMovements.AsNoTracking();
        // `before` is exclusive. Pass AsOfEnd to include the whole as-of day. With no bound, the
        // whole movement ledger is summed.
        if (before is { } d) q = q.Where(m => m.MovedAt < d);
        if (warehouseId is int w) q = q.Where(m => m.WarehouseId == w);
        // QuantityChange is signed, so the sum gives the net on-hand figure. Products with no
        // movements are absent from the result, not mapped to 0.
        var rows = await q.Select(m => new { m.ProductId, m.QuantityChange }).ToListAsync(Ct);
        return rows.GroupBy(m => m.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.QuantityChange));
    }
#endif

    /// <summary>The most recent <i>sale</i> date (in business time) for every product – drives slow/fast movement.</summary>
    public Task<Dictionary<int, DateTime>> LastSaleDateAsync() => BuildLastSaleDateMap();
#if LEGACY_DUPLICATE // another data model (StockMovements); ReportContext.JournalAndLastSale reads the sale lines
    {
        var moves = await Db.StockMovements.AsNoTracking()
            .Where(m => m.ReferenceType == StockReferenceType.Sale && m.QuantityChange < 0)
            .Select(m => new { m.ProductId, m.MovedAt })
            .ToListAsync(Ct);

        return moves.GroupBy(m => m.ProductId)
                    .ToDictionary(g => g.Key, g => g.Max(m => m.MovedAt.ToLocalTime()));
    }
#endif

#if LEGACY_DUPLICATE // another data model (CustomerReceipts, InvoiceStatus, a three-field CustomerMovement/SupplierMovement); ReportContext.Balances.cs builds the five-field records
    /// <summary>Customers' money position over a period – sold, collected, and the balance carried – keyed by customer id.</summary>
    // `Task` rather than `ValueTask`: the result may be awaited more than once, and a ValueTask
    // must not be consumed more than once.
    public async Task<Dictionary<int, CustomerMovement>> CustomerMovementsAsync(DateTime from, DateTime to)
    {
        // The queries filter only on `to`, not `from`, because rows before `from` are still needed
        // for PriorBalance.
        var sales = await Db.SalesInvoices.AsNoTracking()
            .Where(s => s.Status == InvoiceStatus.Issued && s.CustomerId != null && s.InvoiceDate < to)
            .Select(s => new { s.CustomerId, s.NetAmount, s.PaidAmount, s.ChangeAmount, s.InvoiceDate }).ToListAsync(Ct);
        var rets = await Db.SalesReturns.AsNoTracking()
            .Where(r => r.Status == InvoiceStatus.Issued && r.CustomerId != null && r.ReturnDate < to)
            .Select(r => new { r.CustomerId, r.NetAmount, r.ReturnDate }).ToListAsync(Ct);
        var recs = await Db.CustomerReceipts.AsNoTracking()
            .Where(r => r.ReceiptDate < to).Select(r => new { r.CustomerId, r.Amount, r.ReceiptDate }).ToListAsync(Ct);

        // Sold and ReceivedInWindow cover only [from, to). PriorBalance adds up everything dated
        // before `from`.
        static void Bump(Dictionary<int, CustomerMovement> m, int id, decimal sold, decimal receivedInWindow,
                         decimal priorSold, decimal priorNet)
        {
            // The first time an id is seen, cur keeps its default value, so the running totals
            // start from it.
            m.TryGetValue(id, out var cur);
            m[id] = new CustomerMovement(
                cur.Sold + sold,
                cur.ReceivedInWindow + receivedInWindow,
                cur.PriorBalance + priorSold - priorNet);
        }

        var map = new Dictionary<int, CustomerMovement>();
        foreach (var s in sales)
        {
            var net = s.NetAmount;
            // The per-sale amount left owing; the outer Math.Max keeps it at zero or above. The
            // opening balance below counts only net minus this amount.
            var onAccount = Math.Max(0m, net - Math.Min(s.PaidAmount - s.ChangeAmount, net));
            var before = s.InvoiceDate < from;
            // CustomerId is non-null here because the query kept only sales with a customer. Sales
            // before `from` go into the opening balance; later ones go into Sold.
            Bump(map, s.CustomerId!.Value, before ? 0m : s.NetAmount, 0m, before ? s.NetAmount : 0m, before ? net - onAccount : 0m);
        }
        foreach (var r in rets)
        {
            var before = r.ReturnDate < from;
            // A return lowers what was sold. If it falls before `from`, it lowers the opening
            // balance instead.
            Bump(map, r.CustomerId!.Value, before ? 0m : -r.NetAmount, 0m, before ? -r.NetAmount : 0m, 0m);
        }
        foreach (var r in recs)
        {
            var before = r.ReceiptDate < from;
            // A receipt inside the window counts as received. One before `from` reduces the
            // opening balance.
            Bump(map, r.CustomerId, 0m, before ? 0m : r.Amount, before ? -r.Amount : 0m, 0m);
        }
        return map;
    }

    /// <summary>Suppliers' money position over a period, keyed by supplier id.</summary>
    // See `CustomerMovementsAsync` above on why this is a `Task` and not a `ValueTask`.
    public async Task<Dictionary<int, SupplierMovement>> SupplierMovementsAsync(DateTime from, DateTime to)
    {
        var invoices = await Db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.Status == InvoiceStatus.Posted && i.InvoiceDate < to)
            .Select(i => new { i.SupplierId, i.NetAmount, i.PaidAmount, i.InvoiceDate }).ToListAsync(Ct);
        var rets = await Db.PurchaseReturns.AsNoTracking()
            .Where(r => r.Status == InvoiceStatus.Posted && r.ReturnDate < to)
            .Select(r => new { r.SupplierId, r.NetAmount, r.ReturnDate }).ToListAsync(Ct);
        var pays = await Db.SupplierPayments.AsNoTracking()
            .Where(p => p.PaymentDate < to).Select(p => new { p.SupplierId, p.Amount, p.PaymentDate }).ToListAsync(Ct);

        var map = new Dictionary<int, SupplierMovement>();
        void Bump(int id, decimal invoiced, decimal paidIn, decimal priorInv, decimal priorPaid)
        {
            map.TryGetValue(id, out var cur);
            map[id] = new SupplierMovement(cur.Invoiced + invoiced, cur.Paid + paidIn,
                cur.PriorBalance + priorInv - priorPaid);
        }

        foreach (var i in invoices)
        {
            var before = i.InvoiceDate < from;
            // Purchases dated before `from` move into PriorBalance as invoiced minus paid. Only
            // Posted invoices count here, while Purchases() keeps every status except Cancelled.
            Bump(i.SupplierId, before ? 0m : i.NetAmount, 0m, before ? i.NetAmount : 0m, before ? i.PaidAmount : 0m);
        }
        foreach (var r in rets)
        {
            var before = r.ReturnDate < from;
            Bump(r.SupplierId, before ? 0m : -r.NetAmount, 0m, before ? -r.NetAmount : 0m, 0m);
        }
        foreach (var p in pays)
        {
            var before = p.PaymentDate < from;
            // A payment inside the window adds to Paid. One before `from` reduces PriorBalance
            // through priorPaid.
            Bump(p.SupplierId, 0m, before ? 0m : p.Amount, 0m, before ? p.Amount : 0m);
        }
        return map;
    }

#endif

    /// <summary>
    /// Journal lines posted in the period, optionally narrowed to one GL code (plus its sub-accounts
    /// when <paramref name="includeSubAccounts"/>) – the General Ledger grid's source.
    /// </summary>
    // `Task`, not `ValueTask`, for the same reason as `CustomerMovementsAsync`.
    public Task<List<JournalLineFact>> JournalLinesAsync(DateTime? from, DateTime to, string? accountCode = null,
        bool includeSubAccounts = false) => BuildJournalFacts(from, to, accountCode, includeSubAccounts);
#if LEGACY_DUPLICATE // another data model (DocumentNo, ModuleType, Narration, ChequeNo); ReportContext.JournalAndLastSale builds the facts from the journal
    {
        var q = Db.JournalEntryLines.AsNoTracking()
            .Where(l => l.JournalEntry!.EntryDate < to)
            .AsQueryable();
        // With `from` null, every line before `to` is included.
        if (from is { } f) q = q.Where(l => l.JournalEntry!.EntryDate >= f);
        if (!string.IsNullOrWhiteSpace(accountCode))
        {
            q = includeSubAccounts
                ? q.Where(l => l.Account!.Code.StartsWith(accountCode!))
                : q.Where(l => l.Account!.Code == accountCode);
        }

        short? m = P.ModuleType;
        // ModuleType narrows the lines only when the parameters supply one.
        if (m is not null) q = q.Where(l => l.ModuleType == m);

        var rows = await q.Select(l => new
        {
            l.JournalEntry!.EntryDate, l.JournalEntry.DocumentNo, l.JournalEntry.Description, l.ModuleType,
            l.AccountId, l.Account!.Code, l.Account.Name, l.DebitAmount, l.CreditAmount, l.Narration, l.ChequeNo,
        }).ToListAsync(Ct);

        return rows.Select(r => new JournalLineFact(r.EntryDate, r.DocumentNo, r.Description, r.ModuleType,
            r.AccountId, r.Code, r.Name, r.DebitAmount, r.CreditAmount, r.Narration, r.ChequeNo)).ToList();
    }
#endif

    // ---------------------------------------------------------------- helpers -----

    /// <summary>Safe percentage (0 when <paramref name="whole"/> is 0).</summary>
    public static decimal Pct(decimal part, decimal whole) => whole == 0 ? 0 : Math.Round(part * 100m / whole, 2);

    /// <summary>Safe division (0 when divisor is 0).</summary>
    public static decimal Div(decimal a, decimal b) => b == 0 ? 0 : Math.Round(a / b, 2);

    /// <summary>The calendar month (<c>yyyy-MM</c>) a date falls in – the grouping key every monthly report uses.</summary>
    public static string MonthKey(DateTime d) => d.ToString("yyyy-MM");

    /// <summary>
    /// One row of a result set, written as a plain array of cells instead of an anonymous object –
    /// the column defs and the rows should line up, and doing it in one place means a row with the
    /// wrong cell count reads as an obvious defect rather than a subtly wrong report.
    /// </summary>
    public static object?[] Row(params object?[] cells) => cells;

    /// <summary>
    /// One completed sale with the money pre-computed how a report needs it.
    /// <list type="bullet">
    /// <item><see cref="Revenue"/> – the sale's value net of the VAT it carried, because VAT is not ours to keep.</item>
    /// <item><see cref="Kept"/> – what actually landed in the till (paid, net of change handed back).</item>
    /// <item><see cref="OnAccount"/> – the part of the bill still owed to us after the cash the customer actually paid.</item>
    /// </list>
    /// </summary>
    public sealed record SaleFact(int Id, string InvoiceNo, DateTime Date, int CustomerId, string Customer,
        int UserId, string User, int WarehouseId, string Warehouse, int ShiftSessionId, PaymentMode Mode,
        decimal SubTotal, decimal Discount, decimal Tax, decimal Rounding, decimal Net, decimal Paid, decimal Change,
        bool? IsB2B)
    {
        /// <summary>
        /// Kept and OnAccount are derived from the clamped Paid and Change. OnAccount is never
        /// negative.
        /// </summary>
        public decimal Kept => Paid - Change;
        public decimal OnAccount => Math.Max(0, Net - Kept);
        /// <summary>
        /// Tax comes off Net, which already includes the rounding adjustment.
        /// </summary>
        public decimal Revenue => Net - Tax;
    }
}
