/*
 * Immutable records that hold a quotation's save input, with its input lines, and one result
 * record per quotation line; they contain data only.
 */
namespace RetailPOS.Application.DTOs;

public record SaveQuotationDto(
    int CustomerId,
    int WarehouseId,
    DateTime? ValidUntil,
    string? Notes,
    decimal DiscountAmount,
    bool PricesIncludeVat,
    int RoundingDecimals,
    bool? IsB2B,
    IReadOnlyList<QuotationLineInputDto> Lines);

/// <summary>
/// Carries product and unit labels along with the line's quantity, price, discount and tax
/// percentages and its total.
/// </summary>
public record QuotationLineResultDto(
    int ProductId,
    string ProductName,
    string? Barcode,
    int UnitId,
    string UnitAbbreviation,
    decimal Qty,
    decimal UnitPrice,
    decimal DiscountPct,
    decimal TaxPct,
    decimal LineTotal);
