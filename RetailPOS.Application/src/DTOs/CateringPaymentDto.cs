namespace RetailPOS.Application.DTOs;

/// <summary>One payment received against an event
/// — a deposit, balance, or partial amount.</summary>
public record CateringPaymentDto(
    int Id,
    string Kind,        // Deposit | Payment | Refund
    decimal Amount,
    string PaymentMode, // Cash | Card | Mobile | Bank
    string ReceiptNo,
    DateTime PaidAt,
    string? Notes);
