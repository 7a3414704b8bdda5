/*
 * Handles the decision side of fuel trip adjustments, along with the settings and lookups around
 * them. Rejecting a pending shortage or excess record runs inside LockedAsync, refreshes the trip
 * status and reloads the record as a DTO. Posting a record creates a stock adjustment document and
 * a stock movement in the tanker's warehouse, writes a balancing journal when the value is
 * positive, and then marks the record Posted. The class also reads and writes the tolerance
 * percentage, finds the last purchase rate for a supplier and product, and defines Balance for
 * per-product litre arithmetic.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    /// <summary>One-half of one percent.</summary>
    public static readonly decimal DefaultTolerancePct = 0.5m;

    /// <summary>Modes accepted for money taken against a delivery.</summary>
    private static readonly string[] ReceivedPaymentModes
        = ["Cash", "Bank", "Cheque", "Card", "Wallet", "UpiQr"];

    /// <summary>Modes accepted for the tanker load, including credit.</summary>
    private static readonly string[] PurchasePaymentModes
        = ["Cash", "Bank", "Cheque", "Card", "Wallet", "UpiQr", "Credit"];

    public Task<FuelAdjustmentDto> RejectAdjustmentAsync(
        int adjustmentId, int userId, string note, CancellationToken ct = default)
    {
        // The note is checked before taking the lock, so a blank note fails without reading the
        // database.
        if (string.IsNullOrWhiteSpace(note))
            throw new InvalidOperationException("Enter why the record is rejected.");

        return LockedAsync<FuelAdjustmentDto>(async () =>
        {
            var adjustment = await _db.FuelTripAdjustments
                .FirstOrDefaultAsync(a => a.Id == adjustmentId, ct)
                ?? throw new KeyNotFoundException("Record not found.");

            // Rejecting twice returns the existing result instead of throwing, so a repeated
            // request has no further effect.
            if (adjustment.Status == FuelAdjustmentStatus.Rejected)
                return await GetAdjustmentAsync(adjustmentId, ct);

            // Any state other than Pending or Rejected, such as Posted, cannot be rejected.
            if (adjustment.Status != FuelAdjustmentStatus.Pending)
                throw new InvalidOperationException(
                    $"{adjustment.AdjustmentNo} is {adjustment.Status} - only a pending record can be rejected.");

            adjustment.Status = FuelAdjustmentStatus.Rejected;
            adjustment.DecidedByUserId = userId;
            adjustment.DecidedAt = DateTime.Now;
            adjustment.DecisionNote = note.Trim();
            await _db.SaveChangesAsync(ct);

            await RefreshTripStatusAsync(adjustment.FuelTripId, ct);
            return await GetAdjustmentAsync(adjustmentId, ct);
        }, ct);
    }

    /// <summary>
    /// The adjustment must be a tracked entity, because the final SaveChangesAsync is what persists
    /// its new status and links. Quantity is valued at the product's current CostPrice. A shortage
    /// lowers stock and an excess raises it.
    /// </summary>
    private async Task PostQuantityAdjustmentAsync(
        FuelTripAdjustment adjustment, int? userId, string decisionNote, CancellationToken ct)
    {
        var now = DateTime.Now;
        // Posting is refused unless the accounting period for the current time is open.
        await _db.EnsurePeriodOpenAsync(now, ct);

        var trip = await _db.FuelTrips
            .AsNoTracking()
            .Include(t => t.Tanker)
            .FirstAsync(t => t.Id == adjustment.FuelTripId, ct);
        var product = await _db.Products
            .AsNoTracking()
            .FirstAsync(p => p.Id == adjustment.ProductId, ct);

        var shortage = adjustment.Kind == FuelAdjustmentKind.Shortage;
        var unitCost = product.CostPrice;

        string adjustmentNo;
        // The configured numbering sequence is used when it is enabled. Otherwise a number is
        // built from a monthly prefix.
        if ((await _numbering.GetFormatAsync("StockAdjustment", ct))?.IsEnabled ?? false)
        {
            adjustmentNo = await _numbering.GenerateAndConsumeNextNumberAsync("StockAdjustment", ct);
        }
        else
        {
            // Rows hidden by query filters are counted too, so those numbers are not reused. For
            // example, 12 existing numbers under the prefix give the suffix 00013.
            var prefix = "ADJ-" + DateTime.UtcNow.ToString("yyMM") + "-";
            var count = await _db.StockAdjustments
                .IgnoreQueryFilters()
                .CountAsync(a => a.AdjustmentNo.StartsWith(prefix), ct);
            adjustmentNo = prefix + (count + 1).ToString("D5");
        }

        var reason = (shortage ? "Fuel shortage" : "Fuel excess") + " - trip " + trip.TripNo;

        var stockAdjustment = new StockAdjustment
        {
            AdjustmentNo = adjustmentNo,
            AdjustmentDate = now,
            WarehouseId = trip.Tanker.WarehouseId,
            Type = shortage ? StockAdjustmentType.Decrease : StockAdjustmentType.Increase,
            Reason = reason,
            Reference = adjustment.AdjustmentNo,
            Notes = adjustment.Reason,
            CostAffected = true,
            ApprovalStatus = ApprovalStatus.Approved,
            ApprovedByUserId = userId,
            ApprovedAt = now
        };
        stockAdjustment.Lines.Add(new StockAdjustmentLine
        {
            ProductId = product.Id,
            QuantityBaseUnit = adjustment.QuantityLiters,
            UnitCost = unitCost,
            Reason = adjustment.Reason
        });
        _db.StockAdjustments.Add(stockAdjustment);
        // Saving here assigns stockAdjustment.Id, which the stock movement below uses as its
        // reference.
        await _db.SaveChangesAsync(ct);

        // The quantity is signed for the movement: a shortage of 40 L is recorded as -40, and an
        // excess as +40.
        await _stock.RecordMovementAsync(
            product.Id,
            null,
            trip.Tanker.WarehouseId,
            shortage ? -adjustment.QuantityLiters : adjustment.QuantityLiters,
            product.BaseUnitId,
            unitCost,
            StockReferenceType.StockAdjustment,
            stockAdjustment.Id,
            now,
            ct);

        // For example, 12.5 L at a cost of 95.375 is 1192.1875, which rounds to 1192.19. When the
        // value is zero, no journal is written, but stock is still adjusted and the record is
        // still posted.
        var amount = Math.Round(adjustment.QuantityLiters * unitCost, 2, MidpointRounding.AwayFromZero);
        if (amount > 0m)
        {
            var lossAccount = await _db.GetSystemAccountAsync(LossGainAccountCode, ct);
            var inventoryAccount = await _db.GetSystemAccountAsync("1200", ct);

            var journal = new JournalEntry
            {
                VoucherNo = "JV-" + adjustment.AdjustmentNo,
                VoucherType = VoucherType.Journal,
                EntryDate = now,
                Description = $"{reason}: {adjustment.QuantityLiters:N3} L {product.Name}",
                ReferenceNo = adjustment.AdjustmentNo,
                Lines = new List<JournalEntryLine>
                {
                    new JournalEntryLine
                    {
                        // A shortage debits the loss/gain account and credits inventory account
                        // 1200. An excess reverses the two sides.
                        AccountId = shortage ? lossAccount.Id : inventoryAccount.Id,
                        DebitAmount = amount,
                        CreditAmount = 0m
                    },
                    new JournalEntryLine
                    {
                        AccountId = shortage ? inventoryAccount.Id : lossAccount.Id,
                        DebitAmount = 0m,
                        CreditAmount = amount
                    }
                }
            };
            _db.JournalEntries.Add(journal);
            await _db.SaveChangesAsync(ct);
            // The journal Id exists only after the save above.
            adjustment.JournalEntryId = journal.Id;
        }

        // Only the last save stores the links and the Posted status. If an earlier step throws,
        // the record keeps its previous status.
        adjustment.StockAdjustmentId = stockAdjustment.Id;
        adjustment.Status = FuelAdjustmentStatus.Posted;
        adjustment.DecidedByUserId = userId;
        adjustment.DecidedAt = now;
        adjustment.DecisionNote = decisionNote;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// With pendingOnly set, the date range is ignored and every pending record matches. The
    /// product and tanker filters apply in both cases. At most the newest 2000 records, by Id, are
    /// returned.
    /// </summary>
    public async Task<IReadOnlyList<FuelAdjustmentDto>> GetAdjustmentsAsync(
        FuelReportFilterDto filter, bool pendingOnly, CancellationToken ct = default)
    {
        var query = _db.FuelTripAdjustments.AsQueryable();

        if (pendingOnly)
        {
            query = query.Where(a => a.Status == FuelAdjustmentStatus.Pending);
        }
        else
        {
            // The range covers whole days: it runs from midnight of FromDate up to, but not
            // including, midnight after ToDate. Both bounds are converted to UTC to match
            // CreatedAt.
            var fromUtc = filter.FromDate.Date.ToUniversalTime();
            var toUtc = filter.ToDate.Date.AddDays(1).ToUniversalTime();
            query = query.Where(a => a.CreatedAt >= fromUtc && a.CreatedAt < toUtc);
        }

        if (filter.ProductId is int productId)
            query = query.Where(a => a.ProductId == productId);

        if (filter.TankerId is int tankerId)
            query = query.Where(a => a.FuelTrip.TankerId == tankerId);

        return await QueryAdjustments(query.OrderByDescending(a => a.Id).Take(2000), ct);
    }

    private async Task<FuelAdjustmentDto> GetAdjustmentAsync(int id, CancellationToken ct)
    {
        // Single throws when no record has this Id.
        return (await QueryAdjustments(_db.FuelTripAdjustments.Where(a => a.Id == id), ct)).Single();
    }

    public async Task<decimal> GetTolerancePctAsync(CancellationToken ct = default)
    {
        var raw = await _settings.GetValueAsync(ToleranceSettingKey, ct);
        // A missing, unparsable or negative stored value falls back to DefaultTolerancePct. The
        // 10% upper limit is enforced only when saving, not when reading.
        return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var pct) && pct >= 0m
            ? pct
            : DefaultTolerancePct;
    }

    public async Task SetTolerancePctAsync(decimal pct, CancellationToken ct = default)
    {
        if (pct < 0m || pct > 10m)
            throw new InvalidOperationException("The tolerance must be between 0% and 10%.");

        // The value is stored in invariant culture so the parse above reads it back the same way.
        await _settings.SetValueAsync(ToleranceSettingKey, pct.ToString(CultureInfo.InvariantCulture), ct);
    }

    /// <summary>
    /// Takes the load with the highest Id for this supplier and product, skipping cancelled trips.
    /// Returns null when there is no such load.
    /// </summary>
    public async Task<decimal?> GetLastPurchaseRateAsync(int supplierId, int productId, CancellationToken ct = default)
    {
        return await _db.FuelTripLoads
            .AsNoTracking()
            .Where(l => l.ProductId == productId
                        && l.FuelTrip.SupplierId == supplierId
                        && l.FuelTrip.Status != FuelTripStatus.Cancelled)
            .OrderByDescending(l => l.Id)
            .Select(l => (decimal?)l.PurchaseRate)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Holds per-product litre totals for a trip, from which the quantity still on the tanker is
    /// derived.
    /// </summary>
    public sealed class Balance
    {
        public decimal Loaded;
        public decimal Delivered;
        public decimal Reserved;
        public decimal Shortage;
        public decimal Excess;
        public decimal Returned;
        public decimal Transferred;
        /// <summary>
        /// Rate is not used in either derived quantity.
        /// </summary>
        public decimal Rate;

        /// <summary>
        /// For example, Loaded 10000, Delivered 6000, Shortage 50, Returned 0, Transferred 1000 and
        /// Excess 20 give a Remaining of 2970.
        /// </summary>
        public decimal Remaining => Loaded - Delivered - Shortage - Returned - Transferred + Excess;

        /// <summary>
        /// Continuing the example, with Reserved at 500, Available is 2470. Available can go
        /// negative if reservations exceed Remaining.
        /// </summary>
        public decimal Available => Remaining - Reserved;
    }
}
