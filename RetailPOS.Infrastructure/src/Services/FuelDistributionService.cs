/*
 * Coordinates the fuel-distribution workflow of loading tankers at the depot and delivering to
 * stations. Every locked operation runs through LockedAsync, which takes one cross-process lock
 * and then runs RecoverInterruptedAsync before the work. Recovery repairs deliveries and trip
 * adjustments left half-saved, judging by whether their sales invoice, purchase return or stock
 * transfer reached the database. Trip and tanker statuses are never set directly;
 * RefreshTripStatusAsync recomputes them from ComputeBalancesAsync after anything that changes
 * quantities. NextNumberAsync issues month-scoped document numbers, and the tanker queries load
 * related rows for MapTankersAsync.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Fuel distribution to stations: tankers carry per-product compartments; a trip loads at the depot
/// (purchase) and delivers to stations (sales), which reduces the tanker load.
///
/// Deliveries post as sales invoices, short returns as purchase returns and other adjustments
/// as stock transfers.
/// </summary>
public partial class FuelDistributionService : IFuelDistributionService
{
    public const string ToleranceSettingKey = "FuelDistribution.TolerancePct";
    public const string LossGainAccountCode = "5390";
    // One cross-process lock so two PCs can't both load/deliver fuel at once and
    // push a tanker's unallocated balance negative. Serialising is fine — this
    // isn't a terminal being rung up; a second in the queue waits seconds.
    private const string LockResource = "FuelDistribution";

    /// <summary>
    /// _db is also the connection LockedAsync opens and holds, so the session-owned SQL Server lock
    /// lives on this context for the duration of the work.
    /// </summary>
    private readonly RetailPosDbContext _db;
    private readonly IPurchaseInvoiceService _purchases;
    private readonly ISalesService _sales;
    private readonly IPurchaseReturnService _purchaseReturns;
    private readonly IStockTransferService _transfers;
    private readonly IStockService _stock;
    private readonly INumberingService _numbering;
    private readonly ISystemSettingsService _settings;
    private readonly IProductService _products;
    private readonly ICustomerService _customers;

    public FuelDistributionService(
        RetailPosDbContext db,
        IPurchaseInvoiceService purchases,
        ISalesService sales,
        IPurchaseReturnService purchaseReturns,
        IStockTransferService transfers,
        IStockService stock,
        INumberingService numbering,
        ISystemSettingsService settings,
        IProductService products,
        ICustomerService customers)
    {
        _db = db;
        _purchases = purchases;
        _sales = sales;
        _purchaseReturns = purchaseReturns;
        _transfers = transfers;
        _stock = stock;
        _numbering = numbering;
        _settings = settings;
        _products = products;
        _customers = customers;
    }

    // --------------------------------------------------------------------- //
    // Locking + crash recovery
    // --------------------------------------------------------------------- //

    private async Task<T> LockedAsync<T>(Func<Task<T>> work, CancellationToken ct)
    {
        // SQLite has no sp_getapplock, so the lock is held only within this process, waiting up to
        // 15 000 ms; recovery still runs under it before the work.
        if (_db.Database.IsSqlite())
        {
            using var guard = await InProcessAppLock.AcquireAsync(LockResource, 15000, ct);
            await RecoverInterruptedAsync(ct);
            return await work();
        }

        // The app lock is owned by the session, so acquire, work and release must share one
        // connection; opening it explicitly stops EF from opening and closing a fresh one per
        // command.
        await _db.Database.OpenConnectionAsync(ct);
        try
        {
            // sp_getapplock returns 0 or 1 when granted and a negative code on timeout, deadlock
            // or error, after waiting up to 15 000 ms; the SELECT surfaces that return code as a
            // single-column row.
            var rc = (await _db.Database.SqlQueryRaw<int>(
                    "DECLARE @result int; EXEC @result = sp_getapplock @Resource = @resource, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 15000; SELECT @result AS [Value];",
                    new Microsoft.Data.SqlClient.SqlParameter("@resource", LockResource))
                .ToListAsync(ct)).First();
            if (rc < 0)
                throw new InvalidOperationException(
                    "Another PC is saving a fuel loading or delivery right now - try again in a moment.");

            // Recovery runs inside the lock so no other PC can be mid-save while stuck Saving or
            // Reversing rows are being resolved.
            await RecoverInterruptedAsync(ct);
            return await work();
        }
        finally
        {
            // Release is best effort and its failure is swallowed, so it cannot replace an
            // exception thrown by the work and the connection is still closed.
            try
            {
                await _db.Database.ExecuteSqlRawAsync(
                    "EXEC sp_releaseapplock @resource = {0}, @LockOwner = 'Session'", LockResource);
            }
            catch
            {
                // On SQL Server an unreleased session lock dies with the connection anyway.
            }

            await _db.Database.CloseConnectionAsync();
        }
    }

    /// <summary>
    /// The trailing " |" keeps a search for delivery ...-0003 from also matching a note for
    /// ...-00031, since Contains would otherwise hit both.
    /// </summary>
    private static string SaleNoteTag(string deliveryNo) => $"Fuel delivery {deliveryNo} |";

    /// <summary>
    /// A delivery in <c>Saving</c> or <c>Reversing</c> can only be there because the app died between two statements of
    /// its own save — draft → confirm and confirmed → reverse are each two writes. Put it back where it belongs.
    /// </summary>
    private async Task RecoverInterruptedAsync(CancellationToken ct)
    {
        // Each interrupted delivery is resolved and saved on its own, so one bad row does not hold
        // back the others.
        var interrupted = await _db.FuelDeliveries
            .Where(d => d.Status == FuelDeliveryStatus.Saving || d.Status == FuelDeliveryStatus.Reversing)
            .ToListAsync(ct);
        foreach (var d in interrupted)
        {
            var linkedId = d.SalesInvoiceId;
            var tag = SaleNoteTag(d.DeliveryNo);
            // The linked invoice id wins; without it, the newest sale whose Notes carry the
            // delivery's tag is taken as the one this save posted.
            var card = linkedId.HasValue
                ? await _db.SalesInvoices.AsNoTracking().FirstOrDefaultAsync(i => i.Id == linkedId.Value, ct)
                : await _db.SalesInvoices.AsNoTracking()
                    .Where(i => i.Notes != null && i.Notes.Contains(tag))
                    .OrderByDescending(i => i.Id).FirstOrDefaultAsync(ct);   // pre-link fallback

            if (d.Status == FuelDeliveryStatus.Saving)
            {
                // A live sale proves the posting reached the database, so confirmation is
                // finished; no sale, or a voided one, means nothing stands and the delivery
                // returns to Draft.
                if (card is not null && card.Status != SalesInvoiceStatus.Voided)
                    await FinalizeConfirmedAsync(d, card.Id, d.ConfirmedByUserId, ct);
                else
                {
                    d.Status = FuelDeliveryStatus.Draft;   // nothing posted
                    await _db.SaveChangesAsync(ct);
                }
            }
            else // Reversing
            {
                // A voided sale proves the reversal took effect; an existing ReversedAt is kept,
                // and the trip is refreshed because its delivered quantity dropped.
                if (card is not null && card.Status == SalesInvoiceStatus.Voided)
                {
                    d.Status = FuelDeliveryStatus.Reversed;
                    d.ReversedAt ??= DateTime.Now;
                    await _db.SaveChangesAsync(ct);
                    await RefreshTripStatusAsync(d.FuelTripId, ct);
                }
                else
                {
                    // The sale is still live, so the reversal never happened and the delivery is
                    // Confirmed again.
                    d.Status = FuelDeliveryStatus.Confirmed;
                    await _db.SaveChangesAsync(ct);
                }
            }
        }

        // Interrupted stock-bearing decisions.
        var decided = await _db.FuelTripAdjustments
            .Where(a => a.Status == FuelAdjustmentStatus.Decided).ToListAsync(ct);
        foreach (var a in decided)
        {
            // Back adjustments are matched by a purchase return whose Remarks contain the
            // adjustment number; every other kind by a stock transfer whose Reference equals it
            // exactly.
            var id = a.Kind == FuelAdjustmentKind.Back
                ? await _db.PurchaseReturns.AsNoTracking()
                    .Where(r => r.Remarks != null && r.Remarks.Contains(a.AdjustmentNo))
                    .Select(r => (int?)r.Id).FirstOrDefaultAsync(ct)
                : await _db.StockTransfers.AsNoTracking()
                    .Where(t => t.Reference == a.AdjustmentNo)
                    .Select(t => (int?)t.Id).FirstOrDefaultAsync(ct);

            if (id != null)
            {
                a.Status = FuelAdjustmentStatus.Posted;
                if (a.Kind == FuelAdjustmentKind.Back) a.PurchaseReturnId = id.Value;
                else a.StockTransferId = id.Value;
                a.DecidedAt ??= DateTime.Now;
            }
            else
            {
                // No document found means nothing was posted, so the decision is refused with an
                // explanatory note rather than left Decided.
                a.Status = FuelAdjustmentStatus.Refused;
                a.DecisionNote = "Interrupted before its document was saved - nothing was posted.";
                a.DecidedAt = DateTime.Now;
            }
            await _db.SaveChangesAsync(ct);
            await RefreshTripStatusAsync(a.FuelTripId, ct);
        }
    }

    /// <summary>
    /// The setting is looked up under a per-field key, and OptionalFields.IsOn decides whether its
    /// stored text counts as switched on.
    /// </summary>
    private async Task<bool> IsOptionalAsync(string field, CancellationToken ct)
        => OptionalFields.IsOn(await _settings.GetValueAsync(OptionalFields.SettingKey(field), ct));

    // --------------------------------------------------------------------- //
    // The allocation math
    // --------------------------------------------------------------------- //

    private async Task<Balance> BalanceOfAsync(int tripId, int productId, CancellationToken ct)
        => (await ComputeBalancesAsync(new[] { tripId }, ct))
            .TryGetValue((tripId, productId), out var b) ? b : new Balance();

    /// <summary>
    /// Only Closed and Cancelled trips are inactive; every other status is still open to deliveries
    /// and status refreshes.
    /// </summary>
    private static bool IsActive(FuelTripStatus s) => s is not (FuelTripStatus.Closed or FuelTripStatus.Cancelled);

    /// <summary>
    /// The tanker's status mirrors its trip's, so both must be updated together.
    /// </summary>
    private static TankerStatus TankerStatusFor(FuelTripStatus s) => s switch
    {
        FuelTripStatus.Planned => TankerStatus.Assigned,
        FuelTripStatus.Loaded => TankerStatus.Loaded,
        FuelTripStatus.PartiallyDelivered => TankerStatus.OnRoute,
        FuelTripStatus.FullyDelivered => TankerStatus.Delivered,
        _ => TankerStatus.Empty,                      // Closed / Cancelled — nothing of it on the truck
    };

    /// <summary>
    /// The trip's status is derived from its balances. Closed and cancelled trips are left as they are.
    /// </summary>
    private async Task RefreshTripStatusAsync(int tripId, CancellationToken ct)
    {
        // The tanker is loaded with the trip so its status is saved in the same SaveChanges.
        var trip = await _db.FuelTrips.Include(t => t.Tanker).FirstAsync(t => t.Id == tripId, ct);
        if (!IsActive(trip.Status)) return;

        // Fetch the trip's figures once.
        var cols = (await ComputeBalancesAsync(new[] { tripId }, ct)).Values.ToList();
        // Quantities are summed over all products; for example, delivered 2000 with 3000 remaining
        // gives PartiallyDelivered. A trip with no balance rows sums to zero remaining and reads
        // as FullyDelivered.
        var anyDelivered = cols.Sum(b => b.Delivered) > 0;
        var anyLeft      = cols.Sum(b => b.Remaining) > 0;

        // With nothing delivered, DispatchedAt separates a dispatched Loaded trip from a still
        // Planned one.
        trip.Status = !anyLeft ? FuelTripStatus.FullyDelivered
                    : anyDelivered ? FuelTripStatus.PartiallyDelivered
                    : trip.DispatchedAt != null ? FuelTripStatus.Loaded
                    : FuelTripStatus.Planned;

        if (trip.Tanker is not null)
            trip.Tanker.Status = TankerStatusFor(trip.Status);

        await _db.SaveChangesAsync(ct);
    }

    private async Task<string> NextNumberAsync<T>(
        IQueryable<T> source, System.Linq.Expressions.Expression<Func<T, string>> number,
        string prefix, CancellationToken ct) where T : class
    {
        // Numbers take the form prefix-yyMM-NNNN; twelve existing numbers with this month's prefix
        // yield suffix 0013, and D4 only pads, so past 9999 the suffix grows wider.
        var full = $"{prefix}-{DateTime.Now:yyMM}-";
        // StartsWith(<string constant>) is a SQL LIKE.
        var prefixConstant = System.Linq.Expressions.Expression.Constant(full);
        var param   = number.Parameters[0];
        // The lambda is rebuilt as number(x).StartsWith(constant) so EF translates it to a SQL
        // LIKE rather than evaluating it on the client.
        var predicate = System.Linq.Expressions.Expression.Lambda<Func<T, bool>>(
            System.Linq.Expressions.Expression.Call(number.Body,
                typeof(string).GetMethod("StartsWith", new[] { typeof(string) })!, prefixConstant), param);

        // Query filters are ignored so rows they would hide are still counted and their numbers
        // are not issued again.
        var count = await source.IgnoreQueryFilters().CountAsync(predicate, ct);
        return $"{full}{count + 1:D4}";
    }

    // --------------------------------------------------------------------- //
    // Tankers
    // --------------------------------------------------------------------- //

    public async Task<IReadOnlyList<TankerDto>> GetTankersAsync(
        bool includeInactive = false, CancellationToken ct = default)
    {
        // Driver, assistant and compartments are loaded because MapTankersAsync builds the DTOs
        // from them; includeInactive true disables the IsActive filter.
        var tankers = await _db.Tankers.AsNoTracking()
            .Include(t => t.Driver).Include(t => t.Assistant)
            .Include(t => t.Compartments)
            .Where(t => includeInactive || t.IsActive)
            .OrderBy(t => t.Code)
            .ToListAsync(ct);

        return await MapTankersAsync(tankers, ct);
    }

    public async Task<TankerDto?> GetTankerAsync(int id, CancellationToken ct = default)
    {
        var t = await _db.Tankers.AsNoTracking()
            .Include(t => t.Driver).Include(t => t.Assistant)
            .Include(t => t.Compartments)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
        // A single tanker goes through the same mapping as the list, and an unknown id returns
        // null.
        return t is null ? null : (await MapTankersAsync(new List<Tanker> { t }, ct))[0];
    }
}
