using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <inheritdoc cref="IFuelDistributionService"/>
public partial class FuelDistributionService : IFuelDistributionService
{
    /// <summary>
    /// Checks the aggregate loads of a trip against a tanker's capacity and compartment layout.
    /// </summary>
    internal static void ValidateLoadAgainstTanker(
        Tanker tanker,
        IReadOnlyList<FuelLoadLineInputDto> lines,
        IReadOnlyDictionary<int, Product> products)
    {
        // The total is checked first, so a load that overflows the whole tanker is reported as
        // that even when compartments would also fail.
        var totalLiters = lines.Sum(l => l.QuantityLiters);
        if (totalLiters > tanker.CapacityLiters)
            throw new InvalidOperationException(
                $"Loading {totalLiters:N0} L is more than tanker {tanker.Code}'s capacity of {tanker.CapacityLiters:N0} L.");

        var distinctProducts = lines.Select(l => l.ProductId).Distinct().Count();
        if (distinctProducts > 1 && !tanker.AllowMixedProducts)
            throw new InvalidOperationException(
                $"Tanker {tanker.Code} is set up to carry one product per trip - it cannot load {distinctProducts} different products.");

        // A tanker without compartments is one tank, so any compartment chosen on a line cannot
        // match and is rejected.
        if (tanker.Compartments.Count == 0)
        {
            // One tank: capacity is already checked above.
            if (lines.Any(l => l.TankerCompartmentId != null))
                throw new InvalidOperationException($"Tanker {tanker.Code} has no compartments set up.");
            return;
        }

        // With compartments, every line has to say which one it went into.
        if (lines.Any(l => l.TankerCompartmentId == null))
            throw new InvalidOperationException(
                $"Tanker {tanker.Code} has compartments - choose the compartment for every product loaded.");

        // Lines are grouped per compartment, so two lines for the same compartment count together
        // against its capacity, e.g. 3,000 L + 2,500 L in a 5,000 L compartment fails.
        foreach (var group in lines.GroupBy(l => l.TankerCompartmentId!.Value))
        {
            var compartment = tanker.Compartments.FirstOrDefault(c => c.Id == group.Key)
                ?? throw new InvalidOperationException($"That compartment does not belong to tanker {tanker.Code}.");

            if (group.Select(l => l.ProductId).Distinct().Count() > 1)
                throw new InvalidOperationException($"Compartment {compartment.CompartmentNo} can hold only one product.");

            var groupLiters = group.Sum(l => l.QuantityLiters);
            if (groupLiters > compartment.CapacityLiters)
                throw new InvalidOperationException(
                    $"Compartment {compartment.CompartmentNo} holds {compartment.CapacityLiters:N0} L - {groupLiters:N0} L does not fit.");

            // A fixed compartment product is checked only after the one-product-per-compartment
            // rule, so at most one product id reaches here; the name lookup assumes that id is
            // present in products, or a KeyNotFoundException is thrown instead of the message.
            if (compartment.ProductId is { } only && group.Any(l => l.ProductId != only))
                throw new InvalidOperationException(
                    $"Compartment {compartment.CompartmentNo} may only carry {products[only].Name}.");
        }
    }

    public async Task<IReadOnlyList<FuelTripListItemDto>> GetActiveTripsAsync(CancellationToken ct = default)
    {
        // Only ids are fetched here so the active and filtered lists share one mapping path with
        // the includes and balances.
        var ids = await _db.FuelTrips.AsNoTracking()
            .Where(t => t.Status != FuelTripStatus.Completed && t.Status != FuelTripStatus.Cancelled)
            .Select(t => t.Id).ToListAsync(ct);
        return await MapTripListAsync(ids, ct);
    }

#if LEGACY_DUPLICATE // other filter model (From/To/StationId); the trip list of FuelDistributionService.TankerAndTripLists.cs reads FuelReportFilterDto
    public async Task<IReadOnlyList<FuelTripListItemDto>> GetTripsAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var query = _db.FuelTrips.AsNoTracking().AsQueryable();
        if (filter.From is { } from) query = query.Where(t => t.LoadedAt >= from);
        if (filter.To is { } to) query = query.Where(t => t.LoadedAt <= to);
        // An unknown status text is ignored rather than rejected, so it returns trips of every
        // status.
        if (filter.Status is { } status && Enum.TryParse<FuelTripStatus>(status, ignoreCase: true, out var st))
            query = query.Where(t => t.Status == st);
        if (filter.TankerId is { } tanker) query = query.Where(t => t.TankerId == tanker);
        if (filter.SupplierId is { } supplier) query = query.Where(t => t.SupplierId == supplier);
        // A trip matches a product if it was loaded or delivered, so a delivery of a product not
        // on the load still finds the trip.
        if (filter.ProductId is { } product)
            query = query.Where(t => t.Loads.Any(l => l.ProductId == product) || t.Deliveries.Any(d => d.ProductId == product));
        if (filter.StationId is { } station)
            query = query.Where(t => t.Deliveries.Any(d => d.StationId == station));

