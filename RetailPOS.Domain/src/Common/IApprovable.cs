/*
 * Contract for entities that carry an approval status, the approving user's id and the approval
 * time.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Common;

public interface IApprovable
{
    ApprovalStatus ApprovalStatus { get; set; }
    int? ApprovedByUserId { get; set; }
    DateTime? ApprovedAt { get; set; }
}
