using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    /// <summary>
    /// Cancel a trip that nothing has happened to — loaded at the depot, no deliveries,
    /// no reconciliation. The depot invoice is emptied and cancelled (so the trip shows
    /// on no payable), the tanker is released for the next trip, and the trip remains as
    /// a historical record with its reason. A trip with deliveries or adjustments is not
    /// cancelled: reverse the deliveries and the reconciliation instead.
    /// </summary>
    public Task<FuelTripDetailDto> CancelTripAsync(int id, int userId, string reason,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("Enter the reason for cancelling the trip.");
        return LockedAsync(async () =>
        {
            var trip = await _db.FuelTrips.Include(t => t.Tanker)
                                          .FirstOrDefaultAsync(t => t.Id == id, ct)
                       ?? throw new KeyNotFoundException("Trip not found.");
            // Cancelling a trip that is already cancelled returns its current state, so a repeated
            // request does no harm.
            if (trip.Status == FuelTripStatus.Cancelled) return await GetTripAsync(id, ct);
            if (trip.Status == FuelTripStatus.Closed)
                throw new InvalidOperationException("Trip " + trip.TripNo + " is completed - it cannot be cancelled.");
            // Cancelled and reversed deliveries do not block cancelling the trip. Any other
            // status, including Reversing, does.
            var activeDeliveries = await _db.FuelDeliveries.AnyAsync(d => d.FuelTripId == id
                && d.Status != FuelDeliveryStatus.Cancelled && d.Status != FuelDeliveryStatus.Reversed, ct);
            if (activeDeliveries)
                throw new InvalidOperationException("Trip " + trip.TripNo
                    + " has deliveries - cancel the drafts and reverse the confirmed ones first.");
            // Rejected records are ignored, and every other adjustment status blocks cancellation.
            var hasRecords = await _db.FuelTripAdjustments.AnyAsync(a => a.FuelTripId == id
                && a.Status != FuelAdjustmentStatus.Rejected, ct);
            if (hasRecords)
                throw new InvalidOperationException("Trip " + trip.TripNo + " has shortage/return records - it can no"
                    + " longer be cancelled; empty it through the reconciliation screen instead.");
            await using var tx = await _db.Database.BeginTransactionAsync(ct);
            try
            {
                // The depot invoice is voided through the purchases service before the trip
                // changes. If voiding fails, the trip stays open and the transaction rolls back.
                await _purchases.VoidInvoiceAsync(trip.PurchaseInvoiceId, userId,
                    "Fuel trip " + trip.TripNo + " cancelled: " + reason.Trim(), ct);
                // The trip is reloaded after the void. The purchases service may have changed the
                // tracked entities through the same context.
                trip = await _db.FuelTrips.Include(t => t.Tanker).FirstAsync(t => t.Id == id, ct);
                trip.Status = FuelTripStatus.Cancelled;
                trip.CancelReason = reason.Trim();
                trip.CompletedAt = DateTime.Now;
                // A null tanker is allowed here, so only a trip that has a tanker releases it.
                if (trip.Tanker != null) trip.Tanker.Status = TankerStatus.Idle;
                await _db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
            }
            catch { await tx.RollbackAsync(CancellationToken.None); _db.ChangeTracker.Clear(); throw; }
            return await GetTripAsync(id, ct);
        }, ct);
    }

