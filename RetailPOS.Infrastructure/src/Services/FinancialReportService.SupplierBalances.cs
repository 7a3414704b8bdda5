/*
 * Computes what is owed to each supplier as of a date: it starts from opening balances, adds the
 * unpaid part of non-voided purchase invoices, then subtracts supplier payments and approved
 * credit-note returns. Each source is summed per supplier in the database and folded into one
 * dictionary keyed by supplier id. Suppliers that end at zero are dropped, and the rest are
 * ordered by code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class FinancialReportService : IFinancialReportService
{
    private async Task<List<PartyBalance>> GetSupplierBalancesAsync(DateTime asOf, CancellationToken ct)
    {
        // Midnight after asOf, so the strict < comparisons below include everything dated on the
        // asOf day.
        var end = asOf.Date.AddDays(1);
        var suppliers = await _db.Suppliers.AsNoTracking().Select(s => new { s.Id, s.Code, s.Name, s.OpeningBalance }).ToListAsync(ct);
        var balances = suppliers.ToDictionary(s => s.Id, s => s.OpeningBalance);
        var purchased = await _db.PurchaseInvoices.AsNoTracking().Where(p => p.Status != PurchaseInvoiceStatus.Voided && p.InvoiceDate < end).GroupBy(p => p.SupplierId).Select(g => new { Id = g.Key, Total = g.Sum(x => x.TotalAmount), Paid = g.Sum(x => x.PaidAmount) }).ToListAsync(ct);
        // Totals for supplier ids missing from the list are ignored.
        foreach (var d in purchased) if (balances.ContainsKey(d.Id)) balances[d.Id] += d.Total - d.Paid;
        var payments = await _db.SupplierPayments.AsNoTracking().Where(p => p.PaymentDate < end).GroupBy(p => p.SupplierId).Select(g => new { Id = g.Key, Total = g.Sum(x => x.Amount) }).ToListAsync(ct);
        foreach (var d in payments) if (balances.ContainsKey(d.Id)) balances[d.Id] -= d.Total;
        // Other refund modes and unapproved returns leave the balance unchanged.
        var returns = await _db.PurchaseReturns.AsNoTracking().Where(r => r.RefundMode == PurchaseRefundMode.CreditNote && r.ApprovalStatus == ApprovalStatus.Approved && r.ReturnDate < end).GroupBy(r => r.SupplierId).Select(g => new { Id = g.Key, Total = g.Sum(x => x.RefundAmount) }).ToListAsync(ct);
        foreach (var d in returns) if (balances.ContainsKey(d.Id)) balances[d.Id] -= d.Total;
        // Example: opening 100, invoice 500 with 200 paid, payment 50 and credit 30 gives 320.
        return suppliers.Where(s => balances[s.Id] != 0).OrderBy(s => s.Code).Select(s => new PartyBalance(s.Id, s.Code, s.Name, balances[s.Id])).ToList();
    }
}
