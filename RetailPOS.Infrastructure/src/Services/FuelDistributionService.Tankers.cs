using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Fuel distribution - managing the tankers that carry fuel.</summary>
public partial class FuelDistributionService : IFuelDistributionService
{
    /// <summary>Makes sure a tanker's master data is sensible. A code, name, registration and capacity are required,
    /// any assigned driver/assistant must be an active employee, and the compartments - when given - must
    /// each hold a positive capacity, have distinct numbers, and add up to no more than the tanker itself.
    /// <paramref name="id"/> is the tanker being edited (so its own code/registration may be unchanged),
    /// or null when it is being created.</summary>
    private async Task ValidateTankerAsync(int? id, UpsertTankerDto dto, CancellationToken ct)
    {
        // Whitespace-only values are rejected here because the values are trimmed before they are
        // stored.
        if (string.IsNullOrWhiteSpace(dto.Code))
            throw new InvalidOperationException("Enter the tanker's code.");
        if (string.IsNullOrWhiteSpace(dto.Name))
            throw new InvalidOperationException("Enter the tanker's name.");
        if (string.IsNullOrWhiteSpace(dto.RegistrationNo))
            throw new InvalidOperationException("Enter the vehicle registration number.");
        if (dto.CapacityLiters <= 0)
            throw new InvalidOperationException("Tanker capacity must be greater than zero litres.");
        if (!Enum.TryParse<TankerOwnership>(dto.Ownership, out _))
            throw new InvalidOperationException("Choose whether the tanker is owned or rented.");

        var code = dto.Code.Trim();
        var reg = dto.RegistrationNo.Trim();
        // IgnoreQueryFilters makes codes held by filtered-out tankers count as taken too. With a
        // null id the check compares against Id 0, which no saved tanker has, so every tanker is
        // checked on create.
        if (await _db.Tankers.IgnoreQueryFilters().AnyAsync(t => t.Id != (id ?? 0) && t.Code == code, ct))
            throw new InvalidOperationException($"Another tanker already uses the code {code}.");
        if (await _db.Tankers.IgnoreQueryFilters().AnyAsync(t => t.Id != (id ?? 0) && t.RegistrationNo == reg, ct))
            throw new InvalidOperationException($"Another tanker already has the registration number {reg}.");

        // OfType<int> drops null Ids, so a tanker with no driver or assistant passes; the same
        // employee may fill both roles.
        foreach (var employeeId in new[] { dto.DriverEmployeeId, dto.AssistantEmployeeId }.OfType<int>())
        {
            if (!await _db.Employees.AnyAsync(e => e.Id == employeeId && e.IsActive, ct))
                throw new InvalidOperationException("The chosen driver/assistant is not an active employee.");
        }

        var comps = dto.Compartments ?? Array.Empty<TankerCompartmentDto>();
        if (comps.Any(c => c.CapacityLiters <= 0))
            throw new InvalidOperationException("Every compartment needs a capacity greater than zero.");
        if (comps.Any(c => c.CompartmentNo <= 0))
            throw new InvalidOperationException("Compartment numbers start at 1.");
        // Example: two compartments both numbered 2 fail here even when their capacities are
        // within the total.
        if (comps.GroupBy(c => c.CompartmentNo).Any(g => g.Count() > 1))
            throw new InvalidOperationException("Two compartments have the same number.");
        var total = comps.Sum(c => c.CapacityLiters);
        // Equal is allowed; the compartments may also add up to less than the tanker, leaving
        // space no compartment covers. No compartments at all sums to 0 and passes.
        if (total > dto.CapacityLiters)
            throw new InvalidOperationException(
                $"The compartments add up to {total:N0} L - more than the tanker's capacity of {dto.CapacityLiters:N0} L.");
    }

    public async Task<int> CreateTankerAsync(UpsertTankerDto dto, CancellationToken ct = default)
    {
        // The tanker gets a warehouse of its own, so anything that reads stock (sales, purchases,
        // transfers, reports) finds the fuel carried in it. Warehouse, tanker and compartments are
        // saved in one transaction.
        dto = await FillTankerDefaultsAsync(dto, null, ct);
        // Defaults are filled before validation, so the checks see the values that will actually
        // be stored.
        await ValidateTankerAsync(null, dto, ct);
        await using IDbContextTransaction tx = await _db.Database.BeginTransactionAsync(ct);
        var tankerWarehouse = new Warehouse
        {
            Name = TankerWarehouseName(dto.Code.Trim(), dto.RegistrationNo.Trim()),
            // Not the main warehouse: there is exactly one of those for the whole company.
            IsMainWarehouse = false,
            IsActive = true,
        };
        _db.Warehouses.Add(tankerWarehouse);
        // Saved first so the warehouse has its generated Id, which the tanker needs as
        // WarehouseId. Both saves are inside the transaction, so a failure on the tanker leaves no
        // warehouse behind.
        await _db.SaveChangesAsync(ct);
        var tanker = new Tanker
        {
            Code = dto.Code.Trim(),
            Name = dto.Name.Trim(),
            RegistrationNo = dto.RegistrationNo.Trim(),
            VehicleType = dto.VehicleType,
            CapacityLiters = dto.CapacityLiters,
            AllowMixedProducts = dto.AllowMixedProducts,
            Ownership = Enum.Parse<TankerOwnership>(dto.Ownership),
            DriverEmployeeId = dto.DriverEmployeeId,
            AssistantEmployeeId = dto.AssistantEmployeeId,
            Notes = dto.Notes,
            IsActive = dto.IsActive,
            WarehouseId = tankerWarehouse.Id,
            Status = TankerStatus.Available,
        };
        foreach (var c in dto.Compartments ?? Array.Empty<TankerCompartmentDto>())
        {
            tanker.Compartments.Add(new TankerCompartment
            {
                CompartmentNo = c.CompartmentNo,
                CapacityLiters = c.CapacityLiters,
                ProductId = c.ProductId,
            });
        }
        _db.Tankers.Add(tanker);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return tanker.Id;
    }

