/*
 * Works out each customer's outstanding receivable as of a date. It starts from the opening
 * balances, then applies one grouped query each for posted sales, payments and approved
 * credit-note returns. Only customers who still owe money are returned, sorted by code.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class FinancialReportService : IFinancialReportService
{
    private async Task<List<PartyBalance>> GetCustomerBalancesAsync(DateTime asOf, CancellationToken ct = default)
    {
        // Customer outstanding = OpeningBalance + sales − (invoice receipts + advances) − returns.
        var end = asOf.Date.AddDays(1);
        var customers = await _db.Customers.AsNoTracking()
            .Select(c => new { c.Id, c.Code, c.Name, c.OpeningBalance })
            .ToListAsync(ct);
        // The dictionary is seeded from the customer list, so the ContainsKey checks below ignore
        // totals for customer ids not in it.
        var balances = customers.ToDictionary(c => c.Id, c => c.OpeningBalance);

        var sales = await _db.SalesInvoices.AsNoTracking()
            .Where(s => s.Status == SalesInvoiceStatus.Posted && s.InvoiceDate < end)
            .GroupBy(s => s.CustomerId)
            .Select(g => new { Id = g.Key, Net = g.Sum(x => x.NetTotal), Paid = g.Sum(x => x.AmountPaid), Change = g.Sum(x => x.ChangeGiven) })
            .ToListAsync(ct);
        foreach (var s in sales)
            if (balances.ContainsKey(s.Id)) balances[s.Id] += s.Net - (s.Paid - s.Change);

        var salePayments = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.PaymentDate < end)
            .GroupBy(p => p.CustomerId)
            .Select(g => new { Id = g.Key, Total = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        foreach (var p in salePayments)
            if (balances.ContainsKey(p.Id)) balances[p.Id] -= p.Total;

        var returns = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.RefundMode == RefundMode.CreditNote && r.ApprovalStatus == ApprovalStatus.Approved && r.ReturnDate < end)
            .GroupBy(r => r.CustomerId)
            .Select(g => new { Id = g.Key, Total = g.Sum(x => x.RefundAmount) })
            .ToListAsync(ct);
        foreach (var r in returns)
            if (balances.ContainsKey(r.Id)) balances[r.Id] -= r.Total;

        // Customers whose balance is zero or in credit are dropped.
        return customers.Where(c => balances[c.Id] > 0).OrderBy(c => c.Code)
            .Select(c => new PartyBalance(c.Id, c.Code, c.Name, balances[c.Id])).ToList();
    }
}
