using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

/// <summary>A sales route; customers on it are visited on <see cref="VisitDays"/>.</summary>
public class Route : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string VisitDays { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// An order taken in the field by an order booker. Approving it bills it as a sales invoice;
/// rejecting it keeps the reason.
/// </summary>
public class BookedOrder : BaseEntity
{
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public int OrderBookerId { get; set; }
    public Employee? OrderBooker { get; set; }
    public DateTime BookedAt { get; set; }
    public BookedOrderStatus Status { get; set; }
    public string? RejectionReason { get; set; }
    public int? SalesInvoiceId { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
    public ICollection<BookedOrderLine> Lines { get; set; } = new List<BookedOrderLine>();
}

public class BookedOrderLine : BaseEntity
{
    public int BookedOrderId { get; set; }
    public BookedOrder? BookedOrder { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int UnitId { get; set; }
    public Unit? Unit { get; set; }
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
}

/// <summary>
/// A sales invoice out for delivery with a driver, tracked from assignment to delivered or
/// failed, with the cash collected at the door and the driver's last known position.
/// </summary>
public class Delivery : BaseEntity
{
    public int SalesInvoiceId { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
    public int DeliveryDriverId { get; set; }
    public Employee? DeliveryDriver { get; set; }
    public DeliveryStatus Status { get; set; }
    public DateTime AssignedAt { get; set; }
    public DateTime? OutForDeliveryAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public decimal AmountDue { get; set; }
    public decimal AmountCollected { get; set; }
    public string? FailureReason { get; set; }
    /// <summary>How the cash at the door was paid, when any was collected.</summary>
    public string? CollectionPaymentMode { get; set; }
    public string? DeliveryNotes { get; set; }
    public double? LastLatitude { get; set; }
    public double? LastLongitude { get; set; }
    public DateTime? LastLocationAt { get; set; }
}

/// <summary>One position reported by the driver's device during a delivery.</summary>
public class DeliveryLocationPing : BaseEntity
{
    public int DeliveryId { get; set; }
    public Delivery? Delivery { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public DateTime RecordedAt { get; set; }
}
