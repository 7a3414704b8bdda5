using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// A pump attendant's cash shortage or excess and what became of it (recovered, written off).
/// <see cref="VoucherNo"/> is the journal voucher that posted it, once posted.
/// </summary>
public class AttendantCashEntry : BaseEntity
{
    public int UserId { get; set; }
    public User? User { get; set; }
    /// <summary>The shift the shortage or excess arose in; null for later recoveries and write-offs.</summary>
    public int? ShiftSessionId { get; set; }
    public AttendantCashEntryKind Kind { get; set; }
    public decimal Amount { get; set; }
    public DateTime EntryDate { get; set; }
    public string? VoucherNo { get; set; }
    public string? Notes { get; set; }
}

/// <summary>What one salesman handed in at the end of a shift, by cash and by card.</summary>
public class ShiftSalesmanCash : BaseEntity
{
    public int ShiftSessionId { get; set; }
    public int UserId { get; set; }
    public decimal CashHandedIn { get; set; }
    public decimal CardHandedIn { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// One line of the station's registers (safety checks, maintenance, assets, attendance, cash
/// pickups, ...), told apart by <see cref="Kind"/>.
/// </summary>
public class StationRegisterEntry : BaseEntity
{
    public string Kind { get; set; } = string.Empty;
    public DateTime EntryDate { get; set; }
    public string Title { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal Quantity { get; set; }
    public string? RefNo { get; set; }
    public string? Status { get; set; }
    public DateTime? DueDate { get; set; }
    public int? UserId { get; set; }
    public int? TankId { get; set; }
    public int? PumpId { get; set; }
    public int? NozzleId { get; set; }
    public Nozzle? Nozzle { get; set; }
    public string? PhotoPath { get; set; }
    public string? VoucherNo { get; set; }
    public string? Notes { get; set; }
}
