/*
 * Records describing a stock transfer between two warehouses: the create input refers to
 * warehouses and products by id, while the result and list rows carry warehouse and product names
 * instead.
 */
using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs
{
    public record StockTransferLineInputDto(
        int     ProductId,
        decimal QuantityBaseUnit,
        decimal UnitCost);

    /// <summary>
    /// Record equality compares Lines by list reference, so two transfers with equal but separate
    /// line lists are not equal.
    /// </summary>
    public record CreateStockTransferDto(
        int                                 FromWarehouseId,
        int                                 ToWarehouseId,
        string?                             Reference,
        string?                             Remarks,
        IReadOnlyList<StockTransferLineInputDto> Lines);

    /// <summary>
    /// Each input line appears here with its ProductId swapped for a product name.
    /// </summary>
    public record StockTransferLineResultDto(
        string  ProductName,
        decimal QuantityBaseUnit,
        decimal UnitCost);

    /// <summary>
    /// Id and TransferNo reappear on the history list row.
    /// </summary>
    public record StockTransferResultDto(
        int      Id,
        string   TransferNo,
        DateTime TransferDate,
        string   FromWarehouseName,
        string   ToWarehouseName,
        IReadOnlyList<StockTransferLineResultDto> Lines);

    /// <summary>Lightweight row for the warehouse transfers history screen.</summary>
    public record StockTransferListItemDto(
        int      Id,
        string   TransferNo,
        DateTime TransferDate,
        string   FromWarehouseName,
        string   ToWarehouseName,
        int      LineCount);
}
