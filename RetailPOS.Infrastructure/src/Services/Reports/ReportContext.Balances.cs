/*
 * Builds each party's balance movement over a period, one dictionary entry per customer or
 * supplier, keyed by id. Each method loads every party's opening balance, then all relevant dated
 * documents up to the period end in separate no-tracking queries, and groups them by party in
 * memory. Each party's documents are then split at from. Earlier ones fold into the opening
 * balance, and later ones are summed into the period figures of the movement record.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

// Party movements on the current model, with the same terms as CustomerService/SupplierService
// GetBalancesAsync: opening balance, completed sales (purchases) less what was paid at the till,
// later payments, and approved returns refunded to the account.
internal sealed partial class ReportContext
{
    /// <summary>Each customer's movement over [from, to): what came before <paramref name="from"/> is the opening.</summary>
    public async Task<Dictionary<int, CustomerMovement>> CustomerMovementsAsync(DateTime from, DateTime to)
    {
        // Every customer is returned, even one with no documents: a lookup gives an empty sequence
        // for a missing key, so that customer's movement is just the opening balance and zeros.
        var customers = await Db.Customers.AsNoTracking().Select(c => new { c.Id, c.OpeningBalance }).ToListAsync(Ct);
        // Only completed invoices count. Kept is what the till actually retained (paid less
        // change), so NetTotal − Kept is what stayed on account. For example, NetTotal 100 with
        // 120 paid and 20 change leaves nothing owed, while 50 paid and no change leaves 50 owed.
        var sales = (await Db.SalesInvoices.AsNoTracking()
            .Where(s => s.Status == SalesInvoiceStatus.Completed && s.InvoiceDate < to)
            .Select(s => new { s.CustomerId, s.InvoiceDate, s.NetTotal, Kept = s.AmountPaid - s.ChangeGiven }).ToListAsync(Ct))
            .ToLookup(s => s.CustomerId);
        var payments = (await Db.CustomerPayments.AsNoTracking().Where(p => p.PaymentDate < to)
            .Select(p => new { p.CustomerId, p.PaymentDate, p.Amount }).ToListAsync(Ct)).ToLookup(p => p.CustomerId);
        // Only approved returns refunded as account credit lower a customer's balance; returns
        // with any other refund mode are left out.
        var returns = (await Db.SalesReturns.AsNoTracking()
            .Where(r => r.RefundMode == RefundMode.Credit && r.ApprovalStatus == ApprovalStatus.Approved && r.ReturnDate < to)
            .Select(r => new { r.CustomerId, r.ReturnDate, r.RefundAmount }).ToListAsync(Ct)).ToLookup(r => r.CustomerId);

        return customers.ToDictionary(c => c.Id, c =>
        {
            var s = sales[c.Id]; var p = payments[c.Id]; var r = returns[c.Id];
            // Opening is the stored opening balance, plus the unpaid part of each earlier sale,
            // minus earlier payments and earlier credit returns.
            var opening = c.OpeningBalance
                + s.Where(x => x.InvoiceDate < from).Sum(x => x.NetTotal - x.Kept)
                - p.Where(x => x.PaymentDate < from).Sum(x => x.Amount)
                - r.Where(x => x.ReturnDate < from).Sum(x => x.RefundAmount);
            // Materialised once because the period sales are summed twice below.
            var inS = s.Where(x => x.InvoiceDate >= from).ToList();
            // Period sales and what the till kept are passed as separate totals rather than
            // netted, followed by the period payments and credit returns.
            return new CustomerMovement(opening, inS.Sum(x => x.NetTotal), inS.Sum(x => x.Kept),
                p.Where(x => x.PaymentDate >= from).Sum(x => x.Amount),
                r.Where(x => x.ReturnDate >= from).Sum(x => x.RefundAmount));
        });
    }

    /// <summary>Each supplier's movement over [from, to); positive closing is what is owed to the supplier.</summary>
    public async Task<Dictionary<int, SupplierMovement>> SupplierMovementsAsync(DateTime from, DateTime to)
    {
        var suppliers = await Db.Suppliers.AsNoTracking().Select(s => new { s.Id, s.OpeningBalance }).ToListAsync(Ct);
        // Every invoice that isn't cancelled counts here, whereas the customer side requires
        // Completed. TotalAmount − PaidAmount is the part of each invoice left unpaid.
        var purchases = (await Db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.Status != PurchaseInvoiceStatus.Cancelled && i.InvoiceDate < to)
            .Select(i => new { i.SupplierId, i.InvoiceDate, i.TotalAmount, i.PaidAmount }).ToListAsync(Ct))
            .ToLookup(i => i.SupplierId);
        var payments = (await Db.SupplierPayments.AsNoTracking().Where(p => p.PaymentDate < to)
            .Select(p => new { p.SupplierId, p.PaymentDate, p.Amount }).ToListAsync(Ct)).ToLookup(p => p.SupplierId);
        // Only approved returns settled by credit note reduce what is owed to the supplier.
        var returns = (await Db.PurchaseReturns.AsNoTracking()
            .Where(r => r.RefundMode == PurchaseRefundMode.CreditNote && r.ApprovalStatus == ApprovalStatus.Approved && r.ReturnDate < to)
            .Select(r => new { r.SupplierId, r.ReturnDate, r.RefundAmount }).ToListAsync(Ct)).ToLookup(r => r.SupplierId);

        return suppliers.ToDictionary(s => s.Id, s =>
        {
            var i = purchases[s.Id]; var p = payments[s.Id]; var r = returns[s.Id];
            // Same shape as the customer opening: the stored balance plus earlier unpaid invoice
            // amounts, minus earlier payments and credit-note returns.
            var opening = s.OpeningBalance
                + i.Where(x => x.InvoiceDate < from).Sum(x => x.TotalAmount - x.PaidAmount)
                - p.Where(x => x.PaymentDate < from).Sum(x => x.Amount)
                - r.Where(x => x.ReturnDate < from).Sum(x => x.RefundAmount);
            var inI = i.Where(x => x.InvoiceDate >= from).ToList();
            // Period invoice totals and amounts paid on them are kept apart, followed by the
            // period payments and returns.
            return new SupplierMovement(opening, inI.Sum(x => x.TotalAmount), inI.Sum(x => x.PaidAmount),
                p.Where(x => x.PaymentDate >= from).Sum(x => x.Amount),
                r.Where(x => x.ReturnDate >= from).Sum(x => x.RefundAmount));
        });
    }
}
