/*
 * Records an adjustment against one product on an active fuel trip and returns it as a DTO. A
 * repeated request key returns the earlier adjustment. Shortage, loss and excess rows are saved in
 * a transaction, posted at once when within the tolerance percentage, and the trip status is
 * refreshed. Surplus and transfer rows are saved first and then produce a purchase return or a
 * stock transfer. A failure there marks the row Rejected and rethrows; success marks it Approved
 * and links the document.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

/// <inheritdoc cref="IFuelDistributionService"/>
public partial class FuelDistributionService : IFuelDistributionService
{
    public async Task<FuelAdjustmentDto> RecordAdjustmentLockedAsync(RecordFuelAdjustmentDto dto, FuelAdjustmentKind kind,
        CancellationToken ct = default)
    {
        // The request key makes the call idempotent: a retried submission gets the adjustment
        // already stored instead of a second row with a new number.
        var existing = await _db.FuelTripAdjustments.AsNoTracking()
            .FirstOrDefaultAsync(a => a.RequestKey == dto.RequestKey, ct);
        if (existing != null) return (await GetAdjustmentAsync(existing.Id, ct))!;

        var trip = await _db.FuelTrips.AsNoTracking()
                       .Include(t => t.Tanker)
                       .Include(t => t.Loads)
                       .FirstOrDefaultAsync(t => t.Id == dto.FuelTripId, ct)
                   ?? throw new InvalidOperationException("Trip not found.");

        // Only trips whose status passes IsActive accept adjustments, and the product must appear
        // among the trip's loads, so every adjustment points at fuel the trip carried.
        if (!IsActive(trip.Status))
            throw new InvalidOperationException($"Trip {trip.TripNo} is {trip.Status}.");
        if (!trip.Loads.Any(l => l.ProductId == dto.ProductId))
            throw new InvalidOperationException($"That product was not loaded on trip {trip.TripNo}.");

        var balance = await BalanceOfAsync(trip.Id, dto.ProductId, ct);
        // A shortage records fuel that was never there, so it may exceed what is left, and an excess
        // adds litres; every other kind removes real litres and must fit the available balance.
        if (kind is not (FuelAdjustmentKind.Shortage or FuelAdjustmentKind.Excess) && dto.QuantityLiters > balance.Available)
            throw new InvalidOperationException(
                $"Only {Math.Max(0m, balance.Available):N3} L is available on trip {trip.TripNo} - " +
                $"{dto.QuantityLiters:N3} L cannot be taken out.");

        // Every kind builds the same row; shortage and loss start Pending, while excess, surplus
        // and transfer start AwaitingApproval until a later step changes it.
        var row = new FuelTripAdjustment
        {
            AdjustmentNo = await NextNumberAsync(_db.FuelTripAdjustments, a => a.AdjustmentNo, "FAD", ct),
            FuelTripId = trip.Id, ProductId = dto.ProductId, Kind = kind,
            QuantityLiters = dto.QuantityLiters,
            ExpectedLiters = dto.ExpectedLiters, MeasuredLiters = dto.MeasuredLiters,
            Reason = dto.Reason.Trim(), Notes = dto.Notes,
            ToWarehouseId = dto.ToWarehouseId,
            RequestedByUserId = dto.RequestedByUserId,
            RequestKey = dto.RequestKey,
            Status = kind is FuelAdjustmentKind.Shortage or FuelAdjustmentKind.Loss
                ? FuelAdjustmentStatus.Pending
                : FuelAdjustmentStatus.AwaitingApproval
        };

        // A shortage or an excess is a stock adjustment of the tanker (PostQuantityAdjustmentAsync).
        if (kind is FuelAdjustmentKind.Shortage or FuelAdjustmentKind.Loss or FuelAdjustmentKind.Excess)
        {
            decimal tolerance = await GetTolerancePctAsync(ct);
            // Tolerance is the adjustment as a percentage of litres loaded: 40 L against 10,000 L
            // loaded is 0.4%, within a 0.5% setting. With nothing loaded the row is never within
            // tolerance, which also avoids dividing by zero.
            row.WithinTolerance = balance.Loaded > 0 && dto.QuantityLiters / balance.Loaded * 100 <= tolerance;
            // Inserting the row, the optional automatic posting and the status refresh share one
            // transaction; if any step throws, disposing the uncommitted transaction discards them
            // together.
            await using var tx = await _db.Database.BeginTransactionAsync(ct);
            _db.FuelTripAdjustments.Add(row);
            await _db.SaveChangesAsync(ct);
            // Rows outside tolerance are only stored, keeping their initial status, and wait for a
            // separate decision.
            if (row.WithinTolerance)
                await PostQuantityAdjustmentAsync(
                    row, dto.RequestedByUserId,
                    $"Within the {tolerance:0.##}% tolerance - posted automatically.", ct);
            await RefreshTripStatusAsync(trip.Id, ct);
            await tx.CommitAsync(ct);
            return (await GetAdjustmentAsync(row.Id, ct))!;
        }

        if (kind == FuelAdjustmentKind.Transfer)
        {
            var target = await _db.Warehouses.AsNoTracking()
                             .FirstOrDefaultAsync(w => w.Id == dto.ToWarehouseId && w.IsActive, ct)
                         ?? throw new InvalidOperationException("Choose an active storage location.");
            // Query filters are ignored so that any warehouse owned by a tanker, even one the
            // filters would hide, is refused as a destination.
            if (await _db.Tankers.IgnoreQueryFilters().AnyAsync(t => t.WarehouseId == target.Id, ct))
                throw new InvalidOperationException(
                    "Fuel cannot be transferred into another tanker's stock here - choose a storage location.");
        }

        // This save is outside any transaction, so the row and its number exist even if creating
        // the purchase return or transfer fails below; the catch block then records that outcome
        // on it.
        _db.FuelTripAdjustments.Add(row);
        await _db.SaveChangesAsync(ct);
        var adjustmentId = row.Id;

        int documentId;
        try
        {
            var product = await _db.Products.AsNoTracking().FirstAsync(p => p.Id == dto.ProductId, ct);
            if (kind == FuelAdjustmentKind.Surplus)
            {
                // Putting fuel back to the seller is a purchase return.
                var purchaseLine = await _db.PurchaseInvoiceLines.AsNoTracking()
                    .FirstOrDefaultAsync(l => l.PurchaseInvoiceId == trip.PurchaseInvoiceId
                                              && l.ProductId == dto.ProductId, ct)
                    ?? throw new InvalidOperationException("The trip's purchase invoice has no line for this product.");

                var result = await _purchaseReturns.CreateReturnAsync(new CreatePurchaseReturnDto(
                        trip.PurchaseInvoiceId,
                        $"Fuel returned to depot from trip {trip.TripNo}: " + dto.Reason.Trim(),
                        dto.RefundMode,
                        row.AdjustmentNo,
                        new[]
                        {
                            new PurchaseReturnLineInputDto(purchaseLine.Id, dto.QuantityLiters,
                                purchaseLine.UnitCost, dto.Reason.Trim())
                        }),
                    dto.RequestedByUserId ?? 0, ct);
                documentId = result.Id;
            }
            else
            {
                // Moved fuel is a depot-to-depot stock transfer carrying the product's cost.
                var transfer = await _transfers.CreateAsync(new CreateStockTransferDto(
                    trip.Tanker.WarehouseId,
                    dto.ToWarehouseId!.Value,
                    row.AdjustmentNo,
                    $"Fuel from trip {trip.TripNo} ({trip.Tanker.Code}): {dto.Reason.Trim()}",
                    new[] { new StockTransferLineInputDto(dto.ProductId, dto.QuantityLiters,
                        product.CostPrice) }), ct);
                documentId = transfer.Id;
            }
        }
        catch (Exception ex)
        {
            // Clearing the tracker drops any entities the failed call left pending, so the next
            // save writes only the rejection; the original exception is then rethrown to the
            // caller.
            _db.ChangeTracker.Clear();
            var stuck = await _db.FuelTripAdjustments.FirstAsync(a => a.Id == adjustmentId, ct);
            stuck.Status = FuelAdjustmentStatus.Rejected;
            stuck.DecisionNote = "Not posted: " + ex.Message;
            stuck.DecidedAt = DateTime.Now;
            await _db.SaveChangesAsync(ct);
            throw;
        }

        // The row is reloaded after clearing the tracker so the approval is written onto a freshly
        // read copy rather than the instance added earlier.
        _db.ChangeTracker.Clear();
        var adjustment = await _db.FuelTripAdjustments.FirstAsync(a => a.Id == adjustmentId, ct);
        adjustment.Status = FuelAdjustmentStatus.Approved;
        adjustment.DecidedByUserId = dto.RequestedByUserId;
        adjustment.DecidedAt = DateTime.Now;
        // Which link is set depends on the kind: surplus rows point to the purchase return, others
        // to the stock transfer.
        if (kind == FuelAdjustmentKind.Surplus)
            adjustment.PurchaseReturnId = documentId;
        else
            adjustment.StockTransferId = documentId;
        await _db.SaveChangesAsync(ct);

        // The trip status is refreshed after approval because the litres moved off the tanker
        // change its balance.
        await RefreshTripStatusAsync(trip.Id, ct);
        return (await GetAdjustmentAsync(adjustmentId, ct))!;
    }
}
