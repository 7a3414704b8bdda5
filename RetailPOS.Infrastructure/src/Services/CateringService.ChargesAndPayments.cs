using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Catering / event accounts: the extra charges on an event and the customer's account on it.
///
/// <para>Money taken here goes through <c>CustomerService.RecordPaymentAsync</c>, so it settles
/// the same invoices the Cash Sales screen settles. A refund is written as a negative customer
/// payment in its own code series, with its own journal entry.</para>
/// </summary>
public partial class CateringService : ICateringService
{
    // ---------------------------------------------------------------- charges

    /// <summary>Other charges on one event, WITHOUT tax.</summary>
    private async Task<decimal> OtherChargesAsync(int eventId, CancellationToken ct)
    {
        // The cast lets an event with no charges sum to null instead of throwing, and the ?? turns
        // that into zero.
        return await _db.CateringEventCharges.AsNoTracking()
            .Where(c => c.EventId == eventId)
            .SumAsync(c => (decimal?)c.Amount, ct) ?? 0;
    }

    /// <summary>Other charges, WITHOUT tax, per event (one query for the set).</summary>
    private async Task<Dictionary<int, decimal>> OtherChargesAsync(
        IReadOnlyCollection<int> eventIds, CancellationToken ct)
    {
        var rows = await _db.CateringEventCharges.AsNoTracking()
            .Where(c => eventIds.Contains(c.EventId))
            .GroupBy(c => c.EventId)
            .Select(g => new { Id = g.Key, Amt = g.Sum(c => c.Amount) })
            .ToListAsync(ct);
        // Events with no charges are left out of the dictionary, so callers read them with
        // GetValueOrDefault to get zero.
        return rows.ToDictionary(r => r.Id, r => r.Amt);
    }

#if LEGACY_DUPLICATE // another data model (gross amounts, sale items); MoneyByEventAsync of CateringService.MoneyByEvent.cs does the job
    /// <summary>
    /// Per event, the billed amount without tax is invoice SubTotal less credit-note SubTotal plus
    /// other charges. Example: invoice 1000, credit note 400 (gross 460, one tax line), charges 150
    /// gives billed 750 and refunded 60. Ids with no matching event are absent from the result.
    /// </summary>
    private async Task<Dictionary<int, EventMoney>> MoneyAsync(
        IReadOnlyCollection<int> eventIds, CancellationToken ct)
    {
        var events = await _db.CateringEvents.AsNoTracking()
            .Where(x => eventIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SalesInvoiceId, x.CancellationInvoiceId, x.CustomerId })
            .ToListAsync(ct);

        var other = await OtherChargesAsync(eventIds, ct);

        var invoiceIds = events.Where(e => e.SalesInvoiceId is not null)
            .Select(e => e.SalesInvoiceId!.Value).ToList();
        var cnIds = events.Where(e => e.CancellationInvoiceId is not null)
            .Select(e => e.CancellationInvoiceId!.Value).ToList();

        // Bill = cash-sale invoice less the credit note a cancellation adds to it.
        var salesMap = invoiceIds.Count == 0 ? new Dictionary<int, (decimal sub, decimal g, decimal d)>()
            : await _db.SalesInvoices.AsNoTracking().Where(i => invoiceIds.Contains(i.Id))
                .Select(i => new { i.Id, i.SubTotal, i.GrossAmount, i.TotalAmount })
                .ToDictionaryAsync(x => x.Id, x => (sub: x.SubTotal, g: x.GrossAmount, d: x.TotalAmount), ct);

        // When no event has a credit note, this skips the database round trip.
        var credited = cnIds.Count == 0 ? new Dictionary<int, (decimal sub, decimal g)>()
            : await _db.SalesInvoices.AsNoTracking().Where(i => cnIds.Contains(i.Id))
                .Select(i => new { i.Id, i.SubTotal, i.GrossAmount })
                .ToDictionaryAsync(x => x.Id, x => (sub: x.SubTotal, g: x.GrossAmount), ct);

        // Credit notes carrying exactly one Tax line: only for these is the
        // GrossAmount-SubTotal difference counted as tax given back.
        var singleTaxCreditNotes = cnIds.Count == 0 ? new HashSet<int>()
            : (await _db.SaleItems.AsNoTracking()
                    .Where(t => t.SalesInvoiceId != null && cnIds.Contains(t.SalesInvoiceId.Value)
                             && t.ItemCode != null && t.ItemCode.StartsWith(SaleItemCharge.TaxCodePrefix))
                    .GroupBy(t => t.SalesInvoiceId!.Value)
                    .Select(g => new { Id = g.Key, N = g.Count() })
                    .ToListAsync(ct))
               .Where(r => r.N == 1)
               .Select(r => r.Id)
               .ToHashSet();

