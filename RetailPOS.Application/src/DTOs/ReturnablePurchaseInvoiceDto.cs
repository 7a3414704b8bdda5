using System;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Display-ready row for "Purchase Invoice Browser" — one row per invoice.
/// Side columns: Qty (sum), Returned Qty, Returned Amount, Return Status.
/// </summary>
public record ReturnablePurchaseInvoiceDto(
    int Id,
    string InvoiceNo,
    DateTime InvoiceDate,
    string SupplierName,
    string? SupplierPhone,
    string? ReferenceNo,
    decimal TotalAmount,
    string PaymentMode,
    int LineCount,
    string? ItemsPreview,
    decimal PurchasedQty,
    decimal ReturnedQty,
    decimal ReturnedAmount)
{
    /// <summary>
    /// An invoice with zero purchased quantity never counts as fully returned; returning more than
    /// was purchased still counts as fully returned.
    /// </summary>
    public bool IsFullyReturned => PurchasedQty > 0m && ReturnedQty >= PurchasedQty;
    /// <summary>
    /// Shows a dash when nothing has been returned, so a negative returned quantity also displays
    /// as not returned.
    /// </summary>
    public string ReturnStatus => ReturnedQty <= 0m ? "—" : (IsFullyReturned ? "Fully returned" : "Partly returned");
}
