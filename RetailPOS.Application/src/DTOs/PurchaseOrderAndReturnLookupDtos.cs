/*
 * Immutable records carry purchase order details, purchase order list rows and original purchase
 * invoice data for prefilling returns; omitted invoice payment fields default to "Cash", a null
 * reference and zero paid.
 */
namespace RetailPOS.Application.DTOs;

// ── Purchase Orders ────────────────────────────────────────────────────

public record PurchaseOrderResultDto(
    int Id,
    string PoNo,
    DateTime OrderDate,
    int SupplierId,
    string SupplierName,
    DateTime? ExpectedDate,
    string Status,
    string? Notes,
    IReadOnlyList<PurchaseOrderLineResultDto> Lines);

/// <summary>
/// Lighter list row holding the supplier name and a line count instead of the full line collection.
/// </summary>
public record PurchaseOrderListItemDto(
    int Id,
    string PoNo,
    DateTime OrderDate,
    string SupplierName,
    string Status,
    int LineCount);

// ── Purchase Invoice Return lookup (for prefill) ──────────────────────

public record OriginalPurchaseInvoiceLookupDto(
    int PurchaseInvoiceId,
    string InvoiceNo,
    DateTime InvoiceDate,
    int SupplierId,
    string SupplierName,
    decimal TotalAmount,
    IReadOnlyList<OriginalPurchaseInvoiceLineDto> Lines,
    string PaymentMode = "Cash",
    string? ReferenceNo = null,
    decimal PaidAmount = 0m);
