using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// A dining table on the restaurant floor. Status tracks whether an open order holds it.
/// </summary>
public class RestaurantTable : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string SectionName { get; set; } = string.Empty;
    public int Capacity { get; set; }
    public RestaurantTableStatus Status { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// A dine-in, take-away or delivery order. It is turned into a sales invoice when settled.
/// </summary>
public class RestaurantOrder : BaseEntity
{
    public string OrderNo { get; set; } = string.Empty;
    public int? TableId { get; set; }
    public RestaurantTable? Table { get; set; }
    public RestaurantOrderType OrderType { get; set; }
    public RestaurantOrderStatus Status { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? DeliveryAddress { get; set; }
    public decimal DeliveryCharge { get; set; }
    public string? RiderName { get; set; }
    public decimal ServiceChargePct { get; set; }
    public int ShiftSessionId { get; set; }
    public int WaiterUserId { get; set; }
    public int GuestCount { get; set; }
    public int? WarehouseId { get; set; }
    public DateTime OpenedAt { get; set; }
    public DateTime? SettledAt { get; set; }
    public int? SalesInvoiceId { get; set; }
    public string? Notes { get; set; }

    public ICollection<RestaurantOrderLine> Lines { get; set; } = new List<RestaurantOrderLine>();
}

public class RestaurantOrderLine : BaseEntity
{
    public int RestaurantOrderId { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int UnitId { get; set; }
    public Unit? Unit { get; set; }
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxPct { get; set; }
    public string? SpecialInstructions { get; set; }
    /// <summary>True once the line has gone to the kitchen on a KOT.</summary>
    public bool KotPrinted { get; set; }
}