    /// <summary>The warehouse a tanker's fuel counts under - named after the tanker so the warehouse list is
    /// not full of identical "Tanker" rows.</summary>
    private static string TankerWarehouseName(string code, string reg) => $"Tanker {code} ({reg})";

    public async Task UpdateTankerAsync(int id, UpsertTankerDto dto, CancellationToken ct = default)
    {
        var tanker = await _db.Tankers.Include(t => t.Compartments).FirstOrDefaultAsync(t => t.Id == id, ct)
            ?? throw new KeyNotFoundException("Tanker not found.");

        // Capacity, compartments and the mixed-load setting can only change on a tanker that is not on a trip.
        dto = await FillTankerDefaultsAsync(dto, tanker, ct);
        // The same checks as on create apply, but the tanker's own code and registration do not
        // count as duplicates.
        await ValidateTankerAsync(id, dto, ct);
        // Any trip in a status other than Completed or Cancelled counts as "on a trip".
        var onTrip = await _db.FuelTrips.AnyAsync(t => t.TankerId == id
            && t.Status != FuelTripStatus.Completed && t.Status != FuelTripStatus.Cancelled, ct);
        // A compartment counts as changed when the count differs or any on-screen row lacks an
        // exact match (same Id, number, capacity and product) among the saved ones. Reordering
        // rows alone is not a change; a new row has no Id, so it never matches.
        var compartmentsChanged = (dto.Compartments ?? Array.Empty<TankerCompartmentDto>()).Select(c => (c.Id, c.CompartmentNo, c.CapacityLiters, c.ProductId))
                .Count() != tanker.Compartments.Count
            || (dto.Compartments ?? Array.Empty<TankerCompartmentDto>()).Any(c =>
                !tanker.Compartments.Any(e =>
                    e.Id == c.Id && e.CompartmentNo == c.CompartmentNo && e.CapacityLiters == c.CapacityLiters && e.ProductId == c.ProductId));

        // Edits that leave capacity, mixed-load and compartments as they are (name, driver, notes
        // and so on) are still allowed during a trip.
        if (onTrip && (dto.CapacityLiters != tanker.CapacityLiters || dto.AllowMixedProducts != tanker.AllowMixedProducts || compartmentsChanged))
            throw new InvalidOperationException("This tanker is on a trip - its capacity, compartments and mixed-load setting can only change once the trip is completed.");
        if (onTrip && !dto.IsActive)
            throw new InvalidOperationException("This tanker is on a trip - complete or cancel the trip before deactivating it.");

        // Compartments that were on screen before but aren't on screen now - gone, so remove them.
        // Only safe once no past trip has ever loaded into one of them.
        var toRemove = tanker.Compartments.Where(e => !(dto.Compartments ?? Array.Empty<TankerCompartmentDto>()).Any(c => c.Id == e.Id)).ToList();
        foreach (var e in toRemove)
        {
            // Removal is blocked per compartment before anything is saved, so one compartment used
            // on a past trip stops the whole update, including edits to the others.
            if (await _db.FuelTripLoads.AnyAsync(l => l.TankerCompartmentId == e.Id, ct))
                throw new InvalidOperationException($"Compartment {e.CompartmentNo} was used on a past trip - it cannot be removed (its capacity can still be changed).");
            tanker.Compartments.Remove(e);
            _db.TankerCompartments.Remove(e);
        }

        // Add/update whatever's on screen now.
        foreach (var c in dto.Compartments ?? Array.Empty<TankerCompartmentDto>())
        {
            // A row with no Id, or with an Id not on this tanker, is added as a new compartment
            // rather than matched to an existing one.
            var existing = c.Id is { } cid ? tanker.Compartments.FirstOrDefault(e => e.Id == cid) : null;
            if (existing is null)
                tanker.Compartments.Add(new TankerCompartment
                {
                    CompartmentNo = c.CompartmentNo,
                    CapacityLiters = c.CapacityLiters,
                    ProductId = c.ProductId,
                });
            else
            {
                existing.CompartmentNo = c.CompartmentNo;
                existing.CapacityLiters = c.CapacityLiters;
                existing.ProductId = c.ProductId;
            }
        }

        tanker.Code = dto.Code.Trim();
        tanker.Name = dto.Name.Trim();
        tanker.RegistrationNo = dto.RegistrationNo.Trim();
        tanker.VehicleType = dto.VehicleType;
        tanker.CapacityLiters = dto.CapacityLiters;
        tanker.AllowMixedProducts = dto.AllowMixedProducts;
        tanker.Ownership = Enum.Parse<TankerOwnership>(dto.Ownership);
        tanker.DriverEmployeeId = dto.DriverEmployeeId;
        tanker.AssistantEmployeeId = dto.AssistantEmployeeId;
        tanker.Notes = dto.Notes;
        tanker.IsActive = dto.IsActive;

        // The warehouse is named after the tanker (see CreateTankerAsync), so a new code or registration
        // renames its warehouse too.
        var warehouse = await _db.Warehouses.FirstOrDefaultAsync(w => w.Id == tanker.WarehouseId, ct);
        if (warehouse is not null)
            warehouse.Name = TankerWarehouseName(tanker.Code, tanker.RegistrationNo);

        await _db.SaveChangesAsync(ct);
    }

