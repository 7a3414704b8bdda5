/*
 * Turns a caller-supplied query of fuel trip adjustments into display records. QueryAdjustments
 * runs that query once as a flat projection, then fetches delivery, stock adjustment, purchase
 * return and stock transfer numbers through _db with one query per kind, keyed by the distinct ids
 * the rows reference. ToAdjustmentDto then merges each row with those lookup maps.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    /// <summary>
    /// The delivery number arrives already resolved, but the three stock-document ids stay raw so
    /// ToAdjustmentDto can choose which lookup map to read.
    /// </summary>
    private sealed record AdjustmentRow(
        int Id, string AdjustmentNo, DateTime CreatedAt, int FuelTripId, string TripNo, string? TankerName,
        int ProductId, string ProductName, FuelAdjustmentKind Kind, FuelAdjustmentStatus Status,
        decimal QuantityLiters, decimal? ExpectedLiters, decimal? MeasuredLiters, bool WithinTolerance,
        string? Reason, string? Notes, string? DecisionNote, string? DeliveryNo,
        int? StockAdjustmentId, int? PurchaseReturnId, int? StockTransferId);

    /// <summary>
    /// If an id is set but missing from its map, GetValueOrDefault gives null and the later ids are
    /// not tried: a row with StockAdjustmentId 5 absent from adjustmentNos gets a null document
    /// number even when PurchaseReturnId is also set.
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

        // CreatedAt is stamped as UTC whatever its stored Kind, then shown in the server's local
        // time; the enums are sent by name.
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

    /// <summary>
    /// Projects the given adjustments to their display records, newest query order kept, with
    /// the numbers of the linked delivery and stock documents looked up once per kind.
    /// </summary>
    private async Task<IReadOnlyList<FuelAdjustmentDto>> QueryAdjustments(IQueryable<FuelTripAdjustment> query, CancellationToken ct)
    {
        // No ordering is added here, so rows keep whatever order the caller's query set. A missing
        // product yields an empty name and a missing tanker yields null.
        var rows = await query.AsNoTracking()
            .Select(a => new
            {
                a.Id, a.AdjustmentNo, a.CreatedAt, a.FuelTripId, TripNo = a.FuelTrip!.TripNo,
                TankerName = a.FuelTrip.Tanker != null ? a.FuelTrip.Tanker.Name : null,
                a.ProductId, ProductName = a.Product != null ? a.Product.Name : "",
                a.Kind, a.Status, a.QuantityLiters, a.ExpectedLiters, a.MeasuredLiters, a.WithinTolerance,
                a.Reason, a.Notes, a.DecisionNote, a.FuelDeliveryId,
                a.StockAdjustmentId, a.PurchaseReturnId, a.StockTransferId,
            })
            .ToListAsync(ct);

        // Only distinct, non-null ids go into the Contains filter; when no row has a delivery, the
        // list is empty and the lookup returns an empty map.
        var deliveryIds = rows.Where(r => r.FuelDeliveryId != null).Select(r => r.FuelDeliveryId!.Value).Distinct().ToList();
        var deliveryNos = await _db.FuelDeliveries.AsNoTracking().Where(d => deliveryIds.Contains(d.Id))
            .ToDictionaryAsync(d => d.Id, d => d.DeliveryNo, ct);
        // Each kind gets its own lookup query, so a call costs the main query plus four more,
        // however many rows there are.
        var adjustmentIds = rows.Where(r => r.StockAdjustmentId != null).Select(r => r.StockAdjustmentId!.Value).Distinct().ToList();
        var adjustmentNos = await _db.StockAdjustments.AsNoTracking().Where(s => adjustmentIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.AdjustmentNo, ct);
        var returnIds = rows.Where(r => r.PurchaseReturnId != null).Select(r => r.PurchaseReturnId!.Value).Distinct().ToList();
        var returnNos = await _db.PurchaseReturns.AsNoTracking().Where(s => returnIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.ReturnNo, ct);
        var transferIds = rows.Where(r => r.StockTransferId != null).Select(r => r.StockTransferId!.Value).Distinct().ToList();
        var transferNos = await _db.StockTransfers.AsNoTracking().Where(s => transferIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.TransferNo, ct);

        // A delivery id with no matching delivery leaves DeliveryNo null instead of failing.
        return rows.Select(r => ToAdjustmentDto(new AdjustmentRow(
                r.Id, r.AdjustmentNo, r.CreatedAt, r.FuelTripId, r.TripNo, r.TankerName,
                r.ProductId, r.ProductName, r.Kind, r.Status, r.QuantityLiters, r.ExpectedLiters, r.MeasuredLiters,
                r.WithinTolerance, r.Reason, r.Notes, r.DecisionNote,
                r.FuelDeliveryId is int did ? deliveryNos.GetValueOrDefault(did) : null,
                r.StockAdjustmentId, r.PurchaseReturnId, r.StockTransferId),
            adjustmentNos, returnNos, transferNos))
            .ToList();
    }
}
