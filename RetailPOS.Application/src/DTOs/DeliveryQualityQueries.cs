/*
 * Immutable records describing delivery receipt checks, tank water trends and leak-check dip
 * comparisons; they carry data only.
 */
using RetailPOS.Application.Interfaces;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Nullable measurements and seal state may be absent for a receipt, so consumers must handle null.
/// </summary>
public record DeliveryQualityDto(
    int ReceiptId, DateTime ReceiptDate, string TankName, string ProductName,
    string SupplierName, string SupplierInvoiceNo,
    string LorryNo, string DriverName, string SealNumbers, bool? SealsIntact,
    decimal? InvoiceDensity, decimal? ObservedDensity, decimal? TemperatureC,
    decimal StatedLiters, decimal ReceivedLiters, decimal? StandardLiters,
    decimal VarianceLiters, IReadOnlyList<string> Warnings, string UnloadChecklist);

public record WaterTrendDto(
    int TankId, string TankName, DateTime LastDipDate, decimal? LastWaterMm,
    decimal? LimitMm, IReadOnlyList<decimal> RecentWaterMm,
    bool Rising, bool OverLimit);

/// <summary>
/// Drop is stored as given; this record does not derive it from the two dips.
/// </summary>
public record LeakCheckDto(
    int TankId, string TankName, DateTime From, DateTime To,
    decimal DipBefore, decimal DipAfter, decimal Drop);
