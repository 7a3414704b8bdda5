/*
 * Holds sales, purchases and party ledger lines imported from an earlier system as plain records.
 * Each invoice header owns its lines through a Lines collection, and each line points back only by
 * the header's id. Parties and products are kept both as an optional link to a current record and
 * as the code and name text printed on the original. This lets a row stay readable when the link
 * is null.
 */
using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// A sale imported from a previous system, kept as printed (read-only history; it moves no stock
/// and posts nothing).
/// </summary>
public class HistoricalSalesInvoice : BaseEntity
{
    /// <summary>
    /// Nullable here, unlike HistoricalLedgerEntry.ImportBatchNo, which is non-nullable and
    /// defaults to an empty string.
    /// </summary>
    public string? ImportBatchNo { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    /// <summary>
    /// CustomerId may be null; CustomerCode and CustomerName still hold the customer as printed, so
    /// the invoice keeps its party without a linked Customer row.
    /// </summary>
    public int? CustomerId { get; set; }
    public string? CustomerCode { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string? PaymentMode { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal NetTotal { get; set; }
    public decimal AmountPaid { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Starts as an empty list, so lines can be added to a new header without a null check.
    /// </summary>
    public ICollection<HistoricalSalesInvoiceLine> Lines { get; set; } = new List<HistoricalSalesInvoiceLine>();
}

/// <summary>One line of an imported sale, with the item as printed on the original.</summary>
public class HistoricalSalesInvoiceLine : BaseEntity
{
    /// <summary>
    /// Ties the line to its header by id only; there is no navigation property back to the invoice.
    /// </summary>
    public int HistoricalSalesInvoiceId { get; set; }
    /// <summary>
    /// ProductId may be null; ProductCode and ProductName hold the item as printed either way.
    /// </summary>
    public int? ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string? UnitName { get; set; }
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPct { get; set; }
    public decimal TaxPct { get; set; }
    /// <summary>
    /// Stored as imported, not computed here from Qty, UnitPrice, DiscountPct and TaxPct.
    /// </summary>
    public decimal LineTotal { get; set; }
}

/// <summary>A purchase imported from a previous system, kept as printed.</summary>
public class HistoricalPurchaseInvoice : BaseEntity
{
    public string? ImportBatchNo { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public int? SupplierId { get; set; }
    public string? SupplierCode { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public string? PaymentMode { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    /// <summary>
    /// OtherCharges exists only on purchases; the sales header has no matching field.
    /// </summary>
    public decimal OtherCharges { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public string? Notes { get; set; }
    public ICollection<HistoricalPurchaseInvoiceLine> Lines { get; set; } = new List<HistoricalPurchaseInvoiceLine>();
}

/// <summary>One line of an imported purchase.</summary>
public class HistoricalPurchaseInvoiceLine : BaseEntity
{
    public int HistoricalPurchaseInvoiceId { get; set; }
    public int? ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string? UnitName { get; set; }
    public decimal Qty { get; set; }
    public decimal UnitCost { get; set; }
    public decimal DiscountPct { get; set; }
    public decimal TaxPct { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>One debit/credit line of a party ledger imported from a previous system.</summary>
public class HistoricalLedgerEntry : BaseEntity
{
    public string ImportBatchNo { get; set; } = string.Empty;
    /// <summary>Customer or Supplier.</summary>
    public string PartyType { get; set; } = string.Empty;
    public string? PartyCode { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public DateTime EntryDate { get; set; }
    public string? Reference { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Debit and Credit are held as two separate amounts rather than one signed value.
    /// </summary>
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
}
