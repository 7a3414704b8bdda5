using System.ComponentModel.DataAnnotations.Schema;
using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

public enum FuelTripStatus
{
    Loaded = 0,
    InTransit = 1,
    PartiallyDelivered = 2,
    FullyDelivered = 3,
    Completed = 4,
    Cancelled = 5,
    // Other names the services use for the same states.
    Closed = Completed,
    Delivered = FullyDelivered,
    /// <summary>Trip set up but the tanker not yet dispatched.</summary>
    Planned = 6,
}

public enum FuelDeliveryStatus
{
    Draft = 0,
    Confirming = 1,
    Confirmed = 2,
    Reversing = 3,
    Reversed = 4,
    Cancelled = 5,
    // Other names the services use for the same states.
    Pending = Draft,
    Saving = Confirming,
    Accepted = Confirmed,
    Delivered = Confirmed,
    Invoiced = Confirmed,
    Rejected = Cancelled,
}

/// <summary>
/// PendingApproval is 0, so an unset adjustment awaits approval and is never Posted.
/// </summary>
public enum FuelAdjustmentStatus
{
    PendingApproval = 0,
    Posting = 1,
    Posted = 2,
    Rejected = 3,
    // Other names the services use for the same states.
    Pending = PendingApproval,
    AwaitingApproval = PendingApproval,
    Draft = PendingApproval,
    Decided = Posting,
    Approved = Posted,
    Refused = Rejected,
}

public enum FuelAdjustmentKind
{
    Shortage = 0,
    Excess = 1,
    ReturnToDepot = 2,
    TransferToStorage = 3,
    // Other names the services use for the same kinds: Surplus is the fuel left over that goes
    // back to the depot, CrossTripTransfer the fuel moved out of the trip into storage.
    Loss = Shortage,
    Overage = Excess,
    Back = ReturnToDepot,
    ReturnToSupplier = ReturnToDepot,
    Surplus = ReturnToDepot,
    Transfer = TransferToStorage,
    ReturnToStorage = TransferToStorage,
    CrossTripTransfer = TransferToStorage,
}

/// <summary>
/// One loading of a tanker at a depot and its deliveries to customers until the tanker is
/// empty. The depot's bill is booked as <see cref="PurchaseInvoiceId"/>; <see cref="RequestKey"/>
/// makes a repeated submit return the same trip.
/// </summary>
public class FuelTrip : BaseEntity
{
    public string TripNo { get; set; } = string.Empty;
    public int TankerId { get; set; }
    public Tanker? Tanker { get; set; }
    public int? DriverEmployeeId { get; set; }
    [ForeignKey(nameof(DriverEmployeeId))]
    public Employee? Driver { get; set; }
    public int? AssistantEmployeeId { get; set; }
    [ForeignKey(nameof(AssistantEmployeeId))]
    public Employee? Assistant { get; set; }
    public int SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public int PurchaseInvoiceId { get; set; }
    public PurchaseInvoice? PurchaseInvoice { get; set; }
    public string? SupplierInvoiceNo { get; set; }
    public string? DepotOrderNo { get; set; }
    public DateTime LoadedAt { get; set; }
    public DateTime? DispatchedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public FuelTripStatus Status { get; set; }
    public string? PlannedStations { get; set; }
    public string? Notes { get; set; }
    public string? CancelReason { get; set; }
    public string RequestKey { get; set; } = string.Empty;

    public ICollection<FuelTripLoad> Loads { get; set; } = new List<FuelTripLoad>();
    public ICollection<FuelDelivery> Deliveries { get; set; } = new List<FuelDelivery>();
    public ICollection<FuelTripAdjustment> Adjustments { get; set; } = new List<FuelTripAdjustment>();
}

