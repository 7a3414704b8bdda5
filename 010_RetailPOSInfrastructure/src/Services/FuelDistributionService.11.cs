using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    /// <summary>
    /// Flat projection of one discrepancy with its trip, tanker and product. At most the first
    /// non-null of the three document ids is shown.
    /// </summary>
    private sealed record AdjustmentRow(
        int Id, string AdjustmentNo, DateTime CreatedAt, int FuelTripId, string TripNo, string? TankerName,
        int ProductId, string ProductName, FuelAdjustmentKind Kind, FuelAdjustmentStatus Status,
        decimal QuantityLiters, decimal? ExpectedLiters, decimal? MeasuredLiters, bool WithinTolerance,
        string? Reason, string? Notes, string? DecisionNote, string? DeliveryNo,
        int? StockAdjustmentId, int? PurchaseReturnId, int? StockTransferId);

    /// <summary>
    /// Maps one row to its display record. The lookups give document numbers by id; a missing entry
    /// yields a null number rather than an exception.
    /// </summary>
    private static FuelAdjustmentDto ToAdjustmentDto(
        AdjustmentRow r,
        IReadOnlyDictionary<int, string> adjustmentNos,
        IReadOnlyDictionary<int, string> returnNos,
        IReadOnlyDictionary<int, string> transferNos)
    {
        // The linked document is the stock adjustment, else the purchase return, else the stock transfer.
        var documentNo = r.StockAdjustmentId is int stockAdjustmentId ? adjustmentNos.GetValueOrDefault(stockAdjustmentId)
            : r.PurchaseReturnId is int purchaseReturnId ? returnNos.GetValueOrDefault(purchaseReturnId)
            : r.StockTransferId is int stockTransferId ? transferNos.GetValueOrDefault(stockTransferId)
            : null;

        // CreatedAt is treated as UTC whatever its Kind, so SpecifyKind stops ToLocalTime from
        // shifting an Unspecified value as if it were local. Kind and Status go out as their enum
        // names.
        return new FuelAdjustmentDto(
            r.Id,
            r.AdjustmentNo,
            DateTime.SpecifyKind(r.CreatedAt, DateTimeKind.Utc).ToLocalTime(),
            r.FuelTripId,
            r.TripNo,
            r.TankerName,
            r.ProductId,
            r.ProductName,
            r.Kind.ToString(),
            r.Status.ToString(),
            r.QuantityLiters,
            r.ExpectedLiters,
            r.MeasuredLiters,
            r.WithinTolerance,
            r.Reason,
            r.Notes,
            r.DecisionNote,
            r.DeliveryNo,
            documentNo);
    }
}
