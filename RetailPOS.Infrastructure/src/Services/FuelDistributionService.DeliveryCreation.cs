using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    // ---- Load a tanker ---------------------------------------------------

#if LEGACY_DUPLICATE // other version of the load (driver user, Loads list); FuelDistributionService.TankerLoading.cs takes LoadTankerDto
    public async Task<FuelTripDetailDto> LoadTankerAsync(LoadTankerDto dto, CancellationToken ct = default)
    {
        var tanker = await _db.Tankers.Include(t => t.Compartments)
            .FirstOrDefaultAsync(t => t.Id == dto.TankerId, ct)
            ?? throw new InvalidOperationException("Tanker not found.");
        if (!tanker.IsActive)
            throw new InvalidOperationException($"Tanker '{tanker.Name}' is not active.");
        // A tanker already out on a run can't be loaded again until its status changes.
        if (tanker.Status == TankerStatus.OnTrip)
            throw new InvalidOperationException($"Tanker '{tanker.Name}' is already out on a run - pick another.");

        var driver = await _db.Users.FirstOrDefaultAsync(u => u.Id == dto.DriverUserId && u.IsActive, ct)
            ?? throw new InvalidOperationException("Driver not found or inactive.");
        if (dto.AssistantUserId is int asstId)
        {
            // The assistant is optional, but when given must be a different, active user.
            if (asstId == dto.DriverUserId)
                throw new InvalidOperationException("The assistant can't be the same person as the driver.");
            if (!await _db.Users.AnyAsync(u => u.Id == asstId && u.IsActive, ct))
                throw new InvalidOperationException("Assistant not found or inactive.");
        }

        if (dto.Loads is null || dto.Loads.Count == 0)
            throw new InvalidOperationException("Load at least one product.");
        if (dto.Loads.Any(l => l.CompartmentId <= 0 || l.QuantityLiters <= 0 || l.ProductId <= 0))
            throw new InvalidOperationException("Every load line needs a compartment, a product and a quantity above zero.");

        // Physical fit - a compartment holds a specific grade, so all its lines name one product.
        foreach (var group in dto.Loads.GroupBy(l => l.CompartmentId))
        {
            if (tanker.Compartments.FirstOrDefault(c => c.Id == group.Key)
                    is not { } comp || !comp.IsActive)
                throw new InvalidOperationException("One of the selected compartments isn't active on this tanker.");
            // A compartment with no fixed product accepts any product, including several products
            // in the same compartment.
            if (comp.ProductId is int only && group.Any(l => l.ProductId != only))
                throw new InvalidOperationException($"Compartment {comp.Label} is plumbed for another product - it can't carry the product you've loaded it with.");
            // Capacity applies to the sum of all lines for one compartment, so splitting a load
            // across lines cannot exceed it.
            var loaded = group.Sum(l => l.QuantityLiters);
            if (loaded > comp.CapacityLiters)
                throw new InvalidOperationException($"Compartment {comp.Label} holds at most {comp.CapacityLiters:N0} L - can't load {loaded:N0} L into it.");
        }

        var productIds = dto.Loads.Select(l => l.ProductId).Distinct().ToList();
        var supplier = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == dto.SupplierId && s.IsActive, ct)
            ?? throw new InvalidOperationException("Choose an active supplier (the fuel station).");
        // A missing invoice number is treated the same as a blank one.
        var supplierInvoiceNo = (dto.SupplierInvoiceNo ?? "").Trim();
        if (supplierInvoiceNo == "")
            throw new InvalidOperationException("Enter the fuel station's tax invoice number from their delivery slip.");

        var products = await _db.Products.Include(p => p.BaseUnit).Include(p => p.TaxRate)
            .Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        // The tanker is switched to OnTrip in the business callback of the same RunAsync call that
        // posts the purchase invoice and builds the trip.
        var trip = await RunAsync(async () =>
        {
            var invoice = await _billing.PostPurchaseAsync(new CreatePurchaseDto(
                dto.SupplierId,
                supplierInvoiceNo,
                ReceiptMode: "Direct",
                Items: dto.Loads.Select(l => new PurchaseInvoiceLineInputDto(
                    ProductId: l.ProductId,
                    UnitId: products[l.ProductId].BaseUnitId,
                    Quantity: l.QuantityLiters,
                    PurchaseRate: l.PurchaseRate,
                    DiscountPct: l.DiscountPct,
                    TaxPct: l.TaxPct)).ToList()), ct);

            var newTrip = new FuelTrip
            {
                TripNo = await NextNumberAsync(_db.FuelTrips, t => t.TripNo, "TRP", ct),
                TankerId = dto.TankerId,
                DriverUserId = dto.DriverUserId,
                AssistantUserId = dto.AssistantUserId,
                LoadedAt = dto.LoadedAt ?? DateTime.Now,
                StartMeterKm = dto.StartMeterKm,
                PurchaseInvoiceId = invoice.PurchaseInvoiceId,
                Status = FuelTripStatus.Loaded
            };
            // Each load line goes on the trip, so deliveries find what it carries.
            foreach (var l in dto.Loads)
                newTrip.Loads.Add(new FuelTripLoad
                {
                    ProductId = l.ProductId,
                    TankerCompartmentId = l.CompartmentId,
                    QuantityLiters = l.QuantityLiters,
                    PurchaseRate = l.PurchaseRate
                });
            _db.FuelTrips.Add(newTrip);
            return newTrip;
        }, business: () =>
        {
            tanker.Status = TankerStatus.OnTrip;
            return Task.CompletedTask;
        }, ct);

        // The trip is read back through GetTripAsync to return its full detail, and the result is
        // assumed to be found.
        return (await GetTripAsync(trip.Id, ct))!;
    }
