/*
 * Reads, creates and deletes expense records through the EF Core context, pairing each created
 * expense with a double-entry journal voucher. Creation and deletion each run inside a database
 * transaction, so the expense row and its journal entry change together. The voucher number built
 * from the expense id is the link between them: creation writes it, and deletion looks it up to
 * post a mirrored reversal. Listing categories seeds a default set when the table is empty.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class ExpenseService : IExpenseService
{
    private readonly RetailPosDbContext _db;

    public ExpenseService(RetailPosDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns the newest expenses by ExpenseDate, capped at count. An expense with no category
    /// gets an empty category name.
    /// </summary>
    public async Task<IReadOnlyList<ExpenseListItemDto>> GetRecentAsync(int count, CancellationToken ct = default)
    {
        var rows = await _db.Expenses.AsNoTracking()
            .Include(e => e.Category)
            .OrderByDescending(e => e.ExpenseDate)
            .Take(count)
            .Select(e => new ExpenseListItemDto(e.Id, e.ExpenseDate, e.ExpenseType,
                e.Category != null ? e.Category.Name : string.Empty, e.PaidTo, e.Amount, e.PaymentMode.ToString()))
            .ToListAsync(ct);

        return rows;
    }

    public async Task<IReadOnlyList<ExpenseListItemDto>> SearchByDateRangeAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // toDate is cut to midnight and moved forward one day, then used as an exclusive upper
        // bound, so any time on toDate's calendar day matches. For example, a toDate of 15:30
        // becomes midnight of the next day, which still includes a 23:59 expense. fromDate keeps
        // its time part.
        var toDateInclusive = toDate.Date.AddDays(1);

        var rows = await _db.Expenses.AsNoTracking()
            .Include(e => e.Category)
            .Where(e => e.ExpenseDate >= fromDate && e.ExpenseDate < toDateInclusive)
            .OrderByDescending(e => e.ExpenseDate)
            .Select(e => new ExpenseListItemDto(e.Id, e.ExpenseDate, e.ExpenseType,
                e.Category != null ? e.Category.Name : string.Empty, e.PaidTo, e.Amount, e.PaymentMode.ToString()))
            .ToListAsync(ct);

        return rows;
    }

    /// <summary>
    /// The period check runs before the transaction opens.
    /// </summary>
    private async Task<int> CreateCoreAsync(UpsertExpenseDto dto, CancellationToken ct = default)
    {
        await _db.EnsurePeriodOpenAsync(dto.ExpenseDate, ct);

        // A06: expense row + its paired journal entry are atomic.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        // Enum.Parse throws if the PaymentMode string is not a PaymentMode name. A "Cash" payment
        // drops any supplied money account id.
        var entity = new Expense
        {
            ExpenseDate = dto.ExpenseDate,
            ExpenseType = dto.ExpenseType,
            CategoryId = dto.CategoryId,
            PaidTo = dto.PaidTo,
            Description = dto.Description,
            Amount = dto.Amount,
            PaymentMode = Enum.Parse<PaymentMode>(dto.PaymentMode),
            MoneyAccountId = dto.PaymentMode == "Cash" ? null : dto.MoneyAccountId,
            TerminalId = dto.TerminalId
        };

        _db.Expenses.Add(entity);
        // This first save is needed so the database-generated Id exists before it is used in the
        // voucher number.
        await _db.SaveChangesAsync(ct); // generate Expense Id

        // Journal integration: Dr Expenses(5100), Cr Cash / Bank
        var expenseAccount = await _db.GetSystemAccountAsync("5100", ct);
        // Cash and Credit payments are both resolved as cash-like accounts.
        var paymentAccount = await _db.ResolveMoneyAccountAsync(entity.PaymentMode, entity.MoneyAccountId,
            isCashLikePayment: entity.PaymentMode is PaymentMode.Cash or PaymentMode.Credit, ct);

        // Both lines carry the same amount, so the entry balances. The id is padded to six digits,
        // so id 42 gives JV-EXP-000042, the key DeleteAsync searches for.
        var je = new JournalEntry
        {
            VoucherNo = $"JV-EXP-{entity.Id:D6}",
            VoucherType = VoucherType.Payment,
            EntryDate = entity.ExpenseDate,
            Description = $"Expense - {entity.ExpenseType} ({entity.PaidTo})",
            Lines = new List<JournalEntryLine>
            {
                new() { AccountId = expenseAccount.Id, DebitAmount = entity.Amount, CreditAmount = 0 },
                new() { AccountId = paymentAccount.Id, DebitAmount = 0, CreditAmount = entity.Amount }
            }
        };
        _db.JournalEntries.Add(je);
        await _db.SaveChangesAsync(ct);

        // If anything above throws, the transaction is disposed without a commit and rolls back,
        // so no expense is left without its journal entry.
        await transaction.CommitAsync(ct);
        return entity.Id;
    }

    /// <summary>
    /// The demo limit is checked before any write. Usage is recorded only after creation succeeds.
    /// </summary>
    public async Task<int> CreateAsync(UpsertExpenseDto dto, CancellationToken ct = default)
    {
        // Fail fast — creates a new Expense row.
        DemoMode.Check("Expenses", adding: 1);
        var id = await CreateCoreAsync(dto, ct);
        DemoMode.Record("Expenses", 1);
        return id;
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        // A missing id throws before the transaction starts.
        var entity = await _db.Expenses.FirstOrDefaultAsync(e => e.Id == id, ct)
            ?? throw new KeyNotFoundException($"Expense {id} not found.");

        // A06: reverse the paired journal entry first, then remove the expense row — atomic end to end.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        var expenseJe = await _db.JournalEntries.Include(j => j.Lines)
            .FirstOrDefaultAsync(j => j.VoucherNo == $"JV-EXP-{id:D6}", ct);
        if (expenseJe != null)
        {
            // Each original line is copied with its debit and credit swapped, dated now rather
            // than on the expense date. The original entry is kept. If no matching voucher exists,
            // the expense is removed without a reversal.
            var reversalJe = new JournalEntry
            {
                VoucherNo = $"JV-EXP-DEL-{id:D6}",
                VoucherType = VoucherType.Payment,
                EntryDate = DateTime.Now,
                Description = $"Reversal of deleted expense - {entity.ExpenseType} ({entity.PaidTo})",
                Lines = expenseJe.Lines.Select(l => new JournalEntryLine
                {
                    AccountId = l.AccountId,
                    DebitAmount = l.CreditAmount,
                    CreditAmount = l.DebitAmount
                }).ToList()
            };
            _db.JournalEntries.Add(reversalJe);
        }

        _db.Expenses.Remove(entity);
        // One save writes the reversal and the removal together.
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
    }

    public async Task<IReadOnlyList<ExpenseCategoryDto>> GetCategoriesAsync(CancellationToken ct = default)
    {
        // The six defaults are added only when no category exists at all.
        if (!await _db.ExpenseCategories.AnyAsync(ct))
        {
            _db.ExpenseCategories.AddRange(
                new ExpenseCategory { Name = "Rent" },
                new ExpenseCategory { Name = "Salaries" },
                new ExpenseCategory { Name = "Utilities" },
                new ExpenseCategory { Name = "Maintenance" },
                new ExpenseCategory { Name = "Marketing" },
                new ExpenseCategory { Name = "Other" }
            );
            await _db.SaveChangesAsync(ct);
        }

        return await _db.ExpenseCategories.AsNoTracking()
            .Select(c => new ExpenseCategoryDto(c.Id, c.Name))
            .ToListAsync(ct);
    }
}
