using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public enum CateringEventStatus
{
    Inquiry = 0,
    Quoted = 1,
    Confirmed = 2,
    InPreparation = 3,
    Completed = 4,
    Settled = 5,
    /// <summary>
    /// Cancelled is 9, not 6, so 6 to 8 are unused between Settled and it.
    /// </summary>
    Cancelled = 9,

    // Other names the services use for the same stages; each keeps the value of its stage, so
    // the order comparisons and the status text stay as above.
    New = Inquiry,
    Draft = Inquiry,
    Quote = Quoted,
    Prep = InPreparation,
    Loaded = InPreparation,
    Dispatched = InPreparation,
    InProgress = InPreparation,
    Done = Completed,
    Invoiced = Settled,
    Booked = Confirmed,
}

public enum CateringSlot
{
    Breakfast = 0,
    Lunch = 1,
    HiTea = 2,
    Dinner = 3,
    Custom = 4,
    Night = Dinner,
}

public enum CateringPricingUnit
{
    PerHead = 0,
    PerThaal = 1,
    PerDeg = 2,
    Fixed = 3,
    PerPerson = PerHead,
    PerGuest = PerHead,
    StationFee = Fixed,
}

public enum CateringPaymentKind
{
    Advance = 0,
    Instalment = 1,
    Balance = 2,
    Refund = 3,
    Payment = Instalment,
    Invoice = Balance,
    DepositRefund = Refund,
}

