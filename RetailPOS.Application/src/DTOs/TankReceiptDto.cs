/*
 * Records describing a fuel receipt into a tank: dip readings before and after, the supplier's
 * stated quantity, unit cost and payment mode (Credit unless given), plus an optional nested
 * decanting check.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.DTOs;

public record CreateTankReceiptDto(
    int    TankId,
    int    SupplierId,
    DateTime ReceiptDate,
    decimal DipBeforeLiters,
    decimal DipAfterLiters,
    decimal SupplierStatedQuantityLiters,
    decimal UnitCost,
    PaymentMode PaymentMode = PaymentMode.Credit,
    TankDecantingCheckDto? Decanting = null);

/// <summary>
/// Every field is nullable with a null default, so a partial check can be recorded.
/// </summary>
public record TankDecantingCheckDto(
    string? TankLorryNo = null,
    string? DriverName = null,
    string? SealNumbers = null,
    bool?   SealsIntact = null,
    decimal? InvoiceDensity = null,
    decimal? ObservedDensity = null,
    decimal? TemperatureC = null);
