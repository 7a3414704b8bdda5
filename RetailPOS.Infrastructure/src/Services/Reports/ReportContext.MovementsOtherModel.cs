/*
 * Computes each customer's and each supplier's balance movement over the window from `from` up to
 * but excluding `to`. Each method loads every party's opening balance, then the posted invoices,
 * returns and payments dated before `to`, using untracked read-only queries. It groups these rows
 * in memory by party id and splits each group at `from`. Rows dated earlier roll into the opening
 * balance, and rows from `from` onward become the period figures. The returned dictionary has an
 * entry for every party, including parties with no activity.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal sealed partial class ReportContext
{
    // ============ قراءات وصفية سريعة (Grid) ============

    public async Task<Dictionary<int, CustomerMovement>> CustomerMovementsAsync(
        DateTime from, DateTime to)
    {
        var custs = await Db.Customers.AsNoTracking()
            .Select(c => new { c.Id, c.OpeningBalance }).ToListAsync();
        var invRows = await Db.SaleInvoices.AsNoTracking()
            .Where(i => i.Status == SaleStatus.Posted && i.CustomerId != null && i.InvoiceDate < to)
            .Select(i => new { i.CustomerId, i.InvoiceDate, i.Subtotal, i.TotalAmount }).ToListAsync();
        // Only payments with the Credit tender type count toward a customer's movement.
        var payRows = await Db.SaleCreditPayments.AsNoTracking()
            .Where(p => p.TenderType == TenderType.Credit && p.PaymentDate < to)
            .Select(p => new { p.CustomerId, p.PaymentDate, p.Amount }).ToListAsync();
        var retRows = await Db.SaleReturns.AsNoTracking()
            .Where(r => r.Status == SaleStatus.Posted && r.CustomerId != null && r.ReturnDate < to)
            .Select(r => new { r.CustomerId, r.ReturnDate, r.TotalAmount }).ToListAsync();

        // Looking up a key with no rows in an ILookup yields an empty sequence, so a customer with
        // no activity gets zero sums rather than an error.
        var inv = invRows.ToLookup(i => i.CustomerId);
        var pay = payRows.ToLookup(p => p.CustomerId);
        var ret = retRows.ToLookup(r => r.CustomerId);

        return custs.ToDictionary(c => c.Id, c =>
        {
            // Opening is the stored balance plus invoices minus payments and returns dated before
            // `from`. For example, 100 + 50 − 30 − 10 gives 110.
            decimal opening = c.OpeningBalance
                + inv[c.Id].Where(i => i.InvoiceDate < from).Sum(i => i.TotalAmount)
                - pay[c.Id].Where(p => p.PaymentDate < from).Sum(p => p.Amount)
                - ret[c.Id].Where(r => r.ReturnDate < from).Sum(r => r.TotalAmount);
            // Materialised once because both sales and svc sum over the same rows.
            var invP = inv[c.Id].Where(i => i.InvoiceDate >= from).ToList();
            decimal sales = invP.Sum(i => i.Subtotal);
            // The part of each invoice total above its subtotal. For example, a total of 115 on a
            // subtotal of 100 adds 15.
            decimal svc = invP.Sum(i => i.TotalAmount - i.Subtotal);
            decimal collected = pay[c.Id].Where(p => p.PaymentDate >= from)
                                   .Sum(p => p.Amount);
            decimal retinP = ret[c.Id].Where(r => r.ReturnDate >= from)
                                .Sum(r => r.TotalAmount);
            return new CustomerMovement(opening, sales, svc, collected, retinP);
        });
    }

    public async Task<Dictionary<int, SupplierMovement>> SupplierMovementsAsync(
        DateTime from, DateTime to)
    {
        var sups = await Db.Suppliers.AsNoTracking()
            .Select(s => new { s.Id, s.OpeningBalance }).ToListAsync();
        var purRows = await Db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.Status == PurchaseStatus.Posted && i.InvoiceDate < to)
            .Select(i => new { i.SupplierId, i.InvoiceDate, i.Subtotal, i.TotalAmount }).ToListAsync();
        var payRows = await Db.PurchaseCreditPayments.AsNoTracking()
            .Where(p => p.PaymentDate < to)
            .Select(p => new { p.SupplierId, p.PaymentDate, p.Amount }).ToListAsync();
        var retRows = await Db.PurchaseReturns.AsNoTracking()
            .Where(r => r.Status == PurchaseStatus.Posted && r.SupplierId != null && r.ReturnDate < to)
            .Select(r => new { r.SupplierId, r.ReturnDate, r.TotalAmount }).ToListAsync();

        // Suppliers absent from these lookups get empty groups and therefore zero movement.
        var pur = purRows.ToLookup(i => i.SupplierId);
        var pay = payRows.ToLookup(p => p.SupplierId);
        var ret = retRows.ToLookup(r => r.SupplierId);

        return sups.ToDictionary(s => s.Id, s =>
        {
            // Same roll-forward as for customers, using purchase invoices, supplier payments and
            // purchase returns dated before `from`.
            decimal opening = s.OpeningBalance
                + pur[s.Id].Where(i => i.InvoiceDate < from).Sum(i => i.TotalAmount)
                - pay[s.Id].Where(p => p.PaymentDate < from).Sum(p => p.Amount)
                - ret[s.Id].Where(r => r.ReturnDate < from).Sum(r => r.TotalAmount);
            var purP = pur[s.Id].Where(i => i.InvoiceDate >= from).ToList();
            decimal purchases = purP.Sum(i => i.Subtotal);
            // The tax is each invoice's total minus its subtotal, summed over the period.
            decimal tax = purP.Sum(i => i.TotalAmount - i.Subtotal);
            decimal paid = pay[s.Id].Where(p => p.PaymentDate >= from)
                              .Sum(p => p.Amount);
            decimal retinP = ret[s.Id].Where(r => r.ReturnDate >= from)
                                .Sum(r => r.TotalAmount);
            return new SupplierMovement(opening, purchases, tax, paid, retinP);
        });
    }
}
