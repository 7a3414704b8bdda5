using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// Read-only data loaders, one per domain area of the catalogue. Each loader runs its own
/// focused AsNoTracking query.
/// </summary>
internal static partial class StudioSources
{
    // ---------------- 1.1 الموردون ----------------

    /// <summary>بيانات الموردين مع حركتهم ورصيدهم (من الحقائق مباشرة).</summary>
#if LEGACY_DUPLICATE // another data model (a SupplierRow of other fields, movement Balance/FirstBuyAt); StudioSources.Loaders loads the supplier rows
    internal static async Task<List<SupplierRow>> SuppliersAsync(StudioLoadContext ctx)
    {
        // Movement totals come keyed by supplier id; suppliers with no entry fall back to a
        // default record, so balance and payments read as zero.
        var moves = await ctx.Facts.SupplierMovementsAsync(ctx.From, ctx.To);
        // Only invoice dates before To are taken, with no lower bound, so the count and last
        // purchase cover all history up to the end of the period.
        var buys = await ctx.Db.PurchaseInvoices.AsNoTracking()
            .Where(p => (int)p.Status != 3 && p.InvoiceDate < ctx.To)
            .Select(p => new { p.SupplierId, p.InvoiceDate })
            .ToListAsync(ctx.Ct);
        var buyByS = buys.ToLookup(p => p.SupplierId);

        var sups = await ctx.Db.Suppliers.AsNoTracking()
            .Select(s => new
            {
                s.Id,
                s.Code,
                s.Name,
                s.Phone,
                s.City,
                Term = s.PaymentTerm != null ? s.PaymentTerm.Name : null,
                s.CreditLimit,
                s.IsActive
            })
            .ToListAsync(ctx.Ct);

        // Null text columns become empty strings so the report never shows null, and the list is
        // ordered by name.
        return sups.Select(s =>
        {
            var mv = moves.TryGetValue(s.Id, out var x) ? x : default;
            // Materialised once so Count and Max walk the same list; a supplier with no purchases
            // gives an empty sequence, not null.
            var bs = buyByS[s.Id].ToList();
            return new SupplierRow(
                s.Id,
                s.Code ?? "",
                s.Name ?? "",
                s.Phone ?? "",
                s.City ?? "",
                s.Term ?? "",
                s.CreditLimit,
                mv.Balance,
                bs.Count > 0 ? bs.Max(p => p.InvoiceDate)
                    : (x.FirstBuyAt.HasValue ? (DateTime?)x.FirstBuyAt.Value : null),
                bs.Count,
                (decimal)x.DebitPayments,
                s.IsActive);
        }).OrderBy(s => s.Name).ToList();
    }
#endif

    /// <summary>إيصالات تسديد الموردين ضمن الفترة.</summary>
    internal static async Task<List<PaymentRow>> SupplierPaymentsAsync(StudioLoadContext ctx)
    {
        // Rows are built inside the query, so only these columns are fetched; the half-open range
        // [From, To) keeps a boundary instant from being counted in two adjacent periods.
        var rows = await ctx.Db.SupplierPayments.AsNoTracking()
            .Where(p => p.PaymentDate >= ctx.From && p.PaymentDate < ctx.To)
            .Select(p => new PaymentRow(
                p.ReceiptNo,
                p.PaymentDate,
                p.Supplier!.Name,
                p.Supplier!.Phone,
                p.PaymentMode.ToString(),
                p.Reference,
                p.SlipNo,
                p.Amount))
            .ToListAsync(ctx.Ct);
        // Sorting happens in memory after the fetch; payments sharing a date keep no guaranteed
        // order.
        return rows.OrderBy(p => p.Date).ToList();
    }

    // ---------------- 1.2 النفقات والمصروفات ----------------

    /// <summary>النفقات والمصروفات ضمن الفترة.</summary>
    internal static async Task<List<ExpenseRow>> ExpensesAsync(StudioLoadContext ctx)
    {
        var rows = await ctx.Db.Expenses.AsNoTracking()
            .Where(e => e.ExpenseDate >= ctx.From && e.ExpenseDate < ctx.To)
            .Select(e => new ExpenseRow(
                e.ExpenseDate,
                e.Category!.Name,
                e.ExpenseType,
                e.PaidTo,
                e.Description,
                e.PaymentMode.ToString(),
                e.Amount))
            .ToListAsync(ctx.Ct);
        return rows.OrderBy(e => e.Date).ToList();
    }

    // ---------------- 1.3 الجلسات والصندوق ----------------

    /// <summary>جلسات العمل (الصندوق) ضمن الفترة.</summary>
#if LEGACY_DUPLICATE // another data model (CashierShifts, CashMovements); ShiftsAsync of StudioSources.ShiftsAndPayroll.cs reads the shift sessions
    internal static async Task<List<ShiftRow>> ShiftsAsync(StudioLoadContext ctx)
    {
        // From and To are copied to locals so the filter captures plain values rather than the
        // context object.
        var sf = ctx.From; var st = ctx.To;
        // Each aggregate is a correlated subquery per shift, translated into one SQL statement;
        // the nullable casts make a shift with no matching rows yield 0 rather than fail on an
        // empty SUM.
        return await ctx.Db.CashierShifts.AsNoTracking()
            .Where(s => s.OpenedAt >= sf && s.OpenedAt < st)
            .OrderByDescending(s => s.OpenedAt)
            .Select(s => new ShiftRow(
                s.Id,
                s.Status,
                s.OpenedAt,
                s.ClosedAt,
                s.OpeningCash,
                s.ClosingCash,
                ctx.Db.SalesInvoices.Where(i => i.ShiftId == s.Id && !i.IsDeleted
                    && i.Status != -2 && i.DocType != 1).Count(),
                ctx.Db.SalesInvoices.Where(i => i.ShiftId == s.Id && !i.IsDeleted
                    && i.Status != -2 && i.DocType != 1).Sum(i => (decimal?)i.Total) ?? 0m,
                ctx.Db.CashierShiftExpenses.Where(e => e.ShiftId == s.Id).Sum(e => (decimal?)e.Amount) ?? 0m,
                ctx.Db.CashierShiftAdjustments.Where(a => a.ShiftId == s.Id && a.Status == 1).Sum(a => (decimal?)a.CashAmount) ?? 0m,
                ctx.Db.CashMovements.Where(m => m.ShiftId == s.Id && m.CashFlow == "IN").Sum(m => (decimal?)m.Amount) ?? 0m,
                ctx.Db.CashMovements.Where(m => m.ShiftId == s.Id && m.CashFlow == "OUT").Sum(m => (decimal?)m.Amount) ?? 0m))
            .ToListAsync(ctx.Ct);
    }
#endif
}