        return events.ToDictionary(e => e.Id, e =>
        {
            // If an event's invoice row is not found, its billed amount stays zero plus its other
            // charges.
            decimal billed = 0, refunded = 0;

            if (e.SalesInvoiceId is not null && salesMap.TryGetValue(e.SalesInvoiceId.Value, out var inv))
                billed = inv.sub;
            if (e.CancellationInvoiceId is not null && credited.TryGetValue(e.CancellationInvoiceId.Value, out var cn))
            {
                billed -= cn.sub;
                if (singleTaxCreditNotes.Contains(e.CancellationInvoiceId!.Value))
                    refunded = cn.g - cn.sub;
            }

            // Rounding happens after the charges are added, so a total is rounded once, not part
            // by part.
            return new EventMoney(Round2(billed + other.GetValueOrDefault(e.Id)), Round2(refunded));
        });
    }
#endif

    // ---------------------------------------------------------------- charges

    public async Task<IReadOnlyList<CateringChargeDto>> GetChargesAsync(int eventId, CancellationToken ct = default) =>
        await _db.CateringEventCharges.AsNoTracking()
            .Where(c => c.EventId == eventId)
            .OrderBy(c => c.Id)
            .Select(c => new CateringChargeDto(c.Id, c.Kind, c.Description, c.Quantity, c.Rate, c.Amount, c.Source ?? ""))
            .ToListAsync(ct);

    /// <summary>
    /// An Id of 0 adds a new charge. Any other Id edits an existing charge, which must belong to
    /// the same event.
    /// </summary>
    public async Task<int> SaveChargeAsync(SaveCateringChargeDto dto, CancellationToken ct = default)
    {
        // Input is checked before the event is loaded. A zero quantity is refused, but a zero rate
        // is allowed.
        if (string.IsNullOrWhiteSpace(dto.Description))
            throw new InvalidOperationException("Describe the charge (e.g. \"Stage decoration\").");
        if (dto.Quantity <= 0)
            throw new InvalidOperationException("The quantity must be greater than zero.");
        if (dto.Rate < 0)
            throw new InvalidOperationException("A price cannot be negative.");

        var evt = await _db.CateringEvents.FirstOrDefaultAsync(x => x.Id == dto.EventId, ct)
            ?? throw new InvalidOperationException("Event not found.");
        // The event's edit check runs before any charge is created or touched.
        EnsureEditable(evt);

        CateringEventCharge charge;
        if (dto.Id == 0)
        {
            charge = new CateringEventCharge { EventId = evt.Id };
            _db.CateringEventCharges.Add(charge);
        }
        else
        {
            // Matching on EventId as well means a charge from another event is reported as not
            // found instead of being moved or edited.
            charge = await _db.CateringEventCharges
                .FirstOrDefaultAsync(c => c.Id == dto.Id && c.EventId == evt.Id, ct)
                ?? throw new InvalidOperationException("Charge not found.");
        }

        // A blank kind is stored as "Other", so the kind is never empty.
        charge.Kind = string.IsNullOrWhiteSpace(dto.Kind) ? "Other" : dto.Kind.Trim();
        charge.Description = dto.Description.Trim();
        charge.Quantity = dto.Quantity;
        charge.Rate = dto.Rate;
        // Rounding away from zero means 2.5 × 0.05 = 0.125 is stored as 0.13, not 0.12.
        charge.Amount = Math.Round(dto.Quantity * dto.Rate, 2, MidpointRounding.AwayFromZero);
        await _db.SaveChangesAsync(ct);
        // The Id is read after SaveChanges, so a new charge returns the key the database assigned.
        return charge.Id;
    }

    public async Task DeleteChargeAsync(int chargeId, CancellationToken ct = default)
    {
        var charge = await _db.CateringEventCharges.FirstOrDefaultAsync(c => c.Id == chargeId, ct)
            ?? throw new InvalidOperationException("Charge not found.");

        // The screen also refuses, but a charge can be deleted directly through the service —
        // so the rule is enforced here as well.
        var evt = await _db.CateringEvents.FirstAsync(x => x.Id == charge.EventId, ct);
        EnsureEditable(evt);

        _db.CateringEventCharges.Remove(charge);
        await _db.SaveChangesAsync(ct);
    }

    // ---------------------------------------------------------------- account

