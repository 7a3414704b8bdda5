/*
 * Approval statuses Pending, Approved, Rejected and Cancelled, as held by
 * IApprovable.ApprovalStatus.
 */
namespace RetailPOS.Domain.Enums;

public enum ApprovalStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Cancelled = 3,
}
