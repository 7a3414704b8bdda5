using System;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Purchase-invoice row for the all-invoices list.
/// </summary>
public record PurchaseInvoiceListItemDto(
    int Id,
    string InvoiceNo,
    DateTime InvoiceDate,
    string SupplierName,
    decimal TotalAmount,
    decimal PaidAmount,
    decimal DueAmount,
    string Status);

/// <summary>
/// Purchase-invoice row for the Purchase History list.
/// Carries item count, payment mode and the status/block fields that decide
/// whether the row may be edited.
/// </summary>
public record PurchaseHistoryItemDto(
    int Id,
    string InvoiceNo,
    DateTime InvoiceDate,
    string SupplierName,
    string? ReferenceNo,
    int ItemCount,
    decimal TotalAmount,
    decimal PaidAmount,
    string PaymentMode,
    string Status,
    string? BlockReason)
{
    /// <summary>
    /// True when the invoice may be edited, that is when no
    /// <see cref="BlockReason"/> is set.
    /// </summary>
    public bool CanModify => BlockReason is null;

    /// <summary>
    /// Remaining balance: the saturated difference of total over paid, so it
    /// never reports a negative figure for an overpaid invoice.
    /// </summary>
    public decimal DueAmount => Math.Max(0m, TotalAmount - PaidAmount);
}