/// <summary>
/// One depot purchase of a trip; a trip can load at several depots, numbered by
/// <see cref="Sequence"/>.
/// </summary>
public class FuelTripPurchase : BaseEntity
{
    public int FuelTripId { get; set; }
    public FuelTrip? FuelTrip { get; set; }
    public int Sequence { get; set; }
    public int SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public int PurchaseInvoiceId { get; set; }
    public PurchaseInvoice? PurchaseInvoice { get; set; }
    public string? SupplierInvoiceNo { get; set; }
    public string? DepotOrderNo { get; set; }
    public DateTime LoadedAt { get; set; }
    public string RequestKey { get; set; } = string.Empty;
}

/// <summary>A product loaded on a trip, into a compartment when the tanker has them.</summary>
public class FuelTripLoad : BaseEntity
{
    public int FuelTripId { get; set; }
    public FuelTrip? FuelTrip { get; set; }
    public int? FuelTripPurchaseId { get; set; }
    public FuelTripPurchase? FuelTripPurchase { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int? TankerCompartmentId { get; set; }
    public TankerCompartment? TankerCompartment { get; set; }
    public decimal QuantityLiters { get; set; }
    public decimal PurchaseRate { get; set; }
}

/// <summary>
/// Fuel from a trip delivered to a customer; confirming it bills it as a sales invoice,
/// reversing it voids that invoice.
/// </summary>
public class FuelDelivery : BaseEntity
{
    public string DeliveryNo { get; set; } = string.Empty;
    public int FuelTripId { get; set; }
    public FuelTrip? FuelTrip { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public string? CustomerPoNo { get; set; }
    public decimal QuantityLiters { get; set; }
    /// <summary>The tanker meter's figure; above the received quantity the gap is a shortage.</summary>
    public decimal? MeterQuantityLiters { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountAmount { get; set; }

    /// <summary>
    /// The delivery's value: quantity times rate, less the discount. It always follows those
    /// three; it is stored only so reports can sum it in the database.
    /// </summary>
    public decimal LineTotal
    {
        get => QuantityLiters * Rate - DiscountAmount;
        private set { }
    }

    public string PaymentMode { get; set; } = string.Empty;
    public decimal AmountReceived { get; set; }
    public string? PaymentReference { get; set; }
    public int? MoneyAccountId { get; set; }
    public string? ReceivedByName { get; set; }
    public string? Notes { get; set; }
    public DateTime DeliveredAt { get; set; }
    public FuelDeliveryStatus Status { get; set; }
    public string RequestKey { get; set; } = string.Empty;
    public int? SalesInvoiceId { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    public int? ConfirmedByUserId { get; set; }
    public string? ReversalReason { get; set; }
    public DateTime? ReversedAt { get; set; }
    public int? ReversedByUserId { get; set; }
}

/// <summary>
/// A shortage, excess or return of fuel on a trip. Within tolerance it posts at once; beyond
/// it waits for approval. The posted document is linked by its id.
/// </summary>
public class FuelTripAdjustment : BaseEntity
{
    public string AdjustmentNo { get; set; } = string.Empty;
    public int FuelTripId { get; set; }
    public FuelTrip? FuelTrip { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    /// <summary>The delivery whose meter gap raised it, for shortages found at delivery.</summary>
    public int? FuelDeliveryId { get; set; }
    public FuelAdjustmentKind Kind { get; set; }
    public FuelAdjustmentStatus Status { get; set; }
    public decimal QuantityLiters { get; set; }
    public decimal? ExpectedLiters { get; set; }
    public decimal? MeasuredLiters { get; set; }
    public bool WithinTolerance { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public int? ToWarehouseId { get; set; }
    public string RequestKey { get; set; } = string.Empty;
    public int? RequestedByUserId { get; set; }
    public int? DecidedByUserId { get; set; }
    public DateTime? DecidedAt { get; set; }
    public string? DecisionNote { get; set; }
    public int? PurchaseReturnId { get; set; }
    public int? StockTransferId { get; set; }
    public int? StockAdjustmentId { get; set; }
    public int? JournalEntryId { get; set; }
}
