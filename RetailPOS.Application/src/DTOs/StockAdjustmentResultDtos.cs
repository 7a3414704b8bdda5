/*
 * Immutable records for returning stock adjustments: one carries the full line list.
 */
using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs
{
    public record StockAdjustmentResultDto(
        int Id,
        string AdjustmentNo,
        DateTime AdjustmentDate,
        string Type,
        string? Reason,
        IReadOnlyList<StockAdjustmentLineResultDto> Lines);

    /// <summary>
    /// List-row form of an adjustment, where LineCount stands in for the lines to keep listings
    /// light.
    /// </summary>
    public record StockAdjustmentListItemDto(
        int Id,
        string AdjustmentNo,
        DateTime AdjustmentDate,
        string Type,
        string? Reason,
        int LineCount);
}
