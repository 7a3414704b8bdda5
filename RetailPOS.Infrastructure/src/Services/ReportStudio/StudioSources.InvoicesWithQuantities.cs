/*
 * Loads non-draft sales invoices in the context's date range, attaches customer details from
 * CustomersAsync by CustomerId, and adds each invoice's total quantity from its lines. The invoice
 * query runs first because its ids drive the batched line lookup; rows are returned sorted by
 * date.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

internal static partial class StudioSources
{
    public static async Task<List<InvoiceRow>> InvoicesAsync(StudioLoadContext ctx)
    {
        var customers = await CustomersAsync(ctx);
        // The range includes From and excludes To, and Items counts lines rather than quantities.
        var invoices = await ctx.Db.SalesInvoices.AsNoTracking()
            .Where(s => s.InvoiceDate >= ctx.From && s.InvoiceDate < ctx.To && s.Status != SalesInvoiceStatus.Draft)
            .Select(s => new
            {
                s.Id,
                s.InvoiceNo,
                s.InvoiceDate,
                s.Status,
                s.CustomerId,
                User = s.SalesPerson.FullName,
                Warehouse = s.Warehouse.Name,
                Terminal = s.ShiftSession.Terminal.Name,
                s.PaymentMode,
                s.IsB2B,
                Items = s.Lines.Count,
                s.SubTotal,
                s.DiscountAmount,
                s.TaxAmount,
                s.RoundingAmount,
                s.NetTotal,
                s.AmountPaid,
                s.ChangeGiven,
                s.VoidReason,
                s.VoidedAt
            }).ToListAsync(ctx.Ct);

        // Quantity sold per invoice comes from SalesInvoiceLines.
        var ids = invoices.Select(i => i.Id).ToList();
        var qty = new Dictionary<int, decimal>();
        // Batches of 500 ids keep each Contains list, and so the translated IN clause, bounded; an
        // empty id list runs no line query.
        foreach (var chunk in ids.Chunk(500))
        {
            var list = chunk.ToList();
            var lines = await ctx.Db.SalesInvoiceLines.AsNoTracking()
                .Where(l => list.Contains(l.SalesInvoiceId))
                .Select(l => new { l.SalesInvoiceId, l.Qty })
                .ToListAsync(ctx.Ct);
            // Each id falls in exactly one chunk, so the assignment never overwrites; for example,
            // lines of 2 and 1.5 give 3.5.
            foreach (var grp in lines.GroupBy(l => l.SalesInvoiceId))
                qty[grp.Key] = grp.Sum(x => x.Qty);
        }

        return invoices.Select(s =>
        {
            // A customer id missing from the lookup leaves c null, so the name, Cnic and mobile
            // fields become null.
            customers.TryGetValue(s.CustomerId, out var c);
            // Invoices with no lines get quantity 0; returned invoices take NetPayment as paid
            // minus change (1000 paid, 200 change gives 800), others take NetTotal.
            return new InvoiceRow(
                s.Id,
                s.InvoiceNo,
                s.InvoiceDate,
                s.Status,
                s.CustomerId,
                c?.Name,
                c?.Cnic,
                c?.Mobile,
                s.User,
                s.Warehouse,
                s.Terminal,
                s.PaymentMode,
                s.IsB2B,
                s.Items,
                qty.TryGetValue(s.Id, out var q) ? q : 0m,
                s.SubTotal,
                s.DiscountAmount,
                s.TaxAmount,
                s.RoundingAmount,
                s.NetTotal,
                s.AmountPaid,
                s.ChangeGiven,
                s.VoidReason,
                s.VoidedAt)
            {
                NetPayment = s.Status == SalesInvoiceStatus.Returned ? s.AmountPaid - s.ChangeGiven : s.NetTotal
            };
        }).OrderBy(r => r.Date).ToList();
    }
}
