/*
 * Reads, records, edits and deletes expenses through one EF Core context, and keeps a two-line
 * payment journal voucher in step with each expense. Each voucher number is built from the
 * expense's Id, which is how update and delete find the voucher again. The write methods run their
 * date checks first, then open a transaction so the expense row and its voucher are committed
 * together or not at all. Category lookups fill in a default list when the table is empty, and
 * adding a category reuses any existing name that matches when letter case is ignored.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Expense service, backed by EF Core.</summary>
public class ExpenseService : IExpenseService
{
    /// <summary>
    /// The context shared by every method here; each write method opens its own transaction on it.
    /// </summary>
    private readonly RetailPosDbContext _db;

    public ExpenseService(RetailPosDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Newest first, capped at count rows; a count of zero yields an empty list. A missing category
    /// is shown as an empty name rather than null.
    /// </summary>
    public async Task<IReadOnlyList<ExpenseListItemDto>> GetRecentAsync(int count, CancellationToken ct = default) =>
        await _db.Expenses.AsNoTracking()
            .Include(e => e.Category)
            .OrderByDescending(e => e.ExpenseDate)
            .Take(count)
            .Select(e => new ExpenseListItemDto(
                e.Id, e.ExpenseDate, e.ExpenseType,
                e.Category != null ? e.Category.Name : string.Empty,
                e.PaidTo, e.Amount, e.PaymentMode.ToString()))
            .ToListAsync(ct);

    public async Task<IReadOnlyList<ExpenseListItemDto>> SearchByDateRangeAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Inclusive of `toDate` - add a day and use a strict `<` so the
        // whole final day is captured, regardless of time-of-day.
        var toDateInclusive = toDate.Date.AddDays(1);
        // fromDate is compared as given, time included, while the upper bound is midnight after
        // toDate. For example, a toDate of day D at 15:30 becomes D+1 at 00:00, so an expense at
        // 23:59 on day D is still included.
        return await _db.Expenses.AsNoTracking()
            .Include(e => e.Category)
            .Where(e => e.ExpenseDate >= fromDate && e.ExpenseDate < toDateInclusive)
            .OrderByDescending(e => e.ExpenseDate)
            .Select(e => new ExpenseListItemDto(
                e.Id, e.ExpenseDate, e.ExpenseType,
                e.Category != null ? e.Category.Name : string.Empty,
                e.PaidTo, e.Amount, e.PaymentMode.ToString()))
            .ToListAsync(ct);
    }

    /// <summary>The create work itself, with no trial allowance involved.</summary>
    private async Task<int> CreateCoreAsync(UpsertExpenseDto dto, CancellationToken ct = default)
    {
        // Zero or negative amounts are refused before any database work starts.
        if (dto.Amount <= 0) throw new InvalidOperationException("The amount must be greater than zero.");
        // The form's date is stamped with the current time of day.
        dto = dto with { ExpenseDate = EntryTime.Stamp(dto.ExpenseDate, DateTime.Now) };

        // The period check runs on the stamped date, because that is the date that gets stored.
        await _db.EnsurePeriodOpenAsync(dto.ExpenseDate, ct);

        // Declared with await using, so if any step below throws before the commit, disposing the
        // uncommitted transaction rolls back the expense row as well as the voucher.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        // A cash payment never keeps a money account, even if the form sent one.
        var expense = new Expense
        {
            ExpenseDate = dto.ExpenseDate, ExpenseType = dto.ExpenseType,
            CategoryId = dto.CategoryId, PaidTo = dto.PaidTo, Description = dto.Description,
            Amount = dto.Amount, PaymentMode = Enum.Parse<PaymentMode>(dto.PaymentMode), TerminalId = dto.TerminalId,
            MoneyAccountId = dto.PaymentMode == "Cash" ? null : dto.MoneyAccountId,
        };
        _db.Expenses.Add(expense);
        // This first save assigns expense.Id, which the voucher number below is built from.
        await _db.SaveChangesAsync(ct);

        var expenseAccount = await _db.GetSystemAccountAsync("5100", ct);
        // The third argument is true only for Visa and Bank payments.
        var paidFrom = await _db.ResolveMoneyAccountAsync(
            expense.PaymentMode, expense.MoneyAccountId,
            expense.PaymentMode is PaymentMode.Visa or PaymentMode.Bank, ct);

        // A balanced pair of lines: the system account fetched above is debited and the paying
        // account is credited with the same amount, so an expense of 250 gives a debit of 250 and
        // a credit of 250. The number matches JournalNo, so id 42 gives JV-EXP-000042.
        _db.JournalEntries.Add(new JournalEntry
        {
            VoucherNo = $"JV-EXP-{expense.Id:D6}",
            VoucherType = VoucherType.Payment,
            EntryDate = expense.ExpenseDate,
            Description = $"Expense - {expense.ExpenseType} ({expense.PaidTo})",
            Lines = new List<JournalEntryLine>
            {
                new() { AccountId = expenseAccount.Id, DebitAmount = expense.Amount, CreditAmount = 0 },
                new() { AccountId = paidFrom.Id, DebitAmount = 0, CreditAmount = expense.Amount },
            }
        });
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return expense.Id;
    }

    /// <summary>Records an expense; in trial mode, only within the allowance.</summary>
    public async Task<int> CreateAsync(UpsertExpenseDto dto, CancellationToken ct = default)
    {
        // The allowance is checked before saving and counted after.
        DemoMode.Check("Expenses", 1);
        // If creation throws, Record is skipped, so a failed save does not use up the allowance.
        var id = await CreateCoreAsync(dto, ct);
        DemoMode.Record("Expenses", 1);
        return id;
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Expenses.FirstOrDefaultAsync(e => e.Id == id, ct)
                     ?? throw new KeyNotFoundException($"Expense {id} not found.");

        // The change check and the period check both use the stored date, because the row is about
        // to disappear.
        await _db.EnsureCanChangeAsync("Expenses", entity.ExpenseDate, ct);
        await _db.EnsurePeriodOpenAsync(entity.ExpenseDate, ct);

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        _db.Expenses.Remove(entity);

        // Remove the matching journal voucher too, so the books stay balanced.
        var journal = await _db.FindJournalAsync(JournalNo(id), ct);
        // The voucher is removed inside the same transaction, so the expense and its voucher are
        // deleted together.
        _db.RemoveJournal(journal);

        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
    }

    /// <summary>The journal voucher number an expense is written under.</summary>
    private static string JournalNo(int id) => $"JV-EXP-{id:D6}";

    public async Task<UpsertExpenseDto> GetForEditAsync(int id, CancellationToken ct = default)
    {
        // Returns the stored date and time as they are, and the payment mode as its enum name, in
        // the same shape that UpdateAsync accepts.
        var e = await _db.Expenses.AsNoTracking().Where(x => x.Id == id)
            .Select(x => new UpsertExpenseDto(x.ExpenseDate, x.ExpenseType, x.CategoryId, x.PaidTo,
                x.Description, x.Amount, x.PaymentMode.ToString(), x.TerminalId, x.MoneyAccountId))
            .FirstOrDefaultAsync(ct);
        return e ?? throw new KeyNotFoundException($"Expense {id} not found.");
    }

    public async Task UpdateAsync(int id, UpsertExpenseDto dto, CancellationToken ct = default)
    {
        var expense = await _db.Expenses.FirstOrDefaultAsync(e => e.Id == id, ct)
                      ?? throw new KeyNotFoundException($"Expense {id} not found.");

        if (dto.Amount <= 0) throw new InvalidOperationException("The amount must be greater than zero.");
        // Unlike creation, a mode name that does not parse is turned into a readable message here.
        if (!Enum.TryParse<PaymentMode>(dto.PaymentMode, out var mode))
            throw new InvalidOperationException("Choose how the expense was paid.");

        // Both the original date and the new date must lie in open periods.
        await _db.EnsureCanChangeAsync("Expenses", expense.ExpenseDate, ct);
        await _db.EnsurePeriodOpenAsync(expense.ExpenseDate, ct);
        // This checks the new date as the form sent it, before StampEdit sets the time of day.
        await _db.EnsurePeriodOpenAsync(dto.ExpenseDate, ct);

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        // StampEdit is given both the form's date and the stored date, along with the current
        // time.
        expense.ExpenseDate = EntryTime.StampEdit(dto.ExpenseDate, expense.ExpenseDate, DateTime.Now);
        expense.ExpenseType = dto.ExpenseType;
        expense.CategoryId = dto.CategoryId;
        expense.PaidTo = dto.PaidTo;
        expense.Description = dto.Description;
        expense.Amount = dto.Amount;
        expense.PaymentMode = mode;
        // The same rule as creation: a cash payment drops any money account.
        expense.MoneyAccountId = mode == PaymentMode.Cash ? null : dto.MoneyAccountId;

        var expenseAccount = await _db.GetSystemAccountAsync("5100", ct);
        var paidFrom = await _db.ResolveMoneyAccountAsync(
            mode, expense.MoneyAccountId, mode is PaymentMode.Visa or PaymentMode.Bank, ct);

        var lines = new List<JournalEntryLine>
        {
            new() { AccountId = expenseAccount.Id, DebitAmount = expense.Amount, CreditAmount = 0 },
            new() { AccountId = paidFrom.Id, DebitAmount = 0, CreditAmount = expense.Amount },
        };

        // The journal is found by its number and rewritten; only a voucher that has
        // gone missing is added again.
        var description = $"Expense - {expense.ExpenseType} ({expense.PaidTo})";
        // The voucher number comes only from the id, so changing the date or amount never
        // renumbers it.
        var journal = await _db.FindJournalAsync(JournalNo(id), ct);
        if (journal is null)
            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = JournalNo(id),
                VoucherType = VoucherType.Payment,
                EntryDate = expense.ExpenseDate,
                Description = description,
                Lines = lines,
            });
        else
            _db.RewriteJournal(journal, expense.ExpenseDate, description, lines);

        // One save writes both the edited expense and the new or rewritten voucher before the
        // commit.
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
    }

    public async Task<IReadOnlyList<ExpenseCategoryDto>> GetCategoriesAsync(CancellationToken ct = default)
    {
        // Six default categories are seeded the first time the table is found empty; after that,
        // the list is only read.
        if (!await _db.ExpenseCategories.AnyAsync(ct))
        {
            _db.ExpenseCategories.AddRange(
            [
                new ExpenseCategory { Name = "Rent" },
                new ExpenseCategory { Name = "Salaries" },
                new ExpenseCategory { Name = "Utilities" },
                new ExpenseCategory { Name = "Maintenance" },
                new ExpenseCategory { Name = "Marketing" },
                new ExpenseCategory { Name = "Other" },
            ]);
            await _db.SaveChangesAsync(ct);
        }

        // Sorted by name, so the seeded entries come back in alphabetical order rather than the
        // order they were added.
        return await _db.ExpenseCategories.AsNoTracking().OrderBy(c => c.Name)
            .Select(c => new ExpenseCategoryDto(c.Id, c.Name))
            .ToListAsync(ct);
    }

    public async Task<ExpenseCategoryDto> AddCategoryAsync(string name, CancellationToken ct = default)
    {
        // A null name counts as empty, and spaces at either end are trimmed before any check.
        name = (name ?? string.Empty).Trim();
        if (name.Length == 0) throw new InvalidOperationException("Type the new category's name.");
        if (name.Length > 100) throw new InvalidOperationException("A category name can be at most 100 characters.");
        // Matching ignores letter case.
        var lower = name.ToLower();
        // A case-insensitive match returns the existing row instead of adding a duplicate; for
        // example, " rent " is trimmed to "rent", matches "Rent", and the stored spelling "Rent"
        // is returned.
        var existing = await _db.ExpenseCategories.FirstOrDefaultAsync(c => c.Name.ToLower() == lower, ct);
        if (existing is null)
        {
            existing = new ExpenseCategory { Name = name };
            _db.ExpenseCategories.Add(existing);
            await _db.SaveChangesAsync(ct);
        }
        // A new row gets its Id from the save above; an existing row already has one.
        return new ExpenseCategoryDto(existing.Id, existing.Name);
    }
}
