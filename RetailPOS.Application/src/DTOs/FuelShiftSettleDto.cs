namespace RetailPOS.Application.DTOs;

/// <summary>A credit fuel sale recorded against a vehicle.</summary>
public record NozzleCreditSaleDto(
    int Id,
    int ProductId,
    string ProductName,
    int CreditVehicleId,
    string VehiclePlateNumber,
    decimal LitersSold,
    decimal UnitPrice,
    decimal Amount,
    DateTime EntryTime,
    DateTime SlipDate,
    string? SlipNo = null,
    bool IsEmergencyTransfer = false);

/// <summary>The credit sales of a shift with their total liters and amount.</summary>
public record NozzleCreditSaleShiftSummaryDto(
    IReadOnlyList<NozzleCreditSaleDto> Entries,
    decimal TotalLiters,
    decimal TotalAmount);

/// <summary>The invoice created for one customer when a fuel shift is settled.</summary>
public record FuelShiftSettleGroupResultDto(
    string CustomerName,
    int SalesInvoiceId,
    string InvoiceNo,
    decimal TotalLitersSold,
    decimal TotalSaleAmount,
    string PaymentMode);

/// <summary>The result of settling a fuel shift.</summary>
public record FuelShiftSettleResultDto(
    IReadOnlyList<FuelShiftSettleGroupResultDto> Groups,
    decimal TotalLitersSold,
    decimal TotalSaleAmount,
    IReadOnlyList<string> LowStockWarnings);
