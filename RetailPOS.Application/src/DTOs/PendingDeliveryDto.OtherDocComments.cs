namespace RetailPOS.Application.DTOs;

/// <summary>
/// Row displayed in the Assign Deliveries queue — a posted invoice flagged
/// for delivery that doesn't have a Pending/OutForDelivery assignment yet.
/// </summary>
public record PendingDeliveryDto(
    int SalesInvoiceId,
    string InvoiceNo,
    string CustomerName,
    string? CustomerPhone,
    string? CustomerAddress,
    decimal AmountDue,
    DateTime InvoiceDate);
