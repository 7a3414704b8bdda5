/*
 * Immutable record carrying one quotation line's product, unit, quantity, price, discount and tax
 * input.
 */
namespace RetailPOS.Application.DTOs
{
    public record QuotationLineInputDto(int ProductId, int UnitId, decimal Qty, decimal UnitPrice,
        decimal DiscountPct, decimal TaxPct);
}
