using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>Cash taken out of the till during a shift (safe drop or bank deposit).</summary>
public class ShiftCashMovement : BaseEntity
{
    public int ShiftSessionId { get; set; }
    public ShiftSession? ShiftSession { get; set; }
    public ShiftCashMovementKind Kind { get; set; }
    public decimal Amount { get; set; }
    public int? MoneyAccountId { get; set; }
    public string? SlipNo { get; set; }
    public string? Notes { get; set; }
    public DateTime MovedAt { get; set; }
    public int UserId { get; set; }
}
