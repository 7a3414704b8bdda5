/*
 * Works out how a sale total is split across cash and non-cash payment parts, returning what was
 * paid, the change and whatever is left on account. Resolve first checks every part, then sums
 * cash and non-cash separately and rounds each sum to two places. Non-cash parts may never exceed
 * the total, so change can only come out of cash. Any part of the total the parts do not cover
 * becomes the on-account amount.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Pricing;

public sealed record PaymentPart(PaymentMode Mode, decimal Amount, string? Reference = null, int? MoneyAccountId = null);

public sealed record SplitPaymentResult(
    decimal Paid,
    decimal Change,
    decimal CashKept,
    decimal NonCashKept,
    decimal OnAccount);

public static class SplitPayment
{
    public static SplitPaymentResult Resolve(decimal total, IReadOnlyCollection<PaymentPart> parts, bool allowChange = true)
    {
        if (parts == null || parts.Count == 0) throw new InvalidOperationException("Add at least one payment part.");

        foreach (var part in parts)
        {
            if (part.Mode is PaymentMode.Split or PaymentMode.Credit)
                throw new InvalidOperationException("A payment part cannot be Split or Credit - whatever the parts do not cover stays on the account by itself.");
            if (part.Amount <= 0) throw new InvalidOperationException("Every payment part must be more than zero.");
        }

        // Because every part is above zero, a zero or negative total rejects any non-cash part,
        // and all the cash becomes change.
        total = Math.Max(0, total);

        var cash = Round(parts.Where(p => p.Mode == PaymentMode.Cash).Sum(p => p.Amount));
        var nonCashParts = parts.Where(p => p.Mode != PaymentMode.Cash).ToList();
        var nonCash = Round(nonCashParts.Sum(p => p.Amount));

        var paid = cash + nonCash;

        // Since nonCash never exceeds total, change can never exceed cash, so cashKept below is
        // never negative.
        if (nonCash > total)
            throw new InvalidOperationException($"Card, bank and other non-cash parts ({nonCash:N2}) are more than the total ({total:N2}). Only cash can give change.");

        var change = Math.Max(0, paid - total);
        if (change > 0 && !allowChange)
            throw new InvalidOperationException($"The payment parts ({paid:N2}) are more than the total ({total:N2}).");

        var cashKept = cash - change;
        var nonCashKept = nonCash;
        // Example: total 100, cash 80, card 30 gives paid 110, change 10, cashKept 70, onAccount
        // 0. With a card part of 40 alone, change is 0 and onAccount is 60.
        var onAccount = total - cashKept - nonCashKept;

        return new SplitPaymentResult(paid, change, cashKept, nonCashKept, onAccount);
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
