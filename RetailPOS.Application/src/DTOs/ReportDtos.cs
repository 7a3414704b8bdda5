/*
 * Positional records that each hold one row of a fuel report: tanker totals, single loadings, and
 * per-party summaries; they carry no logic, so their producers compute every value.
 */
namespace RetailPOS.Application.DTOs;

public record FuelTankerReportLineDto(
    int TankerId,
    string Code,
    string Name,
    string RegistrationNo,
    string Status,
    decimal CapacityLiters,
    int Trips,
    decimal LitersLoaded,
    decimal LitersDelivered,
    decimal AverageLoadPct,
    decimal LitersOnBoard);

public record FuelLoadingReportLineDto(
    DateTime LoadedAt,
    string TripNo,
    string TankerName,
    string DriverName,
    string SupplierName,
    string PurchaseInvoiceNo,
    string SupplierInvoiceNo,
    string DepotOrderNo,
    string ProductName,
    decimal QuantityLiters,
    decimal PurchaseRate,
    decimal Amount,
    string TripStatus);

/// <summary>
/// Documents is an integer count, while Liters and Amount are decimal totals.
/// </summary>
public record FuelPartySummaryLineDto(
    int PartyId,
    string Name,
    string ProductName,
    decimal Liters,
    decimal Amount,
    int Documents);
