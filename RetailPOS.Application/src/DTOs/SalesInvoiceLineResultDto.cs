/*
 * Immutable record carrying one sales invoice line result: product, quantity, unit price,
 * percentages and line total.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Trailing members default to null or zero, so callers may omit batch, expiry, line id, bonus and
/// tare values.
/// </summary>
public record SalesInvoiceLineResultDto(
    int ProductId,
    string ProductName,
    decimal Qty,
    string? UnitAbbreviation,
    decimal UnitPrice,
    decimal DiscountPct,
    decimal TaxPct,
    decimal LineTotal,
    string? BatchNo = null,
    DateTime? ExpiryDate = null,
    int SalesInvoiceLineId = 0,
    decimal BonusQty = 0,
    string? BonusUnitAbbreviation = null,
    decimal TareQty = 0
);
