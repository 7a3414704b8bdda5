namespace RetailPOS.Application.DTOs;

/// <summary>
/// O singură alertă pe un stoc fuel, cu severitate și mesaj.
/// </summary>
public record FuelAlertDto(
    string Severity,
    string Message);
