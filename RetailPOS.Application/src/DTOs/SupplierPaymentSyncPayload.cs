namespace RetailPOS.Application.DTOs;

/// <summary>
/// Sync payload for a SupplierPayment entity.
/// </summary>
public record SupplierPaymentSyncPayload(
    int SupplierId,
    string SupplierName,
    DateTime PaymentDate,
    decimal Amount,
    string PaymentMode,
    string? Reference,
    string? Notes
);
