namespace RetailPOS.Application.DTOs;

/// <summary>
/// Delivery assignment row as displayed on the Assign Deliveries page and the
/// Driver Portal.
/// </summary>
public record DeliveryResultDto(
    int     Id,
    int     SalesInvoiceId,
    string  InvoiceNo,
    string  CustomerName,
    string? CustomerPhone,
    string? CustomerAddress,
    int     DeliveryDriverId,
    string  DriverName,
    string  Status,             // Pending | OutForDelivery | Delivered | Failed
    DateTime  AssignedAt,
    DateTime? OutForDeliveryAt,
    DateTime? CompletedAt,
    double?   LastLatitude,
    double?   LastLongitude,
    DateTime? LastLocationAt,
    decimal   AmountDue,
    decimal   AmountCollected,  // Set at completion to whatever the driver actually collected
    string?   CollectionPaymentMode,
    string?   DeliveryNotes,
    string?   FailureReason)
{
}
