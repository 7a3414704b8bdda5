using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Saving a bill would cover days already on another bill. Carries what it clashes with so the
/// screen can say exactly which.
/// </summary>
public sealed class BillOverlapException : InvalidOperationException
{
    /// <summary>
    /// The clashing bills, kept so the screen can list them; the message lists only their numbers.
    /// </summary>
    public IReadOnlyList<CustomerBillSummaryDto> Overlaps { get; }

    public BillOverlapException(IReadOnlyList<CustomerBillSummaryDto> overlaps)
        : base($"Already billed for part of this period: {string.Join(", ", overlaps.Select(o => o.BillNo))}.")
    {
        Overlaps = overlaps;
    }
}
