using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Shared rules for editing / deleting a customer receipt or supplier payment.
///
/// Each of those documents carries a two-line journal entry keyed to its
/// receipt/payment number (<c>JV-{number}</c>), so both the edit and the
/// delete go through here.
/// </summary>
internal static class PartyPaymentEdits
{
    /// <summary>The two control accounts every party payment posts against.</summary>
    public const string ReceivableCode = "1100";
    public const string PayableCode = "2000";

    /// <summary>
    /// One more than the highest number already used under the stem, so a deleted payment or
    /// voucher does not hand its number on. D4 pads to four digits and widens past 9999.
    /// </summary>
    public static async Task<string> NextNumberAsync(IQueryable<string> used, string stem,
        CancellationToken ct) =>
        stem + ((await used.Where(n => n.StartsWith(stem)).ToListAsync(ct))
            .Select(n => int.TryParse(n[stem.Length..], out var k) ? k : 0)
            .DefaultIfEmpty(0).Max() + 1).ToString("D4");

    /// <summary>
    /// The balanced two-line entry for <paramref name="amount"/> (signed;
    /// together with the side it decides which account is debited).
    /// </summary>
    public static async Task<List<JournalEntryLine>> LinesAsync(
        RetailPosDbContext db, bool customerSide, decimal amount,
        PaymentMode mode, int? moneyAccountId, CancellationToken ct)
    {
        // Cash never passes the chosen account id.
        var money = await db.ResolveMoneyAccountAsync(
            mode, mode != PaymentMode.Cash ? moneyAccountId : null,
            mode is PaymentMode.BankTransfer or PaymentMode.Cheque, ct);
        var party = await db.GetSystemAccountAsync(
            customerSide ? ReceivableCode : PayableCode, ct);
        // Both lines carry the magnitude, so the entry always balances and the sign only picks the
        // sides.
        var mag = Math.Abs(amount);
        // A positive customer amount debits the money account and credits receivable, and a
        // positive supplier amount debits payable and credits money. A negative amount swaps the
        // sides. For example, a customer amount of -50 debits 1100 by 50 and credits money by 50.
        var moneyDebit = customerSide ? amount > 0 : amount < 0;
        return new List<JournalEntryLine>
        {
            new() { AccountId = moneyDebit ? money.Id : party.Id,
                    DebitAmount = mag, CreditAmount = 0m },
            new() { AccountId = moneyDebit ? party.Id : money.Id,
                    DebitAmount = 0m, CreditAmount = mag },
        };
    }

    /// <summary>
    /// Validate an edit's form fields without touching the store.  Returns
    /// the signed amount and parsed mode on success.  A set-off line cannot
    /// be re-paid — it has to be deleted and set off again.
    /// </summary>
    public static (decimal signedAmount, PaymentMode mode) Validate(
        PaymentMode currentMode, decimal currentAmount, UpdatePartyPaymentDto dto)
    {
        if (currentMode == PaymentMode.SetOff)
            throw new InvalidOperationException(
                "A set-off cannot be edited - delete it and set off the right amount again.");

        if (!Enum.TryParse<PaymentMode>(dto.PaymentMode, out var mode) ||
            mode is PaymentMode.Credit or PaymentMode.Split or PaymentMode.SetOff)
            throw new InvalidOperationException("Choose how the money was paid.");

        // Rounding comes before the zero check, so 0.004 rounds to 0 and is rejected.
        var amount = decimal.Round(Math.Abs(dto.Amount), 2);
        if (amount <= 0m)
            throw new InvalidOperationException("The amount must be greater than zero.");

        // The form amount is taken as a magnitude and gets the sign of the stored amount, so an
        // edit cannot flip a refund into a receipt. Stored -30 with form 40 gives -40.
        return (currentAmount < 0 ? -amount : amount, mode);
    }

    /// <summary>
    /// Delete a set-off: the customer payment line, the supplier payment
    /// line and their journal entry, for the document named by
    /// <paramref name="number"/>.
    ///
    /// Nothing is saved here; the caller saves <paramref name="db"/>.
    /// </summary>
    public static async Task DeleteSetOffAsync(RetailPosDbContext db, string number, CancellationToken ct)
    {
        var cr = await db.CustomerPayments
            .FirstOrDefaultAsync(p => p.ReceiptNo == number && p.PaymentMode == PaymentMode.SetOff, ct);
        var sp = await db.SupplierPayments
            .FirstOrDefaultAsync(p => p.ReceiptNo == number && p.PaymentMode == PaymentMode.SetOff, ct);
        // If neither line is found, the checks use today's date.
        var date = cr?.PaymentDate ?? sp?.PaymentDate ?? DateTime.Today;

        // All checks run before anything is removed, so a failing check leaves the context
        // unchanged.
        await db.EnsureCanChangeAsync("CustomerReceipts", date, ct);
        await db.EnsureCanChangeAsync("SupplierPayments", date, ct);
        await db.EnsurePeriodOpenAsync(date, ct);

        if (cr != null) db.CustomerPayments.Remove(cr);
        if (sp != null) db.SupplierPayments.Remove(sp);

        var je = await db.FindJournalAsync($"JV-{number}", ct);
        db.RemoveJournal(je);
    }
}
