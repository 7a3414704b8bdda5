using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Pricing;

/// <summary>
/// Resolves a sale's payment parts into the cash/card/account/change split the
/// ledger and the cash-drawer can work from.
///
/// A sale takes any number of parts rather than being one cash amount plus one
/// card amount - card + bank + cash in a single sale is perfectly ordinary.
/// Anything a part does not cover stays on the account by itself, so there is no
/// "Split to credit" mode to pick.
///
/// One genuine constraint, and the reason the maths is not symmetric: only a cash
/// part can be handed back as change. A card or bank payment has to settle
/// against the thing it was for, so when the non-cash parts already add up to the
/// whole total and someone then hands over a cash part too, that cash has nothing
/// left to cover and becomes change.
/// </summary>
public static class SplitPayment
{
    /// <param name="allowChange">
    /// Whether cash the customer handed over beyond the total may go back to
    /// them as change. When <c>false</c>, parts that add up to more than the
    /// total are rejected.
    /// </param>
    public static SplitPaymentResult Resolve(
        decimal total,
        IReadOnlyCollection<PaymentPart> parts,
        bool allowChange = true)
    {
        // An empty or missing list is rejected before any sums are taken, so a sale cannot resolve
        // with nothing paid.
        if (parts == null || parts.Count == 0)
            throw new InvalidOperationException("Add at least one payment part.");

        // Split and Credit describe where the money goes rather than how it was
        // paid, so they cannot appear as a part.
        foreach (var part in parts)
        {
            if (part.Mode is PaymentMode.Split or PaymentMode.Credit)
                throw new InvalidOperationException(
                    "A payment part cannot be Split or Credit - whatever the parts do not cover stays on the account by itself.");
            if (part.Amount <= 0)
                throw new InvalidOperationException("Every payment part must be more than zero.");
        }

        // A negative total is treated as zero, so every part then counts as change or is rejected.
        total = Math.Max(0m, total);
        // Parts are summed first and rounded once, to two places, away from zero.
        var cashRaw = Round(parts.Where(p => p.Mode == PaymentMode.Cash).Sum(p => p.Amount));
        // Everything that is not cash is some instrument the business keeps as
        // the money. There can be several - card, bank and others in one
        // sale - and they never come back out as change, so the check
        // against the total is over all of them together.
        var nonCashPaid = Round(parts.Where(p => p.Mode != PaymentMode.Cash).Sum(p => p.Amount));
        var tendered = cashRaw + nonCashPaid;

        // Rejecting this keeps change at or below the cash handed over, so CashKept never goes
        // negative.
        if (nonCashPaid > total)
            throw new InvalidOperationException(
                $"Card, bank and other non-cash parts ({nonCashPaid:N2}) are more than the total ({total:N2}). Only cash can give change.");

        var change = Math.Max(0m, tendered - total);

        // Without allowChange the parts must not exceed the total.
        if (change > 0 && !allowChange)
            throw new InvalidOperationException(
                $"The payment parts ({tendered:N2}) are more than the total ({total:N2}).");

        // Example: total 100, card 60, cash 50 gives tendered 110, change 10, cash kept 40.
        var cashKept = cashRaw - change;
        var nonCashKept = nonCashPaid;
        // Never negative: with change the kept parts equal the total exactly, otherwise this is
        // total minus tendered.
        var onAccount = total - cashKept - nonCashKept;

        return new SplitPaymentResult(
            Paid: tendered,
            Change: change,
            CashKept: cashKept,
            NonCashKept: nonCashKept,
            OnAccount: onAccount);
    }

    private static decimal Round(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
