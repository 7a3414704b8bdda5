/*
 * Records movements of money between cash in hand and bank accounts. Each movement is stored as a
 * MoneyTransfer paired with a balanced two-line journal voucher, named "JV-" plus the transfer
 * number. Create and update both run ValidateAsync first. It resolves the cash account and the set
 * of bank ids through MoneyAccountsAsync, then checks the direction against the transfer kind.
 * Writes run inside a database transaction, and create and update roll back and clear the change
 * tracker on failure. GetMoneyAccountsAsync lists the same accounts with balances summed from
 * journal lines.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Common;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// <para>Cash drawer to bank and back again.</para>
/// <para>Every transfer posts one journal voucher, and every screen the accountant
/// already trusts - trial balance, day book, statements, cash position - picks it
/// up with no further work.</para>
/// </summary>
public class MoneyTransferService : IMoneyTransferService
{
    private readonly RetailPosDbContext _db;
    public MoneyTransferService(RetailPosDbContext db) => _db = db;

    /// <summary>
    /// The cash account (<c>1000</c>) plus every bank account, as one slate.
    /// </summary>
    private async Task<(Account Cash, HashSet<int> BankIds)> MoneyAccountsAsync(CancellationToken ct)
    {
        // Cash is fixed by its code, 1000. The bank accounts come back as a set of ids, so every
        // later "is this a bank?" test is a set lookup.
        var cash = await _db.GetSystemAccountAsync("1000", ct);
        var banks = (await _db.GetBankAccountIdsAsync(ct)).ToHashSet();
        return (cash, banks);
    }

    public async Task<IReadOnlyList<MoneyAccountOptionDto>> GetMoneyAccountsAsync(CancellationToken ct = default)
    {
        var (cash, banks) = await MoneyAccountsAsync(ct);

        // The head account 1010 is read only to decide whether it should be hidden from the list.
        var head = await _db.GetSystemAccountAsync("1010", ct);

        // The cash id is added so one query loads every money account; inactive accounts are
        // dropped by the filter below.
        var ids = banks.Append(cash.Id).ToList();
        var all = await _db.Accounts.AsNoTracking()
            .Where(a => ids.Contains(a.Id) && a.IsActive).ToListAsync(ct);

        // True when at least one bank account other than the head has a parent. The head is then
        // listed only if it has a nonzero balance of its own. Cash always sorts first, because
        // false orders before true, and the banks follow by code.
        var subAccounts = all.Any(a =>
            a.ParentAccountId.HasValue && banks.Contains(a.Id) && a.Id != head.Id);

        // The balance is all debits minus all credits ever posted: debits of 500 and credits of
        // 200 give 300. Accounts with no lines are missing from the dictionary, and
        // GetValueOrDefault turns that into 0.
        var balances = (await _db.JournalEntryLines.AsNoTracking()
                .Where(l => ids.Contains(l.AccountId))
                .GroupBy(l => l.AccountId)
                .Select(g => new
                {
                    Key = g.Key,
                    Balance = g.Sum(l => l.DebitAmount - l.CreditAmount)
                })
                .ToListAsync(ct))
            .ToDictionary(x => x.Key, x => x.Balance);

        // The combined balance only means something once the branches are shown -
        // otherwise it is the same figure as the head account's own.
        return all
            .Where(a => a.Id == cash.Id || a.Id != head.Id || !subAccounts
                        || balances.GetValueOrDefault(a.Id) != 0)
            .OrderBy(a => a.Id != cash.Id).ThenBy(a => a.Code)
            .Select(a => new MoneyAccountOptionDto(a.Id, a.Code, a.Name,
                a.Id == cash.Id, balances.GetValueOrDefault(a.Id)))
            .ToList();
    }

    /// <summary>
    /// Checks one transfer and returns its sides, untracked.
    /// </summary>
    private async Task<(MoneyTransferKind Kind, Account From, Account To, decimal Amount,
        string? Reference, string? Notes)> ValidateAsync(
        CreateMoneyTransferDto dto, CancellationToken ct)
    {
        // The kind must parse, case-sensitively, to a MoneyTransferKind name.
        if (!Enum.TryParse<MoneyTransferKind>(dto.Kind, out var kind))
            throw new InvalidOperationException("Choose what kind of transfer this is.");

        // Rounding comes before the zero check, so 0.004 becomes 0 and is rejected. Decimal
        // rounding here is to even, so 2.345 becomes 2.34.
        var amount = Math.Round(dto.Amount, 2);
        if (amount <= 0)
            throw new InvalidOperationException("The amount must be greater than zero.");
        // Compared on ids before any database read.
        if (dto.FromAccountId == dto.ToAccountId)
            throw new InvalidOperationException("Choose two different accounts.");

        var (cash, banks) = await MoneyAccountsAsync(ct);

        // An inactive account is treated the same as a missing one.
        var from = await _db.Accounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == dto.FromAccountId && a.IsActive, ct)
           ?? throw new InvalidOperationException("Choose the account the money comes from.");
        var to = await _db.Accounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == dto.ToAccountId && a.IsActive, ct)
           ?? throw new InvalidOperationException("Choose the account the money goes to.");

        // Actual money only. Which account counts as cash or a bank is the file's
        // shape still - see DbContextAccountExtensions.
        var isBank = new Func<Account, bool>(a => banks.Contains(a.Id));
        var isCash = new Func<Account, bool>(a => a.Id == cash.Id);
        // Both sides must be cash or a bank before the kind-specific checks below narrow the
        // direction further.
        if (!(isBank(from) || isCash(from)) || !(isBank(to) || isCash(to)))
            throw new InvalidOperationException(
                "Only cash in hand and the bank/wallet accounts under Bank Account (1010) can be used here.");

        // For example, a CashDeposit from a bank account to cash fails, because a deposit must
        // start from cash.
        switch (kind)
        {
            case MoneyTransferKind.CashWithdrawal:
            case MoneyTransferKind.ChequeWithdrawal:
                if (!isBank(from) || !isCash(to))
                    throw new InvalidOperationException("A withdrawal takes money from a bank account into cash in hand.");
                break;
            case MoneyTransferKind.CashDeposit:
                if (!isCash(from) || !isBank(to))
                    throw new InvalidOperationException("A deposit puts cash in hand into a bank account.");
                break;
            case MoneyTransferKind.BankTransfer:
                if (!isBank(from) || !isBank(to))
                    throw new InvalidOperationException("A bank transfer moves money from one bank account to another.");
                break;
        }

        // A blank or whitespace reference becomes null, which is how the cheque check below
        // detects a missing number.
        var reference = string.IsNullOrWhiteSpace(dto.Reference) ? null : dto.Reference.Trim();
        if (kind == MoneyTransferKind.ChequeWithdrawal && reference is null)
            throw new InvalidOperationException("Enter the cheque number.");

        // Checks the date as the caller supplied it. CreateAsync checks again after stamping,
        // since the stamped value is what gets posted.
        await _db.EnsurePeriodOpenAsync(dto.Date, ct);

        return (kind, from, to, amount, reference,
            string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim());
    }

    /// <summary>
    /// Debits the receiving account and credits the giving one by the same amount, so the voucher
    /// balances. Moving 250 from a bank to cash debits cash 250 and credits the bank 250.
    /// </summary>
    private static List<JournalEntryLine> Lines(int fromId, int toId, decimal amount) =>
    [
        new() { AccountId = toId,   DebitAmount = amount, CreditAmount = 0 },
        new() { AccountId = fromId, DebitAmount = 0,      CreditAmount = amount },
    ];

    public async Task<MoneyTransferDto> CreateAsync(CreateMoneyTransferDto dto,
        CancellationToken ct = default)
    {
        var (kind, from, to, amount, reference, notes) = await ValidateAsync(dto, ct);
        // EntryTime.Stamp combines the supplied date with the current local time, and the result
        // is checked against open periods again.
        var date = EntryTime.Stamp(dto.Date, DateTime.Now);
        await _db.EnsurePeriodOpenAsync(date, ct);

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // Numbers restart each month as CTR-yyMM-nnnn. The count includes rows hidden by query
            // filters. If 12 transfers already carry the prefix, the new one ends in 0013.
            var prefix = $"CTR-{date:yyMM}-";
            var seq = await _db.MoneyTransfers.IgnoreQueryFilters()
                .CountAsync(t => t.TransferNo.StartsWith(prefix), ct);
            var number = prefix + (seq + 1).ToString("D4");

            var suffix = notes is null ? "" : $" - {notes}";

            // The voucher number is derived from the transfer number, so UpdateAsync and
            // DeleteAsync can find it by name alone.
            var voucher = new JournalEntry
            {
                VoucherNo = "JV-" + number,
                VoucherType = Domain.Enums.VoucherType.Journal,
                EntryDate = date,
                Description = Describe(kind, from.Name, to.Name, reference) + suffix,
                ReferenceNo = number,
                Lines = Lines(from.Id, to.Id, amount)
            };

            // The voucher is attached through the navigation property, so a single SaveChanges
            // inserts both rows.
            var transfer = new MoneyTransfer
            {
                TransferNo = number,
                Kind = kind,
                TransferDate = date,
                FromAccountId = from.Id,
                ToAccountId = to.Id,
                Amount = amount,
                Reference = reference,
                Notes = notes,
                JournalEntry = voucher
            };
            _db.MoneyTransfers.Add(transfer);

            await _db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            // Uses the account names already loaded during validation instead of querying again.
            return Map(transfer, from.Name, to.Name);
        }
        catch
        {
            // Rolls back with CancellationToken.None so a cancelled request still rolls back.
            // Clearing the tracker drops the unsaved entities from the shared context.
            await transaction.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Builds the voucher description. A ChequeWithdrawal always has a reference by this point,
    /// because validation rejects one without it. BankTransfer falls to the default arm.
    /// </summary>
    private static string Describe(MoneyTransferKind kind, string from, string to, string? reference) =>
        kind switch
        {
            MoneyTransferKind.CashWithdrawal  => $"Cash withdrawn from {from}" + (reference is null ? "" : $" (ref {reference})"),
            MoneyTransferKind.ChequeWithdrawal => $"Cash withdrawn from {from} by cheque {reference}",
            MoneyTransferKind.CashDeposit     => $"Cash deposited in {to}" + (reference is null ? "" : $" (slip {reference})"),
            _                                 => $"Transfer from {from} to {to}" + (reference is null ? "" : $" (ref {reference})")
        };

    /// <summary>
    /// The kind is sent as its enum name, the same form ValidateAsync parses.
    /// </summary>
    private static MoneyTransferDto Map(MoneyTransfer t, string from, string to) =>
        new(t.Id, t.TransferNo, t.Kind.ToString(), t.TransferDate,
            t.FromAccountId, from, t.ToAccountId, to, t.Amount,
            t.Reference, t.Notes, t.IsVoided, t.VoidReason);

    public async Task<IReadOnlyList<MoneyTransferDto>> ListAsync(DateTime fromDate, DateTime toDate,
        CancellationToken ct = default)
    {
        // The upper bound is the midnight after toDate, used exclusively, so the whole last day is
        // included whatever its time of day.
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);

        var rows = await _db.MoneyTransfers.AsNoTracking()
            .Where(t => t.TransferDate >= from && t.TransferDate < to)
            .Select(t => new { Transfer = t, From = t.FromAccount.Name, To = t.ToAccount.Name })
            .ToListAsync(ct);

        // Sorts in memory, newest first, with the id breaking ties between equal timestamps.
        return rows
            .OrderByDescending(r => r.Transfer.TransferDate).ThenByDescending(r => r.Transfer.Id)
            .Select(r => Map(r.Transfer, r.From, r.To))
            .ToList();
    }

    public async Task<MoneyTransferDto> UpdateAsync(int id, CreateMoneyTransferDto dto,
        CancellationToken ct = default)
    {
        // Loaded with tracking so the property changes below are saved.
        var transfer = await _db.MoneyTransfers.FirstOrDefaultAsync(t => t.Id == id, ct)
            ?? throw new KeyNotFoundException("Transfer not found.");
        // A voided transfer is never edited in place.
        if (transfer.IsVoided)
            throw new InvalidOperationException("This transfer was voided - delete it and record the right one.");

        // Both checks use the stored date, before the new data is validated.
        await _db.EnsureCanChangeAsync("MoneyTransfers", transfer.TransferDate, ct);
        await _db.EnsurePeriodOpenAsync(transfer.TransferDate, ct);

        var (kind, from, to, amount, reference, notes) = await ValidateAsync(dto, ct);

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            transfer.Kind = kind;
            // EntryTime.StampEdit receives the new date, the old stamp and the current time.
            transfer.TransferDate = EntryTime.StampEdit(dto.Date, transfer.TransferDate, DateTime.Now);
            transfer.FromAccountId = from.Id;
            transfer.ToAccountId = to.Id;
            transfer.Amount = amount;
            transfer.Reference = reference;
            transfer.Notes = notes;

            var lines = Lines(from.Id, to.Id, amount);
            var description = Describe(kind, from.Name, to.Name, reference)
                + (notes is null ? "" : $" - {notes}");
            // The transfer keeps its number, so its voucher keeps its name. If no voucher is
            // found, a fresh one is added; otherwise it is rewritten with the new date,
            // description and lines.
            var voucher = await _db.FindJournalAsync("JV-" + transfer.TransferNo, ct);
            if (voucher is null)
                _db.JournalEntries.Add(new() { VoucherNo = "JV-" + transfer.TransferNo,
                    VoucherType = Domain.Enums.VoucherType.Journal, EntryDate = dto.Date,
                    Description = description, ReferenceNo = transfer.TransferNo,
                    Lines = lines });
            else
                _db.RewriteJournal(voucher, dto.Date, description, lines);

            // One SaveChanges writes the transfer and its voucher together.
            await _db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            return Map(transfer, from.Name, to.Name);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Unlike update, delete also accepts a voided transfer.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var transfer = await _db.MoneyTransfers.FirstOrDefaultAsync(t => t.Id == id, ct)
            ?? throw new KeyNotFoundException("Transfer not found.");

        await _db.EnsureCanChangeAsync("MoneyTransfers", transfer.TransferDate, ct);
        await _db.EnsurePeriodOpenAsync(transfer.TransferDate, ct);

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        // There is no catch here. If a step throws, disposing the uncommitted transaction rolls it
        // back.
        _db.MoneyTransfers.Remove(transfer);
        // A transfer that had been voided drags its reversing voucher along - it
        // has nowhere of its own to live once the transfer is gone.
        _db.RemoveJournal(await _db.FindJournalAsync("JV-" + transfer.TransferNo, ct));
        _db.RemoveJournal(await _db.FindJournalAsync("JV-" + transfer.TransferNo + "-VOID", ct));
        // The transfer and both vouchers are removed in a single save.
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
    }
}
