/*
 * Immutable records carry fuel data: reorder suggestions per product and warehouse, fuel purchase
 * order requests and summaries, and tank-to-tank transfers.
 */
using System;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// DaysLeft and OrderBy are nullable, so a row can exist without a projected run-out date.
/// </summary>
public record FuelReorderDto(
    int ProductId,
    string ProductName,
    int WarehouseId,
    string StationName,
    decimal StockLiters,
    decimal CapacityLiters,
    decimal SafeStockLiters,
    decimal AvgDailyLiters,
    decimal? DaysLeft,
    DateTime? OrderBy,
    decimal SuggestedLiters,
    decimal LastCost
);

public record CreateFuelOrderDto(
    int ProductId,
    int SupplierId,
    decimal Liters,
    decimal UnitCost,
    DateTime? ExpectedDate,
    string? Notes
);

public record FuelOrderDto(
    int PurchaseOrderId,
    string PoNo,
    DateTime OrderDate,
    DateTime? ExpectedDate,
    string SupplierName,
    string ProductName,
    decimal OrderedLiters,
    decimal ReceivedLiters,
    string Status
);

/// <summary>
/// At and Notes default to null, so a transfer can be built from tanks and liters alone.
/// </summary>
public record TankTransferDto(
    int FromTankId,
    int ToTankId,
    decimal Liters,
    DateTime? At = null,
    string? Notes = null
);