#if LEGACY_DUPLICATE // another version; GetAccountAsync of CateringService.EventAccount.cs fills CateringAccountDto
    public async Task<CateringAccountDto> GetAccountAsync(int eventId, CancellationToken ct = default)
    {
        // The customer is loaded with the event because its name goes into the result.
        var evt = await _db.CateringEvents.AsNoTracking()
            .Include(x => x.Customer)
            .FirstOrDefaultAsync(x => x.Id == eventId, ct)
            ?? throw new InvalidOperationException("Event not found.");

        // Billed = what the issued invoice came to, without the tax added on top.
        var billed = await BillAmountAsync(evt, ct);

        // Newest first. The Id breaks ties between payments with the same timestamp, so the order
        // is stable.
        var payments = await _db.CateringPayments.AsNoTracking()
            .Where(p => p.EventId == eventId)
            .OrderByDescending(p => p.PaidAt).ThenByDescending(p => p.Id)
            .ToListAsync(ct);

        var paid = payments.Where(p => p.Kind != CateringPaymentKind.Refund).Sum(p => p.Amount);
        var refunded = payments.Where(p => p.Kind == CateringPaymentKind.Refund).Sum(p => p.Amount);
        // Refund rows hold positive amounts and add back to the balance. Example: billed 1000,
        // paid 1200, refunded 150 gives -50.
        var balance = Round2(billed - paid + refunded);

        var dtos = payments.Select(p => new CateringPaymentDto(
                p.Id, p.Kind.ToString(), p.Amount, p.PaymentMode, p.ReceiptNo, p.PaidAt, p.Notes))
            .ToList();

        // The note the screen shows about taking payment on this event.
        var note = evt.Status == CateringEventStatus.Cancelled
            ? "The event is cancelled - receipts are not accepted against it."
            : billed <= 0
                ? "There is no billed amount to settle yet."
                : balance <= 0
                    ? "The billed amount has already been received."
                    : $"{balance:N2} outstanding - to take payment, open Cash Sales with this customer and use Customer Receipt.";

        return new CateringAccountDto(evt.Id, evt.EventNo, evt.Customer.Name, evt.SalesInvoiceId,
            billed, paid, refunded, balance, evt.Status, dtos, note);
    }
