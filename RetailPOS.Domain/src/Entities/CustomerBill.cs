using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// Customer is 0, the default scope when none is set.
/// </summary>
public enum BillScope
{
    Customer = 0,
    HeadAccount = 1,
    Group = 2,
}

public enum CustomerBillStatus
{
    Issued = 0,
    Cancelled = 1,
}

/// <summary>
/// An issued customer bill (statement of account) for a period, with its figures and the
/// rendered snapshot kept as issued. <see cref="CustomerIds"/> lists every account billed,
/// comma-wrapped (",3,7,") so one id can be matched with Contains.
/// </summary>
public class CustomerBill : BaseEntity
{
    public string BillNo { get; set; } = string.Empty;
    public DateTime BillDate { get; set; }
    public DateTime DueDate { get; set; }
    public DateTime PeriodFrom { get; set; }
    public DateTime PeriodTo { get; set; }
    public BillScope Scope { get; set; }
    public int? CustomerId { get; set; }
    public int? CustomerGroupId { get; set; }
    public string BilledTo { get; set; } = string.Empty;
    public string CustomerIds { get; set; } = string.Empty;
    public int? BillingDesignId { get; set; }
    public string DesignName { get; set; } = string.Empty;
    public decimal OpeningBalance { get; set; }
    public decimal Charges { get; set; }
    public decimal PaidAtSale { get; set; }
    public decimal Receipts { get; set; }
    public decimal Returns { get; set; }
    public decimal ClosingBalance { get; set; }
    public decimal AmountDue { get; set; }
    public int Documents { get; set; }
    public CustomerBillStatus Status { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? CancelReason { get; set; }
    public string? Notes { get; set; }
    public string SnapshotJson { get; set; } = string.Empty;
}
