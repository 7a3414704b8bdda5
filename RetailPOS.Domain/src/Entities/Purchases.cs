using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>An order sent to a supplier, received later through purchase invoices.</summary>
public class PurchaseOrder : BaseEntity, IApprovable
{
    public string PoNo { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public DateTime? ExpectedDate { get; set; }
    public int SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public PurchaseOrderStatus Status { get; set; }
    public string? Notes { get; set; }
    public ApprovalStatus ApprovalStatus { get; set; }
    public int? ApprovedByUserId { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public ICollection<PurchaseOrderLine> Lines { get; set; } = new List<PurchaseOrderLine>();
}

/// <summary>One ordered product, with what has been received so far.</summary>
public class PurchaseOrderLine : BaseEntity
{
    public int PurchaseOrderId { get; set; }
    public PurchaseOrder? PurchaseOrder { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal QtyOrdered { get; set; }
    public decimal QtyReceived { get; set; }
    public decimal UnitCost { get; set; }
}

/// <summary>
/// Goods bought from a supplier into a warehouse. <see cref="SubTotal"/> is net of line
/// discounts; <see cref="TotalAmount"/> adds tax and other charges.
/// </summary>
public class PurchaseInvoice : BaseEntity
{
    public string InvoiceNo { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public DateTime? DueDate { get; set; }
    public int SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public int WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public int? PurchaseOrderId { get; set; }
    public string ReferenceNo { get; set; } = string.Empty;
    public int? TerminalId { get; set; }
    public PaymentMode PaymentMode { get; set; }
    /// <summary>The bank/card account of a single-method non-cash payment.</summary>
    public int? MoneyAccountId { get; set; }
    public bool? IsB2B { get; set; }
    public PurchaseInvoiceStatus Status { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal OtherCharges { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public string Notes { get; set; } = string.Empty;

    public DateTime? VoidedAt { get; set; }
    public int? VoidedByUserId { get; set; }
    public string? VoidReason { get; set; }

    public ICollection<PurchaseInvoiceLine> Lines { get; set; } = new List<PurchaseInvoiceLine>();
    public ICollection<PurchaseInvoicePayment> Payments { get; set; } = new List<PurchaseInvoicePayment>();
}

/// <summary>One purchased line; <see cref="Qty"/> is in the line's own unit.</summary>
public class PurchaseInvoiceLine : BaseEntity
{
    public int PurchaseInvoiceId { get; set; }
    public PurchaseInvoice? PurchaseInvoice { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int? ProductBatchId { get; set; }
    public ProductBatch? ProductBatch { get; set; }
    public int UnitId { get; set; }
    public Unit? Unit { get; set; }
    public decimal Qty { get; set; }
    /// <summary>Free units from the supplier, in the line's unit.</summary>
    public decimal BonusQty { get; set; }
    public decimal UnitCost { get; set; }
    public decimal DiscountPct { get; set; }
    /// <summary>A second discount, taken after <see cref="DiscountPct"/>.</summary>
    public decimal DiscountPct2 { get; set; }
    public decimal TaxPct { get; set; }
    public decimal? MaxRetailPrice { get; set; }
}

/// <summary>One part of a split payment to a supplier.</summary>
public class PurchaseInvoicePayment : BaseEntity
{
    public int PurchaseInvoiceId { get; set; }
    public PaymentMode Mode { get; set; }
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public int? MoneyAccountId { get; set; }
}

/// <summary>Goods sent back to a supplier against a purchase invoice.</summary>
public class PurchaseReturn : BaseEntity, IApprovable
{
    public string ReturnNo { get; set; } = string.Empty;
    public DateTime ReturnDate { get; set; }
    public int PurchaseInvoiceId { get; set; }
    public PurchaseInvoice? PurchaseInvoice { get; set; }
    public int SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public int WarehouseId { get; set; }
    public PurchaseRefundMode RefundMode { get; set; }
    public DateTime RefundDate { get; set; }
    public decimal RefundAmount { get; set; }
    /// <summary>The bank/card account a non-cash refund came into.</summary>
    public int? MoneyAccountId { get; set; }
    public string? Remarks { get; set; }
    public string? ReturnReason { get; set; }
    public ApprovalStatus ApprovalStatus { get; set; }
    public int? ApprovedByUserId { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public ICollection<PurchaseReturnLine> Lines { get; set; } = new List<PurchaseReturnLine>();
}

/// <summary>One returned product at its refund rate.</summary>
public class PurchaseReturnLine : BaseEntity
{
    public int PurchaseReturnId { get; set; }
    public PurchaseReturn? PurchaseReturn { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int? ProductBatchId { get; set; }
    public decimal ReturnQty { get; set; }
    public decimal Rate { get; set; }
}
