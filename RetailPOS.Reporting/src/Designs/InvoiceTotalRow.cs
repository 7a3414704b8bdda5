namespace RetailPOS.Reporting.Designs;

/// <summary>One row of the printed totals stack. Money as printed ("SAR 270.00")
/// plus an optional raw amount, so templates can recompute.</summary>
public sealed record InvoiceTotalRow(string Key, string LabelEn, string LabelAr, string Value, bool IsGrand)
{
    /// <summary>
    /// Null when neither a raw amount nor a printed value that can be parsed was available.
    /// </summary>
    public decimal? Amount { get; init; }
}
