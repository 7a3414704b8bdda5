/*
 * Manages fuel tankers and records supplier fuel loads into them. The tanker list joins
 * compartments, crew and any Loading or InProgress trip, then totals that trip's remaining
 * balance. Updates may change crew and descriptive fields while a trip is open, but not the
 * compartment layout. LoadTankerAsync runs inside the EF execution strategy and one explicit
 * transaction: it validates the warehouse and tanker, then writes a Purchase, mirrored expense
 * entries, a StockTransfer into the pump warehouse, and an extended or new trip with one
 * warehouse-to-tanker stock movement per item. The supplier invoice is completed only after the
 * commit.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    // ──────────────────────────────────────────────────────────
    // TANKERS
    // ──────────────────────────────────────────────────────────

    public async Task<List<TankerDto>> GetTankersAsync(bool? isActive = null,
        CancellationToken ct = default)
    {
        // Eager-loads compartments with their products, plus both crew members, so the DTO mapping
        // below needs no further queries per tanker.
        var q = db.Tankers
            .Include(t => t.Compartments).ThenInclude(c => c.Product)
            .Include(t => t.Driver).Include(t => t.Assistant);

        // AsQueryable widens the Include-typed query to a plain IQueryable, so the optional filter
        // can be assigned back to the same variable.
        var q2 = q.AsQueryable();
        // With isActive null, no filter is applied and both active and inactive tankers are
        // returned.
        if (isActive.HasValue) q2 = q2.Where(t => t.IsActive == isActive.Value);

        // The list is materialized first so that its ids can feed the Contains filter of the trip
        // query below.
        var tankers = await q2.OrderBy(t => t.Code).ToListAsync(ct);
        // These ids limit the trip lookup to the tankers being returned.
        var ids = tankers.Select(t => t.Id).ToList();

        // Map current trips
        var activeTrips = await db.FuelTrips
            .Where(t => t.TankerId.HasValue && ids.Contains(t.TankerId.Value)
                     && (t.Status == FuelTripStatus.Loading
                      || t.Status == FuelTripStatus.InProgress))
            .Select(t => new { t.Id, t.TripNo, TankerId = t.TankerId!.Value })
            .ToListAsync(ct);

        // Balances for active trips
        var tripIds = activeTrips.Select(a => a.Id).ToList();
        // GetBalancesAsync is skipped when no tanker has an active trip. The mapping below reads
        // Item1 of each key as the trip id.
        var balances = tripIds.Count == 0
            ? new Dictionary<(int, int), Balance>()
            : await GetBalancesAsync(tripIds, ct);

        return tankers.Select(t =>
        {
            // If a tanker has more than one Loading or InProgress trip, only the first one in the
            // fetched list is reported.
            var trip = activeTrips.FirstOrDefault(a => a.TankerId == t.Id);
            // Adds up every balance entry of that trip. For example, two products with 1,200 and
            // 800 litres remaining give 2,000. A tanker with no active trip reports 0.
            var remaining = trip == null ? 0m
                : balances.Where(b => b.Key.Item1 == trip.Id)
                          .Sum(b => b.Value.Remaining);
            // Ownership and Status are sent as enum names. Compartments are ordered by
            // CompartmentNo regardless of load order.
            return new TankerDto(
                t.Id, t.Code, t.Name, t.RegistrationNo, t.VehicleType, t.CapacityLiters,
                t.AllowMixedProducts, t.Ownership.ToString(), t.Status.ToString(),
                t.DriverEmployeeId, t.Driver?.FullName,
                t.AssistantEmployeeId, t.Assistant?.FullName,
                t.WarehouseId, t.Notes, t.IsActive,
                t.Compartments.OrderBy(c => c.CompartmentNo)
                  .Select(c => new TankerCompartmentDto(
                      c.Id, c.CompartmentNo, c.CapacityLiters, c.ProductId,
                      c.Product?.Name)).ToList(),
                trip?.Id, trip?.TripNo, remaining);
        }).ToList();
    }

    /// <summary>
    /// Creates a tanker and its compartments in one save, then returns it in the same shape as the
    /// list.
    /// </summary>
    public async Task<TankerDto> CreateTankerAsync(SaveTankerDto dto,
        CancellationToken ct = default)
    {
        // Uniqueness is checked in memory against every tanker code, ignoring case, so an existing
        // "TK-01" rejects "tk-01". The code itself is stored exactly as given.
        var exists = (await db.Tankers.Select(t => t.Code).ToListAsync(ct))
            .Contains(dto.Code, StringComparer.OrdinalIgnoreCase);
        if (exists) throw new InvalidOperationException($"Tanker '{dto.Code}' exists.");

        // Ownership falls back to Company when the string does not parse as a TransportOwnership
        // name (case-insensitive).
        var tanker = new Tanker
        {
            Code = dto.Code, Name = dto.Name, RegistrationNo = dto.RegistrationNo,
            VehicleType = dto.VehicleType, CapacityLiters = dto.CapacityLiters,
            AllowMixedProducts = dto.AllowMixedProducts,
            Ownership = Enum.TryParse<TransportOwnership>(dto.Ownership, true, out var o)
                ? o : TransportOwnership.Company,
            DriverEmployeeId = dto.DriverEmployeeId, AssistantEmployeeId = dto.AssistantEmployeeId,
            WarehouseId = dto.WarehouseId, Notes = dto.Notes, IsActive = dto.IsActive,
            Compartments = dto.Compartments.Select(c => new TankerCompartment
            {
                CompartmentNo = c.CompartmentNo, CapacityLiters = c.CapacityLiters,
                ProductId = c.ProductId,
            }).ToList()
        };
        // Compartments are inserted through the navigation collection, so one SaveChanges writes
        // the tanker and its compartments together.
        db.Tankers.Add(tanker);
        await db.SaveChangesAsync(ct);
        // Reloads through GetTankersAsync so the result carries driver, assistant and product
        // names and trip fields, exactly as the list shows them.
        return (await GetTankersAsync(null, ct)).First(t => t.Id == tanker.Id);
    }

    /// <summary>
    /// The lock also counts Returned trips, not only the Loading and InProgress trips used by the
    /// list view. A tanker stays locked until its trip leaves all three states.
    /// </summary>
    public async Task UpdateTankerAsync(int id, SaveTankerDto dto,
        CancellationToken ct = default)
    {
        // Guard: don't allow editing tankers that are locked by an open trip
        var locked = await db.FuelTrips.AnyAsync(t => t.TankerId == id
            && (t.Status == FuelTripStatus.Loading
             || t.Status == FuelTripStatus.InProgress
             || t.Status == FuelTripStatus.Returned), ct);

        // FirstAsync throws InvalidOperationException when no tanker has this id.
        var tanker = await db.Tankers.Include(t => t.Compartments).FirstAsync(t => t.Id == id, ct);

        // Always allow name / notes / driver assignment edits —
        // only reject changes to the compartment structure while locked.
        if (locked && !CompartmentsMatch(tanker.Compartments, dto.Compartments))
            throw new InvalidOperationException(
                "Cannot restructure compartments while this tanker has an open trip.");

        // Code and Name are trimmed on update. CreateTankerAsync stores them untrimmed.
        tanker.Code = dto.Code.Trim();
        tanker.Name = dto.Name.Trim();
        tanker.RegistrationNo = dto.RegistrationNo;
        tanker.VehicleType    = dto.VehicleType;
        tanker.CapacityLiters = dto.CapacityLiters;
        tanker.AllowMixedProducts = dto.AllowMixedProducts;
        // Uses the same Company fallback for an unparsable ownership string as creation.
        tanker.Ownership = Enum.TryParse<TransportOwnership>(dto.Ownership, true, out var o)
            ? o : TransportOwnership.Company;
        tanker.DriverEmployeeId    = dto.DriverEmployeeId;
        tanker.AssistantEmployeeId = dto.AssistantEmployeeId;
        tanker.WarehouseId = dto.WarehouseId;
        tanker.Notes    = dto.Notes;
        tanker.IsActive = dto.IsActive;

        // Replace compartments only when no open trip locks the tanker
        if (!locked)
        {
            // Each unlocked save deletes the old compartment rows and inserts new ones.
            // Compartment ids therefore change even when the values are identical.
            db.TankerCompartments.RemoveRange(tanker.Compartments);
            tanker.Compartments = dto.Compartments.Select(c => new TankerCompartment
            {
                CompartmentNo = c.CompartmentNo,
                CapacityLiters = c.CapacityLiters,
                ProductId      = c.ProductId
            }).ToList();
        }
        // A single save applies the field edits, deletions and inserts together.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Compares the two sets by count, then pairwise after sorting both by CompartmentNo. Stored
    /// {1: 5000 L, product 3} and {2: 4000 L, product 4} match a DTO listing them in reverse order.
    /// Changing compartment 2 to 4500 L fails. OrderBy is stable, so duplicate numbers are compared
    /// in their original order.
    /// </summary>
    private static bool CompartmentsMatch(
        IReadOnlyCollection<TankerCompartment> a,
        IReadOnlyCollection<TankerCompartmentDto> b)
    {
        if (a.Count != b.Count) return false;
        var sa = a.OrderBy(x => x.CompartmentNo).ToList();
        var sb = b.OrderBy(x => x.CompartmentNo).ToList();
        for (int i = 0; i < sa.Count; i++)
            if (sa[i].CompartmentNo != sb[i].CompartmentNo
             || sa[i].CapacityLiters != sb[i].CapacityLiters
             || sa[i].ProductId != sb[i].ProductId) return false;
        return true;
    }

    // ──────────────────────────────────────────────────────────
    // PRODUCT OPTIONS
    // ──────────────────────────────────────────────────────────

    public async Task<List<FuelProductOptionDto>> GetFuelProductsAsync(bool includeVat = true,
        CancellationToken ct = default)
    {
        // Only active, sellable products are offered, highest sale price first. AsNoTracking fits
        // because nothing here is saved.
        var rows = await db.Products.AsNoTracking()
            .Where(p => p.IsActive && p.IsSellable)
            .OrderByDescending(p => p.SalePrice)
            .Select(p => new { p.Id, p.Code, p.Name, p.SalePrice, p.CostPrice, p.Tax })
            .ToListAsync(ct);

        // includeVat is passed unchanged to each option DTO. Prices are not adjusted here.
        return rows.Select(p => new FuelProductOptionDto(
            p.Id, p.Code, p.Name, p.SalePrice, p.CostPrice, p.Tax, includeVat))
            .ToList();
    }

    // ──────────────────────────────────────────────────────────
    // LOAD — Purchase + Transfer + Trip + Items (atomic)
    // ──────────────────────────────────────────────────────────

    public Task<FuelTripDetailDto> LoadTankerAsync(LoadTankerDto dto,
        CancellationToken ct = default)
    {
        // The execution strategy wraps the whole unit. A transient-failure retry therefore reruns
        // every step, including the explicit transaction, which EF Core requires when a retrying
        // strategy is combined with a user transaction.
        var strategy = db.Database.CreateExecutionStrategy();
        return strategy.ExecuteAsync(async () =>
        {
            // Warehouse state is checked before anything is written. Loads without a warehouse
            // skip this check.
            if (dto.WarehouseId.HasValue)
                await EnsureWarehouseOpenAsync(
                    dto.WarehouseId.Value, "supplier delivery load", ct);

            if (dto.TankerId.HasValue)
            {
                // When a pump tanker is given, it is first rejected if it is already active.
                await RejectIfTankerActiveAsync(dto.TankerId.Value, null, ct);
                // Load-time legality
                var trip = await db.FuelTrips.FirstAsync(t => t.Id == dto.TripId, ct);
                // A pump load must attach to an existing trip that has a source warehouse. If
                // dto.TripId is null or unknown, FirstAsync throws.
                if (trip.WarehouseId is null)
                    throw new InvalidOperationException(
                        "This trip is a standalone document — set a Source Warehouse before recording a pump load.");
                // The pump's tanker must use the warehouse the trip draws fuel from.
                var tanker = await db.Tankers.FirstAsync(t => t.Id == dto.TankerId.Value, ct);
                // A tanker with no warehouse of its own passes. Only a different, set warehouse is
                // refused.
                if (tanker.WarehouseId.HasValue && tanker.WarehouseId != trip.WarehouseId)
                    throw new InvalidOperationException(
                        $"Tanker '{tanker.Code}' pumps from a different warehouse than this supplier delivery.");
                // Capacity is checked against the tanker's compartments before the transaction
                // starts. A failure here leaves nothing written.
                await FuelCapacity.EnsureLoadFitsAsync(db, tanker, dto.Items, ct);
            }

            // The transaction starts only after validation. Because of await using, any exception
            // before CommitAsync rolls back the purchase, expenses, transfer, trip and movements
            // together.
            await using var tx = await db.Database.BeginTransactionAsync(ct);

            // The purchase is saved first so that its Id can be linked to the trip.
            var purchase = await CreatePurchaseAsync(dto.Items, dto.Occurred,
                dto.SupplierInvoiceNo, dto.SupplierId, dto.WarehouseId,
                dto.SupplierPoNo, ct);

            // Mirror every delivered cost into the extra ledger non-product expenses.
            if (dto.FreightCost > 0)
                await AddLoadExpenseAsync("FREIGHT", dto.FreightCost, dto, ct);
            // Each cost type is checked separately. A load with freight 300 and customs 0 creates
            // only the FREIGHT entry.
            if (dto.CustomsCost > 0)
                await AddLoadExpenseAsync("CUSTOMS", dto.CustomsCost, dto, ct);
            if (dto.PortFeesCost > 0)
                await AddLoadExpenseAsync("PORT_FEES", dto.PortFeesCost, dto, ct);
            if (dto.InsuranceCost > 0)
                await AddLoadExpenseAsync("INSURANCE", dto.InsuranceCost, dto, ct);
            if (dto.DemurrageCost > 0)
                await AddLoadExpenseAsync("DEMURRAGE", dto.DemurrageCost, dto, ct);

            // Moves the loaded items from the load warehouse into the pump warehouse that
            // CreateTransferAsync resolves.
            var transfer = await CreateTransferAsync(dto.Items, dto.Occurred,
                fromWarehouseId: dto.WarehouseId, ct: ct);

            // The null placeholder is assigned in both branches below before it is used.
            FuelTrip trip2 = null!;

            // With a TripId, the load is appended to that trip. Without one, a new inbound trip is
            // numbered and created.
            if (dto.TripId.HasValue)
            {
                // EXISTING TRIP path — attach pump load to a dispatched delivery
                trip2 = await db.FuelTrips
                    .Include(t => t.Items)
                    .FirstAsync(t => t.Id == dto.TripId.Value, ct);

                // Only the first load on a trip links its purchase and supplier documents. On
                // later loads the new purchase is still saved, but the trip keeps its first
                // PurchaseId.
                if (trip2.PurchaseId is null)
                {
                    trip2.PurchaseId = purchase.Id;
                    // ??= keeps header values already on the trip. The cost and delivery-note
                    // fields below are overwritten with this load's values.
                    trip2.SupplierId ??= dto.SupplierId;
                    trip2.WarehouseId ??= dto.WarehouseId;
                    trip2.SupplierPoNo    ??= dto.SupplierPoNo;
                    trip2.PoNo            ??= dto.CompanyPoNo;
                    trip2.SupplierInvoiceNo ??= dto.SupplierInvoiceNo;
                    trip2.FreightCost      = dto.FreightCost;
                    trip2.CustomsCost      = dto.CustomsCost;
                    trip2.PortFeesCost     = dto.PortFeesCost;
                    trip2.InsuranceCost    = dto.InsuranceCost;
                    trip2.DemurrageCost    = dto.DemurrageCost;
                    trip2.DeliveryNoteNo   = dto.DeliveryNoteNo;
                    trip2.DeliveryNoteDate = dto.DeliveryNoteDate;
                }
                // Likewise, only the first transfer is linked, and ToWarehouseId is filled only if
                // empty.
                if (trip2.TransferId is null)
                {
                    trip2.TransferId = transfer.Id;
                    trip2.ToWarehouseId ??= dto.WarehouseId;
                }
                // LoadedAt keeps the time of the first load. The tanker is replaced whenever a new
                // one is given.
                trip2.LoadedAt ??= dto.Occurred.ToUniversalTime();
                if (dto.TankerId.HasValue) trip2.TankerId = dto.TankerId.Value;

                // Append the new line items to the existing trip items.
                int nextNo = trip2.Items.Count == 0 ? 1 : trip2.Items.Max(i => i.LineNo) + 1;
                foreach (var ix in dto.Items)
                    trip2.Items.Add(new FuelTripItem
                    {
                        LineNo                  = nextNo++,
                        ProductId               = ix.ProductId,
                        Compartment             = ix.Compartment,
                        LoadedLiters            = ix.Quantity,
                        DeliveredLiters         = 0,
                        LoadedUnitCostExcludingTax = ix.LoadedUnitCostExcludingTax,
                        SupplierPoNo            = ix.SupplierPoNo
                    });

                // The tank status is derived only from this load's purchase items, read back by
                // purchase id. Any non-null TankStatus equal to "MULTI" gives Multi-Tank.
                if (trip2.TrackLoadingByTanks)
                {
                    var tankStatuses = await db.FuelPurchases
                        .Where(p => p.Id == purchase.Id)
                        .SelectMany(p => p.Items)
                        .Select(i => i.TankStatus)
                        .Where(s => s != null)
                        .ToListAsync(ct);
                    trip2.TankLoadingStatus = tankStatuses.Contains("MULTI")
                        ? "Multi-Tank"
                        : "Same Tank";
                }
                else
                {
                    trip2.TankLoadingStatus = "1 Tank";
                }
                // When the fueling panel is opened, its time defaults to the load time if none is
                // given, and is stored as UTC.
                if (dto.OpenFuelingPanel)
                    trip2.FuelingPanelOpenedAt = (dto.FuelingPanelOpenedAt
                        ?? dto.Occurred).ToUniversalTime();

                // The trip moves to InProgress whatever its earlier status was.
                trip2.Status = FuelTripStatus.InProgress;
                // The trip is saved before the stock movements are posted, which use dto.TripId as
                // the reference.
                await db.SaveChangesAsync(ct);

                // Post each new load item to the warehouse → tanker transfer ledger.
                foreach (var it in dto.Items)
                    await StockMovement.AdjustAsync(db,
                        it.FromWarehouseId, it.ProductId,
                        -it.Quantity, StockMovement.Moves.WarehouseToTanker,
                        dto.Occurred, dto.TripId.Value, "FuelTrip",
                        $"Pump load ({(it.Compartment ?? "any")}) into {trip2.TripNo}", ct);
            }
            else
            {
                // NEW TRIP path
                var nextStamp = 1;
                string? code;
                // Up to five attempts. Each one draws a fresh trip number and rebuilds the trip,
                // so a number taken concurrently can be retried.
                for (var retry = 0; retry < 5; retry++)
                {
                    (code, nextStamp) = await Generator.NextCodeAsync(db,
                        "FuelTrip", Generator.Prefix.FuelTrip, 4,
                        t => t.TripNo, ct);

                    // The new trip is always Inbound and InProgress, and takes all supplier, cost
                    // and delivery-note fields from the DTO.
                    trip2 = new FuelTrip
                    {
                        TripNo       = code,
                        PurchaseId   = purchase.Id,
                        TransferId   = transfer.Id,
                        SupplierId   = dto.SupplierId,
                        WarehouseId  = dto.WarehouseId,
                        TankerId     = dto.TankerId,
                        Direction    = TripDirection.Inbound,
                        Status       = FuelTripStatus.InProgress,
                        LoadedAt     = dto.Occurred.ToUniversalTime(),
                        SupplierPoNo  = dto.SupplierPoNo,
                        PoNo          = dto.CompanyPoNo,
                        SupplierInvoiceNo = dto.SupplierInvoiceNo,
                        FreightCost   = dto.FreightCost,
                        CustomsCost   = dto.CustomsCost,
                        PortFeesCost  = dto.PortFeesCost,
                        InsuranceCost = dto.InsuranceCost,
                        DemurrageCost = dto.DemurrageCost,
                        DeliveryNoteNo   = dto.DeliveryNoteNo,
                        DeliveryNoteDate = dto.DeliveryNoteDate,
                    };
                    // This path uses the DTO's TrackLoadingByTanks flag. The existing-trip path
                    // uses the flag stored on the trip.
                    if (dto.TrackLoadingByTanks)
                    {
                        var tankStatuses = await db.FuelPurchases
                            .Where(p => p.Id == purchase.Id)
                            .SelectMany(p => p.Items)
                            .Select(i => i.TankStatus)
                            .Where(s => s != null)
                            .ToListAsync(ct);
                        trip2.TankLoadingStatus = tankStatuses.Contains("MULTI")
                            ? "Multi-Tank"
                            : "Same Tank";
                    }
                    else
                    {
                        trip2.TankLoadingStatus = "1 Tank";
                    }
                    if (dto.OpenFuelingPanel)
                        trip2.FuelingPanelOpenedAt = (dto.FuelingPanelOpenedAt
                            ?? dto.Occurred).ToUniversalTime();

                    // Each attempt adds its own new trip instance. The earlier instance was
                    // detached by the Clear in the catch block.
                    db.FuelTrips.Add(trip2);
                    try
                    {
                        // On success the loop exits, and trip2.Id is now set for the stock
                        // movements and the officer link.
                        await db.SaveChangesAsync(ct);
                        break;
                    }
                    catch (DbUpdateException)
                    {
                        // Clear detaches every tracked entity, including the purchase, transfer
                        // and expenses already saved in this transaction. Their rows remain; only
                        // the context stops tracking them.
                        db.ChangeTracker.Clear();
                        // On the fifth failure the exception propagates, and disposing the
                        // transaction rolls back everything written so far.
                        if (retry == 4) throw;
                        // The short pause before the next number draw still honours cancellation.
                        await Task.Delay(50, ct);
                    }
                }

                // Post Warehouse → Tanker movements for load
                foreach (var it in dto.Items)
                    await StockMovement.AdjustAsync(db,
                        it.FromWarehouseId, it.ProductId,
                        -it.Quantity, StockMovement.Moves.WarehouseToTanker,
                        dto.Occurred, trip2.Id, "FuelTrip",
                        $"Pump Load ({it.Compartment})", ct);
            }

            // The officer is stored as a name copied from the employee. FirstAsync throws if the
            // employee id is unknown. The row is written by the save below.
            if (dto.OfficerEmployeeId.HasValue)
            {
                var emp = await db.Employees.FirstAsync(e => e.Id == dto.OfficerEmployeeId.Value, ct);
                db.FuelTripOfficers.Add(new FuelTripOfficer
                {
                    FuelTripId = trip2.Id, Name = emp.FullName,
                });
            }

            // Gate: supplier document summary is required when SupplierId is set.
            var updatedTrip = await db.FuelTrips.FirstAsync(t => t.Id == trip2.Id, ct);
            // This gate runs before the commit, so a failure undoes the whole load. On an existing
            // trip, the invoice number may come from the trip rather than from this DTO.
            if (updatedTrip.SupplierId.HasValue)
            {
                if (string.IsNullOrWhiteSpace(updatedTrip.SupplierInvoiceNo))
                    throw new InvalidOperationException(
                        "Supplier invoice number is required for supplier-document fuel trips.");
                // TotalAmount is the rounded header total computed in CreatePurchaseAsync.
                if (purchase.TotalAmount <= 0)
                    throw new InvalidOperationException(
                        "Purchase total must be greater than zero for supplier-document fuel trips.");
            }

            // Saves the officer row and any remaining tracked changes inside the transaction.
            await db.SaveChangesAsync(ct);
            // After this commit, nothing below can roll back stock, purchase or trip data.
            await tx.CommitAsync(ct);

            // The detail is read after the commit, so it reflects the saved state.
            var detail = await GetTripAsync(trip2.Id, ct);

            // Complete the supplier purchase invoice after the commit,
            // so an invoicing failure never rolls back stock.
            if (updatedTrip.SupplierId.HasValue && purchase.TotalAmount > 0)
            {
                try
                {
                    // Any exception from invoice completion is caught. The caller still receives
                    // the trip detail.
                    await _poster.CompleteInvoiceAsync(
                        purchase.Id, purchase.Items.ToList());
                }
                catch (Exception)
                {
                    // Swallowed — stock and trip are already committed.
                }
            }

            // This value is returned through the execution strategy as the method's result.
            return detail;
        });
    }

    /// <summary>
    /// Builds a Purchase (FUEL-YYMMDD) with per-line cost from the load DTO.
    /// </summary>
    private async Task<Purchase> CreatePurchaseAsync(
        IReadOnlyCollection<LoadTankerItemDto> items,
        DateTime occurred, string? invoiceNo, int? supplierId, int? warehouseId,
        string? supplierPoNo, CancellationToken ct)
    {
        // The code's prefix and width come from Generator.
        var (code, stamp) = await Generator.NextCodeAsync(
            db, "Purchase", Generator.Prefix.FuelPurchase, 3, p => p.PurchaseNo, ct);

        // 1000 L at 2.00 with a 5% discount and tax type "vat15" gives a net unit cost of 1.90, a
        // LineTotal of 1900.00, tax of 285.00 and a NetTotal of 2185.00. Tax types other than
        // VAT15 or TAX15 (in any case) get 0 tax.
        var purchase = new Purchase
        {
            PurchaseNo   = code,
            Date         = occurred,
            Status       = PurchaseStatus.Received,
            InvoiceNo    = invoiceNo,
            SupplierId   = supplierId,
            WarehouseId  = warehouseId,
            SupplierPoNo = supplierPoNo,
            Submitted    = false,
            SubmittedStatus = "NOT_REPORTED",
            Items        = items.Select(i => new PurchaseItem
            {
                ProductId      = i.ProductId,
                UnitName       = i.UnitName ?? "L",
                Quantity       = i.Quantity,
                UnitCost       = i.UnitCost,
                DiscountPercent = i.DiscountPercent,
                TaxType        = i.TaxType,
                SupplierPoNo   = i.SupplierPoNo,
                TankStatus     = i.TankStatus,
                // Compute derived line fields.
                NetUnitCost    = i.UnitCost * (1 - i.DiscountPercent / 100m),
                LineTotal      = Math.Round(
                    (i.UnitCost * (1 - i.DiscountPercent / 100m)) * i.Quantity, 2, MidpointRounding.AwayFromZero),
                TaxAmount      = ((i.TaxType ?? string.Empty).ToUpperInvariant() is "VAT15" or "TAX15")
                                 ? Math.Round(
                                     ((i.UnitCost * (1 - i.DiscountPercent / 100m)) * i.Quantity) * 0.15m,
                                     2, MidpointRounding.AwayFromZero)
                                 : 0m,
                NetTotal       = Math.Round(
                    (i.UnitCost * (1 - i.DiscountPercent / 100m)) * i.Quantity
                    + (((i.TaxType ?? string.Empty).ToUpperInvariant() is "VAT15" or "TAX15")
                       ? ((i.UnitCost * (1 - i.DiscountPercent / 100m)) * i.Quantity) * 0.15m
                       : 0m), 2, MidpointRounding.AwayFromZero),
            }).ToList(),
        };
        // Recompute parent totals from the line totals.
        purchase.AmountExcludingTax = purchase.Items.Sum(i => i.LineTotal);
        // DiscountAmount is zero because discounts are already inside each LineTotal.
        purchase.DiscountAmount     = 0m;
        purchase.TaxAmount          = purchase.Items.Sum(i => i.TaxAmount);
        // The total adds the separately rounded line totals and taxes. It can therefore differ by
        // a cent from summing each line's NetTotal, which rounds only once.
        purchase.TotalAmount        = Math.Round(
            purchase.AmountExcludingTax - purchase.DiscountAmount + purchase.TaxAmount,
            2, MidpointRounding.AwayFromZero);

        // Saved immediately so the caller can link the purchase Id to the trip.
        db.Purchases.Add(purchase);
        await db.SaveChangesAsync(ct);
        return purchase;
    }

    /// <summary>
    /// Builds a StockTransfer (FUEL-TFR-YYMMDD) with per-line cost.
    /// </summary>
    private async Task<StockTransfer> CreateTransferAsync(
        IReadOnlyCollection<LoadTankerItemDto> items,
        DateTime occurred, int? fromWarehouseId, CancellationToken ct)
    {
        // The code's prefix and width come from Generator.
        var (code, stamp) = await Generator.NextCodeAsync(
            db, "StockTransfer", Generator.Prefix.FuelTransfer, 3, t => t.TransferNo, ct);

        // Transfer lines use the undiscounted UnitCost. With a 5% discount, 1000 L at 2.00 is
        // valued at 2000.00 here but 1900.00 on the purchase.
        var transfer = new StockTransfer
        {
            TransferNo      = code,
            Date            = occurred,
            Status          = StockTransferStatus.Received,
            FromWarehouseId = fromWarehouseId,
            Items           = items.Select(i => new StockTransferItem
            {
                ProductId               = i.ProductId,
                UnitName                = i.UnitName ?? "L",
                Quantity                = i.Quantity,
                UnitCost                = i.UnitCost,
                TankStatus              = i.TankStatus,
                LineTotal               = Math.Round(i.UnitCost * i.Quantity, 2, MidpointRounding.AwayFromZero),
            }).ToList(),
        };
        // The header quantity and amount are plain sums of the lines, with no further rounding.
        transfer.TotalQty    = transfer.Items.Sum(i => i.Quantity);
        transfer.TotalAmount = transfer.Items.Sum(i => i.LineTotal);

        // Resolve the pump warehouse for ToWarehouseId.
        var pumpWarehouseId = await EnsurePumpWarehouseAsync(ct);
        // The destination is always the pump warehouse, whichever warehouse the load came from.
        transfer.ToWarehouseId = pumpWarehouseId;

        // Saved immediately so the trip can link the transfer Id.
        db.StockTransfers.Add(transfer);
        await db.SaveChangesAsync(ct);
        return transfer;
    }

    /// <summary>
    /// Inserts a mirrored non-product <see cref="FuelTripExpenseEntry"/> when the
    /// load captured a structured cost (freight, customs, port fees, insurance, demurrage).
    /// </summary>
    private async Task AddLoadExpenseAsync(string type, decimal amount,
        LoadTankerDto dto, CancellationToken ct)
    {
        // Repeats the caller's positive check, so a zero or negative amount writes nothing.
        if (amount <= 0) return;

        // FirstAsync throws when TripId matches no trip, which aborts the whole load inside its
        // transaction.
        var trip = await db.FuelTrips.FirstAsync(t => t.Id == dto.TripId, ct);

        var accounting = await ResolveAccountingProfileAsync(ct);
        var expenseAccountId = await ResolveExpenseAccountIdAsync(type, ct);

        // The delivery note number takes precedence over the supplier invoice number as the source
        // document.
        var sourceDocumentNo = dto.DeliveryNoteNo ?? dto.SupplierInvoiceNo;

        // No tax is applied, so TotalAmount equals the amount. PurchaseId is the first
        // FuelPurchase found containing the first load item's product, or null when there are no
        // items. The accrual account is chosen by whether the base currency is "SAR".
        db.FuelTripExpenseEntries.Add(new FuelTripExpenseEntry
        {
            FuelTripId      = dto.TripId!.Value,
            ExpenseType     = type,
            ExpenseDate     = DateOnly.FromDateTime(dto.Occurred),
            VendorName      = null,
            SupplierId      = dto.SupplierId,
            PayeeType       = null,
            PayeeEmployeeId = null,
            AmountExcludingTax = amount,
            TaxType         = "NONE",
            TaxRate         = 0m,
            TaxAmount       = 0m,
            DiscountAmount  = 0m,
            TotalAmount     = amount,
            SourceDocumentNo = sourceDocumentNo,
            PurchaseId      = dto.Items.FirstOrDefault()?.ProductId is int pid
                              ? (await db.FuelPurchases
                                  .Where(p => p.Items.Any(i => i.ProductId == pid))
                                  .Select(p => (int?)p.Id).FirstOrDefaultAsync(ct))
                              : null,
            TransferId      = null,
            FinancialStatus = FuelExpenseFinancialStatus.Requested,
            ReimbursementMode = "Payroll",
            PaymentSource   = null,
            PrimaryPostingAccountId = expenseAccountId,
            AccrualAccountId        = accounting.BaseCurrency == "SAR"
                                        ? accounting.FreightAccountId
                                        : accounting.FreightFxAccountId,
            FinanceNotes    = $"Captured from fuel delivery load ({type}).",
            PostingMode         = "Temporary",
            TaxReportingStatus  = "NOT_REPORTED",
            MileageRate         = 0m,
        });
        // Saves each expense on its own, inside the caller's open transaction.
        await db.SaveChangesAsync(ct);
    }
}
