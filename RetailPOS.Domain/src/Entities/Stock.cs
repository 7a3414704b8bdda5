using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// One stock movement in base units: positive in, negative out. <see cref="ReferenceType"/> and
/// <see cref="ReferenceId"/> name the document that moved it.
/// </summary>
public class StockLedgerEntry : BaseEntity
{
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int? ProductBatchId { get; set; }
    public int WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public decimal QuantityChangeBaseUnit { get; set; }
    public decimal UnitCostAtTransaction { get; set; }
    public StockReferenceType ReferenceType { get; set; }
    public int ReferenceId { get; set; }
    public DateTime TransactionDate { get; set; }
}

/// <summary>A manual increase or decrease of stock in one warehouse.</summary>
public class StockAdjustment : BaseEntity, IApprovable
{
    public string AdjustmentNo { get; set; } = string.Empty;
    public DateTime AdjustmentDate { get; set; }
    public int WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public StockAdjustmentType Type { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    /// <summary>Whether the adjustment changes stock value (and so posts to the ledger).</summary>
    public bool CostAffected { get; set; }
    public ApprovalStatus ApprovalStatus { get; set; }
    public int? ApprovedByUserId { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public ICollection<StockAdjustmentLine> Lines { get; set; } = new List<StockAdjustmentLine>();
}

/// <summary>One adjusted product, in base units.</summary>
public class StockAdjustmentLine : BaseEntity
{
    public int StockAdjustmentId { get; set; }
    public StockAdjustment? StockAdjustment { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int? ProductBatchId { get; set; }
    public ProductBatch? ProductBatch { get; set; }
    public decimal QuantityBaseUnit { get; set; }
    public decimal UnitCost { get; set; }
    public string Reason { get; set; } = string.Empty;
}

/// <summary>A physical stock count of one warehouse.</summary>
public class StockCount : BaseEntity, IApprovable
{
    public string CountNo { get; set; } = string.Empty;
    public DateTime CountDate { get; set; }
    public int WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public StockCountStatus Status { get; set; }
    public string? Notes { get; set; }
    public ApprovalStatus ApprovalStatus { get; set; }
    public int? ApprovedByUserId { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public ICollection<StockCountLine> Lines { get; set; } = new List<StockCountLine>();
}

/// <summary>One counted product: what the system held and what was found.</summary>
public class StockCountLine : BaseEntity
{
    public int StockCountId { get; set; }
    public StockCount? StockCount { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal SystemQty { get; set; }
    public decimal CountedQty { get; set; }
}

/// <summary>Stock moved from one warehouse to another.</summary>
public class StockTransfer : BaseEntity
{
    public string TransferNo { get; set; } = string.Empty;
    public DateTime TransferDate { get; set; }
    public int FromWarehouseId { get; set; }
    public Warehouse? FromWarehouse { get; set; }
    public int ToWarehouseId { get; set; }
    public Warehouse? ToWarehouse { get; set; }
    public string? Reference { get; set; }
    public string? Remarks { get; set; }
    public StockTransferStatus Status { get; set; }
    public ICollection<StockTransferLine> Lines { get; set; } = new List<StockTransferLine>();
}

/// <summary>One transferred product, in base units.</summary>
public class StockTransferLine : BaseEntity
{
    public int StockTransferId { get; set; }
    public StockTransfer? StockTransfer { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal QuantityBaseUnit { get; set; }
    public decimal UnitCost { get; set; }
}

/// <summary>
/// A pack broken into smaller units (a carton into pieces), optionally into another product.
/// <see cref="BaseQty"/> is the base-unit quantity that moved.
/// </summary>
public class StockPackBreak : BaseEntity
{
    public string DocNo { get; set; } = string.Empty;
    public DateTime DocDate { get; set; }
    public int WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    /// <summary>The product the pieces went into; null when it is the same product.</summary>
    public int? ToProductId { get; set; }
    public Product? ToProduct { get; set; }
    public int FromUnitId { get; set; }
    public Unit? FromUnit { get; set; }
    public decimal FromQty { get; set; }
    public int ToUnitId { get; set; }
    public Unit? ToUnit { get; set; }
    public decimal ToQty { get; set; }
    public decimal BaseQty { get; set; }
    public string? Notes { get; set; }
}
