using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Two small money chores: settling card (bank-POS) sales, and tracking cheques through their
/// life.
///
/// ── Card sales ──
/// A card sale is recorded at the register against a bank account, so the takings are already
/// in the bank and are never added again on settlement. What the bank eventually credits is
/// usually less, net of its turnover fee. Settling card takings is therefore:
///   1. remember which takings it paid, so they aren't settled a second time,
///   2. say which bank took them,
///   3. if the amount credited is short of the takings, book the shortfall to Bank Charges
///      (5393) against that bank.
///
/// ── Cheques ──
/// A cheque received or issued is money that hasn't moved yet: it is tracked as pending,
/// deposited or cleared on a later date, and — if it bounces — reversed with an opposite
/// voucher.
/// </summary>
public class CardChequeService : ICardChequeService
{
    // Bank turnover charges expense account.
    public const string ChargesAccountCode = "5393";

    private readonly RetailPosDbContext _db;
    private readonly ICashVoucherService _vouchers;

    public CardChequeService(RetailPosDbContext db, ICashVoucherService vouchers)
    {
        _db = db;
        _vouchers = vouchers;
    }

    // ── Card sales ────────────────────────────────────────────────────────

    /// <summary>
    /// The card takings not yet settled, over the given date window. Two kinds of taking, told
    /// apart by their key: a "Card" line inside a split payment ("P:{id}") and a whole
    /// single-mode card invoice ("I:{id}").
    /// </summary>
    public async Task<IReadOnlyList<CardTakingDto>> GetUnsettledCardTakingsAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Exclusive upper bound at midnight after the last day, so the whole of "to" is included
        // whatever its time.
        var end = to.Date.AddDays(1);

        // Takings already on a settlement are left out: split-payment parts by their payment
        // id, single-mode invoices by their invoice id.
        var settledParts = _db.CardSettlementLines
            .Where(l => l.SalesInvoicePaymentId != null)
            .Select(l => l.SalesInvoicePaymentId!.Value);

        var settledInvoices = _db.CardSettlementLines
            .Where(l => l.SalesInvoiceId != null)
            .Select(l => l.SalesInvoiceId!.Value);

        // Read-only projections: nothing here is tracked or written back.
        var rows = await _db.SalesInvoicePayments.AsNoTracking()
            .Where(p => p.Mode == PaymentMode.Card
                     && p.SalesInvoice.Status == SalesInvoiceStatus.Completed
                     && p.SalesInvoice.InvoiceDate >= from.Date && p.SalesInvoice.InvoiceDate < end
                     && !settledParts.Contains(p.Id))
            .Select(p => new
            {
                p.Id,
                InvoiceDate = p.SalesInvoice.InvoiceDate,
                InvoiceNo = p.SalesInvoice.InvoiceNo,
                p.Amount,
                MoneyAccountId = p.MoneyAccountId,
                Reference = p.Reference
            })
            .ToListAsync(ct);