    public async Task SetTankerMaintenanceAsync(int id, bool underMaintenance, CancellationToken ct = default)
    {
        var tanker = await _db.Tankers.FirstOrDefaultAsync(t => t.Id == id, ct) ?? throw new KeyNotFoundException("Tanker not found.");
        var onTrip = await _db.FuelTrips.AnyAsync(t => t.TankerId == id
            && t.Status != FuelTripStatus.Completed && t.Status != FuelTripStatus.Cancelled, ct);
        if (onTrip)
            throw new InvalidOperationException("This tanker is on a trip - complete or cancel the trip first.");
        // Turning maintenance off always sets Available, whatever the status was before.
        tanker.Status = underMaintenance ? TankerStatus.InMaintenance : TankerStatus.Available;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<int> EnsureStandardFuelProductsAsync(int createdByUserId, CancellationToken ct = default)
    {
        // AsNoTracking: only the Ids of the unit and tax rate are used, so they are not tracked
        // for saving.
        var litre = await _db.Units.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Abbreviation == "Ltr" || u.Name == "Liter" || u.Name == "Litre", ct)
            ?? throw new InvalidOperationException("No litre unit exists - add a unit named \"Liter\" (Products > Units) first.");
        // When several active tax rates exist, the one with the lowest Id is used.
        var taxRate = await _db.TaxRates.AsNoTracking()
            .Where(t => t.IsActive).OrderBy(t => t.Id).FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("No tax rate exists - add one under Products > Tax Rates first.");

        // The fuel products need a category; one is created on demand if there's none yet.
        var category = await _db.Categories.FirstOrDefaultAsync(c => c.Name == "Fuel", ct);
        if (category is null)
        {
            var code = "FUEL";
            // Tries FUEL, then FUEL2, FUEL3 and so on until a code is free, counting categories
            // hidden by query filters too.
            for (var n = 2; await _db.Categories.IgnoreQueryFilters().AnyAsync(c => c.Code == code, ct); n++)
                code = "FUEL" + n;
            category = new Category { Code = code, Name = "Fuel", Description = "Fuel products (litres)" };
            _db.Categories.Add(category);
            await _db.SaveChangesAsync(ct);
        }

        int created = 0;
        var standard = new (string Name, string Code)[]
        {
            ("Petrol", "FUEL-PMG"),
            ("Diesel", "FUEL-HSD"),
            ("High Octane", "FUEL-HOBC"),
            ("Kerosene", "FUEL-SKO"),
        };
        foreach (var (name, code) in standard)
        {
            // A product with the same name is taken as already present and skipped, whatever its
            // code or unit. Only visible products are checked here, unlike the code check below.
            if (await _db.Products.AnyAsync(p => p.Name == name, ct)) continue;
            // A code that is already taken (also by a deleted product) gets a numbered suffix.
            var productCode = code;
            // Example: if FUEL-PMG is taken, this tries FUEL-PMG-2, then FUEL-PMG-3.
            for (var n = 2; await _db.Products.IgnoreQueryFilters().AnyAsync(p => p.Code == productCode, ct); n++)
                productCode = code + "-" + n;
            await _products.CreateAsync(
                new UpsertProductDto(productCode, productCode, name, category.Id,
                    null, litre.Id, litre.Id, litre.Id, 0m, 0m, 0m, taxRate.Id, false, 0m, 0m,
                    null, true, null, null, null, null, null, null, null, null, null, null, null, false, null, null),
                createdByUserId, ct);
            created++;
        }
        // Returns only the number created, so calling this again once all four exist returns 0.
        return created;
    }
}
