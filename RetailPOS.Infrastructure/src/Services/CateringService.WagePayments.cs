/*
 * Records a wage payout to one catering staff member and prices catering events. PayWagesAsync
 * does its work inside one database transaction. It selects the staff member's unpaid assignments
 * that have a positive wage on events that aren't cancelled, and totals them. It then saves a wage
 * payment, posts a two-line journal entry for that total and stamps each assignment with the
 * payment id, so a later call no longer selects those rows. PriceAsync hands the event's guest and
 * rate fields, its other charges and the per-head prices of its live extra dishes to
 * CateringPricing.Price.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Catering events: pricing and staff wage payments.
/// </summary>
public partial class CateringService : ICateringService
{
    /// <summary>
    /// Pays a staff member the wages still owed for events that weren't cancelled and posts
    /// the journal entry: the staff wages account is debited, the cash or bank account
    /// (<see cref="DbContextMoneyAccountExtensions.ResolveMoneyAccountAsync"/>) is credited.
    /// </summary>
    public async Task<CateringWagePaymentDto> PayWagesAsync(
        int staffId, IReadOnlyList<int>? assignmentIds, string paymentMode,
        int? moneyAccountId, string? notes, int userId, CancellationToken ct = default)
    {
        // The mode is checked before any database work, so a rejected mode changes nothing.
        if (!VoucherModes.Contains(paymentMode))
            throw new InvalidOperationException("Pay by Cash or Bank.");

        // The staff row is read without tracking because only its name is used, in the error
        // message, the journal description and the returned DTO.
        var staff = await _db.CateringStaff.AsNoTracking().FirstOrDefaultAsync(s => s.Id == staffId, ct)
                 ?? throw new InvalidOperationException("Staff member not found.");
        var now = DateTime.Now;
        await _db.EnsurePeriodOpenAsync(now, ct);

        // Pays everything still owed, or only the given assignments when assignmentIds has any.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            var query = _db.CateringEventStaff
                .Include(a => a.Event)
                .Where(a => a.StaffId == staffId
                         && a.WagePaymentId == null
                         && a.Wage > 0
                         && a.Event.Status != CateringEventStatus.Cancelled);
            // A null or empty list pays every owed row. Given ids that belong to another staff
            // member, are already paid or have no wage are dropped by the filter above rather than
            // rejected.
            if (assignmentIds != null && assignmentIds.Count > 0)
                query = query.Where(a => assignmentIds.Contains(a.Id));
            var rows = await query.ToListAsync(ct);

            var amount = rows.Sum(r => r.Wage);
            // Each selected row has Wage > 0, so a non-empty set always sums above zero; this
            // mainly catches the empty case, for example when every given id is already paid.
            if (rows.Count == 0 || amount <= 0)
                throw new InvalidOperationException($"Nothing is owed to {staff.Name}.");

            // IgnoreQueryFilters makes rows hidden by query filters count too when the next
            // WG-yyMM- number with a four-digit counter is chosen.
            var payment = new CateringWagePayment
            {
                PaymentNo = await NextCodeAsync(
                    _db.CateringWagePayments.IgnoreQueryFilters().Select(p => p.PaymentNo),
                    $"WG-{now:yyMM}-", 4, ct),
                StaffId = staffId,
                Amount = amount,
                PaymentMode = paymentMode,
                PaidAt = now,
                Notes = Opt(notes),
            };
            _db.CateringWagePayments.Add(payment);
            await _db.SaveChangesAsync(ct);                  // assigns the payment id

            var mode = DbContextMoneyAccountExtensions.ParsePaymentMode(paymentMode);
            // A cash payment ignores any moneyAccountId passed in, and the boolean argument is
            // true only for the Bank and Cheque modes.
            var moneyAccount = await _db.ResolveMoneyAccountAsync(
                mode, mode == PaymentMode.Cash ? null : moneyAccountId,
                paymentMode is "Bank" or "Cheque", ct);
            var wagesExpense = await _db.GetSystemAccountAsync(StaffWagesAccountCode, ct);

            // Both lines carry the same amount, so the entry balances. The description lists each
            // event number once: two assignments on one event and one on another give two numbers.
            var journal = new JournalEntry
            {
                VoucherNo = $"JV-{payment.PaymentNo}",
                VoucherType = VoucherType.Journal,
                EntryDate = now,
                ReferenceNo = payment.PaymentNo,
                Description = $"Event wages {staff.Name} ({string.Join(", ", rows.Select(r => r.Event.EventNo).Distinct())})",
                Lines = new List<JournalEntryLine>
                {
                    new() { AccountId = wagesExpense.Id, DebitAmount = amount, CreditAmount = 0m },
                    new() { AccountId = moneyAccount.Id, DebitAmount = 0m, CreditAmount = amount },
                },
            };
            _db.JournalEntries.Add(journal);
            await _db.SaveChangesAsync(ct);

            // Linking waits until both inserts are saved so that payment.Id and journal.Id are
            // known. The rows were loaded tracked, so the next SaveChanges stores their new
            // WagePaymentId.
            payment.JournalEntryId = journal.Id;
            foreach (var row in rows) row.WagePaymentId = payment.Id;
            await _db.SaveChangesAsync(ct);

            await transaction.CommitAsync(ct);
            return new CateringWagePaymentDto(payment.Id, payment.PaymentNo, staffId, staff.Name,
                amount, paymentMode, now, rows.Count, payment.Notes);
        }
        catch (Exception)
        {
            // CancellationToken.None lets the rollback run even after ct has fired. Clearing the
            // tracker drops the unsaved payment, journal and row changes so the context can be
            // used again.
            await transaction.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Prices the event from its guest counts, unit price, extra dishes, other charges and
    /// discount.
    /// </summary>
    private async Task<CateringPricing.Result> PriceAsync(CateringEvent e, CancellationToken ct)
    {
        // Deleted extra dishes are left out, so only live extras add to the per-head price list.
        decimal other = await OtherChargesAsync(e.Id, ct);
        return CateringPricing.Price(new CateringPricing.Input(e.ExpectedGuests, e.ConfirmedGuests, e.ActualGuests,
            e.PricingUnit, e.PersonsPerUnit, e.UnitPrice, e.ExtraGuestRate,
            e.Dishes.Where(d => d.IsExtra && !d.IsDeleted).Select(d => d.PricePerHead).ToList(),
            other, e.DiscountAmount));
    }
}
