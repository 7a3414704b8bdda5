/*
 * Computes per-supplier statement figures for a period: an opening balance carried forward to the
 * period start, plus in-period purchases, cash paid on invoices, separate payments and cash-refund
 * returns. It loads every supplier, then all non-cancelled invoices, payments and approved
 * cash-receipt returns dated before the period end. It groups these by supplier in memory and
 * splits each group at the period start.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Reports;

internal sealed partial class ReportContext
{
    /// <summary>Supplier purchase / paid / returned totals over [from,to) for the supplier statement.</summary>
    public async Task<Dictionary<int, SupplierMovement>> SupplierMovementsAsync(DateTime from, DateTime to)
    {
        var suppliers = await Db.Suppliers.AsNoTracking().Select(s => new { s.Id, s.OpeningBalance }).ToListAsync(Ct);
        var purchases = await Db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.Status != Domain.Enums.PurchaseStatus.Cancelled && p.InvoiceDate < to)
            .Select(p => new { p.SupplierId, p.InvoiceDate, p.TotalAmount, p.PaidAmount }).ToListAsync(Ct);
        var payments = await Db.SupplierPayments.AsNoTracking().Where(p => p.PaymentDate < to)
            .Select(p => new { p.SupplierId, p.PaymentDate, p.Amount }).ToListAsync(Ct);
        var returns = await Db.PurchaseReturns.AsNoTracking()
            .Where(r => r.RefundMode == Domain.Enums.SupplierRefundMode.CashReceipt && r.ApprovalStatus == Domain.Enums.ReturnApprovalStatus.ActiveApproved && r.ReturnDate < to)
            .Select(r => new { r.SupplierId, r.ReturnDate, r.RefundAmount }).ToListAsync(Ct);
        var purByS = purchases.ToLookup(i => i.SupplierId);
        var payByS = payments.ToLookup(p => p.SupplierId);
        var retByS = returns.ToLookup(r => r.SupplierId);
        // A supplier with no activity still gets an entry, because an empty lookup group sums to
        // zero.
        return suppliers.ToDictionary(s => s.Id, s =>
        {
            // Before the period, only the unpaid part of an invoice adds to the opening balance;
            // for example, an invoice of 100 with 30 paid adds 70.
            decimal purBefore = purByS[s.Id].Where(p => p.InvoiceDate < from).Sum(p => p.TotalAmount - p.PaidAmount);
            decimal pur = purByS[s.Id].Where(p => p.InvoiceDate >= from).Sum(p => p.TotalAmount);
            // Cash paid at invoicing is reported apart from Payments, while Purchases keeps each
            // full invoice total.
            decimal purCash = purByS[s.Id].Where(p => p.InvoiceDate >= from).Sum(p => p.PaidAmount);
            decimal payBefore = payByS[s.Id].Where(p => p.PaymentDate < from).Sum(p => p.Amount);
            decimal pay = payByS[s.Id].Where(p => p.PaymentDate >= from).Sum(p => p.Amount);
            decimal retBefore = retByS[s.Id].Where(r => r.ReturnDate < from).Sum(r => r.RefundAmount);
            decimal ret = retByS[s.Id].Where(r => r.ReturnDate >= from).Sum(r => r.RefundAmount);
            // For example, a stored balance of 500 with 70 of older unpaid invoices, 200 of older
            // payments and 20 of older refunds opens at 350.
            return new SupplierMovement
            {
                OpeningBalance = s.OpeningBalance + purBefore - payBefore - retBefore,
                Purchases = pur, Payments = pay, Returns = ret, PurchaseCash = purCash,
            };
        });
    }
}
