using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A structured-field proposal from ai.ocr.adapter, awaiting the attendant's say-so.</summary>
public enum DocumentExtractionStatus
{
    /// <summary>
    /// PendingReview is 0, so an unset extraction stays awaiting the attendant's review.
    /// </summary>
    PendingReview = 0,
    Applied = 1,
    Rejected = 2,
}

public enum DocumentType
{
    ShiftSheet = 0,
    CreditSlip = 1,
    TankReceipt = 2,
    ExpenseVoucher = 3,
}
