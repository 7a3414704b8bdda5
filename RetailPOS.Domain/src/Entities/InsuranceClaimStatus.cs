/*
 * Insurance claim statuses from None (0) to WrittenOff (5); Denied shares Rejected's value 4, so
 * the two compare equal.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public enum InsuranceClaimStatus
{
    None = 0,
    Pending = 1,
    Submitted = 2,
    Paid = 3,
    Rejected = 4,
    /// <summary>Closed without payment.</summary>
    WrittenOff = 5,
    Denied = Rejected,
}
