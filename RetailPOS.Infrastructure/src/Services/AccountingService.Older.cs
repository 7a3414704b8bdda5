/*
 * Implements the accounting operations on the EF Core context: choosing the default bank account,
 * maintaining the chart of accounts, reading the general ledger and journal entries, posting
 * manual journal entries, and closing or reopening monthly periods. Write methods load or create
 * tracked entities on the shared context and then save them through SaveChangesAsync.
 * CreateAccountAsync sends a non-zero opening balance through PostManualJournalEntryAsync, so
 * opening entries pass the same balance, period and voucher-numbering steps as manual ones.
 * Posting checks dates with EnsurePeriodOpenAsync, which links journal posting to the periods
 * closed and reopened here.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class AccountingService : IAccountingService
{
    private readonly RetailPosDbContext _db;
    /// <summary>
    /// Used only by PostManualJournalEntryAsync, to number journal vouchers when the JournalVoucher
    /// format is enabled.
    /// </summary>
    private readonly INumberingService _numberingService;

    public AccountingService(RetailPosDbContext db, INumberingService numberingService)
    {
        _db = db;
        _numberingService = numberingService;
    }

    // --------------------------------------------------------------
    // Default bank account
    // --------------------------------------------------------------
    public async Task<IReadOnlyList<BankAccountOptionDto>> GetBankAccountsAsync(CancellationToken ct = default)
    {
        var accounts = await _db.GetBankSubAccountsAsync(ct);
        var defaultId = await _db.GetDefaultBankAccountIdAsync(ct);

        // With only one bank account there's nothing to choose between, so
        // it is treated as the default when none has been configured.
        if (accounts.Count == 1 && defaultId == null)
            defaultId = accounts[0].Id;

        // An account is flagged as default only when its Id equals defaultId. With several
        // accounts and no setting, or a stored Id that is not in the list, no account is flagged.
        return accounts
            .Select(a => new BankAccountOptionDto(a.Id, a.Code, a.Name, a.Id == defaultId))
            .ToList();
    }

    public async Task SetDefaultBankAccountAsync(int? accountId, CancellationToken ct = default)
    {
        // A null accountId skips this check, so passing null clears the default instead of
        // failing.
        if (accountId is { } id && (await _db.GetBankSubAccountsAsync(ct)).All(a => a.Id != id))
            throw new InvalidOperationException("Only an active sub-account of Bank Account (1010) can be the default bank account.");

        var setting = await _db.SystemSettings
            .FirstOrDefaultAsync(s => s.Key == "Accounting.DefaultBankAccountId", ct);

        // A cleared default is stored as an empty string rather than deleting the setting row.
        var value = accountId?.ToString() ?? string.Empty;

        // Upserts the single setting row by key: it is created on first use and overwritten after
        // that.
        if (setting == null)
            _db.SystemSettings.Add(new SystemSetting
            {
                Key = "Accounting.DefaultBankAccountId",
                Value = value
            });
        else
            setting.Value = value;

        await _db.SaveChangesAsync(ct);
    }

    // --------------------------------------------------------------
    // Chart of Accounts (admin)
    // --------------------------------------------------------------
    public async Task<IReadOnlyList<AccountDto>> GetAccountsAsync(CancellationToken ct = default)
    {
        // Rows are ordered by Code, and the parent name is null for top-level accounts.
        return await _db.Accounts
            .AsNoTracking()
            .Include(a => a.ParentAccount)
            .OrderBy(a => a.Code)
            .Select(a => new AccountDto(
                a.Id, a.Code, a.Name, a.AccountType.ToString(),
                a.ParentAccountId, a.ParentAccount != null ? a.ParentAccount.Name : null,
                a.IsSystemAccount, a.IsActive))
            .ToListAsync(ct);
    }

    public async Task<int> CreateAccountAsync(CreateAccountDto dto, CancellationToken ct = default)
    {
        if (await _db.Accounts.AnyAsync(a => a.Code == dto.Code, ct))
            throw new InvalidOperationException($"Account code \"{dto.Code}\" is already in use.");

        if (!Enum.TryParse<AccountType>(dto.AccountType, out var accountType))
            throw new InvalidOperationException($"\"{dto.AccountType}\" is not a valid account type.");

        // Defaults to today, and the time part is dropped so the opening entry lands on a whole
        // date.
        var openingDate = (dto.OpeningDate ?? DateTime.Today).Date;

        // Resolve and validate the equity account before the new account is
        // saved, so nothing is written when the opening balance can't be posted.
        Account? equity = null;
        if (dto.OpeningBalance != 0m)
        {
            // Only balance-sheet types can carry an opening balance. Any other type with a
            // non-zero amount is rejected before anything is saved.
            if (accountType is not (AccountType.Asset or AccountType.Liability or AccountType.Equity))
                throw new InvalidOperationException("An opening balance can only be entered on an Asset, Liability or Equity account.");

            equity = await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Code == "3000", ct)
                     ?? throw new InvalidOperationException("Owner's Equity (3000) is needed to post the opening balance against.");

            // Account 3000 is the contra account for every opening balance, so giving it one would
            // post the entry against itself.
            if (accountType == AccountType.Equity && dto.Code == "3000")
                throw new InvalidOperationException("The opening balance of Owner's Equity itself is the other side of every other opening balance.");

            // Checked before the account is saved, so a closed opening date stops the whole
            // creation.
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
        // Saved first so that account.Id is assigned before the opening journal line refers to it.
        await _db.SaveChangesAsync(ct);

        if (equity != null)
        {
            // A positive balance sits on the debit side for an asset and on
            // the credit side otherwise; a negative balance flips it. Owner's
            // Equity always takes the opposite side, so the entry balances.
            var debitSide = accountType == AccountType.Asset == dto.OpeningBalance > 0m;
            var magnitude = Math.Abs(dto.OpeningBalance);

            // Posted as an ordinary journal voucher, so it gets a voucher number from the same
            // numbering path, with OPEN-{code} as its reference.
            await PostManualJournalEntryAsync(new CreateManualJournalEntryDto(
                openingDate,
                $"Opening balance - {dto.Name}",
                $"OPEN-{dto.Code}",
                new[]
                {
                    new JournalEntryLineInputDto(account.Id,
                        DebitAmount: debitSide ? magnitude : 0m,
                        CreditAmount: debitSide ? 0m : magnitude),
                    new JournalEntryLineInputDto(equity.Id,
                        DebitAmount: debitSide ? 0m : magnitude,
                        CreditAmount: debitSide ? magnitude : 0m)
                }), ct);
        }

        return account.Id;
    }

    /// <summary>
    /// Unlike creation, this posts no opening balance.
    /// </summary>
    public async Task UpdateAccountAsync(int id, CreateAccountDto dto, CancellationToken ct = default)
    {
        // Validation runs in order: existence, then system flag, then type, then code uniqueness.
        // The uniqueness check excludes the account itself, so keeping the current code is
        // allowed.
        var account = await _db.Accounts.FirstOrDefaultAsync(a => a.Id == id, ct)
                      ?? throw new KeyNotFoundException($"Account {id} not found.");

        if (account.IsSystemAccount)
            throw new InvalidOperationException("System accounts cannot be edited — every module's journal postings depend on their Code staying exactly what it is.");

        if (!Enum.TryParse<AccountType>(dto.AccountType, out var accountType))
            throw new InvalidOperationException($"\"{dto.AccountType}\" is not a valid account type.");

        if (await _db.Accounts.AnyAsync(a => a.Code == dto.Code && a.Id != id, ct))
            throw new InvalidOperationException($"Account code \"{dto.Code}\" is already in use.");

        // All editable fields are overwritten from the DTO. The DTO's opening balance and opening
        // date are ignored here.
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

        // Non-system accounts only. Deactivating an account that is already inactive simply saves
        // it again.
        account.IsActive = false;
        await _db.SaveChangesAsync(ct);
    }

    // --------------------------------------------------------------
    // General ledger
    // --------------------------------------------------------------
    public async Task<(IReadOnlyList<LedgerEntryDto> Entries, LedgerSummaryDto Summary)> GetLedgerAsync(
        int? accountId, DateTime? fromDate, DateTime? toDate, CancellationToken ct = default)
    {
        // Opening balance = net movement (debit - credit) before fromDate.
        decimal openingBalance = 0m;
        if (fromDate.HasValue)
        {
            // Takes lines dated strictly before fromDate. With no accountId, it sums movement
            // across every account.
            var priorQuery = _db.JournalEntryLines
                .AsNoTracking()
                .Where(l => l.JournalEntry!.EntryDate < fromDate.Value);
            if (accountId.HasValue)
                priorQuery = priorQuery.Where(l => l.AccountId == accountId.Value);

            // Casting to decimal? makes SUM over no rows return null, which becomes 0 instead of
            // failing.
            openingBalance = await priorQuery
                .SumAsync(l => (decimal?)(l.DebitAmount - l.CreditAmount), ct) ?? 0m;
        }

        var query = _db.JournalEntryLines
            .AsNoTracking()
            .Include(l => l.JournalEntry)
            .AsQueryable();

        if (accountId.HasValue) query = query.Where(l => l.AccountId == accountId.Value);
        if (fromDate.HasValue) query = query.Where(l => l.JournalEntry!.EntryDate >= fromDate.Value);
        // Makes toDate inclusive of the whole day: any time on a given day becomes "before
        // midnight of the next day". fromDate is used as given, including any time part.
        if (toDate.HasValue) query = query.Where(l => l.JournalEntry!.EntryDate < toDate.Value.Date.AddDays(1));

        // Rows are sorted by entry date only, so the order of lines with the same date, and the
        // running balance shown between them, is not fixed.
        var raw = await query
            .OrderBy(l => l.JournalEntry!.EntryDate)
            .Select(l => new
            {
                EntryDate = l.JournalEntry!.EntryDate,
                VoucherNo = l.JournalEntry.VoucherNo,
                VoucherType = l.JournalEntry.VoucherType,
                Description = l.JournalEntry.Description,
                l.DebitAmount,
                l.CreditAmount
            })
            .ToListAsync(ct);

        var running = openingBalance;
        var entries = new List<LedgerEntryDto>();
        foreach (var l in raw)
        {
            // Running balance starts from the opening balance. For example, opening 100, then
            // debit 50 gives 150, then credit 30 gives 120.
            running += l.DebitAmount - l.CreditAmount;
            entries.Add(new LedgerEntryDto(
                l.EntryDate, l.VoucherNo, l.VoucherType.ToString(),
                l.Description ?? string.Empty, l.DebitAmount, l.CreditAmount, running));
        }

        // Debit and credit totals cover only the listed rows and exclude the opening balance. The
        // closing balance equals the opening balance when no rows match.
        var summary = new LedgerSummaryDto(
            entries.Sum(e => e.Debit),
            entries.Sum(e => e.Credit),
            running,
            entries.Count,
            openingBalance);

        return (entries, summary);
    }

    // --------------------------------------------------------------
    // Manual journal entry
    // --------------------------------------------------------------
    public async Task<int> PostManualJournalEntryAsync(CreateManualJournalEntryDto dto, CancellationToken ct = default)
    {
        // Rules apply in this order: at least two lines, balance within 0.01, non-zero total, open
        // period. Any failure throws before a voucher number is used.
        if (dto.Lines.Count < 2)
            throw new InvalidOperationException("A journal entry needs at least two lines.");

        var totalDebit = dto.Lines.Sum(l => l.DebitAmount);
        var totalCredit = dto.Lines.Sum(l => l.CreditAmount);

        // Allows a rounding gap of up to 0.01. Debit 100.00 against credit 100.01 passes; 100.02
        // fails. Lines are stored exactly as given, not adjusted.
        if (Math.Abs(totalDebit - totalCredit) > 0.01m)
            throw new InvalidOperationException($"This entry doesn't balance — Debit {totalDebit:N2} vs Credit {totalCredit:N2}. Total debit must equal total credit.");

        // Because the totals already balance, a zero debit total means credits are at most 0.01,
        // so this rejects entries with no real amount.
        if (totalDebit == 0m)
            throw new InvalidOperationException("A journal entry can't be all zeros.");

        // Runs before numbering, so a rejected date does not consume a number from the numbering
        // service.
        await _db.EnsurePeriodOpenAsync(dto.EntryDate, ct);

        // Uses the configured JournalVoucher numbering when it is enabled,
        // otherwise falls back to JV-MAN-{count+1}.
        string voucherNo;
        // A missing format counts as disabled.
        if ((await _numberingService.GetFormatAsync("JournalVoucher", ct))?.IsEnabled ?? false)
        {
            voucherNo = await _numberingService.GenerateAndConsumeNextNumberAsync("JournalVoucher", ct);
        }
        else
        {
            var count = await _db.JournalEntries.CountAsync(j => j.VoucherType == VoucherType.JournalVoucher, ct);
            // Counts every JournalVoucher entry, including ones numbered by the service. With 42
            // existing entries this gives JV-MAN-00043.
            voucherNo = $"JV-MAN-{count + 1:D5}";
        }

        var entry = new JournalEntry
        {
            VoucherNo = voucherNo,
            VoucherType = VoucherType.JournalVoucher,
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
        // The header and all its lines are added in a single save.
        await _db.SaveChangesAsync(ct);
        return entry.Id;
    }

    public async Task<IReadOnlyList<JournalEntryResultDto>> GetJournalEntriesAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Same whole-day rule as the ledger: toDate is inclusive, fromDate is compared as given.
        var toDateInclusive = toDate.Date.AddDays(1);
        var entries = await _db.JournalEntries
            .AsNoTracking()
            .Include(j => j.Lines).ThenInclude(l => l.Account)
            .Where(j => j.EntryDate >= fromDate && j.EntryDate < toDateInclusive)
            .OrderByDescending(j => j.EntryDate)
            .ThenByDescending(j => j.Id)
            .ToListAsync(ct);

        // Entries come newest first, with the higher Id first on equal dates. Totals are summed
        // from the loaded lines, and a line without a loaded account shows an empty code and name.
        return entries.Select(j => new JournalEntryResultDto(
            j.Id, j.VoucherNo, j.VoucherType.ToString(), j.EntryDate, j.Description, j.ReferenceNo,
            j.Lines.Select(l => new JournalEntryLineResultDto(
                l.AccountId, l.Account?.Code ?? string.Empty, l.Account?.Name ?? string.Empty,
                l.DebitAmount, l.CreditAmount)).ToList(),
            j.Lines.Sum(l => l.DebitAmount),
            j.Lines.Sum(l => l.CreditAmount))).ToList();
    }

    // --------------------------------------------------------------
    // Closing periods
    // --------------------------------------------------------------
    public async Task<IReadOnlyList<AccountingPeriodDto>> GetPeriodsAsync(int year, CancellationToken ct = default)
    {
        // Only months that have a stored row are loaded. The loop below fills in the rest.
        var existing = await _db.AccountingPeriods
            .AsNoTracking()
            .Where(p => p.Year == year)
            .ToListAsync(ct);

        var userIds = existing.Where(p => p.ClosedByUserId.HasValue).Select(p => p.ClosedByUserId!.Value).Distinct().ToList();
        // Loads the names of all closing users in one query instead of one query per month.
        var users = await _db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, ct);

        var result = new List<AccountingPeriodDto>();
        // Always returns twelve rows. A month with no stored row is reported as open, with no
        // closing details.
        for (var month = 1; month <= 12; month++)
        {
            var row = existing.FirstOrDefault(p => p.Month == month);
            if (row == null)
            {
                result.Add(new AccountingPeriodDto(year, month, false, null, null, null));
            }
            else
            {
                // A user Id that is no longer in Users leaves the name null rather than failing.
                var byName = row.ClosedByUserId.HasValue && users.TryGetValue(row.ClosedByUserId.Value, out var u)
                    ? u.FullName : null;
                // ReopenPeriodAsync clears only IsClosed, so a reopened month can show ClosedAt,
                // name and notes with IsClosed false.
                result.Add(new AccountingPeriodDto(year, month, row.IsClosed, row.ClosedAt, byName, row.Notes));
            }
        }
        return result;
    }

    public async Task ClosePeriodAsync(int year, int month, int closedByUserId, string? notes, CancellationToken ct = default)
    {
        var period = await _db.AccountingPeriods
            .FirstOrDefaultAsync(p => p.Year == year && p.Month == month, ct);

        // Months are created lazily, the first time they are closed.
        if (period == null)
        {
            period = new AccountingPeriod { Year = year, Month = month };
            _db.AccountingPeriods.Add(period);
        }

        // Closing a month that is already closed overwrites the timestamp, user and notes with the
        // new call's values.
        period.IsClosed = true;
        period.ClosedAt = DateTime.UtcNow;
        period.ClosedByUserId = closedByUserId;
        period.Notes = notes;
        await _db.SaveChangesAsync(ct);
    }

    public async Task ReopenPeriodAsync(int year, int month, CancellationToken ct = default)
    {
        // Throws for a month that was never closed, even though GetPeriodsAsync reports such a
        // month as open.
        var period = await _db.AccountingPeriods
            .FirstOrDefaultAsync(p => p.Year == year && p.Month == month, ct)
            ?? throw new KeyNotFoundException($"No closed period found for {month}/{year}.");

        // ClosedAt, ClosedByUserId and Notes are left as they were. Reopening an open row just
        // saves it again.
        period.IsClosed = false;
        await _db.SaveChangesAsync(ct);
    }
}
