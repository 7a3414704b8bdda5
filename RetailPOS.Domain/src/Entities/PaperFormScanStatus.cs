namespace RetailPOS.Domain.Entities;

/// <summary>Lifecycle of a single scanned paper form. Never renumber — integer is the wire format.</summary>
public enum PaperFormScanStatus
{
    /// <summary>
    /// PendingReview is 0, the default for an unset scan status.
    /// </summary>
    PendingReview = 0,
    Confirmed = 1,
    Rejected = 2,
}
