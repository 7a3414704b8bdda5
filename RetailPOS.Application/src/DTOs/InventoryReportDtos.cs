/*
 * Immutable records carrying inventory report data: per-product stock valuation lines with a
 * report total, and dated stock movement lines with a running quantity.
 */
namespace RetailPOS.Application.DTOs;

// ─── Stock Valuation ────────────────────────────────────────────────────────

public record StockValuationLineDto(
    string ProductName,
    string CategoryName,
    decimal CurrentStock,
    decimal UnitCost,
    decimal StockValue);

/// <summary>
/// TotalValue is passed in as its own value; the record does not compute it from Lines.
/// </summary>
public record StockValuationDto(
    IReadOnlyList<StockValuationLineDto> Lines,
    decimal TotalValue);

// ─── Stock Movement ─────────────────────────────────────────────────────────

public record StockMovementLineDto(
    DateTime Date,
    string ProductName,
    string ReferenceType,
    decimal QuantityChange,
    decimal RunningQuantity,
    decimal UnitCost);
