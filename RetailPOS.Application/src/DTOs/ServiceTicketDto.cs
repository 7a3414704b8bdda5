/*
 * Immutable record of one priced service for a vehicle, where the account id and notes are
 * optional and default to null.
 */
namespace RetailPOS.Application.DTOs;

public record ServiceTicketDto(
    string  Service,
    decimal Price,
    string  VehicleNo,
    string  PaymentMode,
    int     UserId,
    int?    MoneyAccountId = null,
    string? Notes          = null);
