namespace RetailPOS.Domain.Pricing;

/// <summary>
/// Works out one sale line's taxable amount, VAT and gross total.
///
/// The line discount comes off first. VAT is then added on top of the discounted
/// amount, or taken out of it when prices already include VAT.
/// </summary>
public static class VatLineCalculator
{
    public static LineAmounts Compute(
        decimal qty,
        decimal unitPrice,
        decimal discountPct,
        decimal taxPct,
        bool pricesIncludeVat)
    {
        var lineValue = qty * unitPrice;
        var discounted = lineValue - lineValue * (discountPct / 100m);

        if (!pricesIncludeVat)
        {
            var taxable = Math.Round(discounted, 2, MidpointRounding.AwayFromZero);
            // The total is rounded from the unrounded amount and the tax is the difference.
            // Example: 10.005 at 10% gives taxable 10.01, total 11.01 and tax 1.00.
            var total = Math.Round(discounted + discounted * (taxPct / 100m), 2, MidpointRounding.AwayFromZero);
            return new LineAmounts(taxable, total - taxable, total);
        }

        var gross = Math.Round(discounted, 2, MidpointRounding.AwayFromZero);
        // A zero rate skips the division and leaves net equal to gross.
        var net = taxPct == 0
            ? gross
            : Math.Round(discounted / (1m + taxPct / 100m), 2, MidpointRounding.AwayFromZero);
        return new LineAmounts(net, gross - net, gross);
    }

    public readonly record struct LineAmounts(
        decimal TaxableAmount,
        decimal TaxAmount,
        decimal LineTotal);
}
