/*
 * Builds a report of the Missing and Found adjustments on fuel trips, optionally narrowed by
 * creation time and status. Each row is projected flat with its trip, tanker, product and delivery
 * names. The report then looks up the document numbers of linked stock adjustments, purchase
 * returns and stock transfers in three batched queries. It returns the rows newest Id first.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    /// <summary>
    /// Null or blank filters are skipped, so calling with all nulls returns every Missing and Found
    /// adjustment.
    /// </summary>
    public async Task<IReadOnlyList<FuelAdjustmentDto>> GetFuelAdjustmentsReportAsync(
        DateTime? from, DateTime? to, string? status, CancellationToken ct = default)
    {
        // Only the Missing and Found kinds are kept; any other kind never reaches the report.
        var query = _db.FuelTripAdjustments
            .AsNoTracking()
            .Where(a => a.Kind == FuelAdjustmentKind.Missing || a.Kind == FuelAdjustmentKind.Found);

        // Both bounds are inclusive and compare full timestamps, so a to value at midnight leaves
        // out rows created later that day.
        if (from.HasValue) query = query.Where(a => a.CreatedAt >= from);
        if (to.HasValue) query = query.Where(a => a.CreatedAt <= to);
        // A status that does not parse as FuelAdjustmentStatus adds no filter instead of failing,
        // so a typo returns every status.
        if (!string.IsNullOrWhiteSpace(status) &&
            Enum.TryParse<FuelAdjustmentStatus>(status, out var st))
            query = query.Where(a => a.Status == st);

        // Resolve each document-number lookup as one query over just the collected ids.
        var rows = await query
            .Select(a => new
            {
                a.Id,
                a.AdjustmentNo,
                a.CreatedAt,
                a.FuelTripId,
                TripNo = a.FuelTrip.TripNo,
                TankerName = a.FuelTrip.Tanker.Name,
                a.ProductId,
                ProductName = a.Product.Name,
                a.Kind,
                a.Status,
                a.QuantityLiters,
                a.ExpectedLiters,
                a.MeasuredLiters,
                a.WithinTolerance,
                a.Reason,
                a.Notes,
                a.DecisionNote,
                DeliveryNo = a.FuelDelivery != null ? a.FuelDelivery.DeliveryNo : null,
                a.StockAdjustmentId,
                a.PurchaseReturnId,
                a.StockTransferId,
            })
            .ToListAsync(ct);

        // The id lists can hold duplicates when several adjustments share one document, which does
        // not change the Contains lookups that follow.
        var stockAdjustmentIds = rows.Where(r => r.StockAdjustmentId.HasValue).Select(r => r.StockAdjustmentId!.Value).ToList();
        var returnIds = rows.Where(r => r.PurchaseReturnId.HasValue).Select(r => r.PurchaseReturnId!.Value).ToList();
        var transferIds = rows.Where(r => r.StockTransferId.HasValue).Select(r => r.StockTransferId!.Value).ToList();

        // Each dictionary maps a document id to its number, for looking the numbers up in memory
        // below.
        var adjustmentNos = await _db.StockAdjustments
            .AsNoTracking()
            .Where(s => stockAdjustmentIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.AdjustmentNo, ct);
        var returnNos = await _db.PurchaseReturns
            .AsNoTracking()
            .Where(s => returnIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.ReturnNo, ct);
        var transferNos = await _db.StockTransfers
            .AsNoTracking()
            .Where(s => transferIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.TransferNo, ct);

        // The sort runs in memory after loading. A linked id with no matching document gives a
        // null number, and the id itself is still kept.
        return rows
            .OrderByDescending(r => r.Id)
            .Select(r => new FuelAdjustmentDto(
                r.Id, r.AdjustmentNo, r.CreatedAt, r.FuelTripId, r.TripNo, r.TankerName,
                r.ProductId, r.ProductName, r.Kind.ToString(), r.Status.ToString(),
                r.QuantityLiters, r.ExpectedLiters, r.MeasuredLiters, r.WithinTolerance,
                r.Reason, r.Notes, r.DecisionNote, r.DeliveryNo,
                r.StockAdjustmentId, r.StockAdjustmentId.HasValue && adjustmentNos.TryGetValue(r.StockAdjustmentId.Value, out var aNo) ? aNo : null,
                r.PurchaseReturnId, r.PurchaseReturnId.HasValue && returnNos.TryGetValue(r.PurchaseReturnId.Value, out var rNo) ? rNo : null,
                r.StockTransferId, r.StockTransferId.HasValue && transferNos.TryGetValue(r.StockTransferId.Value, out var tNo) ? tNo : null))
            .ToList();
    }
}
