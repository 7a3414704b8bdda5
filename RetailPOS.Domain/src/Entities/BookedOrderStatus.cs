namespace RetailPOS.Domain.Entities;

/// <summary>
/// PendingApproval is 0, the default for an unset order status.
/// </summary>
public enum BookedOrderStatus
{
    PendingApproval = 0,
    Approved = 1,
    Rejected = 2,
    // Names the services use: Pending is an order awaiting approval; Booked is an approved
    // order, billed and ready for delivery.
    Pending = PendingApproval,
    Booked = Approved,
}
