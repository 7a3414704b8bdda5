/*
 * Records a tanker being loaded at a depot. It first checks the tanker, driver, assistant,
 * supplier and products and confirms that the lines fit the tanker's compartments. It then creates
 * a purchase invoice and a trip with one load row per input line, and marks the tanker as on trip,
 * all inside one database transaction. A repeated request with an already-stored request key
 * returns the saved trip instead of loading again.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    public async Task<FuelTripDetailDto> LoadTankerAsync(
        LoadTankerDto dto,
        CancellationToken ct = default)
    {
        // A retried submit carrying a stored request key gets that trip's detail back, so it does
        // not create a second trip and invoice.
        var existing = await _db.FuelTrips.AsNoTracking()
            .FirstOrDefaultAsync(t => t.RequestKey == dto.RequestKey, ct);
        if (existing != null)
            return await GetTripAsync(existing.Id, ct);

        // Loaded with tracking because its Status is changed and saved later; compartments are
        // included for the fit check.
        var tanker = await _db.Tankers
            .Include(t => t.Compartments)
            .FirstOrDefaultAsync(t => t.Id == dto.TankerId, ct)
            ?? throw new InvalidOperationException("Tanker not found.");
        if (!tanker.IsActive)
            throw new InvalidOperationException($"Tanker {tanker.Code} is inactive.");
        if (tanker.Status == TankerStatus.Maintenance)
            throw new InvalidOperationException($"Tanker {tanker.Code} is under maintenance.");

        // Any status other than Completed or Cancelled counts as open, so a tanker can carry only
        // one such trip at a time.
        var openTrip = await _db.FuelTrips.AsNoTracking()
            .FirstOrDefaultAsync(t => t.TankerId == tanker.Id
                && t.Status != FuelTripStatus.Completed && t.Status != FuelTripStatus.Cancelled, ct);
        if (openTrip != null)
            throw new InvalidOperationException($"Tanker {tanker.Code} is still on trip {openTrip.TripNo} - complete or cancel that trip before loading it again.");

        // ---- master data: driver (required by default, optional per Automation Center), optional assistant, supplier (depot), products
        Employee? driver = null;
        // A driver id that is supplied must belong to an active employee even when the driver
        // field is optional; leaving the id out passes only when "FuelTrip.Driver" is marked
        // optional.
        if (dto.DriverEmployeeId is int driverId)
        {
            driver = await _db.Employees.AsNoTracking()
                .FirstOrDefaultAsync(e => e.Id == driverId && e.IsActive, ct)
                ?? throw new InvalidOperationException("Choose an active employee as the driver.");
        }
        else if (!await IsOptionalAsync("FuelTrip.Driver", ct))
        {
            throw new InvalidOperationException("Choose the driver. (The technician can make the driver optional in Automation Center > Quick start fields.)");
        }

        // An assistant equal to the driver is dropped rather than rejected: driver 7 with
        // assistant 7 stores no assistant.
        int? assistantEmployeeId = dto.AssistantEmployeeId == dto.DriverEmployeeId ? null : dto.AssistantEmployeeId;
        if (assistantEmployeeId is int assistantId
            && !await _db.Employees.AnyAsync(e => e.Id == assistantId && e.IsActive, ct))
            throw new InvalidOperationException("The assistant must be an active employee.");

        var supplier = await _db.Suppliers.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == dto.SupplierId && s.IsActive, ct)
            ?? throw new InvalidOperationException("Choose an active depot/supplier.");

        // Ids are de-duplicated, so two lines of product 12 in different compartments count as one
        // product when the counts are compared below.
        var productIds = dto.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id) && p.IsActive && !p.IsService)
            .ToDictionaryAsync(p => p.Id, ct);
        // A product that is absent, inactive or a service is left out of the dictionary, so the
        // counts differ and the whole load is refused.
        if (products.Count != productIds.Count)
            throw new InvalidOperationException("One of the products is missing, inactive or a service.");

        // ---- safety: the loaded quantities must physically fit the tanker and the chosen compartments
        ValidateLoadAgainstTanker(tanker, dto.Lines, products);

        // ---- depot invoice reference, if typed by the dispatcher, must not be a duplicate
        var supplierInvoiceNo = string.IsNullOrWhiteSpace(dto.SupplierInvoiceNo) ? null : dto.SupplierInvoiceNo.Trim();
        // The duplicate check is per supplier and skips cancelled trips, so a number from a
        // cancelled trip can be loaded again; a blank number skips the check entirely.
        if (supplierInvoiceNo is not null && await _db.FuelTrips.AnyAsync(
                t => t.SupplierId == supplier.Id && t.SupplierInvoiceNo == supplierInvoiceNo
                     && t.Status != FuelTripStatus.Cancelled, ct))
            throw new InvalidOperationException($"Depot invoice {supplierInvoiceNo} from {supplier.Name} was already loaded on another trip.");

        // Without a given time, local server time is used; the same value becomes the invoice
        // date.
        var loadedAt = dto.LoadedAt ?? DateTime.Now;

        // ---- atomic part: stock in + purchase invoice + the trip itself + tanker status, all or nothing
        var tripNo = await NextNumberAsync<FuelTrip>(
            _db.FuelTrips, t => t.TripNo, "TRP", ct);

        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // Driver and depot order parts are appended only when present; with neither, the note
            // holds just the trip and tanker part.
            var reference = $"Fuel loading {tripNo} | Tanker {tanker.Code} ({tanker.RegistrationNo})"
                            + (driver == null ? "" : $" | Driver {driver.FullName}")
                            + (string.IsNullOrWhiteSpace(dto.DepotOrderNo) ? "" : $" | Depot order {dto.DepotOrderNo.Trim()}");

            // Each line becomes an invoice line in the product's base unit, with liters as the
            // quantity, posted to the tanker's warehouse. An unknown PaymentMode name makes
            // Enum.Parse throw, which is caught and rolled back.
            var invoice = await _purchases.CreateInvoiceAsync(new CreatePurchaseInvoiceDto(
                SupplierId: supplier.Id,
                WarehouseId: tanker.WarehouseId,
                ReferenceNo: supplierInvoiceNo,
                OtherCharges: dto.OtherCharges,
                PaidAmount: dto.AmountPaid,
                Notes: reference,
                PurchaseOrderId: null,
                Lines: dto.Lines.Select(l => new PurchaseInvoiceLineInputDto(
                    l.ProductId, products[l.ProductId].BaseUnitId, l.QuantityLiters, l.PurchaseRate, l.DiscountPct, l.TaxPct)).ToList(),
                InvoiceDate: loadedAt,
                TerminalId: dto.TerminalId,
                PaymentMode: Enum.Parse<RetailPOS.Domain.Enums.PaymentMode>(dto.PaymentMode),
                MoneyAccountId: dto.MoneyAccountId,
                PaymentParts: null), ct);

            var trip = new FuelTrip
            {
                TripNo = tripNo,
                TankerId = tanker.Id,
                DriverEmployeeId = driver?.Id,
                AssistantEmployeeId = assistantEmployeeId,
                SupplierId = supplier.Id,
                PurchaseInvoiceId = invoice.Id,
                SupplierInvoiceNo = supplierInvoiceNo,
                DepotOrderNo = string.IsNullOrWhiteSpace(dto.DepotOrderNo) ? null : dto.DepotOrderNo.Trim(),
                LoadedAt = loadedAt,
                Status = FuelTripStatus.Loaded,
                PlannedStations = dto.PlannedStations,
                Notes = dto.Notes,
                RequestKey = dto.RequestKey,
            };
            // Load rows mirror the input lines one to one, keeping the compartment and rate for
            // each line.
            foreach (var l in dto.Lines)
                trip.Loads.Add(new FuelTripLoad
                {
                    ProductId = l.ProductId,
                    TankerCompartmentId = l.TankerCompartmentId,
                    QuantityLiters = l.QuantityLiters,
                    PurchaseRate = l.PurchaseRate,
                });
            _db.FuelTrips.Add(trip);

            // Setting OnTrip here is what the open-trip check above relies on for later loads.
            tanker.Status = TankerStatus.OnTrip;
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            return await GetTripAsync(trip.Id, ct);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when ct caused the failure.
            // Clearing the tracker discards the tracked tanker status and the added trip before
            // rethrowing.
            await tx.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
    }
}