#if LEGACY_DUPLICATE // forwards to a locked body that no file holds; FuelDistributionService.DeliveryCreation.cs is built
    /// <summary>
    /// Checks that need no database run before taking the lock, so bad input fails fast. A
    /// non-blank request key is required, and the locked step gets it unchanged.
    /// </summary>
    public async Task<FuelDeliveryDto> CreateDeliveryAsync(CreateFuelDeliveryDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.RequestKey))
            throw new InvalidOperationException("Missing request key.");
        if (dto.QuantityLiters <= 0)
            throw new InvalidOperationException("The delivered quantity must be greater than zero litres.");
        if (dto.Rate <= 0) throw new InvalidOperationException("The selling rate must be greater than zero.");
        // A null meter skips this check. When the meter is present it must be at least the
        // received quantity. A higher meter becomes a shortage on confirmation, and a lower one
        // belongs on the reconciliation screen.
        if (dto.MeterQuantityLiters is { } meter && meter < dto.QuantityLiters)
            throw new InvalidOperationException("The tanker meter cannot show less than the station received - record the"
                + " difference as an excess on the reconciliation screen.");
        if (dto.DiscountAmount < 0 || dto.AmountReceived < 0)
            throw new InvalidOperationException("Amounts cannot be negative.");
        // The discount may equal the full value, leaving a zero-amount delivery. Example: 1,000 L
        // at 2.50 allows a discount of up to 2,500.
        if (dto.DiscountAmount > dto.QuantityLiters * dto.Rate)
            throw new InvalidOperationException("The discount cannot be more than the delivery's value.");
        // The payment mode is checked only when money was received, so a pure credit delivery may
        // carry any mode.
        if (dto.AmountReceived > 0 && !ReceivedPaymentModes.Contains(dto.PaymentMode))
            throw new InvalidOperationException("Unknown payment method \"" + dto.PaymentMode + "\".");
        return await LockedAsync(() => CreateDeliveryLockedAsync(dto, ct), ct);
    }
