/*
 * Builds two read-only reports from the database context injected through the constructor. The
 * trial balance sums non-voided journal lines per active account up to a date. Customer aging
 * applies each customer's payments and approved payable-reducing returns first to the opening
 * balance and then to posted credit invoices, oldest first, and buckets what remains by age. Both
 * methods use no-tracking queries and share only the context.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Financial intelligence reports: trial balance, aging, profit/loss (monthly + STC).
/// Backed directly by journal entries for accurate, unified reporting.
/// </summary>
public partial class FinancialReportService : IFinancialReportService
{
    private readonly AppDbContext _db;

    public FinancialReportService(AppDbContext db)
    {
        _db = db;
    }

    /// <inheritdoc/>
    public async Task<TrialBalanceDto> GetTrialBalanceAsync(DateTime asOfDate, CancellationToken ct = default)
    {
        // Ordering by type and then code groups the report lines by account type.
        var accounts = await _db.Accounts
            .AsNoTracking()
            .Where(a => a.IsActive)
            .OrderBy(a => a.Type)
            .ThenBy(a => a.Code)
            .ToListAsync(ct);

        // Aggregate journal lines once, by account.
        var agg = await _db.JournalLines
            .AsNoTracking()
            .Where(l => l.Entry != null
                     && !l.Entry.IsVoided
                     && l.Entry.EntryDate <= asOfDate)
            .GroupBy(l => l.AccountId)
            .Select(g => new
            {
                AccountId = g.Key,
                Debit = g.Sum(l => l.Debit),
                Credit = g.Sum(l => l.Credit)
            })
            .ToListAsync(ct);

        // Accounts with no journal lines up to the date have no key here; Build treats them as
        // zero.
        var aggMap = agg.ToDictionary(a => a.AccountId);

        // Builds one report line per account. For example, an Asset with debit 500 and credit 200
        // closes at 300, while a Revenue account with debit 50 and credit 400 closes at 350.
        TrialBalanceLineDto Build(Account a)
        {
            var has = aggMap.TryGetValue(a.Id, out var x);
            var debit = has ? x!.Debit : 0m;
            var credit = has ? x!.Credit : 0m;
            // Closing = net balance on the account's normal side (debit for Asset/Expense, credit otherwise).
            var closing = a.Type == AccountType.Asset || a.Type == AccountType.Expense
                ? debit - credit
                : credit - debit;

            return new TrialBalanceLineDto(
                a.Id,
                a.Code,
                a.Name,
                a.Type.ToString(),
                debit,
                credit,
                closing
            );
        }

        var lines = accounts.Select(Build).ToList();

        // Totals cover only active accounts. Lines posted to inactive accounts are aggregated
        // above but never reach these sums.
        var totalDebit = lines.Sum(l => l.DebitBalance);
        var totalCredit = lines.Sum(l => l.CreditBalance);

        return new TrialBalanceDto(asOfDate, lines, totalDebit, totalCredit);
    }

    /// <inheritdoc/>
    public async Task<AgingReportDto> GetCustomerAgingAsync(DateTime asOfDate, CancellationToken ct = default)
    {
        var customers = await _db.Customers
            .AsNoTracking()
            .Where(c => c.IsActive)
            .ToListAsync(ct);

        var lines = new List<AgingLineDto>();

        // Each customer costs three separate database queries.
        foreach (var c in customers)
        {
            // Outstanding is the net total less the cash actually kept. For example, a net total
            // of 100 with 120 paid and 30 change given leaves 10.
            var invoices = await _db.SalesInvoices
                .AsNoTracking()
                .Where(i => i.CustomerId == c.Id
                         && i.InvoiceDate <= asOfDate
                         && i.Status == InvoiceStatus.PostedCredit)
                .OrderBy(i => i.InvoiceDate)
                .Select(i => new
                {
                    i.InvoiceDate,
                    Outstanding = i.NetTotal - (i.AmountPaid - i.ChangeGiven)
                })
                .ToListAsync(ct);

            // The sum is cast to nullable so that a customer with no payments yields 0 rather than
            // failing.
            var avail = await _db.CustomerPayments
                .AsNoTracking()
                .Where(p => p.CustomerId == c.Id && p.PaymentDate <= asOfDate)
                .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;

            // Approved returns refunded by reducing the payable add to the same credit pool as
            // payments.
            avail += await _db.SalesReturns
                .AsNoTracking()
                .Where(r => r.CustomerId == c.Id
                         && r.RefundMode == RefundMode.ReducePayable
                         && r.ApprovalStatus == ApprovalStatus.Approved
                         && r.ReturnDate <= asOfDate)
                .SumAsync(r => (decimal?)r.RefundAmount, ct) ?? 0m;

            decimal current = 0m, d30 = 0m, d60 = 0m, over90 = 0m;

            // Credit offsets opening balance directly
            var openingLine = c.OpeningBalance;
            // The opening balance is settled before any invoice and always lands in the over-90
            // bucket, whatever its real age.
            if (openingLine > 0)
            {
                if (avail > 0)
                {
                    var pt = Math.Min(avail, openingLine);
                    openingLine -= pt;
                    avail -= pt;
                }
                if (openingLine > 0.01m) over90 += openingLine;
            }

            // Credit is consumed oldest invoice first. For example, with 150 available and
            // invoices of 100 then 80, the first clears and the second keeps 30.
            foreach (var inv in invoices)
            {
                var remaining = inv.Outstanding;
                if (avail > 0)
                {
                    var pt = Math.Min(avail, remaining);
                    remaining -= pt;
                    avail -= pt;
                }
                // Remainders of 0.01 or less count as settled.
                if (remaining <= 0.01m) continue;

                // Age uses whole calendar days. For example, 45 days falls in the 31–60 bucket
                // (d30).
                var ageDays = (asOfDate.Date - inv.InvoiceDate.Date).Days;
                if (ageDays <= 30) current += remaining;
                else if (ageDays <= 60) d30 += remaining;
                else if (ageDays <= 90) d60 += remaining;
                else over90 += remaining;
            }

            var total = current + d30 + d60 + over90;
            // Customers with a total of 0.01 or less are left out of the report.
            if (total <= 0.01m) continue;

            lines.Add(new AgingLineDto(c.Id, c.Name, current, d30, d60, over90, total));
        }

        // Lines are sorted by largest balance first, and the grand total sums all included
        // customers.
        return new AgingReportDto(
            asOfDate,
            lines.OrderByDescending(l => l.Total).ToList(),
            lines.Sum(l => l.Total)
        );
    }
}
