/*
 * Immutable record for one sales invoice pending delivery, with the customer's details; only the
 * phone and address may be null.
 */
namespace RetailPOS.Application.DTOs;

public record PendingDeliveryDto(
    int     SalesInvoiceId,
    string  InvoiceNo,
    string  CustomerName,
    string? CustomerPhone,
    string? CustomerAddress,
    decimal AmountDue,
    DateTime InvoiceDate
);
