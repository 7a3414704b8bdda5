namespace RetailPOS.Domain.Pricing;

/// <summary>
/// Spreads a sale-level discount back onto tax-invoice lines and re-derives each
/// line's VAT against the amount it now covers.
///
/// A discount may be given on the sale as a whole, but a tax invoice restates
/// every line, so each line has to carry its share of that discount.
/// </summary>
public static class TaxInvoiceAllocator
{
    public readonly record struct SaleLine(
        decimal Qty,
        decimal UnitPrice,
        decimal DiscountPct,
        decimal TaxPct);

        /// <summary>
        /// UnitNet returns zero for a zero quantity instead of dividing by it.
        /// </summary>
        public readonly record struct AllocatedLine(decimal Net, decimal Vat, decimal Gross)
    {
        /// <summary>
        /// The per-item net amount for a row, or zero when the quantity is zero.
        /// </summary>
        public decimal UnitNet(decimal qty) => qty == 0 ? 0 : Net / qty;
    }

    public sealed record Result(IReadOnlyList<AllocatedLine> Lines)
    {
        public decimal TaxableTotal => Lines.Sum(l => l.Net);
        public decimal VatTotal => Lines.Sum(l => l.Vat);
        public decimal TotalWithVat => Lines.Sum(l => l.Gross);
    }

    /// <param name="documentDiscount">
    /// Gross amount off the whole sale. Pass 0 when the discount has already been
    /// carried on the lines themselves.
    /// </param>
    public static Result Allocate(
        IReadOnlyList<SaleLine> lines,
        decimal documentDiscount,
        bool pricesIncludeVat)
    {
        // Each line is worked out by the same line calculation first, so the tax
        // invoice carries the same figures rather than a second round trip through
        // unit prices.
        var baseLines = lines
            .Select(l => VatLineCalculator.Compute(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct, pricesIncludeVat))
            .ToList();

        // With no discount or no lines, the line calculator's figures pass through unchanged.
        if (documentDiscount <= 0 || baseLines.Count == 0)
        {
            return new Result(
            [.. baseLines.Select(b => new AllocatedLine(b.TaxableAmount, b.TaxAmount, b.LineTotal))]);
        }
        var grossTotal = baseLines.Sum(b => b.LineTotal);
        // This guard also keeps the share division below from dividing by zero.
        if (grossTotal <= 0)
        {
            return new Result([.. baseLines.Select(b => new AllocatedLine(b.TaxableAmount, b.TaxAmount, b.LineTotal))]);
        }

        // A discount cannot exceed what was sold, so it is capped at the gross total.
        var discount = Math.Min(documentDiscount, grossTotal);

        // Each line takes the discount in proportion to its gross. Example: a discount of 10 over
        // lines of 60 and 40 gives shares of 6 and 4.
        var shares = baseLines
            .Select(b => Math.Round(discount * b.LineTotal / grossTotal, 2, MidpointRounding.AwayFromZero))
            .ToArray();

        // Rounding can leave the shares a cent or two off the discount. Put the
        // difference on the largest line rather than spraying pennies across every
        // row.
        var largest = Enumerable.Range(0, baseLines.Count).MaxBy(i => baseLines[i].LineTotal);
        // Example: 10 over three equal lines rounds to 3.33 each, which is 9.99. The first of the
        // largest lines takes the extra cent.
        shares[largest] += discount - shares.Sum();

        var allocated = new List<AllocatedLine>(baseLines.Count);
        for (var i = 0; i < baseLines.Count; i++)
        {
            // The line's gross and VAT fall out of the share together: the gross is
            // what the line costs the buyer and the VAT is re-derived from it.
            var gross = baseLines[i].LineTotal - shares[i];
            // lines and baseLines line up by index because Select keeps order.
            var taxPct = lines[i].TaxPct;
            // A zero rate keeps the whole gross as taxable. Tax is the remainder, so net plus VAT
            // always equals gross.
            var taxable = taxPct == 0 ? gross : Math.Round(gross / (1m + (taxPct / 100m)), 2, MidpointRounding.AwayFromZero);
            var tax = gross - taxable;

            allocated.Add(new AllocatedLine(taxable, tax, gross));
        }

        return new Result(allocated);
    }
}