#endif

    public Task<FuelDeliveryDto> ConfirmDeliveryAsync(int deliveryId, int shiftSessionId, int userId, CancellationToken ct = default)
    {
        return LockedAsync(() => ConfirmDeliveryLockedAsync(deliveryId, shiftSessionId, userId, ct), ct);
    }

    /// <summary>
    /// Finish the confirmation: the delivery's link to its invoice, and — when the
    /// station received less fuel than the tanker meter shows (a real shortage, not a
    /// fee) — the shortage's adjustment record. Called once per confirmation, including
    /// a confirmation the sales service answers idempotently, so a record that failed to
    /// be written is retried by confirming again.
    /// </summary>
    private async Task FinalizeConfirmedAsync(FuelDelivery delivery, int salesInvoiceId,
        int? userId, CancellationToken ct)
    {
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        delivery.Status = FuelDeliveryStatus.Confirmed;
        delivery.SalesInvoiceId = salesInvoiceId;
        // The ??= assignments keep the time and user from the first confirmation when a
        // confirmation is retried.
        delivery.ConfirmedAt ??= DateTime.Now;
        delivery.ConfirmedByUserId ??= userId;
        // The status and invoice link are saved first and inside the transaction, so a failure
        // further on rolls back the whole confirmation.
        await _db.SaveChangesAsync(ct);

        // The shortage record is keyed to the delivery and looked up first. A repeated
        // confirmation therefore adds no second shortage, and it still creates one that failed to
        // save before.
        if (delivery.MeterQuantityLiters is { } meter && meter > delivery.QuantityLiters
            && !await _db.FuelTripAdjustments.AnyAsync(a => a.FuelDeliveryId == delivery.Id
                                                            && a.Kind == FuelAdjustmentKind.Shortage, ct))
        {
            var difference = meter - delivery.QuantityLiters;
            var tolerance = await GetTolerancePctAsync(ct);
            // The shortage is measured as a percentage of the meter reading, not of the received
            // quantity. Example: meter 10,000 L and received 9,950 L gives 50 L, which is 0.5%.
            // That is within a 0.5% tolerance, because the test uses <=.
            var within = difference / meter * 100 <= tolerance;
            var adjustment = new FuelTripAdjustment
            {
                AdjustmentNo = await NextNumberAsync(_db.FuelTripAdjustments, a => a.AdjustmentNo, "FAD", ct),
                FuelTripId = delivery.FuelTripId,
                ProductId = delivery.ProductId,
                FuelDeliveryId = delivery.Id,
                Kind = FuelAdjustmentKind.Shortage,
                QuantityLiters = difference,                // a delivery shortage is always short, never a return
                ExpectedLiters = meter,                     // the meter: what left the tanker
                MeasuredLiters = delivery.QuantityLiters,   // what the station says arrived
                Reason = $"Delivery {delivery.DeliveryNo}: tanker meter {meter:N3} L, station received {delivery.QuantityLiters:N3} L",
                Status = FuelAdjustmentStatus.Pending,
                WithinTolerance = within,
                RequestedByUserId = userId,
                RequestKey = "delivery-shortage-" + delivery.Id
            };
            _db.FuelTripAdjustments.Add(adjustment);
            await _db.SaveChangesAsync(ct);
            // Outside the tolerance the record stays Pending until ApproveAdjustmentAsync posts
            // it.
            if (within)  // inside the tolerance: posted immediately, no approver needed
                await PostQuantityAdjustmentAsync(adjustment, userId,
                    $"Within the {tolerance:0.##}% tolerance - posted automatically.", ct);
        }
        // The trip status is recalculated after the shortage is posted, so that the trip's totals
        // include it.
        await RefreshTripStatusAsync(delivery.FuelTripId, ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Cancel a draft delivery from the register. Nothing was taken out of the tanker,
    /// so there is nothing to reverse - the bill is just shelved and can never be
    /// confirmed again.
    /// </summary>
    public Task<FuelDeliveryDto> CancelDeliveryAsync(int deliveryId, int userId, string reason,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("Enter the reason for cancelling the delivery.");
        return LockedAsync(async () =>
        {
            var delivery = await _db.FuelDeliveries.FirstOrDefaultAsync(d => d.Id == deliveryId, ct)
                          ?? throw new KeyNotFoundException("Delivery not found.");
            // Cancelling a delivery that is already cancelled returns its state. Only a Draft can
            // move to Cancelled.
            if (delivery.Status == FuelDeliveryStatus.Cancelled) return await GetDeliveryAsync(deliveryId, ct);
            if (delivery.Status != FuelDeliveryStatus.Draft)
                throw new InvalidOperationException($"Delivery {delivery.DeliveryNo} is {delivery.Status} - only a"
                    + " draft can be cancelled; a confirmed delivery is reversed instead.");
            delivery.Status = FuelDeliveryStatus.Cancelled;
            // The reversal fields are reused to store the cancellation reason, time and user.
            delivery.ReversalReason = reason.Trim();
            delivery.ReversedAt = DateTime.Now;
            delivery.ReversedByUserId = userId;
            await _db.SaveChangesAsync(ct);
            return await GetDeliveryAsync(deliveryId, ct);
        }, ct);
    }

    public Task<FuelDeliveryDto> ReverseDeliveryAsync(int deliveryId, int userId, string reason,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("Enter the reason for reversing the delivery.");
        return LockedAsync(async () =>
        {
            var delivery = await _db.FuelDeliveries.FirstOrDefaultAsync(d => d.Id == deliveryId, ct)
                          ?? throw new KeyNotFoundException("Delivery not found.");
            if (delivery.Status == FuelDeliveryStatus.Reversed) return await GetDeliveryAsync(deliveryId, ct);
            if (delivery.Status != FuelDeliveryStatus.Confirmed || delivery.SalesInvoiceId is not { } invoiceId)
                throw new InvalidOperationException($"Delivery {delivery.DeliveryNo} is {delivery.Status} - only a"
                    + " confirmed delivery can be reversed.");
            // A reversal returns fuel to the tanker, so it is allowed only while the trip is still
            // active.
            var trip = await _db.FuelTrips.AsNoTracking().FirstAsync(t => t.Id == delivery.FuelTripId, ct);
            if (!IsActive(trip.Status))
                throw new InvalidOperationException($"Trip {trip.TripNo} is {trip.Status} - its fuel is no longer in the"
                    + " tanker, so the delivery cannot be reversed into it. Record a sales return instead.");

            // Reversing is saved before the sales void as an in-progress marker. It also keeps
            // CancelTripAsync from treating the delivery as inactive.
            delivery.Status = FuelDeliveryStatus.Reversing;
            await _db.SaveChangesAsync(ct);
            try
            {
                await _sales.VoidInvoiceAsync(invoiceId, userId,
                    "Fuel delivery " + delivery.DeliveryNo + " reversed: " + reason.Trim(), ct);
            }
            catch
            {
                // If the void fails, tracked state is discarded and the delivery is put back to
                // Confirmed. The original exception is then rethrown.
                _db.ChangeTracker.Clear();
                var back = await _db.FuelDeliveries.FirstAsync(d => d.Id == deliveryId, ct);
                back.Status = FuelDeliveryStatus.Confirmed;
                await _db.SaveChangesAsync(ct);
                throw;
            }

            // The context is cleared because the sales service may have changed entities during
            // the void. The delivery is then reloaded fresh before Reversed is written.
            _db.ChangeTracker.Clear();
            var reversed = await _db.FuelDeliveries.FirstAsync(d => d.Id == deliveryId, ct);
            reversed.Status = FuelDeliveryStatus.Reversed;
            reversed.ReversalReason = reason.Trim();
            reversed.ReversedAt = DateTime.Now;
            reversed.ReversedByUserId = userId;
            await _db.SaveChangesAsync(ct);
            // This runs outside any transaction. If it fails, the delivery stays Reversed and the
            // trip status is not refreshed.
            await RefreshTripStatusAsync(reversed.FuelTripId, ct);
            return await GetDeliveryAsync(deliveryId, ct);
        }, ct);
    }

    public async Task<IReadOnlyList<FuelDeliveryDto>> GetDeliveriesAsync(FuelReportFilterDto filter,
        CancellationToken ct = default)
    {
        // The date range covers whole days. FromDate's time is dropped, and the end is midnight
        // after ToDate, excluded. Example: 1st to 3rd means from 1st 00:00 up to but not including
        // 4th 00:00.
        var from = filter.FromDate.Date;
        var to = filter.ToDate.Date.AddDays(1);
        var query = _db.FuelDeliveries.Where(d => d.DeliveredAt >= from && d.DeliveredAt < to);
        if (filter.ProductId is { } productId) query = query.Where(d => d.ProductId == productId);
        if (filter.CustomerId is { } customerId) query = query.Where(d => d.CustomerId == customerId);
        if (filter.TankerId is { } tankerId) query = query.Where(d => d.FuelTrip.TankerId == tankerId);
        if (filter.DriverEmployeeId is { } driverId) query = query.Where(d => d.FuelTrip.DriverEmployeeId == driverId);
        if (filter.SupplierId is { } supplierId) query = query.Where(d => d.FuelTrip.SupplierId == supplierId);
        // A trip status that is blank or not recognised is ignored instead of being rejected,
        // which widens the results.
        if (!string.IsNullOrWhiteSpace(filter.TripStatus) && Enum.TryParse<FuelTripStatus>(filter.TripStatus, out var status))
            query = query.Where(d => d.FuelTrip.Status == status);
        // At most 2,000 deliveries are returned, newest Id first.
        return await ProjectDeliveriesAsync(query.OrderByDescending(d => d.Id).Take(2000), ct);
    }

    private async Task<FuelDeliveryDto> GetDeliveryAsync(int id, CancellationToken ct) =>
        (await ProjectDeliveriesAsync(_db.FuelDeliveries.Where(d => d.Id == id), ct)).Single();

#if LEGACY_DUPLICATE // other data model (customer vehicles, payment methods); ProjectDeliveriesAsync in FuelDistributionService.DeliveryProjection.cs fills FuelDeliveryDto
    private static async Task<IReadOnlyList<FuelDeliveryDto>> QueryDeliveries(IQueryable<FuelDelivery> query, CancellationToken ct) =>
        await query.Select(d => new FuelDeliveryDto(
            d.Id, d.DeliveryNo, d.FuelTripId, d.FuelTrip.TripNo, d.FuelTrip.Status, d.ProductId, d.Product.Name,
            d.CustomerId, d.Customer.FullName, d.CustomerVehicleId, d.CustomerVehicle == null ? null : d.CustomerVehicle.RegistrationNo,
            d.ShiftSessionId, d.ShiftSession == null ? null : d.ShiftSession.UserId,
            d.ShiftSession == null ? null : d.ShiftSession.User.Username,
            d.QuantityLiters, d.Rate, d.DiscountAmount, d.Amount, d.MeterQuantityLiters,
            d.AmountReceived, d.PaymentMode, d.PaymentMode.ToString(), d.PaymentReference, d.ChequeNo, d.BankName, d.ChequeDate,
            d.Status, d.Status.ToString(), d.SalesInvoiceId,
            d.SalesInvoice == null ? null : d.SalesInvoice.Payments
                .Select(p => (PaymentMethod?)p.PaymentMethod).FirstOrDefault(),
            d.SalesInvoice == null ? null : d.SalesInvoice.Payments
                .Select(p => p.PaymentMethod.ToString()).FirstOrDefault(),
            d.SalesInvoice == null ? null : d.SalesInvoice.Payments
                .Select(p => p.PaymentReference ?? p.BankName).FirstOrDefault(),
            d.SalesInvoice == null ? null : d.SalesInvoice.Payments
                .Select(p => p.ChequeNo).FirstOrDefault(),
            d.SalesInvoice == null ? null : d.SalesInvoice.Payments
                .Select(p => p.ChequeDate).FirstOrDefault(),
            d.DeliveredAt, d.ConfirmedAt, d.ConfirmedByUserId,
            d.ConfirmedByUserId == null ? null : d.ConfirmedByUser!.Username,
            d.ReversalReason, d.ReversedAt, d.ReversedByUserId, d.Remarks)).ToListAsync(ct);
#endif

    // ---- adjustments: shortage / return --------------------------------------

    public async Task<FuelAdjustmentDto> RecordAdjustmentAsync(RecordFuelAdjustmentDto dto,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.RequestKey))
            throw new InvalidOperationException("Missing request key.");
        if (!Enum.TryParse<FuelAdjustmentKind>(dto.Kind, out var kind))
            throw new InvalidOperationException("Choose what kind of record this is.");
        if (dto.QuantityLiters <= 0)
            throw new InvalidOperationException("The quantity must be greater than zero litres.");
        if (string.IsNullOrWhiteSpace(dto.Reason))
            throw new InvalidOperationException("Enter the reason.");
        // A storage location is required only for ReturnToStorage. ReturnToDepot instead needs a
        // known refund mode, which is parsed here only to validate it.
        if (kind == FuelAdjustmentKind.ReturnToStorage && dto.ToWarehouseId is null)
            throw new InvalidOperationException("Choose the storage location the fuel goes to.");
        if (kind == FuelAdjustmentKind.ReturnToDepot
            && !Enum.TryParse<PurchaseRefundMode>(dto.RefundMode, out _))
            throw new InvalidOperationException("Choose how the depot settles the return.");
        return await LockedAsync(() => RecordAdjustmentLockedAsync(dto, kind, ct), ct);
    }

    public Task<FuelAdjustmentDto> ApproveAdjustmentAsync(int adjustmentId, int userId, string? note,
        CancellationToken ct = default)
    {
        return LockedAsync(async () =>
        {
            var adjustment = await _db.FuelTripAdjustments.FirstOrDefaultAsync(a => a.Id == adjustmentId, ct)
                             ?? throw new KeyNotFoundException("Record not found.");
            // Approving a record that is already posted returns it unchanged. Rejected and other
            // non-pending records throw.
            if (adjustment.Status == FuelAdjustmentStatus.Posted) return await GetAdjustmentAsync(adjustmentId, ct);
            if (adjustment.Status != FuelAdjustmentStatus.Pending)
                throw new InvalidOperationException($"{adjustment.AdjustmentNo} is {adjustment.Status} - only a pending"
                    + " record can be approved.");
            var trip = await _db.FuelTrips.AsNoTracking().FirstAsync(t => t.Id == adjustment.FuelTripId, ct);
            // Records on a closed or cancelled trip cannot be posted, because the trip's stock is
            // already settled.
            if (!IsActive(trip.Status))
                throw new InvalidOperationException($"Trip {trip.TripNo} is {trip.Status}.");
            // Posting and the trip refresh commit together, so approval is all or nothing.
            await using var tx = await _db.Database.BeginTransactionAsync(ct);
            await PostQuantityAdjustmentAsync(adjustment, userId,
                string.IsNullOrWhiteSpace(note) ? "Approved." : note.Trim(), ct);
            await RefreshTripStatusAsync(adjustment.FuelTripId, ct);
            await tx.CommitAsync(ct);
            return await GetAdjustmentAsync(adjustmentId, ct);
        }, ct);
    }
}
