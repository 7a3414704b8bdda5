/*
 * Immutable records describe a purchase return: supplier, original invoice and refund details in
 * the header, with the returned product lines held in a read-only list.
 */
using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs
{
    public record PurchaseReturnDocumentDto(
        int Id, string ReturnNo, DateTime ReturnDate, int SupplierId, string SupplierName,
        string OriginalInvoiceNo, DateTime OriginalInvoiceDate,
        string SupplierReferenceNo, string RefundMode, decimal RefundAmount,
        string ReturnReason, string Remarks,
        IReadOnlyList<PurchaseReturnDocumentLineDto> Lines);

    /// <summary>
    /// Amount is stored as given; nothing here derives it from Qty and Rate.
    /// </summary>
    public record PurchaseReturnDocumentLineDto(int ProductId, string ProductName, string Unit,
        decimal Qty, decimal Rate, decimal Amount, string BatchNo);
}
