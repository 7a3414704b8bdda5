using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A mid-shift handover of the till from one attendant to another.</summary>
public class ShiftHandover : BaseEntity
{
    public int ShiftSessionId { get; set; }
    public ShiftSession? ShiftSession { get; set; }
    public DateTime HandedAt { get; set; }
    public int FromUserId { get; set; }
    public int ToUserId { get; set; }
    public decimal CashHandedOver { get; set; }
    public string? MetersText { get; set; }
    public string? Notes { get; set; }
}