        // An invoice with any payment lines is covered by the split query above. Only invoices
        // with none are read here, so no taking is listed twice.
        var soloRows = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.PaymentMode == PaymentMode.Card
                     && i.Status == SalesInvoiceStatus.Completed
                     && i.InvoiceDate >= from.Date && i.InvoiceDate < end
                     && !i.Payments.Any()
                     && !settledInvoices.Contains(i.Id))
            .Select(i => new
            {
                i.Id,
                InvoiceDate = i.InvoiceDate,
                InvoiceNo = i.InvoiceNo,
                Amount = i.AmountPaid - i.ChangeGiven,
                MoneyAccountId = i.MoneyAccountId
            })
            .ToListAsync(ct);

        // One account lookup per distinct account, not per row: a day's takings can run into
        // the hundreds and most of them rang up to the same bank.
        var accounts = new Dictionary<int, Account>();

        var result = new List<CardTakingDto>();

        foreach (var p in rows)
        {
            // Takings with no account id share the key -1, so they are resolved once between them.
            if (!accounts.TryGetValue(p.MoneyAccountId ?? -1, out var acc))
                accounts[p.MoneyAccountId ?? -1] = acc = await _db.ResolveMoneyAccountAsync(
                    PaymentMode.Card, p.MoneyAccountId, true, ct);

            result.Add(new CardTakingDto("P:" + p.Id, p.InvoiceDate, p.InvoiceNo,
                PaymentMode.Card.ToString(), p.Amount, acc.Id, acc.Name, p.Reference));
        }

        // A card invoice whose change used up everything paid leaves nothing to settle, so it is
        // not listed.
        foreach (var p in soloRows.Where(i => i.Amount > 0))
        {
            if (!accounts.TryGetValue(p.MoneyAccountId ?? -1, out var acc))
                accounts[p.MoneyAccountId ?? -1] = acc = await _db.ResolveMoneyAccountAsync(
                    PaymentMode.Card, p.MoneyAccountId, true, ct);

            result.Add(new CardTakingDto("I:" + p.Id, p.InvoiceDate, p.InvoiceNo,
                PaymentMode.Card.ToString(), p.Amount, acc.Id, acc.Name, null));
        }

        return result.OrderBy(r => r.Date).ToList();
    }

    /// <summary>
    /// Settle the card takings the bank has credited. The settlement records which takings it
    /// covers; the difference between the takings and what the bank credited is the turnover
    /// charge, booked on its own journal — debit Bank Charges, credit the bank.
    /// </summary>
    public async Task<CardSettlementDto> SettleCardTakingsAsync(
        SettleCardsDto dto, CancellationToken ct = default)
    {
        if (dto.Keys.Count == 0) throw new InvalidOperationException("Tick the card takings the bank paid out.");
        if (dto.Credited < 0) throw new InvalidOperationException("The amount the bank credited can't be negative.");

        // Refused before anything is read or written if the settlement date falls in a closed
        // period.
        await _db.EnsurePeriodOpenAsync(dto.SettledOn, ct);

        // Fresh look at what's still unsettled, over the whole span of takings rather than the
        // picker's window. Anything the scans don't recognise — settled since this page was
        // opened, or never a card sale — is a refusal, not a silent skip: a settlement must
        // account for exactly what the staff ticked.
        var unsettled = await GetUnsettledCardTakingsAsync(
            DateTime.MinValue.AddDays(1), DateTime.Today.AddYears(1), ct);

        // Matched on the string key, so a taking is chosen only if its key and kind still appear
        // among the unsettled.
        var chosen = unsettled.Where(t => dto.Keys.Contains(t.Key)).ToList();
        // Compared with the distinct count so a key ticked twice isn't refused. It can't make a
        // second line either, since chosen is drawn from the unsettled list, where each key
        // appears once.
        if (chosen.Count != dto.Keys.Distinct().Count())
            throw new InvalidOperationException("Some of these card takings are already settled or no longer exist - refresh the list.");

        // A settlement carries one bank account, and its journal credits a single bank.
        if (chosen.Select(t => t.AccountId).Distinct().Count() > 1)
            throw new InvalidOperationException("Settle one bank account at a time - these takings went to different accounts.");

        var gross = chosen.Sum(t => t.Amount);
        // For example, takings of 10,000 credited as 9,800 give a fee of 200.
        var fee = gross - dto.Credited;

        // The fee can't be negative: crediting more than the takings is refused, not booked.
        if (fee < 0)
            throw new InvalidOperationException($"The bank credited more ({dto.Credited:N2}) than the card takings ({gross:N2}). Check the takings ticked.");

        // Never empty here: there is at least one key, and every distinct key matched a taking.
        var accountId = chosen[0].AccountId;

        // The settlement, its lines and its journal commit together or not at all.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        var settlement = new CardSettlement
        {
            MoneyAccountId = accountId,
            SettledOn = dto.SettledOn,
            Gross = gross,
            Credited = dto.Credited,
            Fee = fee,
            Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim(),
            Lines = chosen.Select(t => new CardSettlementLine
            {
                // Exactly one of these two ids is set, depending on the kind of taking.
                SalesInvoicePaymentId = t.Key.StartsWith("P:") ? int.Parse(t.Key[2..]) : null,
                SalesInvoiceId = t.Key.StartsWith("I:") ? int.Parse(t.Key[2..]) : null,
                Amount = t.Amount
            }).ToList()
        };
        _db.CardSettlements.Add(settlement);
        // This first save generates the settlement id that the voucher number is built from. The
        // save below writes that number back, together with the journal.
        await _db.SaveChangesAsync(ct);

        // The settlement id baked into the voucher number, so the delete can find its journal
        // by number.
        settlement.VoucherNo = $"JV-CARD-{settlement.Id:D6}";

        // With no fee nothing is journalled. The delete checks Fee > 0 the same way before looking
        // for a journal.
        if (fee > 0)
        {
            // The charges journal: debit Bank Charges, credit the bank.
            var charges = await _db.GetSystemAccountAsync(ChargesAccountCode, ct);

            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = settlement.VoucherNo,
                VoucherType = VoucherType.Journal,
                EntryDate = dto.SettledOn,
                Description = $"Card payout: {chosen.Count} taking(s) {gross:N2}, bank credited {dto.Credited:N2}, fee {fee:N2}",
                Lines = new List<JournalEntryLine>
                {
                    new() { AccountId = charges.Id, DebitAmount = fee },
                    new() { AccountId = accountId, CreditAmount = fee }
                }
            });
        }

        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        // Every chosen taking shares one account, so the first gives the bank's name.
        var bank = chosen[0].AccountName;
        return new CardSettlementDto(settlement.Id, settlement.SettledOn, bank,
            chosen.Count, gross, dto.Credited, fee, settlement.VoucherNo, settlement.Notes);
    }

    public async Task<IReadOnlyList<CardSettlementDto>> GetCardSettlementsAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        var end = to.Date.AddDays(1);

        var rows = await _db.CardSettlements.AsNoTracking()
            .Include(s => s.Lines)
            .Where(s => s.SettledOn >= from.Date && s.SettledOn < end)
            .OrderByDescending(s => s.SettledOn)
            .ToListAsync(ct);

        var ids = rows.Select(r => r.MoneyAccountId).Distinct().ToList();
        // Names are fetched once for all settlements. An account that isn't found shows an empty
        // name.
        var names = await _db.Accounts.AsNoTracking().Where(a => ids.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.Name, ct);

        return rows.Select(s => new CardSettlementDto(s.Id, s.SettledOn, names.GetValueOrDefault(s.MoneyAccountId, ""),
            s.Lines.Count, s.Gross, s.Credited, s.Fee, s.VoucherNo, s.Notes)).ToList();
    }

    /// <summary>
    /// Take a settlement back: its bank-charges journal is removed, and the record itself goes
    /// with its lines. The takings then show as unsettled again.
    /// </summary>
    public async Task DeleteCardSettlementAsync(int id, CancellationToken ct = default)
    {
        var settlement = await _db.CardSettlements.Include(s => s.Lines)
            .FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw new KeyNotFoundException($"Card settlement {id} not found.");

        // The period is checked against the settlement's own date, the date its journal was booked
        // on.
        await _db.EnsurePeriodOpenAsync(settlement.SettledOn, ct);

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        // A journal exists only when a fee was booked, and it is found by the number stored at
        // settlement.
        if (settlement.Fee > 0)
        {
            var journal = await _db.FindJournalAsync(settlement.VoucherNo, ct);
            _db.RemoveJournal(journal);
        }

        // Lines are removed along with the settlement, which frees their takings to be settled
        // again.
        _db.CardSettlementLines.RemoveRange(settlement.Lines);
        _db.CardSettlements.Remove(settlement);

        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
    }

    // ── Cheques ───────────────────────────────────────────────────────────

    /// <summary>
    /// Make sure every cheque that exists as a customer or supplier payment has a tracking row
    /// before anything reads the list. Called at the top of GetChequesAsync, so a cheque
    /// taken before it was ever tracked is picked up without anyone having to fix it.
    ///
    /// The payment's reference is taken as the cheque number, and its payment date as the
    /// due date; both can be edited afterwards.
    /// </summary>
    private async Task SyncChequesAsync(CancellationToken ct)
    {
        // Composed into the queries below as subqueries, never run on their own.
        var known = _db.ChequeRecords.Where(c => c.CustomerPaymentId != null)
            .Select(c => c.CustomerPaymentId!.Value);
        var knownOut = _db.ChequeRecords.Where(c => c.SupplierPaymentId != null)
            .Select(c => c.SupplierPaymentId!.Value);

        var ins = await _db.CustomerPayments.AsNoTracking()
            .Include(p => p.Customer)
            .Where(p => p.PaymentMode == PaymentMode.Cheque && p.Amount > 0
                     && !known.Contains(p.Id))
            .ToListAsync(ct);

        var outs = await _db.SupplierPayments.AsNoTracking()
            .Include(p => p.Supplier)
            .Where(p => p.PaymentMode == PaymentMode.Cheque && p.Amount > 0
                     && !knownOut.Contains(p.Id))
            .ToListAsync(ct);

        // Nothing new to track, so no save.
        if (ins.Count == 0 && outs.Count == 0) return;

        // A payment without a loaded customer gets an empty party name rather than null.
        foreach (var p in ins)
            _db.ChequeRecords.Add(new ChequeRecord
            {
                Direction = "In", CustomerPaymentId = p.Id,
                PartyId = p.CustomerId, PartyName = p.Customer?.Name ?? "",
                ChequeNo = p.Reference, DueDate = p.PaymentDate.Date,
                Amount = p.Amount, MoneyAccountId = p.MoneyAccountId,
                Status = ChequeStatus.Pending
            });
        foreach (var p in outs)
            _db.ChequeRecords.Add(new ChequeRecord
            {
                Direction = "Out", SupplierPaymentId = p.Id,
                PartyId = p.SupplierId, PartyName = p.Supplier?.Name ?? "",
                ChequeNo = p.Reference, DueDate = p.PaymentDate.Date,
                Amount = p.Amount, MoneyAccountId = p.MoneyAccountId,
                Status = ChequeStatus.Pending
            });

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>All tracked cheques — those due in the window plus every pending or deposited one outside it; open cheques first, then by due date.</summary>
    public async Task<IReadOnlyList<ChequeDto>> GetChequesAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Reading the list can write: untracked cheque payments get their rows first.
        await SyncChequesAsync(ct);

        var end = to.Date.AddDays(1);

        // Open cheques are always listed whatever their due date. Ordering by the bool puts false,
        // the open ones, before cleared or bounced.
        var rows = await _db.ChequeRecords.AsNoTracking()
            .Where(c => (c.DueDate >= from.Date && c.DueDate < end)
                     || c.Status == ChequeStatus.Pending || c.Status == ChequeStatus.Deposited)
            .OrderBy(c => c.Status == ChequeStatus.Cleared || c.Status == ChequeStatus.Bounced)
            .ThenBy(c => c.DueDate)
            .ToListAsync(ct);

        // The date and number of the receipt/payment the cheque came with.
        var cIds = rows.Where(r => r.CustomerPaymentId != null).Select(r => r.CustomerPaymentId!.Value).ToList();
        // Ignores the context's query filters, so a payment they would hide still supplies its
        // date and number.
        var cPay = await _db.CustomerPayments.AsNoTracking().IgnoreQueryFilters()
            .Where(p => cIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => (p.PaymentDate, p.ReceiptNo), ct);
        var sIds = rows.Where(r => r.SupplierPaymentId != null).Select(r => r.SupplierPaymentId!.Value).ToList();
        var sPay = await _db.SupplierPayments.AsNoTracking().IgnoreQueryFilters()
            .Where(p => sIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => (p.PaymentDate, p.ReceiptNo), ct);

        // A cheque whose payment isn't found gets the default date and an empty number.
        return rows.Select(c =>
        {
            (DateTime date, string? no) pay =
                c.CustomerPaymentId != null ? cPay.GetValueOrDefault(c.CustomerPaymentId.Value)
               : c.SupplierPaymentId != null ? sPay.GetValueOrDefault(c.SupplierPaymentId.Value)
               : default;

            return new ChequeDto(c.Id, c.Direction, c.PartyName, c.ChequeNo, c.BankName,
                c.DueDate, c.Amount, c.Status.ToString(), c.StatusDate, c.Notes, c.BounceVoucherNo,
                pay.date, pay.no ?? "");
        }).ToList();
    }

    public async Task UpdateChequeAsync(UpdateChequeDto dto, CancellationToken ct = default)
    {
        var c = await _db.ChequeRecords.FirstOrDefaultAsync(x => x.Id == dto.Id, ct)
            ?? throw new KeyNotFoundException($"Cheque {dto.Id} not found.");

        // Blank input is stored as null, not as an empty or whitespace string.
        c.ChequeNo = string.IsNullOrWhiteSpace(dto.ChequeNo) ? null : dto.ChequeNo.Trim();
        c.BankName = string.IsNullOrWhiteSpace(dto.BankName) ? null : dto.BankName.Trim();
        c.DueDate = dto.DueDate.Date;
        c.Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim();

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Move a cheque through its life. Setting it back to pending clears the status date;
    /// marking it deposited or cleared records the status and its date; marking it bounced
    /// records an opposite voucher through the voucher service, so the money and the party
    /// balance are reversed together. A bounced cheque can't be changed again.
    /// </summary>
    public async Task SetChequeStatusAsync(int id, string status, DateTime date,
        CancellationToken ct = default)
    {
        // The parse is case-sensitive, so the status must match an enum name exactly.
        if (!Enum.TryParse<ChequeStatus>(status, out var next))
            throw new InvalidOperationException("Choose Deposited, Cleared or Bounced.");

        var c = await _db.ChequeRecords.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new KeyNotFoundException($"Cheque {id} not found.");

        // Bounced is final: every later status change is refused, including going back to pending.
        if (c.Status == ChequeStatus.Bounced)
            throw new InvalidOperationException("This cheque already bounced and its payment was reversed. Delete that reversal on the Receipts / Payments screen if it was a mistake.");

        // Checked before the cleared rule, so a cleared cheque can still be set back to pending.
        if (next == ChequeStatus.Pending)
        {
            c.Status = ChequeStatus.Pending;
            c.StatusDate = null;
            await _db.SaveChangesAsync(ct);
            return;
        }

        // A cleared cheque can still bounce, but can't be marked deposited or cleared again.
        if (c.Status == ChequeStatus.Cleared && next != ChequeStatus.Bounced)
            throw new InvalidOperationException("This cheque is already cleared.");

        // A bounced cheque is reversed by the opposite voucher: a payment back to the customer
        // for one received, a receipt from the supplier for one issued.
        if (next == ChequeStatus.Bounced)
        {
            var result = await _vouchers.RecordAsync(new VoucherInputDto(
                Direction: c.Direction == "In" ? "Payment" : "Receipt",
                Kind: c.Direction == "In" ? "Customer" : "Supplier",
                PartyId: c.PartyId,
                Amount: c.Amount,
                PaymentMode: "Cheque",
                MoneyAccountId: c.MoneyAccountId,
                Date: date,
                Reference: c.ChequeNo,
                Notes: $"Bounced cheque {c.ChequeNo}".Trim(),
                TerminalId: null), ct);

            // Kept so the reversing voucher can be traced from the cheque.
            c.BounceVoucherNo = result.VoucherNo;
        }

        c.Status = next;
        // Deposited, cleared and bounced all record the date given.
        c.StatusDate = date;
        await _db.SaveChangesAsync(ct);
    }
}
