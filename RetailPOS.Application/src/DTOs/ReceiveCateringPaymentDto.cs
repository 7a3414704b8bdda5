namespace RetailPOS.Application.DTOs;

/// <summary>Record a payment received against an event.
/// MoneyAccountId names the account the payment goes into;
/// TerminalId names the till, set only when that account is
/// the till.</summary>
public record ReceiveCateringPaymentDto(
    int EventId,
    decimal Amount,
    string PaymentMode,
    int? MoneyAccountId,
    string? Notes,
    int? TerminalId = null);
