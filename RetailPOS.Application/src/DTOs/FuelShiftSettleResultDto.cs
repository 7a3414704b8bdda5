/*
 * Carries the result of settling a fuel shift: overall liters and sale amount, per-invoice groups,
 * and low-stock warning texts.
 */
namespace RetailPOS.Application.DTOs;

public record FuelShiftSettleResultDto(
    IReadOnlyList<FuelShiftSettleGroupResultDto> Groups,
    decimal TotalLitersSold,
    decimal TotalSaleAmount,
    IReadOnlyList<string> LowStockWarnings);

/// <summary>
/// Each group pairs a customer with one sales invoice, its liters, amount and payment mode.
/// </summary>
public record FuelShiftSettleGroupResultDto(
    string CustomerName,
    int SalesInvoiceId,
    string InvoiceNo,
    decimal TotalLitersSold,
    decimal TotalSaleAmount,
    string PaymentMode);