#endif

    // ---- Deliver fuel from a trip to a customer ---------------------------

    public async Task<FuelDeliveryDto> CreateDeliveryAsync(CreateFuelDeliveryDto dto, CancellationToken ct = default)
    {
        return await LockedAsync(async () =>
        {
            // A repeated request with the same key gets back the delivery it already created.
            var existing = await _db.FuelDeliveries.AsNoTracking()
                .FirstOrDefaultAsync(d => d.RequestKey == dto.RequestKey, ct);
            // A replayed request returns the earlier delivery before any trip, stock or amount
            // checks run, so those checks are not repeated for it.
            if (existing is not null)
                return await GetDeliveryAsync(existing.Id, ct);

            var trip = await _db.FuelTrips.AsNoTracking().Include(t => t.Loads)
                .FirstOrDefaultAsync(t => t.Id == dto.FuelTripId, ct)
                ?? throw new InvalidOperationException("Trip not found.");
            // Only trips whose status passes IsActive can deliver. The trip's own status is quoted
            // in the error.
            if (!IsActive(trip.Status))
                throw new InvalidOperationException($"Trip {trip.TripNo} is {trip.Status} - nothing can be delivered from it.");
            if (!trip.Loads.Any(l => l.ProductId == dto.ProductId))
                throw new InvalidOperationException($"That product was not loaded on trip {trip.TripNo}.");

            var customer = await _db.Customers.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == dto.CustomerId && c.IsActive, ct)
                ?? throw new InvalidOperationException("Choose an active customer/petrol station.");
            var product = await _db.Products.AsNoTracking().Include(p => p.TaxRate)
                .FirstAsync(p => p.Id == dto.ProductId, ct);

            // The larger of the delivered and the metered figure leaves the tanker.
            var drawn = Math.Max(dto.QuantityLiters, dto.MeterQuantityLiters ?? 0m);
            // The check uses the drawn figure, not the billed quantity. A meter reading above the
            // delivered quantity therefore needs that larger amount left on the trip.
            var balance = await BalanceOfAsync(trip.Id, dto.ProductId, ct);
            if (drawn > balance.Available)
                throw new InvalidOperationException($"Only {Math.Max(0m, balance.Available):N3} L of {product.Name} is available on trip {trip.TripNo} - {drawn:N3} L cannot be delivered.");

            // Exempt customers pay no tax. Otherwise a product with no tax rate is taxed at zero,
            // because ?? binds tighter than the conditional here.
            var taxPct = customer.TaxExempt ? 0m : product.TaxRate?.Rate ?? 0m;
            // Tax is applied to quantity times rate, and the discount comes off after tax. For
            // example, 1,000 L at 2.50 with 5% tax and a discount of 25 gives 2,625 - 25 = 2,600.
            var total = dto.QuantityLiters * dto.Rate * (1m + taxPct / 100m) - dto.DiscountAmount;
            // Receipts up to 1 above the total, rounded to two places, are accepted. For a total
            // of 2,600.00, anything up to 2,601.00 passes. The unrounded total is still what gets
            // compared against the entered amount.
            if (dto.AmountReceived > Math.Round(total, 2, MidpointRounding.AwayFromZero) + 1m)
                throw new InvalidOperationException($"The amount received ({dto.AmountReceived:N2}) is more than this delivery's total.");

            var delivery = new FuelDelivery
            {
                DeliveryNo = await NextNumberAsync(_db.FuelDeliveries, d => d.DeliveryNo, "FDL", ct),
                FuelTripId = trip.Id,
                ProductId = dto.ProductId,
                CustomerId = customer.Id,
                CustomerPoNo = dto.CustomerPoNo,
                QuantityLiters = dto.QuantityLiters,
                MeterQuantityLiters = dto.MeterQuantityLiters,
                Rate = dto.Rate,
                DiscountAmount = dto.DiscountAmount,
                PaymentMode = dto.AmountReceived > 0m ? dto.PaymentMode : "Credit",
                AmountReceived = dto.AmountReceived,
                PaymentReference = dto.PaymentReference,
                ReceivedByName = dto.ReceivedByName,
                Notes = dto.Notes,
                DeliveredAt = dto.DeliveredAt ?? DateTime.Now,
                MoneyAccountId = dto.AmountReceived > 0m && dto.PaymentMode != "Cash" ? dto.MoneyAccountId : null,
                Status = FuelDeliveryStatus.Pending,
                RequestKey = dto.RequestKey
            };
            _db.FuelDeliveries.Add(delivery);
            await _db.SaveChangesAsync(ct);

            return await GetDeliveryAsync(delivery.Id, ct);
        }, ct);
    }
}
