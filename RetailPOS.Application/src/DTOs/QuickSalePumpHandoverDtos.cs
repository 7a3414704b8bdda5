/*
 * Immutable records for a quick sale from a tank and the invoice details returned for it.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// CreditVehicleId and Notes default to null, so callers may omit them.
/// </summary>
public record CreateQuickTankSaleDto(
    int TankId,
    decimal Liters,
    decimal UnitPrice,
    string PaymentMode,
    int? CreditVehicleId = null,
    string? Notes = null);

public record QuickTankSaleResultDto(
    int SalesInvoiceId,
    string InvoiceNo,
    decimal Liters,
    decimal TotalAmount,
    string TankName,
    string ProductName);
