namespace RetailPOS.Domain.Entities;

public enum FuelTripStatus
{
    Loaded = 0,
    InTransit = 1,
    PartiallyDelivered = 2,
    FullyDelivered = 3,
    Completed = 4,
    Cancelled = 5
}

public enum FuelDeliveryStatus
{
    Draft = 0,
    Confirming = 1,
    Confirmed = 2,
    Reversing = 3,
    Reversed = 4,
    Cancelled = 5
}

/// <summary>
/// PendingApproval is 0, so an unset adjustment awaits approval and is never Posted.
/// </summary>
public enum FuelAdjustmentStatus
{
    PendingApproval = 0,
    Posting = 1,
    Posted = 2,
    Rejected = 3
}

public enum FuelAdjustmentKind
{
    Shortage = 0,
    Excess = 1,
    ReturnToDepot = 2,
    TransferToStorage = 3
}
