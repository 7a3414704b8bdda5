using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>The period overlaps bills already made — the message names them.</summary>
public sealed class BillOverlapException : InvalidOperationException
{
    public IReadOnlyList<CustomerBillSummaryDto> Overlaps { get; }
    /// <summary>
    /// The message lists the bill numbers with commas between them, and Overlaps keeps the full
    /// summaries for callers.
    /// </summary>
    public BillOverlapException(IReadOnlyList<CustomerBillSummaryDto> overlaps)
        : base("Already billed for part of this period: " + string.Join(", ", overlaps.Select(b => b.BillNo)) + ".")
        => Overlaps = overlaps;
}
