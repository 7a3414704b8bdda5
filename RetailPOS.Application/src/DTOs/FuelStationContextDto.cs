namespace RetailPOS.Application.DTOs;

/// <summary>
/// Context pentru un partener stație fuel: sold curent + plafon, ultima rată
/// aplicată (pentru auto-completare preț) și data ultimei recepționări.
/// </summary>
public record FuelStationContextDto(
    int CustomerId,
    decimal Balance,
    decimal CreditLimit,
    decimal? LastRate,
    DateTime? LastDeliveryAt);
