namespace RetailPOS.Application.DTOs;

/// <summary>Row for the fuel delivery list / detail view.</summary>
public record FuelDeliveryDto(
    int     Id,
    string  DeliveryNo,
    DateTime DeliveredAt,
    string  Status,

    int     FuelTripId,
    string  TripNo,
    string  TankerName,
    string  DriverName,

    int     ProductId,
    string  ProductName,

    int     CustomerId,
    string  CustomerName,
    string  CustomerPoNo,

    decimal         QuantityLiters,
    decimal?        MeterQuantityLiters,
    decimal         Rate,
    decimal         DiscountAmount,
    string          PaymentMode,
    decimal         AmountReceived,

    int?            SalesInvoiceId,
    string          SalesInvoiceNo,
    decimal         InvoiceTotal,
    decimal         InvoicePaid,

    string          ReceivedByName,
    string          Notes,
    string          ReversalReason,
    string          PurchaseInvoiceNo);
