/*
 * Manages the chart of accounts, journal entries and monthly accounting periods through one EF
 * Core context. Opening balances become two-line journals against Owner's Equity (code 3000). At
 * account creation they go through PostManualJournalEntryAsync. Afterwards SetOpeningBalanceAsync
 * posts them, and it posts only the gap between the typed figure and what BookedOpeningAsync finds
 * already booked. Manual journals are checked for balance and an open period before they get a
 * voucher number, either from the numbering service or from a fallback serial. Ledger reads keep a
 * debit-positive running balance that starts from the sum of all lines before the start date.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

public class AccountingService : IAccountingService
{
    private readonly RetailPosDbContext _db;
    private readonly INumberingService _numberingService;

    public AccountingService(RetailPosDbContext db, INumberingService numberingService)
    {
        _db = db;
        _numberingService = numberingService;
    }

    public async Task<IReadOnlyList<BankAccountOptionDto>> GetBankAccountsAsync(CancellationToken ct = default)
    {
        // When no default is stored and exactly one bank sub-account exists, that one is flagged
        // as default in the result only; nothing is saved. For example, a single account with Id 7
        // comes back with IsDefault true.
        var bankAccounts = await _db.GetBankSubAccountsAsync(ct);
        var defaultId = await _db.GetDefaultBankAccountIdAsync(ct);
        if (defaultId is null && bankAccounts.Count == 1)
            defaultId = bankAccounts[0].Id;

        return bankAccounts
            .Select(a => new BankAccountOptionDto(a.Id, a.Code, a.Name, a.Id == defaultId))
            .ToList();
    }

    public async Task SetDefaultBankAccountAsync(int? accountId, CancellationToken ct = default)
    {
        // The id is checked only when one is given, and it must be among the accounts
        // GetBankSubAccountsAsync returns; a null id skips the check.
        if (accountId is { } id && !(await _db.GetBankSubAccountsAsync(ct)).Any(a => a.Id == id))
            throw new InvalidOperationException("Only an active sub-account of Bank Account (1010) can be the default bank account.");

        // Upserts the single settings row: it inserts it the first time and overwrites it later. A
        // null id is written as an empty Value rather than deleting the row.
        var setting = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Key == "Accounting.DefaultBankAccountId", ct);
        var value = accountId?.ToString() ?? string.Empty;
        if (setting is null)
            _db.SystemSettings.Add(new SystemSetting { Key = "Accounting.DefaultBankAccountId", Value = value });
        else
            setting.Value = value;

        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<AccountDto>> GetAccountsAsync(CancellationToken ct = default)
    {
        // Codes sort as strings, not numbers, so "1010" comes before "2000" but "10000" would also
        // come before "2000". ParentName is null for top-level accounts.
        return await _db.Accounts
            .AsNoTracking()
            .Include(a => a.ParentAccount)
            .OrderBy(a => a.Code)
            .Select(a => new AccountDto(
                a.Id,
                a.Code,
                a.Name,
                a.AccountType.ToString(),
                a.ParentAccountId,
                a.ParentAccount != null ? a.ParentAccount.Name : null,
                a.IsSystemAccount,
                a.IsActive))
            .ToListAsync(ct);
    }

    public async Task<int> CreateAccountAsync(CreateAccountDto dto, CancellationToken ct = default)
    {
        // The duplicate-code check runs before anything is written.
        if (await _db.Accounts.AnyAsync(a => a.Code == dto.Code, ct))
            throw new InvalidOperationException($"Account code \"{dto.Code}\" is already in use.");
        if (!Enum.TryParse<AccountType>(dto.AccountType, out var accountType))
            throw new InvalidOperationException($"\"{dto.AccountType}\" is not a valid account type.");

        // With no date given the opening is dated today; any time part is dropped in both cases.
        var openingDate = (dto.OpeningDate ?? DateTime.Today).Date;
        Account? equity = null;
        // All opening-balance checks run before the account is inserted, so a rejected opening
        // balance leaves no account behind.
        if (dto.OpeningBalance != 0)
        {
            if (accountType is not (AccountType.Asset or AccountType.Liability or AccountType.Equity))
                throw new InvalidOperationException("An opening balance can only be entered on an Asset, Liability or Equity account.");

            equity = await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Code == "3000", ct)
                ?? throw new InvalidOperationException("Owner's Equity (3000) is needed to post the opening balance against.");
            // Owner's Equity is the contra side of every opening posting, so it can't carry its
            // own opening here.
            if (accountType == AccountType.Equity && dto.Code == "3000")
                throw new InvalidOperationException("The opening balance of Owner's Equity itself is the other side of every other opening balance.");
            await _db.EnsurePeriodOpenAsync(openingDate, ct);
        }

        var account = new Account
        {
            Code = dto.Code,
            Name = dto.Name,
            AccountType = accountType,
            ParentAccountId = dto.ParentAccountId,
            IsSystemAccount = false,
            IsActive = dto.IsActive
        };
        _db.Accounts.Add(account);
        // Saving first assigns account.Id, which the journal lines below need. The journal is
        // posted by a second, separate save, so a failure there leaves the account created without
        // its opening.
        await _db.SaveChangesAsync(ct);

        if (equity is not null)
        {
            // An Asset with a positive balance is debited, and any other type with a positive
            // balance is credited; a negative balance flips the side. For example, a Liability
            // opened at 500 gives (false == true) = false, so 500 is credited to it and debited to
            // equity. The OPEN- reference lets BookedOpeningAsync find this Journal-type voucher
            // later.
            var debitSide = (accountType == AccountType.Asset) == dto.OpeningBalance > 0;
            var amount = Math.Abs(dto.OpeningBalance);
            await PostManualJournalEntryAsync(
                new CreateManualJournalEntryDto(openingDate, $"Opening balance - {dto.Name}", $"OPEN-{dto.Code}",
                [
                    new JournalEntryLineInputDto(account.Id, debitSide ? amount : 0, debitSide ? 0 : amount),
                    new JournalEntryLineInputDto(equity.Id, debitSide ? 0 : amount, debitSide ? amount : 0)
                ]), ct);
        }

        return account.Id;
    }

    // Accounts whose opening balance is already carried by a sub-ledger or its own register,
    // so typing one would be entered twice over.
    private static readonly string[] OpeningFromSubLedgers = ["1100", "1200", "2000", "3000"];

    /// <summary>
    /// Unknown ids throw. Income and Expense accounts, and the sub-ledger codes above, return null
    /// rather than throwing.
    /// </summary>
    private async Task<Account?> OpeningAccountAsync(int accountId, CancellationToken ct)
    {
        var account = await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == accountId, ct)
            ?? throw new KeyNotFoundException($"Account {accountId} not found.");
        return account.AccountType is AccountType.Asset or AccountType.Liability or AccountType.Equity
            && !OpeningFromSubLedgers.Contains(account.Code)
            ? account
            : null;
    }

    // What the journal already books as this account's opening: opening-balance vouchers
    // and journals carrying its OPEN- reference, signed for the account's type.
    private async Task<decimal> BookedOpeningAsync(Account account, CancellationToken ct)
    {
        // The opening is counted from OpeningBalance vouchers plus any voucher with this account's
        // OPEN- reference, such as the manual journal CreateAccountAsync posts.
        var reference = $"OPEN-{account.Code}";
        // The cast to decimal? makes an account with no matching lines sum to null, which becomes
        // 0.
        var balance = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.AccountId == account.Id
                && (l.JournalEntry.VoucherType == VoucherType.OpeningBalance || l.JournalEntry.ReferenceNo == reference))
            .SumAsync(l => (decimal?)(l.DebitAmount - l.CreditAmount), ct) ?? 0m;
        // Non-asset accounts are negated so a normal credit balance reads positive. For example, a
        // Liability credited 500 sums to -500 and returns 500.
        return account.AccountType == AccountType.Asset ? balance : -balance;
    }

    public async Task<decimal?> GetOpeningBalanceAsync(int accountId, CancellationToken ct = default)
    {
        var account = await OpeningAccountAsync(accountId, ct);
        // Null means the opening can't be typed for this account, which is different from a booked
        // opening of zero.
        return account is null ? null : await BookedOpeningAsync(account, ct);
    }

    // Only the difference between the typed balance and what's already booked is posted
    // against Owner's Equity, so re-typing and saving corrects the opening balance.
    public async Task SetOpeningBalanceAsync(int accountId, decimal balance, DateTime openingDate, CancellationToken ct = default)
    {
        var account = await OpeningAccountAsync(accountId, ct)
            ?? throw new InvalidOperationException("This account's opening balance can't be typed here: income and expense accounts have none, and Receivables, Inventory, Payables and Owner's Equity get theirs from customers, stock and suppliers.");
        // Rounding to two places before comparing keeps the posted change in cents. decimal.Round
        // uses banker's rounding, so 10.005 becomes 10.00.
        balance = decimal.Round(balance, 2);

        // If 500 is booked and 800 is typed, 300 is posted. Typing 500 again posts nothing and
        // skips the period check.
        var change = balance - await BookedOpeningAsync(account, ct);
        if (change == 0) return;

        var date = openingDate.Date;
        await _db.EnsurePeriodOpenAsync(date, ct);

        var equity = await _db.GetSystemAccountAsync("3000", ct);
        // Same side rule as in CreateAccountAsync, applied to the change: an Asset whose change is
        // -300 is credited 300 and equity is debited 300.
        var debitSide = (account.AccountType == AccountType.Asset) == change > 0;
        var amount = Math.Abs(change);
        // The voucher suffix is the local time down to the millisecond. The entry is not flagged
        // IsManual, so ManualEntryAsync refuses it and it can only be corrected by typing the
        // balance again.
        var unique = $"{DateTime.Now:yyMMddHHmmssfff}";
        _db.JournalEntries.Add(new JournalEntry
        {
            VoucherNo = $"OB-ACC-{unique}",
            VoucherType = VoucherType.OpeningBalance,
            EntryDate = date,
            Description = $"Opening balance - {account.Name}",
            ReferenceNo = $"OPEN-{account.Code}",
            Lines = new List<JournalEntryLine>
            {
                new() { AccountId = account.Id, DebitAmount = debitSide ? amount : 0, CreditAmount = debitSide ? 0 : amount },
                new() { AccountId = equity.Id, DebitAmount = debitSide ? 0 : amount, CreditAmount = debitSide ? amount : 0 }
            }
        });
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAccountAsync(int id, CreateAccountDto dto, CancellationToken ct = default)
    {
        var account = await _db.Accounts.FirstOrDefaultAsync(a => a.Id == id, ct)
            ?? throw new KeyNotFoundException($"Account {id} not found.");
        // System accounts are refused before any other check.
        if (account.IsSystemAccount)
            throw new InvalidOperationException("System accounts cannot be edited — every module's journal postings depend on their Code staying exactly what it is.");
        if (!Enum.TryParse<AccountType>(dto.AccountType, out var accountType))
            throw new InvalidOperationException($"\"{dto.AccountType}\" is not a valid account type.");
        // The account's own id is excluded, so keeping the same code is not a clash.
        if (await _db.Accounts.AnyAsync(a => a.Code == dto.Code && a.Id != id, ct))
            throw new InvalidOperationException($"Account code \"{dto.Code}\" is already in use.");

        account.Code = dto.Code;
        account.Name = dto.Name;
        account.AccountType = accountType;
        account.ParentAccountId = dto.ParentAccountId;
        account.IsActive = dto.IsActive;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeactivateAccountAsync(int id, CancellationToken ct = default)
    {
        var account = await _db.Accounts.FirstOrDefaultAsync(a => a.Id == id, ct)
            ?? throw new KeyNotFoundException($"Account {id} not found.");
        if (account.IsSystemAccount)
            throw new InvalidOperationException("System accounts cannot be deactivated.");
        // Only the flag changes; the account's existing journal lines and its code are left as
        // they are.
        account.IsActive = false;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<(IReadOnlyList<LedgerEntryDto> Entries, LedgerSummaryDto Summary)> GetLedgerAsync(
        int? accountId, DateTime? fromDate, DateTime? toDate, CancellationToken ct = default)
    {
        // Everything before fromDate is the opening.
        decimal opening = 0m;
        // Without fromDate the opening stays 0 and every line up to toDate is listed. Without
        // accountId the opening and lines cover all accounts together.
        if (fromDate.HasValue)
        {
            var before = _db.JournalEntryLines.AsNoTracking()
                .Where(l => l.JournalEntry.EntryDate < fromDate.Value);
            if (accountId.HasValue) before = before.Where(l => l.AccountId == accountId.Value);
            opening = await before.SumAsync(l => (decimal?)(l.DebitAmount - l.CreditAmount), ct) ?? 0m;
        }

        var query = _db.JournalEntryLines.AsNoTracking()
            .Include(l => l.JournalEntry)
            .AsQueryable();

        if (accountId.HasValue)
            query = query.Where(l => l.AccountId == accountId.Value);
        if (fromDate.HasValue)
            query = query.Where(l => l.JournalEntry.EntryDate >= fromDate.Value);
        if (toDate.HasValue)
        {
            // The end date counts as a whole day: a toDate of 31 March 15:00 becomes a bound of
            // before 1 April 00:00. fromDate is compared as given, time part included.
            var toDateInclusive = toDate.Value.Date.AddDays(1);
            query = query.Where(l => l.JournalEntry.EntryDate < toDateInclusive);
        }

        var lines = await query
            .OrderBy(l => l.JournalEntry.EntryDate)
            .Select(l => new
            {
                l.JournalEntry.EntryDate,
                l.JournalEntry.VoucherNo,
                l.JournalEntry.VoucherType,
                Narration = l.JournalEntry.Description,
                l.DebitAmount,
                l.CreditAmount
            })
            .ToListAsync(ct);

        // The running balance is always debit minus credit, whatever the account type. An opening
        // of 100, then a debit of 50, then a credit of 30 gives 150, then 120.
        decimal running = opening;
        var entries = new List<LedgerEntryDto>();
        foreach (var l in lines)
        {
            running += l.DebitAmount - l.CreditAmount;
            entries.Add(new LedgerEntryDto(
                l.EntryDate, l.VoucherNo, l.VoucherType.ToString(), l.Narration ?? string.Empty, l.DebitAmount, l.CreditAmount, running));
        }

        // The closing balance is the last running value, or the opening when no lines fall in
        // range.
        return (entries, new LedgerSummaryDto(
            entries.Sum(e => e.Debit), entries.Sum(e => e.Credit), running, entries.Count, opening));
    }

    public async Task<int> PostManualJournalEntryAsync(CreateManualJournalEntryDto dto, CancellationToken ct = default)
    {
        // Validation and the period check come before numbering, so a rejected entry doesn't use
        // up a number from the document numbering service.
        ValidateManualLines(dto);
        await _db.EnsurePeriodOpenAsync(dto.EntryDate, ct);

        // The voucher number comes from the configured document numbering when it is
        // enabled; otherwise a running JV-MAN serial is used.
        string voucherNo;
        var numbering = await _numberingService.GetFormatAsync("JournalVoucher", ct);
        if (numbering?.IsEnabled == true)
        {
            voucherNo = await _numberingService.GenerateAndConsumeNextNumberAsync("JournalVoucher", ct);
        }
        else
        {
            var manualCount = await _db.JournalEntries.CountAsync(j => j.VoucherType == VoucherType.Journal, ct);
            // The serial is the count of all Journal vouchers plus one, padded to five digits,
            // moved on past any number already in use. With 41 existing, it starts at JV-MAN-00042.
            voucherNo = $"JV-MAN-{manualCount + 1:D5}";
            while (await _db.JournalEntries.AnyAsync(j => j.VoucherNo == voucherNo, ct))
                voucherNo = $"JV-MAN-{++manualCount + 1:D5}";
        }

        var entry = new JournalEntry
        {
            VoucherNo = voucherNo,
            VoucherType = VoucherType.Journal,
            IsManual = true,
            EntryDate = dto.EntryDate,
            Description = dto.Description,
            ReferenceNo = dto.ReferenceNo,
            Lines = dto.Lines.Select(l => new JournalEntryLine
            {
                AccountId = l.AccountId,
                DebitAmount = l.DebitAmount,
                CreditAmount = l.CreditAmount
            }).ToList()
        };

        _db.JournalEntries.Add(entry);
        await _db.SaveChangesAsync(ct);
        return entry.Id;
    }

    /// <summary>
    /// Only the totals are checked; individual lines may carry both a debit and a credit.
    /// </summary>
    private static void ValidateManualLines(CreateManualJournalEntryDto dto)
    {
        if (dto.Lines.Count < 2)
            throw new InvalidOperationException("A journal entry needs at least two lines.");
        var debit = dto.Lines.Sum(l => l.DebitAmount);
        var credit = dto.Lines.Sum(l => l.CreditAmount);
        // A gap of up to one cent passes: debit 100.00 against credit 99.99 is accepted, while
        // 99.98 is rejected.
        if (Math.Abs(debit - credit) > 0.01m)
            throw new InvalidOperationException($"This entry doesn't balance — Debit {debit:N2} vs Credit {credit:N2}. Total debit must equal total credit.");
        // This runs after the balance check, so debit 0 against credit 0.01 passes balancing but
        // is still refused here.
        if (debit == 0m)
            throw new InvalidOperationException("A journal entry can't be all zeros.");
    }

    // A manual journal entry is its own voucher, so it can be edited or deleted here,
    // subject to the edit rules and an open period.
    private async Task<JournalEntry> ManualEntryAsync(int id, CancellationToken ct)
    {
        // The entry is loaded tracked, together with its lines, so the rewrite or removal that
        // follows acts on those lines.
        var entry = await _db.JournalEntries.Include(j => j.Lines).FirstOrDefaultAsync(j => j.Id == id, ct)
            ?? throw new KeyNotFoundException("Journal entry not found.");
        if (!entry.IsManual)
            throw new InvalidOperationException($"{entry.VoucherNo} was posted by a sale, purchase, payment or other document - correct that document instead.");
        // The change rules and the period are checked against the entry's current date.
        await _db.EnsureCanChangeAsync("ManualJournals", entry.EntryDate, ct);
        await _db.EnsurePeriodOpenAsync(entry.EntryDate, ct);
        return entry;
    }

    public async Task UpdateManualJournalEntryAsync(int id, CreateManualJournalEntryDto dto, CancellationToken ct = default)
    {
        ValidateManualLines(dto);
        var entry = await ManualEntryAsync(id, ct);
        // The new date's period is checked as well, so moving an entry needs both the old and the
        // new period open.
        await _db.EnsurePeriodOpenAsync(dto.EntryDate, ct);
        // VoucherNo, VoucherType and IsManual are kept. The reference is set here, and date,
        // description and lines go through RewriteJournal.
        entry.ReferenceNo = dto.ReferenceNo;
        _db.RewriteJournal(entry, dto.EntryDate, dto.Description,
            dto.Lines.Select(l => new JournalEntryLine { AccountId = l.AccountId, DebitAmount = l.DebitAmount, CreditAmount = l.CreditAmount }));
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteManualJournalEntryAsync(int id, CancellationToken ct = default)
    {
        var entry = await ManualEntryAsync(id, ct);
        _db.RemoveJournal(entry);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<JournalEntryResultDto>> GetJournalEntriesAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Only toDate is widened to the end of its day; fromDate keeps any time part. Entries come
        // newest first, and on the same date the higher Id comes first.
        var toDateInclusive = toDate.Date.AddDays(1);
        var entries = await _db.JournalEntries.AsNoTracking()
            .Include(j => j.Lines).ThenInclude(l => l.Account)
            .Where(j => j.EntryDate >= fromDate && j.EntryDate < toDateInclusive)
            .OrderByDescending(j => j.EntryDate)
            .ThenByDescending(j => j.Id)
            .ToListAsync(ct);

        return entries.Select(j => new JournalEntryResultDto(
            j.Id, j.VoucherNo, j.VoucherType.ToString(), j.EntryDate, j.Description, j.ReferenceNo,
            j.Lines.Select(l => new JournalEntryLineResultDto(
                l.AccountId, l.Account?.Code ?? string.Empty, l.Account?.Name ?? string.Empty, l.DebitAmount, l.CreditAmount)).ToList(),
            j.Lines.Sum(l => l.DebitAmount), j.Lines.Sum(l => l.CreditAmount),
            j.IsManual)).ToList();
    }

    // ----- Accounting Periods -----

    public async Task<IReadOnlyList<AccountingPeriodDto>> GetPeriodsAsync(int year, CancellationToken ct = default)
    {
        // Closing users are looked up in one query, and a user who can't be found gives a null
        // name.
        var existing = await _db.AccountingPeriods.AsNoTracking().Where(p => p.Year == year).ToListAsync(ct);
        var userIds = existing.Where(p => p.ClosedByUserId.HasValue).Select(p => p.ClosedByUserId!.Value).Distinct().ToList();
        var users = await _db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, ct);

        var result = new List<AccountingPeriodDto>();
        // There is always one row per month. A month with no stored period is reported as open,
        // with no close details.
        for (int month = 1; month <= 12; month++)
        {
            var period = existing.FirstOrDefault(p => p.Month == month);
            if (period is null)
            {
                result.Add(new AccountingPeriodDto(year, month, false, null, null, null));
                continue;
            }
            var closedBy = period.ClosedByUserId.HasValue && users.TryGetValue(period.ClosedByUserId.Value, out var u) ? u.FullName : null;
            result.Add(new AccountingPeriodDto(year, month, period.IsClosed, period.ClosedAt, closedBy, period.Notes));
        }
        return result;
    }

    public async Task ClosePeriodAsync(int year, int month, int closedByUserId, string? notes, CancellationToken ct = default)
    {
        // A month with no row gets one. Closing again overwrites the close time (UTC), the user
        // and the notes.
        var period = await _db.AccountingPeriods.FirstOrDefaultAsync(p => p.Year == year && p.Month == month, ct);
        if (period is null)
        {
            period = new AccountingPeriod { Year = year, Month = month };
            _db.AccountingPeriods.Add(period);
        }
        period.IsClosed = true;
        period.ClosedAt = DateTime.UtcNow;
        period.ClosedByUserId = closedByUserId;
        period.Notes = notes;
        await _db.SaveChangesAsync(ct);
    }

    public async Task ReopenPeriodAsync(int year, int month, CancellationToken ct = default)
    {
        // A month with no row throws, even though GetPeriodsAsync already reports such a month as
        // open.
        var period = await _db.AccountingPeriods.FirstOrDefaultAsync(p => p.Year == year && p.Month == month, ct)
            ?? throw new KeyNotFoundException($"No closed period found for {month}/{year}.");
        // Only IsClosed is cleared. ClosedAt, ClosedByUserId and Notes keep their last values and
        // still show in GetPeriodsAsync.
        period.IsClosed = false;
        await _db.SaveChangesAsync(ct);
    }
}
