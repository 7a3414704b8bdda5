/*
 * Records for stock counts: the input carries counted quantities per product for one warehouse,
 * and the result pairs each product's system and counted quantities.
 */
using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs
{
    /// <summary>
    /// Quantities are decimal, so fractional counts are allowed.
    /// </summary>
    public record StockCountLineInputDto(int ProductId, decimal CountedQty);

    public record CreateStockCountDto(
        int WarehouseId,
        string? Notes,
        IReadOnlyList<StockCountLineInputDto> Lines);

    /// <summary>
    /// Rows are identified by ProductName, not ProductId.
    /// </summary>
    public record StockCountLineResultDto(
        string ProductName,
        decimal SystemQty,
        decimal CountedQty,
        decimal VarianceQty);

    public record StockCountResultDto(
        int Id,
        string CountNo,
        DateTime CountDate,
        IReadOnlyList<StockCountLineResultDto> Lines);
}
