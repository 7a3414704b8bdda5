namespace RetailPOS.Application.DTOs;

/// <summary>
/// Sync payload for a CustomerPayment entity.
/// </summary>
public record CustomerPaymentSyncPayload(
    int CustomerId,
    string CustomerName,
    DateTime PaymentDate,
    decimal Amount,
    string PaymentMode,
    string? Reference,
    string? Notes
);