/// <summary>A hall or outside place where functions are held.</summary>
public class CateringVenue : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    /// <summary>The caterer's own hall, where two bookings on one day can clash.</summary>
    public bool IsOwnHall { get; set; }
    public int Capacity { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A dish on the menu, with its recipe for <see cref="RecipeForGuests"/> guests.</summary>
public class CateringDish : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? NameLocal { get; set; }
    public string Category { get; set; } = string.Empty;
    public int RecipeForGuests { get; set; }
    /// <summary>What the dish adds per head when it is ordered as an extra.</summary>
    public decimal ExtraPricePerHead { get; set; }
    public bool IsLiveStation { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;

    public ICollection<CateringDishIngredient> Ingredients { get; set; } = new List<CateringDishIngredient>();
}

/// <summary>One stock item of a dish's recipe.</summary>
public class CateringDishIngredient : BaseEntity
{
    public int DishId { get; set; }
    public CateringDish? Dish { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal Quantity { get; set; }
    public string? Notes { get; set; }
}

/// <summary>A set menu sold per head, per thaal, per deg or at a fixed price.</summary>
public class CateringPackage : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? NameLocal { get; set; }
    public string? Description { get; set; }
    public CateringPricingUnit PricingUnit { get; set; }
    /// <summary>How many guests one pricing unit serves.</summary>
    public int PersonsPerUnit { get; set; } = 1;
    public decimal Price { get; set; }
    public int MinGuests { get; set; }
    public bool IsActive { get; set; } = true;

    public ICollection<CateringPackageDish> Dishes { get; set; } = new List<CateringPackageDish>();
}

public class CateringPackageDish : BaseEntity
{
    public int PackageId { get; set; }
    public CateringPackage? Package { get; set; }
    public int DishId { get; set; }
    public CateringDish? Dish { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>
/// A booked function: client, date and slot, venue, guest counts and the menu price. It is billed
/// through a sales invoice.
/// </summary>
public class CateringEvent : BaseEntity
{
    public string EventNo { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public string Title { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public DateTime EventDate { get; set; }
    /// <summary>Last day of a function that runs over several days; null for one day.</summary>
    public DateTime? ToDate { get; set; }
    public CateringSlot Slot { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int? VenueId { get; set; }
    public CateringVenue? Venue { get; set; }
    public string? VenueAddress { get; set; }
    public string? ContactPerson { get; set; }
    public string? ContactPhone { get; set; }

    public int ExpectedGuests { get; set; }
    public int? ConfirmedGuests { get; set; }
    public int? ActualGuests { get; set; }

    public int? PackageId { get; set; }
    public CateringPackage? Package { get; set; }
    public CateringPricingUnit PricingUnit { get; set; }
    public int PersonsPerUnit { get; set; } = 1;
    public decimal UnitPrice { get; set; }
    public decimal ExtraGuestRate { get; set; }
    public decimal DiscountAmount { get; set; }

    public CateringEventStatus Status { get; set; }
    public string? Notes { get; set; }
    public string? KitchenNotes { get; set; }
    public DateTime? QuotedAt { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? SettledAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? CancelReason { get; set; }

    public int? SalesInvoiceId { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
    /// <summary>The invoice for the cancellation charge of a cancelled function.</summary>
    public int? CancellationInvoiceId { get; set; }
    public SalesInvoice? CancellationInvoice { get; set; }

    public DateTime? DispatchedAt { get; set; }
    public string? DispatchedBy { get; set; }
    public string? DispatchNotes { get; set; }

    public ICollection<CateringEventDish> Dishes { get; set; } = new List<CateringEventDish>();
}

public class CateringEventDish : BaseEntity
{
    public int EventId { get; set; }
    public CateringEvent? Event { get; set; }
    public int DishId { get; set; }
    public CateringDish? Dish { get; set; }
    /// <summary>A dish added on top of the package, charged per head.</summary>
    public bool IsExtra { get; set; }
    public decimal PricePerHead { get; set; }
    public int SortOrder { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Any other charge on a function (decoration, transport, breakage...).</summary>
public class CateringEventCharge : BaseEntity
{
    public int EventId { get; set; }
    public CateringEvent? Event { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
    /// <summary>Set on charges raised by the system, so a recalculation finds and replaces them.</summary>
    public string? Source { get; set; }
}

/// <summary>Money received from, or paid back to, the client of a function.</summary>
public class CateringPayment : BaseEntity
{
    public int EventId { get; set; }
    public CateringEvent? Event { get; set; }
    public CateringPaymentKind Kind { get; set; }
    public decimal Amount { get; set; }
    public string PaymentMode { get; set; } = string.Empty;
    public string ReceiptNo { get; set; } = string.Empty;
    public DateTime PaidAt { get; set; }
    public string? Notes { get; set; }
    /// <summary>The customer payment that carries this receipt in the customer's ledger.</summary>
    public int? CustomerPaymentId { get; set; }
}

/// <summary>Stock issued to the kitchen for a function, through a stock adjustment.</summary>
public class CateringIngredientIssue : BaseEntity
{
    public int EventId { get; set; }
    public CateringEvent? Event { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public int? StockAdjustmentId { get; set; }
    public string? AdjustmentNo { get; set; }
    public DateTime IssuedAt { get; set; }
}

/// <summary>A waiter, cook or helper hired by the day.</summary>
public class CateringStaff : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public decimal DailyWage { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A staff member working one function, with the wage owed for it.</summary>
public class CateringEventStaff : BaseEntity
{
    public int EventId { get; set; }
    public CateringEvent Event { get; set; } = null!;
    public int StaffId { get; set; }
    public CateringStaff Staff { get; set; } = null!;
    public string? Role { get; set; }
    public decimal Wage { get; set; }
    /// <summary>Set once the wage is paid, so it is never paid twice.</summary>
    public int? WagePaymentId { get; set; }
    public CateringWagePayment? WagePayment { get; set; }
    public string? Notes { get; set; }
}

/// <summary>One payout of a staff member's event wages, posted as one journal.</summary>
public class CateringWagePayment : BaseEntity
{
    public string PaymentNo { get; set; } = string.Empty;
    public int StaffId { get; set; }
    public CateringStaff? Staff { get; set; }
    public decimal Amount { get; set; }
    public string? PaymentMode { get; set; }
    public DateTime PaidAt { get; set; }
    public string? Notes { get; set; }
    public int? JournalEntryId { get; set; }
}

/// <summary>Crockery, furniture and other items sent out to functions and counted back.</summary>
public class CateringHireItem : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? NameLocal { get; set; }
    public string Category { get; set; } = string.Empty;
    public decimal OwnedQty { get; set; }
    public decimal ReplacementCost { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// One hire item at one function: planned, sent out, and counted back as returned, broken or
/// missing.
/// </summary>
public class CateringItemIssue : BaseEntity
{
    public int EventId { get; set; }
    public CateringEvent Event { get; set; } = null!;
    public int ItemId { get; set; }
    public CateringHireItem Item { get; set; } = null!;
    public decimal Planned { get; set; }
    public decimal Issued { get; set; }
    public decimal Returned { get; set; }
    public decimal Broken { get; set; }
    public decimal Missing { get; set; }
    /// <summary>Broken and missing pieces are billed to the client at <see cref="ChargePerPiece"/>.</summary>
    public bool ChargeToClient { get; set; }
    public decimal ChargePerPiece { get; set; }
    public DateTime? IssuedAt { get; set; }
    public DateTime? ReturnedAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? Notes { get; set; }
}

public class CateringVehicle : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? RegistrationNo { get; set; }
    /// <summary>False for a hired vehicle.</summary>
    public bool IsOwn { get; set; }
    public string? DriverName { get; set; }
    public string? DriverPhone { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A vehicle trip for a function.</summary>
public class CateringEventVehicle : BaseEntity
{
    public int EventId { get; set; }
    public CateringEvent? Event { get; set; }
    public int VehicleId { get; set; }
    public CateringVehicle Vehicle { get; set; } = null!;
    public string? Purpose { get; set; }
    public DateTime? DepartAt { get; set; }
    public decimal TripCost { get; set; }
    public string? Notes { get; set; }
}

/// <summary>A bought-in cost of a function (hired cook, rented tent...), paid once.</summary>
public class CateringEventCost : BaseEntity
{
    public int EventId { get; set; }
    public CateringEvent Event { get; set; } = null!;
    public int? SupplierId { get; set; }
    public string? VendorName { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public DateTime? PaidAt { get; set; }
    public string? PaymentMode { get; set; }
    public string? PaymentNo { get; set; }
    public int? JournalEntryId { get; set; }
}

/// <summary>One task of a function's checklist, grouped by stage.</summary>
public class CateringChecklistItem : BaseEntity
{
    public int EventId { get; set; }
    public CateringEvent? Event { get; set; }
    public string Stage { get; set; } = string.Empty;
    public string Task { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsDone { get; set; }
    public DateTime? DoneAt { get; set; }
    public string? DoneBy { get; set; }
}
