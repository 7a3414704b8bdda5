/*
 * Input and result shapes for a quick liter-based sale from a tank.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Unlike the receipt input, the payment mode here is a plain string.
/// </summary>
public record CreateQuickTankSaleDto(
    int TankId,
    decimal Liters,
    decimal UnitPrice,
    string PaymentMode,
    int? CreditVehicleId = null,
    string? Notes = null,
    DateTime? SoldAt = null);

public record QuickTankSaleResultDto(
    int SalesInvoiceId,
    string InvoiceNo,
    decimal Liters,
    decimal TotalAmount,
    string TankName,
    string ProductName);
