/*
 * Builds each customer's opening balance, period debit and period credit by loading customers,
 * posted invoices, customer payments and approved on-account returns, then grouping the rows in
 * memory by customer. Rows dated before from go into the opening balance, and rows from from up to
 * to count as period movement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal sealed partial class ReportContext
{
    /// <summary>
    /// Aggregates per-customer movements from the four parent tables, all filtered by
    /// InvoiceDate / PaymentDate / ReturnDate strictly less than <paramref name="to" />.
    /// Zero joins, zero SaleItems.
    /// </summary>
    private async Task<Dictionary<int, CustomerMovement>> LoadCustomerMovementsAsync(DateTime from, DateTime to)
    {
        var customers = await Db.Customers.AsNoTracking()
            .Select(c => new { c.Id, c.OpeningBalance })
            .ToListAsync(Ct);

        // Kept is cash the customer actually left, so NetTotal minus Kept is the amount charged to
        // account: NetTotal 100 paid 120 with change 20 adds 0, paid 30 with change 0 adds 70.
        var invoices = await Db.SalesInvoices.AsNoTracking()
            .Where(s => s.Status == InvoiceStatus.Posted && s.InvoiceDate < to)
            .Select(s => new
            {
                s.CustomerId,
                s.InvoiceDate,
                s.NetTotal,
                Kept = s.AmountPaid - s.ChangeGiven
            })
            .ToListAsync(Ct);

        var payments = await Db.CustomerPayments.AsNoTracking()
            .Where(p => p.PaymentDate < to)
            .Select(p => new { p.CustomerId, p.PaymentDate, p.Amount })
            .ToListAsync(Ct);

        var returns = await Db.SalesReturns.AsNoTracking()
            .Where(r => r.RefundMode == RefundMode.OnAccount
                        && r.ApprovalStatus == ApprovalStatus.Approved
                        && r.ReturnDate < to)
            .Select(r => new { r.CustomerId, r.ReturnDate, r.RefundAmount })
            .ToListAsync(Ct);

        // A lookup yields an empty sequence for a missing key, so a customer with no rows sums to
        // zero and still gets an entry, while rows for ids not in customers are ignored.
        var inv = invoices.ToLookup(i => i.CustomerId);
        var pay = payments.ToLookup(p => p.CustomerId);
        var ret = returns.ToLookup(r => r.CustomerId);

        return customers.ToDictionary(c => c.Id, c =>
        {
            // Opening is the stored opening balance plus unpaid invoice amounts before from, less
            // payments and on-account refunds before from.
            decimal opening = c.OpeningBalance
                + inv[c.Id].Where(i => i.InvoiceDate < from).Sum(i => i.NetTotal - i.Kept)
                - pay[c.Id].Where(p => p.PaymentDate < from).Sum(p => p.Amount)
                - ret[c.Id].Where(r => r.ReturnDate < from).Sum(r => r.RefundAmount);
            decimal debit = inv[c.Id].Where(i => i.InvoiceDate >= from).Sum(i => i.NetTotal - i.Kept);
            // Payments and on-account refunds both reduce what the customer owes, so they share
            // the credit column.
            decimal credit = pay[c.Id].Where(p => p.PaymentDate >= from).Sum(p => p.Amount)
                + ret[c.Id].Where(r => r.ReturnDate >= from).Sum(r => r.RefundAmount);
            return new CustomerMovement(opening, debit, credit);
        });
    }
}
