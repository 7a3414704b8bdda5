using System.ComponentModel.DataAnnotations.Schema;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// A sale. <see cref="SubTotal"/> is net of line discounts and tax; <see cref="NetTotal"/> is
/// what the customer owes after the order discount, tax and rounding.
/// </summary>
public class SalesInvoice : BaseEntity
{
    public string InvoiceNo { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    /// <summary>The walk-in buyer's name printed on the bill, when one was given.</summary>
    public string? CustomerNameOnBill { get; set; }
    public int WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public int ShiftSessionId { get; set; }
    public ShiftSession? ShiftSession { get; set; }
    public int SalesPersonUserId { get; set; }
    [ForeignKey(nameof(SalesPersonUserId))]
    public User? SalesPerson { get; set; }

    public string PriceType { get; set; } = string.Empty;
    public SalesInvoiceStatus Status { get; set; }
    public PaymentMode PaymentMode { get; set; }
    /// <summary>The bank/card account of a single-method non-cash sale.</summary>
    public int? MoneyAccountId { get; set; }
    /// <summary>Declared business-to-business (true) or to a consumer (false); null when not declared.</summary>
    public bool? IsB2B { get; set; }
    public DateTime? HeldAt { get; set; }
    public string? Notes { get; set; }

    public decimal SubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal RoundingAmount { get; set; }
    public decimal NetTotal { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal ChangeGiven { get; set; }

    public DateTime? VoidedAt { get; set; }
    public int? VoidedByUserId { get; set; }
    public string? VoidReason { get; set; }

    public ICollection<SalesInvoiceLine> Lines { get; set; } = new List<SalesInvoiceLine>();
    public ICollection<SalesInvoicePayment> Payments { get; set; } = new List<SalesInvoicePayment>();
}

/// <summary>One line of a sale; <see cref="Qty"/> is in the line's own unit.</summary>
public class SalesInvoiceLine : BaseEntity
{
    public int SalesInvoiceId { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int? ProductBatchId { get; set; }
    public ProductBatch? ProductBatch { get; set; }
    public decimal Qty { get; set; }
    public int UnitId { get; set; }
    public Unit? Unit { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPct { get; set; }
    public decimal TaxPct { get; set; }
    public decimal LineTotal { get; set; }
    /// <summary>Free units given with the line, in <see cref="BonusUnitId"/>; not charged.</summary>
    public decimal BonusQty { get; set; }
    public int? BonusUnitId { get; set; }
    public int? SalesSchemeId { get; set; }
    /// <summary>Container weight taken off a weighed line.</summary>
    public decimal TareQty { get; set; }
}

/// <summary>One part of a split-tender sale.</summary>
public class SalesInvoicePayment : BaseEntity
{
    public int SalesInvoiceId { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
    public PaymentMode Mode { get; set; }
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public int? MoneyAccountId { get; set; }
}

/// <summary>Goods a customer brought back against an earlier sale.</summary>
public class SalesReturn : BaseEntity, IApprovable
{
    public string ReturnNo { get; set; } = string.Empty;
    public DateTime ReturnDate { get; set; }
    public int OriginalSalesInvoiceId { get; set; }
    public SalesInvoice? OriginalSalesInvoice { get; set; }
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public RefundMode RefundMode { get; set; }
    public decimal RefundAmount { get; set; }
    /// <summary>The bank/card account a non-cash refund left from.</summary>
    public int? MoneyAccountId { get; set; }
    public string? Notes { get; set; }
    public ApprovalStatus ApprovalStatus { get; set; }
    public int? ApprovedByUserId { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public ICollection<SalesReturnLine> Lines { get; set; } = new List<SalesReturnLine>();
}

/// <summary>One returned line, pointing at the sale line it reverses.</summary>
public class SalesReturnLine : BaseEntity
{
    public int SalesReturnId { get; set; }
    public SalesReturn? SalesReturn { get; set; }
    public int SalesInvoiceLineId { get; set; }
    public SalesInvoiceLine? SalesInvoiceLine { get; set; }
    public decimal ReturnQty { get; set; }
    public decimal Amount { get; set; }
    public string? Reason { get; set; }
}

/// <summary>A price quotation, convertible into a sale.</summary>
public class Quotation : BaseEntity
{
    public string QuotationNo { get; set; } = string.Empty;
    public DateTime QuotationDate { get; set; }
    public DateTime? ValidUntil { get; set; }
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public int WarehouseId { get; set; }
    public QuotationStatus Status { get; set; }
    public bool? IsB2B { get; set; }
    public bool PricesIncludeVat { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal NetTotal { get; set; }
    public string? Notes { get; set; }
    /// <summary>The sale this quotation was converted into.</summary>
    public int? SalesInvoiceId { get; set; }
    public ICollection<QuotationLine> Lines { get; set; } = new List<QuotationLine>();
}

/// <summary>One line of a quotation.</summary>
public class QuotationLine : BaseEntity
{
    public int QuotationId { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal Qty { get; set; }
    public int UnitId { get; set; }
    public Unit? Unit { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPct { get; set; }
    public decimal TaxPct { get; set; }
    public decimal LineTotal { get; set; }
}
