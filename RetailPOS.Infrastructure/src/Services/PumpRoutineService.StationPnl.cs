using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Month-end closing routine for a fuel pump: the income statement broken into business
/// segments (fuel margin, shop and lube, and the expense/other-income lines that run through
/// the journal).
/// </summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    /// <summary>The month's share of the income statement's business segments.</summary>
    public async Task<IReadOnlyList<PnlLineDto>> GetStationPnlAsync(int year, int month, CancellationToken ct = default)
    {
        var start = new DateTime(year, month, 1);
        // Exclusive bound: the queries use < end, so the next month's first day is not counted.
        var end = start.AddMonths(1);
        var lines = new List<PnlLineDto>();

        foreach (var f in await GetFuelMarginAsync(start, start, ct))
            lines.Add(new PnlLineDto("Fuel", f.ProductName, f.Margin));

        // Shop and lube lines: net sales less cost on the non-fuel lines of posted invoices.
        var fuel = await FuelIdsAsync(ct);
        var sales = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => !fuel.Contains(l.ProductId) && l.SalesInvoice.Status == SalesInvoiceStatus.Posted
                        && l.SalesInvoice.InvoiceDate >= start && l.SalesInvoice.InvoiceDate < end)
            .Select(l => new { l.LineTotal, l.TaxPct, l.Qty, Cost = l.Product.CostPrice }).ToListAsync(ct);
        // No shop line is added for a month without such sales. Tax comes off the line total
        // before cost, e.g. 115 at 15% is 100 net, less Qty × CostPrice.
        if (sales.Count > 0)
            lines.Add(new PnlLineDto("Shop", "Shop and lube (sales less cost)",
                Math.Round(sales.Sum(l => (l.TaxPct > 0 ? l.LineTotal / (1 + l.TaxPct / 100m) : l.LineTotal) - l.Qty * l.Cost), 2)));

        // Expense and other-income lines, straight out of the month's journals.
        var journal = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.JournalEntry.EntryDate >= start && l.JournalEntry.EntryDate < end
                        && (l.Account.AccountType == AccountType.Revenue || l.Account.AccountType == AccountType.Expense)
                        && l.Account.Code != "4000" && l.Account.Code != "5000")
            .Select(l => new { l.Account.Code, l.Account.Name, l.Account.AccountType, l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct);
        foreach (var g in journal.GroupBy(j => new { j.Code, j.Name, j.AccountType }).OrderBy(g => g.Key.Code))
        {
            // Revenue counts credits less debits; expenses are negated so they lower the total,
            // e.g. debits 300 and credits 50 on an expense account give -250.
            decimal amt = g.Key.AccountType == AccountType.Revenue ? g.Sum(j => j.CreditAmount - j.DebitAmount) : -g.Sum(j => j.DebitAmount - j.CreditAmount);
            // Accounts whose debits and credits cancel out are left off.
            if (amt != 0)
                lines.Add(new PnlLineDto(g.Key.AccountType == AccountType.Revenue ? "Other income" : "Expenses", g.Key.Name, Math.Round(amt, 2)));
        }

        // Every line is already signed, so a plain sum is net profit; lines added after this are
        // left out of it.
        lines.Add(new PnlLineDto("Total", "Net profit", lines.Sum(l => l.Amount)));
        return lines;
    }
}
