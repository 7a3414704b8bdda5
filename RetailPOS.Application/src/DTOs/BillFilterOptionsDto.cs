/*
 * Bundles three read-only id-and-name option lists: products, categories and warehouses.
 */
namespace RetailPOS.Application.DTOs;

public record BillFilterOptionsDto(
    IReadOnlyList<BillOptionDto> Products,
    IReadOnlyList<BillOptionDto> Categories,
    IReadOnlyList<BillOptionDto> Warehouses);
