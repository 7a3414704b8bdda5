/*
 * Holds a shift's nozzle credit-sale entries together with their total liters and amount.
 */
namespace RetailPOS.Application.DTOs;

public record NozzleCreditSaleShiftSummaryDto(
    IReadOnlyList<NozzleCreditSaleDto> Entries,
    decimal TotalLiters,
    decimal TotalAmount);
