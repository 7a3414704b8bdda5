/*
 * Carries the input for recording one fuel delivery on a trip, with quantity, rate, payment and
 * customer details.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Every parameter after Rate has a default, so callers may omit them.
/// </summary>
public record CreateFuelDeliveryDto(
    string RequestKey,
    int FuelTripId,
    int ProductId,
    int CustomerId,
    decimal QuantityLiters,
    decimal Rate,
    decimal? MeterQuantityLiters = null,
    decimal DiscountAmount = 0m,
    string PaymentMode = "Cash",
    decimal AmountReceived = 0m,
    string? PaymentReference = null,
    string? CustomerPoNo = null,
    string? ReceivedByName = null,
    string? Notes = null,
    DateTime? DeliveredAt = null,
    int? MoneyAccountId = null);
