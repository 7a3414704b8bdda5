/*
 * Pairs a read-only list of product rows with a separate integer total count.
 */
namespace RetailPOS.Application.DTOs;

public record ProductPageDto(
    IReadOnlyList<ProductListItemDto> Items,
    int TotalCount
);
