/*
 * Builds a trial balance and the core of the balance sheet from active accounts and every journal
 * line dated on or before the report date. Each method loads accounts and line amounts in two
 * untracked queries and sums them in memory. The trial balance puts each non-zero net on its debit
 * or credit side. The balance-sheet core signs each section toward its normal side and adds income
 * minus expense to equity. Both count as balanced when their sides differ by less than one cent.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Reads the double-entry ledger. Every balance here is the signed sum of the debit/credit
/// lines of journal entries dated up to the report date.
/// </summary>
public partial class FinancialReportService : IFinancialReportService
{
    public async Task<TrialBalanceDto> GetTrialBalanceAsync(DateTime asOfDate, CancellationToken ct = default)
    {
        // Moves to the next midnight so the strict less-than below takes every entry on the report
        // day, whatever its time; for a date of the 31st at 15:00 the cutoff is the 1st at 00:00.
        var asOfInclusive = asOfDate.Date.AddDays(1);

        var accounts = await _db.Accounts.AsNoTracking()
            .Where(a => a.IsActive)
            .OrderBy(a => a.Code)
            .ToListAsync(ct);

        // Lines are read for all accounts, inactive ones included, but only lines of the active
        // accounts loaded above reach the report.
        var lines = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.JournalEntry.EntryDate < asOfInclusive)
            .Select(l => new { l.AccountId, l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct);

        var rows = new List<TrialBalanceLineDto>();
        foreach (var account in accounts)
        {
            var accountLines = lines.Where(l => l.AccountId == account.Id).ToList();
            if (accountLines.Count == 0) continue;
            // A positive net is a debit balance: debits of 500 and credits of 200 give 300 in the
            // debit column, while a net of -150 is shown as 150 credit.
            var net = accountLines.Sum(l => l.DebitAmount - l.CreditAmount);
            // Accounts whose lines cancel out are left off, just like accounts without lines.
            if (net == 0) continue;

            rows.Add(net > 0
                ? new TrialBalanceLineDto(account.Code, account.Name, account.AccountType.ToString(), net, 0m)
                : new TrialBalanceLineDto(account.Code, account.Name, account.AccountType.ToString(), 0m, -net));
        }

        var totalDebits = rows.Sum(l => l.Debit);
        var totalCredits = rows.Sum(l => l.Credit);
        return new TrialBalanceDto(asOfDate, rows, totalDebits, totalCredits,
            Math.Abs(totalDebits - totalCredits) < 0.01m);
    }

    /// <summary>
    /// Fetches the active accounts and the journal lines up to the date once, sums debit and
    /// credit per account, and splits the result into the balance-sheet sections plus net income.
    /// </summary>
    private async Task<BalanceSheetCore> GetBalanceSheetCoreAsync(DateTime asOfDate, CancellationToken ct)
    {
        var asOfInclusive = asOfDate.Date.AddDays(1);

        var accounts = await _db.Accounts.AsNoTracking().Where(a => a.IsActive).ToListAsync(ct);
        var lines = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.JournalEntry.EntryDate < asOfInclusive)
            .Select(l => new { l.AccountId, l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct);
        var perAccount = lines.GroupBy(l => l.AccountId).ToDictionary(
            g => g.Key,
            g => (Debit: g.Sum(l => l.DebitAmount), Credit: g.Sum(l => l.CreditAmount), Count: g.Count()));

        // Accounts with posted lines in one section, signed so that the section's normal side is positive.
        List<BalanceSheetAccountRow> BalanceSheetRows(AccountType type, bool debitNormal) => accounts
            .Where(a => a.AccountType == type && perAccount.ContainsKey(a.Id))
            .OrderBy(a => a.Code)
            .Select(a => (Account: a, Totals: perAccount[a.Id]))
            .Select(x => new BalanceSheetAccountRow(x.Account,
                debitNormal ? x.Totals.Debit - x.Totals.Credit : x.Totals.Credit - x.Totals.Debit, x.Totals.Count))
            .ToList();

        // Unlike the trial balance, a section keeps an account that has lines even when its
        // balance nets to zero.
        var assetRows = BalanceSheetRows(AccountType.Asset, debitNormal: true);
        var liabilityRows = BalanceSheetRows(AccountType.Liability, debitNormal: false);
        var equityRows = BalanceSheetRows(AccountType.Equity, debitNormal: false);

        var incomeIds = accounts.Where(a => a.AccountType == AccountType.Income).Select(a => a.Id).ToHashSet();
        var expenseIds = accounts.Where(a => a.AccountType == AccountType.Expense).Select(a => a.Id).ToHashSet();
        var revenueLines = lines.Where(l => incomeIds.Contains(l.AccountId));
        var costLines = lines.Where(l => expenseIds.Contains(l.AccountId));
        // Income is credit-normal and expense debit-normal, so revenue credits of 1000 against
        // expense debits of 600 give a net income of 400.
        var netIncome = revenueLines.Sum(l => l.CreditAmount - l.DebitAmount)
                      - costLines.Sum(l => l.DebitAmount - l.CreditAmount);

        var totalAssets = assetRows.Sum(a => a.Balance);
        var totalLiabilities = liabilityRows.Sum(l => l.Balance);
        // Income and expense accounts belong to no section, so their net is added to equity here;
        // without it assets would not equal liabilities plus equity.
        var totalEquity = equityRows.Sum(e => e.Balance) + netIncome;
        var isBalanced = Math.Abs(totalAssets - (totalLiabilities + totalEquity)) < 0.01m;

        return new BalanceSheetCore(assetRows, liabilityRows, equityRows, netIncome,
            totalAssets, totalLiabilities, totalEquity, isBalanced);
    }
}
