/*
 * Shortage statuses valued 0 to 3; OnOrder and Supplied are other names for Ordered and Received.
 */
namespace RetailPOS.Domain.Entities;

public enum ShortageStatus
{
    Open = 0,
    Ordered = 1,
    Received = 2,
    Cancelled = 3,
    OnOrder = Ordered,
    Supplied = Received,
}
