/*
 * Immutable records carrying priced batch rows for the expiry reports and, for write-offs and
 * returns, a warehouse id with per-batch base-unit quantities, plus the two string lists sent
 * back.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>An in-store batch, priced for the expiry reports.</summary>
public record ExpiryBatchDto(
    int BatchId,
    int ProductId,
    string ProductName,
    string BatchNo,
    DateTime? ExpiryDate,
    decimal QuantityBaseUnit,
    string BaseUnit,
    decimal CostPerBaseUnit,
    decimal Value,
    int DaysLeft,
    int? SupplierId,
    string? SupplierName,
    int? PurchaseInvoiceId,
    string? PurchaseInvoiceNo,
    string? RackLocation);

/// <summary>One batch on a write-off or return.</summary>
public record ExpiryActionLineDto(int BatchId, decimal QuantityBaseUnit);

public record ExpiryWriteOffDto(int WarehouseId, IReadOnlyList<ExpiryActionLineDto> Lines, string? Notes);
/// <summary>
/// Same fields as the write-off request, so only the record type tells the two actions apart.
/// </summary>
public record ExpiryReturnDto(int WarehouseId, IReadOnlyList<ExpiryActionLineDto> Lines, string? Notes);

public record ExpiryActionResultDto(IReadOnlyList<string> DocumentNos, IReadOnlyList<string> Skipped);
