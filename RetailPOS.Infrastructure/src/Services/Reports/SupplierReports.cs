/*
 * Builds the supplier report definitions: current balances, activity over a period, payments,
 * overdue and soon-due purchase invoices, and product purchases per supplier. Each definition
 * declares its filters and columns, and supplies a Rows delegate that runs against a
 * ReportContext. The delegate reads the context's dates, parameters, database and cancellation
 * token. Most delegates filter and project in the database, then finish in memory with sorting,
 * derived day counts and the outstanding-amount test.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using static RetailPOS.Infrastructure.Services.Reports.R;
using static RetailPOS.Infrastructure.Services.Reports.C;
using static RetailPOS.Infrastructure.Services.Reports.ReportContext;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static class SupplierReports
{
    const string G = "Suppliers"; const PermissionModule View = PermissionModule.Suppliers;

    /// <summary>
    /// The method is an iterator, so the definitions are created only as the caller enumerates the
    /// sequence. The Rows delegates run later, once per request, each with its own context.
    /// </summary>
    public static IEnumerable<ReportDefinition> All()
    {
        // --- Reports over current balances ---
        yield return Def("sup.balances", G, PermissionModule.Suppliers)
            .F(ReportFilterKind.AsOfDate)
            .Cols(Text("Code"), Text("Supplier"), Text("Phone"), Text("PaymentTerm"), Money("Balance"))
            .Rows(async ctx =>
            {
                // Passing AsOfEnd as both bounds makes Opening the balance at that instant. Each
                // supplier is then looked up by Id, so the movement map has to contain every
                // supplier returned by the query below.
                var movements = await ctx.SupplierMovementsAsync(ctx.AsOfEnd, ctx.AsOfEnd);
                // All suppliers are loaded first and their balances attached in memory. Rows with
                // a zero balance are dropped, and the rest are ordered from the largest balance
                // down, so negative balances come last.
                return (await ctx.Db.Suppliers.AsNoTracking()
                        .Select(s => new { s.Id, s.Code, s.Name, s.Phone, Term = s.PaymentTerm != null ? s.PaymentTerm.Name : null })
                        .ToListAsync(ctx.Ct))
                    .Select(s => new { s, bal = movements[s.Id].Opening })
                    .Where(x => x.bal != 0).OrderByDescending(x => x.bal)
                    .Select(x => Row(x.s.Code, x.s.Name, x.s.Phone, x.s.Term, x.bal));
            });

        yield return Def("sup.activity", G, PermissionModule.Suppliers)
            .F(ReportFilterKind.DateRange, ReportFilterKind.Supplier)
            .Cols(Text("Supplier"), Money("Opening"), Money("Purchases"), Money("PaidAtPurchase"),
                  Money("Payments"), Money("Returns"), Money("Closing"))
            .Rows(async ctx =>
            {
                // As in the balances report, the movement map is indexed by supplier Id for every
                // loaded supplier, so it has to hold an entry for each of them.
                var moves = await ctx.SupplierMovementsAsync(ctx.From, ctx.To);
                var sups  = await ctx.Db.Suppliers.AsNoTracking()
                    .Select(s => new { s.Id, s.Name })
                    .ToListAsync(ctx.Ct);
                // The supplier filter runs in memory after all suppliers are loaded. A supplier is
                // kept only if Opening, Purchases, Payments or Returns is non-zero; PaidAtPurchase
                // and Closing are not part of that test.
                return sups.OrderBy(s => s.Name)
                    .Where(s => !ctx.P.SupplierId.HasValue || s.Id == ctx.P.SupplierId.Value)
                    .Select(s => new { s, m = moves[s.Id] })
                    .Where(x => x.m.Opening != 0 || x.m.Purchases != 0 || x.m.Payments != 0 || x.m.Returns != 0)
                    .Select(x => Row(x.s.Name, x.m.Opening, x.m.Purchases, x.m.PaidAtPurchase,
                                     x.m.Payments, x.m.Returns, x.m.Closing));
            });

        yield return Def("sup.payments", G, PermissionModule.Payment)
            .F(ReportFilterKind.DateRange, ReportFilterKind.Supplier, ReportFilterKind.PaymentMode)
            .Cols(Text("ReceiptNo"), Date("Date"), Text("Supplier"), Code("PaymentMode"), Text("Reference"), Money("Amount"))
            .Rows(async ctx =>
            {
                // The range is half-open, From inclusive and To exclusive, so a payment stamped
                // exactly at To is left out.
                var q = ctx.Db.SupplierPayments.AsNoTracking()
                    .Where(p => p.PaymentDate >= ctx.From && p.PaymentDate < ctx.To);
                // The nullable value is copied into a local first, so the query lambda captures a
                // plain value rather than reading the context.
                if (ctx.P.SupplierId.HasValue)  { var s = ctx.P.SupplierId.Value; q = q.Where(p => p.SupplierId == s); }
                if (ctx.PaymentModeFilter.HasValue) { var m = ctx.PaymentModeFilter.Value; q = q.Where(p => p.PaymentMode == m); }
                // Columns are projected in the database, but the ordering by date happens in
                // memory. The payment mode is shown as its enum name through ToString.
                return (await q.Select(p => new
                    { p.ReceiptNo, p.PaymentDate, Supplier = p.Supplier.Name, p.PaymentMode, p.Reference, p.Amount })
                    .ToListAsync(ctx.Ct))
                    .OrderBy(p => p.PaymentDate)
                    .Select(p => Row(p.ReceiptNo, p.PaymentDate, p.Supplier, p.PaymentMode.ToString(), p.Reference, p.Amount));
            });

        yield return Def("sup.overdueBills", G, PermissionModule.Suppliers)
            .F(ReportFilterKind.Supplier)
            .Cols(Text("InvoiceNo"), Date("Date"), Date("DueDate"), Text("Supplier"), Int("DaysOverdue"), Money("Total"), Money("Due"))
            .Rows(async ctx =>
            {
                // DueDate must be strictly before the start of today, so an invoice due today is
                // not yet overdue.
                var q = ctx.Db.PurchaseInvoices.AsNoTracking()
                    .Where(p => p.Status != PurchaseInvoiceStatus.Cancelled
                             && p.DueDate != null && p.DueDate < DateTime.Today);
                if (ctx.P.SupplierId.HasValue) { var s = ctx.P.SupplierId.Value; q = q.Where(p => p.SupplierId == s); }
                // The unpaid test (TotalAmount > PaidAmount) runs after loading. As an example,
                // for a bill due yesterday DaysOverdue is 1. For Total 500 and Paid 200, Due is
                // 300.
                return (await q.Select(p => new { p.InvoiceNo, p.InvoiceDate, p.DueDate, Supplier = p.Supplier.Name, p.TotalAmount, p.PaidAmount })
                        .ToListAsync(ctx.Ct))
                    .Where(p => p.TotalAmount > p.PaidAmount)
                    .OrderBy(p => p.DueDate)
                    .Select(p => Row(p.InvoiceNo, p.InvoiceDate, p.DueDate, p.Supplier,
                        (DateTime.Today - p.DueDate!.Value.Date).Days, p.TotalAmount, p.TotalAmount - p.PaidAmount));
            });

        yield return Def("sup.dueSoon", G, PermissionModule.Suppliers)
            .F(ReportFilterKind.DueWithin).DefaultDays(7)
            .Cols(Text("InvoiceNo"), Date("DueDate"), Text("Supplier"), Int("DaysLeft"), Money("Due"))
            .Rows(async ctx =>
            {
                // Adding one day and comparing with < keeps invoices due at any time on the last
                // day. With Days = 7, an invoice due at noon seven days from now is included,
                // while one due on the eighth day is not.
                var until = DateTime.Today.AddDays(ctx.P.Days + 1);
                // The lower bound is the start of today, so invoices already overdue fall into the
                // overdue report instead of this one.
                var rows = await ctx.Db.PurchaseInvoices.AsNoTracking()
                    .Where(p => p.Status != PurchaseInvoiceStatus.Cancelled
                             && p.DueDate != null && p.DueDate >= DateTime.Today && p.DueDate < until)
                    .Select(p => new { p.InvoiceNo, p.DueDate, Supplier = p.Supplier.Name, p.TotalAmount, p.PaidAmount })
                    .ToListAsync(ctx.Ct);
                // DaysLeft counts whole days from today, so an invoice due today shows 0 and one
                // due tomorrow shows 1.
                return rows.Where(p => p.TotalAmount > p.PaidAmount).OrderBy(p => p.DueDate)
                    .Select(p => Row(p.InvoiceNo, p.DueDate, p.Supplier, (p.DueDate!.Value.Date - DateTime.Today).Days, p.TotalAmount - p.PaidAmount));
            });

        // --- Product-wise supplier purchases ---
        yield return Def("sup.productsBySupplier", G, PermissionModule.Purchases)
            .F(ReportFilterKind.DateRange, ReportFilterKind.Supplier, ReportFilterKind.Product)
            .Cols(Text("Supplier"), Text("Product"), Qty("Qty"), Money("Value"), Money("LastCost", false), Date("LastPurchase"))
            .Rows(async ctx =>
            {
                var lines = await ctx.PurchaseLineFactsAsync();
                // Purchase lines are grouped by the supplier and product pair. Qty and Value are
                // summed over the whole group.
                return lines.GroupBy(l => (l.SupplierId, l.ProductId))
                    .Select(g => { var a = g.OrderBy(l => l.Date).Last();
                        return Row(a.Supplier, a.Product, g.Sum(l => l.Qty), g.Sum(l => l.Value), a.UnitCost, a.Date); })
                    .OrderBy(r => (string)r[0]!).ThenBy(r => (string)r[1]!);
            });
    }
}
