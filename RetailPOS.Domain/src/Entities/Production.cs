/*
 * Models production: a bill of materials lists component products and quantities for one OutputQty
 * of a finished product, and a production order runs one bill for QtyToProduce in one warehouse.
 * The order's lines record the components consumed, each with its unit cost at that time and a
 * line cost, and TotalMaterialCost holds the order's material cost. Both the bill and the order
 * keep their own finished product and output unit ids.
 */
using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// A recipe: how much of each component makes <see cref="OutputQty"/> of the finished product.
/// </summary>
public class BillOfMaterial : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public int FinishedProductId { get; set; }
    public Product? FinishedProduct { get; set; }
    public decimal OutputQty { get; set; }
    public int OutputUnitId { get; set; }
    public Unit? OutputUnit { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Notes { get; set; }

    public ICollection<BillOfMaterialLine> Lines { get; set; } = new List<BillOfMaterialLine>();
}

/// <summary>
/// A recipe component: QtyRequired of ComponentProductId in UnitId, measured against the parent
/// bill's OutputQty.
/// </summary>
public class BillOfMaterialLine : BaseEntity
{
    public int BillOfMaterialId { get; set; }
    public int ComponentProductId { get; set; }
    public Product? ComponentProduct { get; set; }
    public decimal QtyRequired { get; set; }
    public int UnitId { get; set; }
    public Unit? Unit { get; set; }
}

/// <summary>
/// One production run of a recipe. Completing it consumes the components and books the output.
/// </summary>
public class ProductionOrder : BaseEntity
{
    public string OrderNo { get; set; } = string.Empty;
    public DateTime ScheduledDate { get; set; }
    public DateTime? CompletedDate { get; set; }
    public int BillOfMaterialId { get; set; }
    /// <summary>
    /// The finished product is stored on the order itself, as well as on the bill referenced by
    /// BillOfMaterialId.
    /// </summary>
    public int FinishedProductId { get; set; }
    public Product? FinishedProduct { get; set; }
    public int WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public decimal QtyToProduce { get; set; }
    public int OutputUnitId { get; set; }
    public Unit? OutputUnit { get; set; }
    public ProductionOrderStatus Status { get; set; }
    public decimal TotalMaterialCost { get; set; }
    public string? Notes { get; set; }
    public string? CancellationReason { get; set; }

    public ICollection<ProductionOrderLine> Lines { get; set; } = new List<ProductionOrderLine>();
}

/// <summary>
/// A component consumed by a production order. Its cost per unit is stored as it stood at
/// consumption, alongside the resulting line cost.
/// </summary>
public class ProductionOrderLine : BaseEntity
{
    public int ProductionOrderId { get; set; }
    public ProductionOrder? ProductionOrder { get; set; }
    public int ComponentProductId { get; set; }
    public Product? ComponentProduct { get; set; }
    public decimal QtyConsumed { get; set; }
    public int UnitId { get; set; }
    public Unit? Unit { get; set; }
    public decimal UnitCostAtConsumption { get; set; }
    public decimal LineCost { get; set; }
}
