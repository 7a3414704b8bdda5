/*
 * Carries one invoice line with its sold and already-returned quantities; RefundRate is zero
 * unless given.
 */
namespace RetailPOS.Application.DTOs;

public record OriginalInvoiceLineDto(
    int SalesInvoiceLineId,
    int ProductId,
    string ProductName,
    string UnitAbbreviation,
    decimal SoldQty,
    decimal AlreadyReturnedQty,
    decimal UnitPrice,
    decimal TaxPct,
    decimal RefundRate = 0m
);
