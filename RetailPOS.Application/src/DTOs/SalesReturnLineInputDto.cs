/*
 * Names an invoice line by id, a return quantity and an optional reason.
 */
namespace RetailPOS.Application.DTOs;

public record SalesReturnLineInputDto(
    int SalesInvoiceLineId,
    decimal ReturnQty,
    string? Reason
);