        var ids = await query.OrderByDescending(t => t.LoadedAt).Select(t => t.Id).ToListAsync(ct);
        return await MapTripListAsync(ids, ct);
    }
#endif

    private async Task<IReadOnlyList<FuelTripListItemDto>> MapTripListAsync(List<int> ids, CancellationToken ct)
    {
        // With no ids, the includes and balance queries are skipped entirely.
        if (ids.Count == 0) return [];

        var trips = await _db.FuelTrips.AsNoTracking()
            .Include(t => t.Tanker).Include(t => t.Driver).Include(t => t.Supplier)
            .Include(t => t.PurchaseInvoice).Include(t => t.Loads).ThenInclude(l => l.Product)
            .Include(t => t.Deliveries).Include(t => t.Adjustments)
            .Where(t => ids.Contains(t.Id)).ToListAsync(ct);

        var balances = await ComputeBalancesAsync(ids, ct);
        var productNames = await ProductNamesAsync(balances.Keys.Select(k => k.ProductId), ct);

        // The trips query does not keep the id order, so the newest-first order is applied again
        // here.
        return trips
            .OrderByDescending(t => t.LoadedAt)
            .Select(t =>
            {
                var tripBalances = balances
                    .Where(b => b.Key.TripId == t.Id)
                    .Select(b => new FuelTripProductBalanceDto(
                        b.Key.ProductId, productNames.GetValueOrDefault(b.Key.ProductId, "?"),
                        b.Value.Loaded, b.Value.Delivered, b.Value.Reserved, b.Value.Shortage, b.Value.Excess,
                        b.Value.Returned, b.Value.Transferred, b.Value.Remaining, b.Value.Available, b.Value.Rate))
                    .OrderBy(b => b.ProductName)
                    .ToList();

                return new FuelTripListItemDto(
                    t.Id, t.TripNo, t.LoadedAt, t.Status.ToString(),
                    t.TankerId, t.Tanker?.Name ?? "", t.Tanker?.RegistrationNo ?? "", t.Tanker?.CapacityLiters ?? 0,
                    t.Driver?.FullName ?? "", t.Supplier?.Name ?? "", t.PurchaseInvoice?.InvoiceNo ?? "",
                    t.Loads.Sum(l => (decimal?)l.QuantityLiters) ?? 0, tripBalances.Sum(b => b.DeliveredLiters),
                    tripBalances.Sum(b => b.RemainingLiters), t.CompletedAt);
            })
            .ToList();
    }

    public async Task<FuelTripDetailDto?> GetTripAsync(int id, CancellationToken ct = default)
    {
        var trip = await _db.FuelTrips.AsNoTracking()
            .Include(t => t.Tanker).Include(t => t.Driver).Include(t => t.Assistant)
            .Include(t => t.Supplier).Include(t => t.PurchaseInvoice)
            .Include(t => t.Loads).ThenInclude(l => l.Product)
            .Include(t => t.Loads).ThenInclude(l => l.TankerCompartment)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
        if (trip is null) return null;

        var balances = await ComputeBalancesAsync([id], ct);
        var productNames = await ProductNamesAsync(balances.Keys.Select(k => k.ProductId), ct);
        var balanceDtos = balances
            .OrderBy(b => productNames.GetValueOrDefault(b.Key.ProductId))
            .Select(b => new FuelTripProductBalanceDto(
                b.Key.ProductId, productNames.GetValueOrDefault(b.Key.ProductId, "?"),
                b.Value.Loaded, b.Value.Delivered, b.Value.Reserved, b.Value.Shortage, b.Value.Excess,
                b.Value.Returned, b.Value.Transferred, b.Value.Remaining, b.Value.Available, b.Value.Rate))
            .ToList();

        var deliveries = await ProjectDeliveriesAsync(_db.FuelDeliveries.Where(d => d.FuelTripId == id), ct);
        var adjustments = await QueryAdjustments(_db.FuelTripAdjustments.Where(a => a.FuelTripId == id), ct);

        return new FuelTripDetailDto(
            trip.Id, trip.TripNo, trip.Status.ToString(),
            trip.LoadedAt, trip.DispatchedAt, trip.CompletedAt,
            trip.TankerId, trip.Tanker?.Name ?? "", trip.Tanker?.RegistrationNo ?? "", trip.Tanker?.CapacityLiters ?? 0,
            trip.DriverEmployeeId, trip.Driver?.FullName ?? "", trip.Assistant?.FullName,
            trip.SupplierId, trip.Supplier?.Name ?? "", trip.PurchaseInvoiceId, trip.PurchaseInvoice?.InvoiceNo ?? "",
            trip.PurchaseInvoice?.TotalAmount ?? 0, trip.SupplierInvoiceNo, trip.DepotOrderNo,
            trip.PlannedStations, trip.Notes, trip.CancelReason,
            trip.Loads.Select(l => new FuelTripLoadDto(
                l.ProductId, l.Product?.Name ?? "", l.TankerCompartment?.CompartmentNo,
                l.QuantityLiters, l.PurchaseRate)).ToList(),
            balanceDtos, deliveries, adjustments,
            IsActive(trip.Status) ? CompletionBlocker(balanceDtos, deliveries, adjustments) : null);
    }

    // ================================================================== //
    //  Status transitions
    // ================================================================== //

    /// <summary>
    /// Why a trip still in the tanker cannot be completed, or null when every litre is accounted for.
    /// This is the "do not complete while fuel remains unexplained" rule.
    /// </summary>
    private static string? CompletionBlocker(
        IReadOnlyList<FuelTripProductBalanceDto> balances,
        IReadOnlyList<FuelDeliveryDto> deliveries,
        IReadOnlyList<FuelAdjustmentDto> adjustments)
    {
        // Deliveries and adjustments still in flight are checked before the balance, because their
        // litres may not be reflected in RemainingLiters yet and the balance message would
        // mislead.
        var openDeliveries = deliveries.Count(d => d.Status is "Draft" or "Confirming" or "Reversing");
        if (openDeliveries > 0)
            return $"{openDeliveries} delivery(ies) are not confirmed yet - confirm or cancel them first.";

        var pending = adjustments.Count(a => a.Status is "PendingApproval" or "Posting");
        if (pending > 0)
            return $"{pending} shortage/return record(s) are waiting for approval.";

        // Any non-zero remainder blocks completion, including a negative one, so an over-delivery
        // must also be explained by an excess record before the trip can close.
        var leftInTanker = balances.Where(b => b.RemainingLiters != 0).ToList();
        if (leftInTanker.Count > 0)
            return "Still in the tanker: " +
                   string.Join(", ", leftInTanker.Select(b => $"{b.RemainingLiters:N3} L {b.ProductName}")) +
                   " - deliver it, return it to the depot, transfer it to storage, or record a shortage/excess.";

        return null;
    }

    private async Task<Dictionary<int, string>> ProductNamesAsync(IEnumerable<int> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        // Query filters are bypassed so a product hidden since the trip was loaded still shows its
        // name.
        return await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => list.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
    }

    public Task<FuelTripDetailDto> DispatchTripAsync(int id, CancellationToken ct = default)
        => LockedAsync(async () =>
        {
            var trip = await _db.FuelTrips.FirstOrDefaultAsync(t => t.Id == id, ct)
                       ?? throw new KeyNotFoundException("Trip not found.");
            if (!IsActive(trip.Status))
                throw new InvalidOperationException($"Trip {trip.TripNo} is {trip.Status} - it cannot be dispatched.");

            // Dispatching twice keeps the first dispatch time and skips the save, so the call is
            // idempotent for a trip already on the road.
            if (trip.DispatchedAt is null)
            {
                trip.DispatchedAt = DateTime.Now;
                await _db.SaveChangesAsync(ct);
                // The status is recomputed from the saved state, so DispatchedAt has to be
                // persisted first.
                await RefreshTripStatusAsync(id, ct);
            }
            return (await GetTripAsync(id, ct))!;
        }, ct);

    public Task<FuelTripDetailDto> CompleteTripAsync(int id, CancellationToken ct = default)
        => LockedAsync(async () =>
        {
            var detail = await GetTripAsync(id, ct) ?? throw new KeyNotFoundException("Trip not found.");
            // Completing an already completed trip returns the current detail rather than failing,
            // so a repeated request is harmless.
            if (detail.Status == "Completed") return detail;
            if (detail.Status == "Cancelled")
                throw new InvalidOperationException($"Trip {detail.TripNo} was cancelled.");

            // The blocker is only computed for active trips, so for any status that reaches here
            // it holds the live reason, and null means every litre is accounted for.
            var blocker = detail.CompletionBlocker;
            if (blocker is not null)
                throw new InvalidOperationException($"Trip {detail.TripNo} cannot be completed yet. {blocker}");

            // The trip is reloaded with tracking, since the detail DTO is read-only; the tanker is
            // freed in the same save as the status change.
            var trip = await _db.FuelTrips.Include(t => t.Tanker).FirstAsync(t => t.Id == id, ct);
            trip.Status = FuelTripStatus.Completed;
            trip.CompletedAt = DateTime.Now;
            if (trip.Tanker is not null)
                trip.Tanker.Status = TankerStatus.Available;

            await _db.SaveChangesAsync(ct);
            return (await GetTripAsync(id, ct))!;
        }, ct);
}
