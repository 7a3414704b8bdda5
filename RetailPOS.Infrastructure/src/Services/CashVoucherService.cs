/*
 * Records, lists, edits and deletes cash vouchers against three kinds of party: customers,
 * suppliers and ordinary ledger accounts, each named by a kind string. Customer receipts and
 * supplier payments are handed to the customer and supplier services. Refunds in the other
 * direction and every account voucher are written here as a payment or voucher row plus a two-line
 * journal entry, inside one database transaction. Each of these journals is named "JV-" plus the
 * voucher number, and later edits and deletes find it again by that name.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class CashVoucherService : ICashVoucherService
{
    /// <summary>
    /// These kind strings travel in the DTOs and pick the branch in every switch below; a kind
    /// matching none of the three makes those switches throw InvalidOperationException.
    /// </summary>
    public const string KindCustomer = "Customer";
    public const string KindSupplier = "Supplier";
    public const string KindAccount  = "Account";

    /// <summary>
    /// Codes of the receivable and payable control accounts; GetSystemAccountAsync turns them into
    /// account ids.
    /// </summary>
    private const string ReceivableCode = "1100";
    private const string PayableCode    = "2000";

    private readonly RetailPosDbContext _db;
    private readonly ICustomerService _customers;
    private readonly ISupplierService _suppliers;

    public CashVoucherService(RetailPosDbContext db, ICustomerService customers,
        ISupplierService suppliers)
    {
        _db = db; _customers = customers; _suppliers = suppliers;
    }

    // ---- parties ------------------------------------------------------------

    public async Task<IReadOnlyList<VoucherPartyDto>> GetPartiesAsync(
        CancellationToken ct = default)
    {
        // Customers and suppliers are people or companies; an ordinary account
        // (Utilities, Rent, a loan) is one too - "pay the DEWA bill" involves no
        // customer at all. The accounts that are money themselves, and the
        // Receivable and Payable control accounts, stay out: a receipt
        // here belongs to one customer and a payment to one supplier, and those
        // forms already hold that link.
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => c.IsActive).OrderBy(c => c.Name)
            .Select(c => new VoucherPartyDto(KindCustomer, c.Id, c.Code, c.Name))
            .ToListAsync(ct);

        // Suppliers are filtered and sorted the same way as customers: active ones only, by name.
        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => s.IsActive).OrderBy(s => s.Name)
            .Select(s => new VoucherPartyDto(KindSupplier, s.Id, s.Code, s.Name))
            .ToListAsync(ct);

        // The exclusion runs in memory over the already loaded active accounts, so an excluded
        // account is dropped even though it is active.
        var excluded = await MoneyAndControlAccountIdsAsync(ct);
        var accounts = (await _db.Accounts.AsNoTracking()
                .Where(a => a.IsActive)
                .OrderBy(a => a.Code).ToListAsync(ct))
            .Where(a => !excluded.Contains(a.Id))
            .Select(a => new VoucherPartyDto(KindAccount, a.Id, a.Code, a.Name));

        // The list keeps the groups in this order: customers, then suppliers, then accounts.
        // Customers and suppliers are sorted by name within their group, accounts by code.
        return customers.Concat(suppliers).Concat(accounts).ToList();
    }

    /// <summary>
    /// The ledgers an ordinary voucher must not touch: money itself (the
    /// cashboxes, banks and wallets, whose balance is held by the treasury
    /// forms) and the receivable and payable control accounts (held by the
    /// customer and supplier forms).
    /// </summary>
    private async Task<HashSet<int>> MoneyAndControlAccountIdsAsync(CancellationToken ct)
    {
        // The set starts with the bank account ids and adds the system accounts with codes "1000",
        // receivable and payable; an id that appears twice is held once.
        var ids = (await _db.GetBankAccountIdsAsync(ct)).ToHashSet();
        ids.Add((await _db.GetSystemAccountAsync("1000", ct)).Id);
        ids.Add((await _db.GetSystemAccountAsync(ReceivableCode, ct)).Id);
        ids.Add((await _db.GetSystemAccountAsync(PayableCode, ct)).Id);
        return ids;
    }

    public async Task<decimal> GetBalanceAsync(string kind, int partyId,
        CancellationToken ct = default)
    {
        // Customer and supplier balances come from their own services. An account's balance is its
        // debits minus its credits. For example, lines of debit 500 and credit 200 give 300, and a
        // single credit of 300 gives -300.
        switch (kind)
        {
            case KindCustomer: return await _customers.GetCurrentBalanceAsync(partyId, ct);
            case KindSupplier: return await _suppliers.GetCurrentBalanceAsync(partyId, ct);
            case KindAccount:
                // An account's balance is read from its own journal lines.
                return await _db.JournalEntryLines.AsNoTracking()
                    .Where(l => l.AccountId == partyId)
                    .SumAsync(l => (decimal?)(l.DebitAmount - l.CreditAmount), ct) ?? 0;
            // A kind that is none of the three constants ends here.
            default:
                throw new InvalidOperationException($"Unknown party kind '{kind}'.");
        }
    }

    // ---- recording ----------------------------------------------------------

    public async Task<VoucherResultDto> RecordAsync(VoucherInputDto dto,
        CancellationToken ct = default)
    {
        // All input checks run before anything is read or written, so a zero or negative amount,
        // an unknown direction, or a CreditCard or Deferred mode fails with no change made.
        if (dto.Amount <= 0)
            throw new InvalidOperationException("The amount must be greater than zero.");
        if (!Enum.TryParse<AccountVoucherDirection>(dto.Direction, out var direction))
            throw new InvalidOperationException("Choose Receipt or Payment.");
        if (!Enum.TryParse<PaymentMode>(dto.PaymentMode, out var mode)
            || mode is PaymentMode.CreditCard or PaymentMode.Deferred)
            throw new InvalidOperationException(
                $"'{dto.PaymentMode}' is not a way to receive or pay money here.");

        // The kind and this flag together choose one of five branches. The guarded cases must stay
        // above the unguarded case of the same kind, because the switch takes the first match. For
        // example, Customer with Payment skips the receipt case and lands on the refund case.
        var receipt = direction == AccountVoucherDirection.Receipt;
        string voucherNo;
        string partyName;

        switch (dto.Kind)
        {
            case KindCustomer when receipt:
            {
                // The cashbox, Receivable, the customer's balance and the journal
                // are all done in the customer-payment form; add the party name.
                partyName = await CustomerNameAsync(dto.PartyId, ct);
                // The name is looked up first, so an unknown customer throws KeyNotFoundException
                // before the customer service records anything.
                var id = await _customers.RecordPaymentAsync(dto.PartyId, dto.Amount,
                    dto.PaymentMode, dto.Reference, dto.Date, null, dto.Notes,
                    dto.TerminalId, dto.MoneyAccountId, ct);
                // The service returns only the new payment's id, so the receipt number is read
                // back from the saved row. SingleAsync throws if that row is missing.
                voucherNo = await _db.CustomerPayments.AsNoTracking()
                    .Where(p => p.Id == id).Select(p => p.ReceiptNo).SingleAsync(ct);
                break;
            }
            case KindCustomer:
            {
                var r = await RefundToCustomerAsync(dto, mode, ct);
                voucherNo = r.voucherNo; partyName = r.partyName;
                break;
            }
            case KindSupplier when receipt:
            {
                var r = await RefundFromSupplierAsync(dto, mode, ct);
                voucherNo = r.voucherNo; partyName = r.partyName;
                break;
            }
            case KindSupplier:
            {
                // The supplier payment branch mirrors the customer receipt branch: the name check
                // first, then the supplier service, then the receipt number read back by id.
                partyName = await SupplierNameAsync(dto.PartyId, ct);
                var id = await _suppliers.RecordPaymentAsync(dto.PartyId, dto.Amount,
                    dto.PaymentMode, dto.Reference, dto.Date, null, dto.Notes,
                    dto.TerminalId, dto.MoneyAccountId, ct);
                voucherNo = await _db.SupplierPayments.AsNoTracking()
                    .Where(p => p.Id == id).Select(p => p.ReceiptNo).SingleAsync(ct);
                break;
            }
            case KindAccount:
            {
                var r = await PostAccountVoucherAsync(dto, direction, mode, ct);
                voucherNo = r.voucherNo; partyName = r.partyName;
                break;
            }
            default:
                throw new InvalidOperationException($"Unknown party kind '{dto.Kind}'.");
        }

        // The balance is read after the branch has saved, so the result includes this voucher.
        var balance = await GetBalanceAsync(dto.Kind, dto.PartyId, ct);
        return new VoucherResultDto(voucherNo, partyName, dto.Direction, dto.Amount,
            dto.PaymentMode, dto.Date, balance);
    }

    /// <summary>A customer to whom we now owe money: a cash-back payment.</summary>
    private async Task<(string voucherNo, string partyName)> RefundToCustomerAsync(
        VoucherInputDto dto, PaymentMode mode, CancellationToken ct)
    {
        // The name and the period are checked before the transaction opens, so an unknown customer
        // or a closed period throws with nothing written.
        var partyName = await CustomerNameAsync(dto.PartyId, ct);
        await _db.EnsurePeriodOpenAsync(dto.Date, ct);

        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // The refund number is "CRF-", the voucher month as yyMM, and one more than the highest
        // CRF number of that month, padded to four digits. For example, a refund dated March 2025
        // after CRF-2503-0003 gets CRF-2503-0004.
        var number = await PartyPaymentEdits.NextNumberAsync(_db.CustomerPayments.Select(p => p.ReceiptNo),
            "CRF-" + dto.Date.ToString("yyMM") + "-", ct);

        // The refund is stored with a negative amount; ListAsync reads that sign to show the row
        // as a Payment of the positive amount. The money account is kept only for non-cash modes.
        _db.CustomerPayments.Add(new CustomerPayment
        {
            ReceiptNo = number, CustomerId = dto.PartyId, Amount = -dto.Amount,
            PaymentMode = mode, Reference = dto.Reference, PaymentDate = dto.Date,
            Notes = dto.Notes, TerminalId = dto.TerminalId,
            MoneyAccountId = mode != PaymentMode.Cash ? dto.MoneyAccountId : null
        });

        // Cash always passes null for the chosen money account. The third argument is true only
        // for Cheque and MobileWallet.
        var moneyId = (await _db.ResolveMoneyAccountAsync(mode,
            mode != PaymentMode.Cash ? dto.MoneyAccountId : null,
            mode is PaymentMode.Cheque or PaymentMode.MobileWallet, ct)).Id;
        var receivableId = (await _db.GetSystemAccountAsync(ReceivableCode, ct)).Id;
        // Debits Receivable and credits the money account, the reverse of a receipt. A refund of
        // 150 gives Dr Receivable 150 and Cr money 150.
        AddJournal(number, VoucherType.Payment, dto.Date,
            $"Paid to customer - {partyName}", receivableId, moneyId, dto.Amount);

        // One SaveChangesAsync writes the payment row and the journal together. If anything throws
        // before the commit, disposing the uncommitted transaction rolls it back.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return (number, partyName);
    }

    /// <summary>
    /// FirstOrDefaultAsync yields null for an unknown id, and the ?? turns that into
    /// KeyNotFoundException.
    /// </summary>
    private async Task<string> CustomerNameAsync(int id, CancellationToken ct) =>
        await _db.Customers.AsNoTracking().Where(c => c.Id == id)
            .Select(c => c.Name).FirstOrDefaultAsync(ct)
        ?? throw new KeyNotFoundException($"Customer {id} not found.");

    /// <summary>A supplier who now owes us money: a refund received back.</summary>
    private async Task<(string voucherNo, string partyName)> RefundFromSupplierAsync(
        VoucherInputDto dto, PaymentMode mode, CancellationToken ct)
    {
        // Follows the same steps as RefundToCustomerAsync, but uses the "SRF-" series numbered
        // over SupplierPayments and a negative supplier payment row.
        var partyName = await SupplierNameAsync(dto.PartyId, ct);
        await _db.EnsurePeriodOpenAsync(dto.Date, ct);

        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var number = await PartyPaymentEdits.NextNumberAsync(_db.SupplierPayments.Select(p => p.ReceiptNo),
            "SRF-" + dto.Date.ToString("yyMM") + "-", ct);

        _db.SupplierPayments.Add(new SupplierPayment
        {
            ReceiptNo = number, SupplierId = dto.PartyId, Amount = -dto.Amount,
            PaymentMode = mode, Reference = dto.Reference, PaymentDate = dto.Date,
            Notes = dto.Notes, TerminalId = dto.TerminalId,
            MoneyAccountId = mode != PaymentMode.Cash ? dto.MoneyAccountId : null
        });

        var moneyId = (await _db.ResolveMoneyAccountAsync(mode,
            mode != PaymentMode.Cash ? dto.MoneyAccountId : null,
            mode is PaymentMode.Cheque or PaymentMode.MobileWallet, ct)).Id;
        var payableId = (await _db.GetSystemAccountAsync("2000", ct)).Id;
        // Money comes in and Payable is credited. A refund of 200 gives Dr money 200 and Cr
        // Payable 200.
        AddJournal(number, VoucherType.Receipt, dto.Date,
            $"Received from supplier - {partyName}", moneyId, payableId, dto.Amount);

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return (number, partyName);
    }

    private async Task<string> SupplierNameAsync(int id, CancellationToken ct) =>
        await _db.Suppliers.AsNoTracking().Where(s => s.Id == id)
            .Select(s => s.Name).FirstOrDefaultAsync(ct)
        ?? throw new KeyNotFoundException($"Supplier {id} not found.");

    /// <summary>
    /// A voucher against an ordinary account: one that is not a customer or
    /// supplier, such as an expense, a loan or a share capital. It posts one
    /// line against the party and one against the money.
    /// </summary>
    private async Task<(string voucherNo, string partyName)> PostAccountVoucherAsync(
        VoucherInputDto dto, AccountVoucherDirection direction, PaymentMode mode,
        CancellationToken ct)
    {
        // Inactive accounts are loaded too, so they get the "can't be used here" message below
        // instead of "not found".
        var account = await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(
            a => a.Id == dto.PartyId, ct)
            ?? throw new KeyNotFoundException($"Account {dto.PartyId} not found.");

        // This is the same exclusion set that GetPartiesAsync uses, so an id that the party list
        // would not offer is still refused when it is sent directly.
        if (!account.IsActive
            || (await MoneyAndControlAccountIdsAsync(ct)).Contains(account.Id))
            throw new InvalidOperationException(
                $"'{account.Name}' can't be used here. Choose a customer, a supplier or another account.");

        await _db.EnsurePeriodOpenAsync(dto.Date, ct);

        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // The prefix is passed together with the month, so receipt vouchers (RV-) and payment
        // vouchers (PV-) are numbered as separate series within AccountVouchers.
        var receipt = direction == AccountVoucherDirection.Receipt;
        var prefix = receipt ? "RV-" : "PV-";
        var number = await PartyPaymentEdits.NextNumberAsync(_db.AccountVouchers.Select(v => v.VoucherNo),
            prefix + dto.Date.ToString("yyMM") + "-", ct);

        // The amount stays positive here. Unlike the customer and supplier refunds, the direction
        // is held in its own field rather than in the sign.
        _db.AccountVouchers.Add(new AccountVoucher
        {
            VoucherNo = number,
            Direction = direction,
            AccountId = account.Id,
            Amount = dto.Amount,
            PaymentMode = mode,
            MoneyAccountId = mode != PaymentMode.Cash ? dto.MoneyAccountId : null,
            VoucherDate = dto.Date,
            Reference = dto.Reference,
            Notes = dto.Notes,
            TerminalId = dto.TerminalId
        });

        var moneyId = (await _db.ResolveMoneyAccountAsync(mode,
            mode != PaymentMode.Cash ? dto.MoneyAccountId : null,
            mode == PaymentMode.Cheque || mode == PaymentMode.MobileWallet, ct)).Id;
        // A receipt: money in, the party credited. A payment: the other way round.
        if (receipt)
            AddJournal(number, VoucherType.Receipt, dto.Date,
                $"Receipt voucher - {account.Name}", moneyId, account.Id, dto.Amount);
        else
            AddJournal(number, VoucherType.Payment, dto.Date,
                $"Payment voucher - {account.Name}", account.Id, moneyId, dto.Amount);

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        return (number, account.Name);
    }

    /// <summary>
    /// Builds one debit line and one credit line for the same amount, so every entry it adds
    /// balances. The voucher number goes in ReferenceNo, and the number with a "JV-" prefix becomes
    /// the journal's VoucherNo, which FindJournalAsync looks up later. It only adds the entry to
    /// the context; the caller's SaveChangesAsync writes it.
    /// </summary>
    private void AddJournal(string number, VoucherType type, DateTime date,
        string description, int debitAccountId, int creditAccountId, decimal amount)
    {
        _db.JournalEntries.Add(new JournalEntry
        {
            VoucherNo = "JV-" + number,
            VoucherType = type,
            EntryDate = date,
            Description = description,
            ReferenceNo = number,
            Lines = new List<JournalEntryLine>
            {
                new() { AccountId = debitAccountId, DebitAmount = amount, CreditAmount = 0 },
                new() { AccountId = creditAccountId, DebitAmount = 0, CreditAmount = amount }
            }
        });
    }

    // ---- saved vouchers -----------------------------------------------------

    public async Task<IReadOnlyList<SavedVoucherDto>> ListAsync(DateTime date,
        int? terminalId, CancellationToken ct = default)
    {
        // The window runs from midnight up to, but not including, the next midnight. Any time part
        // of the date is dropped, and entries at any time that day match.
        var from = date.Date;
        var to   = from.AddDays(1);

        // A null terminalId takes every terminal. A customer row of zero or more is a receipt, and
        // a negative one is a refund shown as a Payment with the sign dropped: -150 becomes
        // Payment, 150.
        var customers = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.PaymentDate >= from && p.PaymentDate < to
                        && (terminalId == null || p.TerminalId == terminalId))
            .Select(p => new SavedVoucherDto(KindCustomer, p.Id, p.ReceiptNo,
                p.Amount >= 0 ? "Receipt" : "Payment", p.CustomerId, p.Customer.Name,
                p.Amount < 0 ? -p.Amount : p.Amount,
                p.PaymentMode.ToString(), p.MoneyAccountId, p.PaymentDate,
                p.Reference, p.Notes, p.SlipNo))
            .ToListAsync(ct);

        // The sign reads the other way for suppliers: a positive row is a payment to the supplier,
        // and a negative row is a refund received back.
        var suppliers = await _db.SupplierPayments.AsNoTracking()
            .Where(p => p.PaymentDate >= from && p.PaymentDate < to
                        && (terminalId == null || p.TerminalId == terminalId))
            .Select(p => new SavedVoucherDto(KindSupplier, p.Id, p.ReceiptNo,
                p.Amount >= 0 ? "Payment" : "Receipt", p.SupplierId, p.Supplier.Name,
                p.Amount < 0 ? -p.Amount : p.Amount,
                p.PaymentMode.ToString(), p.MoneyAccountId, p.PaymentDate,
                p.Reference, p.Notes, p.SlipNo))
            .ToListAsync(ct);

        // Account vouchers carry their direction directly and have no slip number, so that field
        // is null.
        var accounts = await _db.AccountVouchers.AsNoTracking()
            .Where(v => v.VoucherDate >= from && v.VoucherDate < to
                        && (terminalId == null || v.TerminalId == terminalId))
            .Select(v => new SavedVoucherDto(KindAccount, v.Id, v.VoucherNo,
                v.Direction.ToString(), v.AccountId, v.Account.Name, v.Amount,
                v.PaymentMode.ToString(), v.MoneyAccountId, v.VoucherDate,
                v.Reference, v.Notes, null))
            .ToListAsync(ct);

        // The three kinds are merged newest first; rows with the same date and time are ordered by
        // voucher number, descending.
        return customers.Concat(suppliers).Concat(accounts)
            .OrderByDescending(v => v.Date).ThenByDescending(v => v.VoucherNo).ToList();
    }

    public async Task UpdateAsync(string kind, int id, UpdatePartyPaymentDto dto,
        CancellationToken ct = default)
    {
        // Each payment form re-trues the money and the journal it posted
        // whenever the amount, way or date changes.
        switch (kind)
        {
            case KindCustomer:
                await _customers.UpdatePaymentAsync(id, dto, ct);
                return;
            case KindSupplier:
                await _suppliers.UpdatePaymentAsync(id, dto, ct);
                return;
            case KindAccount:
            {
                // The account is included so that the journal description below can carry its
                // name.
                var v = await _db.AccountVouchers.Include(v => v.Account)
                            .FirstOrDefaultAsync(v => v.Id == id, ct)
                        ?? throw new KeyNotFoundException("Voucher not found.");
                // The payment mode is checked with the same rule that RecordAsync applies.
                if (!Enum.TryParse<PaymentMode>(dto.PaymentMode, out var mode)
                    || mode is PaymentMode.CreditCard or PaymentMode.Deferred)
                    throw new InvalidOperationException(
                        $"'{dto.PaymentMode}' is not a way to receive or pay money here.");
                // The sign is dropped and the amount rounded to two places before the zero check.
                // Decimal Math.Round rounds halves to even, so -12.345 becomes 12.34, and 0.004
                // becomes 0 and is rejected.
                var amount = Math.Round(Math.Abs(dto.Amount), 2);
                if (amount <= 0)
                    throw new InvalidOperationException("The amount must be greater than zero.");

                // Both the saved date's period and the new date's period must be open, because the
                // journal moves from one date to the other.
                await _db.EnsureCanChangeAsync("CashVouchers", v.VoucherDate, ct);
                await _db.EnsurePeriodOpenAsync(v.VoucherDate, ct);
                await _db.EnsurePeriodOpenAsync(dto.PaymentDate, ct);

                await using var tx = await _db.Database.BeginTransactionAsync(ct);

                // Only the amount, mode, money account, date, reference and notes change; the
                // direction and the account stay as saved. A blank reference or blank notes are
                // stored as null, and other values are trimmed.
                v.Amount = amount;
                v.PaymentMode = mode;
                v.MoneyAccountId = mode != PaymentMode.Cash ? dto.MoneyAccountId : null;
                v.VoucherDate = dto.PaymentDate;
                v.Reference = string.IsNullOrWhiteSpace(dto.Reference) ? null : dto.Reference.Trim();
                v.Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim();

                var moneyId = (await _db.ResolveMoneyAccountAsync(mode, v.MoneyAccountId,
                    mode == PaymentMode.Cheque || mode == PaymentMode.MobileWallet,
                    ct)).Id;

                var receipt = v.Direction == AccountVoucherDirection.Receipt;
                // The sides match PostAccountVoucherAsync: a receipt debits money and credits the
                // account, and a payment does the reverse.
                var (debitId, creditId) = receipt ? (moneyId, v.AccountId) : (v.AccountId, moneyId);
                var lines = new List<JournalEntryLine>
                {
                    new() { AccountId = debitId, DebitAmount = amount, CreditAmount = 0 },
                    new() { AccountId = creditId, DebitAmount = 0, CreditAmount = amount }
                };

                // The journal is found by the same "JV-" name that AddJournal gives it.
                var je = await _db.FindJournalAsync("JV-" + v.VoucherNo, ct);
                var description = (receipt ? "Receipt voucher - " : "Payment voucher - ")
                                  + v.Account?.Name;
                // If no journal carries that name, a fresh one is added; otherwise the existing
                // one is rewritten with the new date, description and lines.
                if (je == null)
                    _db.JournalEntries.Add(new JournalEntry
                    {
                        VoucherNo = "JV-" + v.VoucherNo,
                        VoucherType = receipt ? VoucherType.Receipt : VoucherType.Payment,
                        EntryDate = v.VoucherDate,
                        Description = description,
                        ReferenceNo = v.VoucherNo,
                        Lines = lines
                    });
                else
                    _db.RewriteJournal(je, v.VoucherDate, description, lines);

                await _db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
                return;
            }
            default:
                throw new InvalidOperationException($"Unknown party kind '{kind}'.");
        }
    }

    /// <summary>
    /// Customer and supplier payments are removed by their own services.
    /// </summary>
    public async Task DeleteAsync(string kind, int id, CancellationToken ct = default)
    {
        switch (kind)
        {
            case KindCustomer:
                await _customers.DeletePaymentAsync(id, ct);
                return;
            case KindSupplier:
                await _suppliers.DeletePaymentAsync(id, ct);
                return;
            case KindAccount:
            {
                // For an account voucher, only its saved date is checked, since nothing is posted
                // to a new date.
                var v = await _db.AccountVouchers.FirstOrDefaultAsync(v => v.Id == id, ct)
                    ?? throw new KeyNotFoundException("Voucher not found.");
                await _db.EnsureCanChangeAsync("CashVouchers", v.VoucherDate, ct);
                await _db.EnsurePeriodOpenAsync(v.VoucherDate, ct);

                // The voucher row and its journal are removed in one transaction, so neither one
                // stays behind without the other.
                await using var tx = await _db.Database.BeginTransactionAsync(ct);
                _db.AccountVouchers.Remove(v);
                _db.RemoveJournal(await _db.FindJournalAsync("JV-" + v.VoucherNo, ct));
                await _db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
                return;
            }
            default:
                throw new InvalidOperationException($"Unknown party kind '{kind}'.");
        }
    }
}