#endif

    public async Task<CateringPaymentDto> ReceivePaymentAsync(
        ReceiveCateringPaymentDto dto, int userId, CancellationToken ct = default)
    {
        if (dto.Amount <= 0)
            throw new InvalidOperationException("The amount must be greater than zero.");
        if (!ReceiptModes.Contains(dto.PaymentMode))
            throw new InvalidOperationException($"Unknown payment method \"{dto.PaymentMode}\".");

        var evt = await _db.CateringEvents.AsNoTracking().FirstOrDefaultAsync(x => x.Id == dto.EventId, ct)
            ?? throw new InvalidOperationException("Event not found.");
        // A cancelled event that has a cancellation invoice can still take money. Only one without
        // such an invoice is refused.
        if (evt.Status == CateringEventStatus.Cancelled && evt.CancellationInvoiceId is null)
            throw new InvalidOperationException(
                $"Event {evt.EventNo} is cancelled - there is nothing to receive.");

        // Whether any money has been taken yet decides the kind.
        var hasPayments = await _db.CateringPayments.AnyAsync(
            p => p.EventId == evt.Id && p.Kind != CateringPaymentKind.Refund, ct);
        // Any invoice makes the kind Invoice. Otherwise it is Payment if money was already taken,
        // or else Advance. Refunds do not count as money taken.
        var kind = evt.SalesInvoiceId is not null || evt.CancellationInvoiceId is not null
            ? CateringPaymentKind.Invoice
            : hasPayments
                ? CateringPaymentKind.Payment
                : CateringPaymentKind.Advance;

        // The same timestamp is written to the customer payment and the catering row.
        var now = DateTime.Now;

        // Through CustomerService, so the receipt settles exactly the invoices Cash Sales'
        // Customer Receipt screen does. The reference carries the event number, which ties the
        // receipt back to it on the Customer Statement.
        var paymentId = await _customers.RecordPaymentAsync(
            evt.CustomerId, dto.Amount, dto.PaymentMode, evt.EventNo, now, null,
            $"Catering {evt.EventNo} - {kind.ToString().ToLowerInvariant()}" +
            (string.IsNullOrWhiteSpace(dto.Notes) ? "" : $" - {dto.Notes.Trim()}"),
            dto.TerminalId, dto.MoneyAccountId, ct);

        // RecordPaymentAsync commits on its own; if the catering row then fails, the payment has
        // to be backed out or the customer is credited with money no event accounts for.
        try
        {
            // CustomerService assigns the receipt number, so it is read back from the committed
            // payment.
            var receiptNo = await _db.CustomerPayments.AsNoTracking()
                .Where(p => p.Id == paymentId).Select(p => p.ReceiptNo).FirstAsync(ct);

            var row = new CateringPayment
            {
                EventId = evt.Id,
                Kind = kind,
                Amount = dto.Amount,
                PaymentMode = dto.PaymentMode,
                CustomerPaymentId = paymentId,
                ReceiptNo = receiptNo,
                PaidAt = now,
                Notes = Opt(dto.Notes),
            };
            _db.CateringPayments.Add(row);
            await _db.SaveChangesAsync(ct);

            await SettleIfPaidAsync(evt.Id, ct);

            return new CateringPaymentDto(
                row.Id, row.Kind.ToString(), row.Amount, row.PaymentMode, row.ReceiptNo, row.PaidAt, row.Notes);
        }
        catch
        {
            // This drops the unsaved catering row so that no later SaveChanges on this context
            // writes it.
            _db.ChangeTracker.Clear();
            // CancellationToken.None lets the payment still be backed out when the original
            // failure was a cancellation.
            try
            {
                // A catering row already saved for this receipt is removed before the receipt itself.
                var saved = await _db.CateringPayments
                    .Where(p => p.CustomerPaymentId == paymentId).ToListAsync(CancellationToken.None);
                if (saved.Count > 0)
                {
                    _db.CateringPayments.RemoveRange(saved);
                    await _db.SaveChangesAsync(CancellationToken.None);
                }
                await _customers.DeletePaymentAsync(paymentId, CancellationToken.None);
            }
            catch { /* the caller sees the original error; the receipt is left for manual handling */ }
            throw;
        }
    }

    public async Task<CateringPaymentDto> RefundAsync(
        int eventId, decimal amount, string paymentMode, int? moneyAccountId, string reason,
        int userId, int? terminalId = null, CancellationToken ct = default)
    {
        if (amount <= 0)
            throw new InvalidOperationException("The amount must be greater than zero.");
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("Enter the reason for the refund.");
        if (!ReceiptModes.Contains(paymentMode))
            throw new InvalidOperationException($"Unknown payment method \"{paymentMode}\".");

        // The allowed refund is worked out before the transaction starts.
        var account = await GetAccountAsync(eventId, ct);
        // The small tolerance keeps decimal noise from refusing a refund of exactly the allowed
        // amount.
        if (amount > account.CanRefund + 0.0001m)
            throw new InvalidOperationException(
                $"Only {account.CanRefund:N2} can be refunded on this event (paid {account.Paid:N2}, billed {account.Billed:N2}).");

        var evt = await _db.CateringEvents.AsNoTracking()
            .Include(x => x.Customer)
            .FirstAsync(x => x.Id == eventId, ct);

        var now = DateTime.Now;
        // The period check runs before anything is written.
        await _db.EnsurePeriodOpenAsync(now, ct);
        var mode = DbContextMoneyAccountExtensions.ParsePaymentMode(paymentMode);

        // The negative customer payment, its journal entry and the catering row are written in
        // ONE transaction, so a failure part-way leaves none of them behind.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // Own code series so a refund is never mistaken for a receipt.
            var prefix = $"CRF-{now:yyMM}-";
            // Query filters are ignored so that codes on rows the filters hide are still counted
            // when choosing the next code.
            var receiptNo = await NextCodeAsync(_db.CustomerPayments.IgnoreQueryFilters()
                .Select(p => p.ReceiptNo), prefix, 4, ct);

            // On the customer ledger the refund is negative. The catering row below keeps the same
            // amount positive.
            var payment = new CustomerPayment
            {
                ReceiptNo = receiptNo,
                CustomerId = evt.CustomerId,
                Amount = -amount,
                PaymentMode = mode,
                Reference = evt.EventNo,
                PaymentDate = now,
                Notes = $"Catering {evt.EventNo} - refund: {reason.Trim()}",
                TerminalId = terminalId,
                MoneyAccountId = mode == PaymentMode.Cash ? null : moneyAccountId,
            };
            _db.CustomerPayments.Add(payment);
            // Saved inside the transaction so payment.Id exists for the catering row. It is still
            // undone if a later step fails.
            await _db.SaveChangesAsync(ct);

            // Money out of the account actually named: the cash drawer, or the bank/card/cheque
            // account chosen on the screen.
            var money = await _db.ResolveMoneyAccountAsync(
                mode, payment.MoneyAccountId,
                paymentMode is "Bank" or "Cheque", ct);

            // Dr Accounts Receivable, Cr the money account.
            var ar = await _db.GetSystemAccountAsync("1100", ct);
            // The voucher number is derived from the refund's receipt number, which ties the entry
            // to the payment.
            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = $"JV-{receiptNo}",
                VoucherType = VoucherType.Payment,
                EntryDate = now,
                ReferenceNo = receiptNo,
                Description = $"Catering refund {evt.EventNo} - {evt.Customer?.Name}",
                Lines = new List<JournalEntryLine>
                {
                    new JournalEntryLine { AccountId = ar.Id, DebitAmount = amount, CreditAmount = 0 },
                    new JournalEntryLine { AccountId = money.Id, DebitAmount = 0, CreditAmount = amount },
                },
            });

            var row = new CateringPayment
            {
                EventId = evt.Id,
                Kind = CateringPaymentKind.Refund,
                Amount = amount,
                PaymentMode = paymentMode,
                CustomerPaymentId = payment.Id,
                ReceiptNo = receiptNo,
                PaidAt = now,
                Notes = reason.Trim(),
            };
            _db.CateringPayments.Add(row);
            await _db.SaveChangesAsync(ct);
            // Commit happens only after every row is saved.
            await tx.CommitAsync(ct);

            return new CateringPaymentDto(
                row.Id, row.Kind.ToString(), row.Amount, row.PaymentMode, row.ReceiptNo, row.PaidAt, row.Notes);
        }
        catch
        {
            // CancellationToken.None ensures the rollback still runs when the failure was a
            // cancellation. Clearing the tracker drops the rolled-back entities.
            await tx.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// The tax rate the catering module is billed at: the active rate chosen in the settings,
    /// or else the active rate with the highest percentage.
    /// </summary>
    private async Task<TaxRate> BillTaxRateAsync(CancellationToken ct)
    {
        // A rate that has been deactivated since it was chosen falls through to the next rather
        // than billing at one nobody may charge any more.
        var chosen = (await GetSettingsAsync(ct)).TaxRateId is { } id
            ? await _db.TaxRates.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id && t.IsActive, ct)
            : null;
        if (chosen is not null)
            return chosen;

        // If several active rates share the highest percentage, the lowest Id wins, so the choice
        // is repeatable.
        return await _db.TaxRates.AsNoTracking().Where(t => t.IsActive)
                .OrderByDescending(t => t.Rate).ThenBy(t => t.Id).FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException(
                "No tax rate exists - add one under Products > Tax Rates first.");
    }

    /// <summary>
    /// Marks an event settled once its money has all been received, and puts it back to
    /// Confirmed if a refund has since drawn it back below that.
    /// </summary>
    private async Task SettleIfPaidAsync(int eventId, CancellationToken ct)
    {
        var evt = await _db.CateringEvents.FirstAsync(x => x.Id == eventId, ct);
        // An event with no sales invoice keeps its status as it is.
        if (evt.SalesInvoiceId is null)
            return;

        var account = (await MoneyByEventAsync([evt.Id], ct)).GetValueOrDefault(evt.Id);
        // The same tolerance as for refunds, so a rounding difference does not hold an event back
        // from Settled.
        var paidInFull = account.Paid >= account.Billed - 0.0001m;

        if (paidInFull && evt.Status != CateringEventStatus.Settled)
        {
            evt.Status = CateringEventStatus.Settled;
            evt.SettledAt = DateTime.Now;
        }
        else if (!paidInFull && evt.Status == CateringEventStatus.Settled)
        {
            // A refund has put it below the bill: it is no longer settled.
            evt.Status = CateringEventStatus.Confirmed;
            evt.SettledAt = null;
        }
        await _db.SaveChangesAsync(ct);
    }
}
