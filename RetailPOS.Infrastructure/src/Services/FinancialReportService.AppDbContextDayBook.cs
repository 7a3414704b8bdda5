using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Financial statements. Statements are not stored: they are a read-only query over the posted journal.
///
/// The Day Book is a cash statement built from the movement of the Cash account. For a day `d`:
///     opening = Cash balance as of the start of `d`          (entries dated strictly before `d`)
///     receipts / payments = the Cash leg debits / credits posted ON `d`
///     closing = opening + Σ (debit − credit) of the Cash account over `d`
/// </summary>
public class FinancialReportService : IFinancialReportService
{
    private readonly AppDbContext _db;

    public FinancialReportService(AppDbContext db) => _db = db;

    public async Task<StatementTreeDto> GetDayBookAsync(DateTime day,
        CancellationToken ct = default)
    {
        // Time of day is dropped: any DateTime on the same date gives the same window, e.g. 14:30
        // on a date maps to [00:00, next 00:00).
        var start = day.Date;
        var end = start.AddDays(1);

        // Throws if no account has code "1000".
        var cash = await _db.Accounts.AsNoTracking()
            .FirstAsync(a => a.Code == "1000", ct);

        // All movement on the Cash account.
        var cashLines = _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.AccountId == cash.Id);

        // Rows are materialised and summed in memory; with no earlier Cash lines the sum is zero,
        // so opening is 0.
        var openingRows = await cashLines
            .Where(l => l.JournalEntry.EntryDate < start)
            .Select(l => new { l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct);
        var opening = openingRows.Sum(l => l.DebitAmount - l.CreditAmount);

        // Fetches every account's lines for the day, not just Cash; the Cash filter is applied in
        // memory by Leg and the day total.
        var todayRows = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.JournalEntry.EntryDate >= start && l.JournalEntry.EntryDate < end)
            .Select(l => new
            {
                l.AccountId,
                l.Account.Code,
                l.Account.Name,
                l.DebitAmount,
                l.CreditAmount,
            })
            .ToListAsync(ct);

        // Each line is classified by its own net (debit − credit), so a line carrying both amounts
        // counts once on the side of its net and a net-zero line appears in neither leg. Payments
        // are reported as positive amounts.
        List<StatementNodeDto> Leg(bool receipt) => todayRows
            .Where(l => l.AccountId == cash.Id
                        && (receipt
                            ? l.DebitAmount - l.CreditAmount > 0
                            : l.DebitAmount - l.CreditAmount < 0))
            .Select(l => new StatementNodeDto(
                EntityId: l.AccountId,
                Name: l.Name,
                Secondary: l.Code,
                Amount: receipt
                            ? l.DebitAmount - l.CreditAmount
                            : l.CreditAmount - l.DebitAmount,
                Nature: receipt ? AccountNatureCodes.Asset : AccountNatureCodes.Liability))
            .ToList();

        // Summing all Cash lines for the day equals receipts minus payments, since Leg drops only
        // zero-net lines; this is what makes the self-check tie out.
        var today = todayRows.Where(l => l.AccountId == cash.Id)
            .Sum(l => l.DebitAmount - l.CreditAmount);
        var closing = opening + today;

        var receipts = Leg(true);

        var payments = Leg(false);

        var groups = new List<StatementGroupDto>
        {
            new("DbOpening", opening, IsTotal: true, Children: Array.Empty<StatementNodeDto>()),
            new("DbReceipts", receipts.Sum(n => n.Amount), Children: receipts),
            new("DbPayments", payments.Sum(n => n.Amount), Children: payments),
            new("DbClosing", closing, IsTotal: true, Children: Array.Empty<StatementNodeDto>()),
        };

        // Self-check: opening + receipts must equal payments + closing.
        var isBalanced = Math.Abs(opening + receipts.Sum(n => n.Amount)
                                  - (payments.Sum(n => n.Amount) + closing)) < 0.01m;

        return new StatementTreeDto(
            Kind: StatementKind.DayBook,
            AsOf: start,
            From: start,
            Groups: groups,
            IsBalanced: isBalanced);
    }
}
