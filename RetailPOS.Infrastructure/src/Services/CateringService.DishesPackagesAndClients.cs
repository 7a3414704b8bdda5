/*
 * Saves catering dishes and packages, lists packages with cost and price per head, and finds or
 * adds catering clients, using the partial class's database context and customer service. Each
 * save method checks its DTO first, throwing InvalidOperationException with a message for the
 * user. It then either creates a new entity with a supplied or generated code, or loads the
 * existing one with its child rows. Finally it copies the fields, reconciles the child rows
 * against the requested list and saves once, returning the id. Client search and client creation
 * both leave out the walk-in customer and report each client's balance.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    // ---------------- Dishes ----------------

    public async Task<int> SaveDishAsync(UpsertCateringDishDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
            throw new InvalidOperationException("Enter the dish name.");
        if (string.IsNullOrWhiteSpace(dto.Category))
            throw new InvalidOperationException("Choose a category.");
        if (dto.RecipeForGuests < 1)
            throw new InvalidOperationException("The recipe must be for at least one guest.");
        if (dto.ExtraPricePerHead < 0)
            throw new InvalidOperationException("The price cannot be negative.");

        // A null ingredient list is treated as empty, so a dish with no recipe lines passes every
        // check below.
        var lines = (dto.Ingredients ?? []).ToList();
        if (lines.Any(l => l.Quantity <= 0))
            throw new InvalidOperationException("Every ingredient needs a quantity greater than zero.");
        // The reconcile loop matches lines by ProductId, so two lines for one product would both
        // write to the same ingredient row.
        if (lines.GroupBy(l => l.ProductId).Any(g => g.Count() > 1))
            throw new InvalidOperationException("An ingredient is listed twice - add the quantities together.");

        var productIds = lines.Select(l => l.ProductId).ToList();
        // Duplicates were already rejected, so the count matches only when every id is an existing
        // non-service product. For example, ids [5, 9] where 9 is a service give found 1, not 2.
        var found = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id) && !p.IsService)
            .Select(p => p.Id)
            .CountAsync(ct);
        if (found != productIds.Count)
            throw new InvalidOperationException(
                "One of the ingredients is missing or is a service, not a stock item.");

        CateringDish dish;
        if (dto.Id == 0)
        {
            // The generated code scans every dish code, including rows hidden by query filters. A
            // code supplied by the caller is still checked on the next line.
            var code = Opt(dto.Code) ?? await NextCodeAsync(
                _db.CateringDishes.IgnoreQueryFilters().Select(d => d.Code), "DSH-", 4, ct);
            if (await _db.CateringDishes.IgnoreQueryFilters().AnyAsync(d => d.Code == code, ct))
                throw new InvalidOperationException($"Dish code {code} is already used.");
            dish = new CateringDish { Code = code };
            _db.CateringDishes.Add(dish);
        }
        else
        {
            // The ingredients are loaded so the reconcile below can compare the recipe lines
            // already stored. A dish hidden by the default query filters is reported as not found.
            dish = await _db.CateringDishes
                .Include(d => d.Ingredients)
                .FirstOrDefaultAsync(d => d.Id == dto.Id, ct)
                ?? throw new InvalidOperationException("Dish not found.");

            // A code that Opt turns into null keeps the current code instead of clearing it.
            var code = Opt(dto.Code);
            if (code != null && code != dish.Code)
            {
                if (await _db.CateringDishes.IgnoreQueryFilters()
                        .AnyAsync(d => d.Code == code && d.Id != dish.Id, ct))
                    throw new InvalidOperationException($"Dish code {code} is already used.");
                dish.Code = code;
            }
        }

        // Trim is safe here because the checks at the top rejected a blank name or category.
        dish.Name = dto.Name.Trim();
        dish.NameLocal = Opt(dto.NameLocal);
        dish.Category = dto.Category.Trim();
        dish.RecipeForGuests = dto.RecipeForGuests;
        dish.ExtraPricePerHead = dto.ExtraPricePerHead;
        dish.IsLiveStation = dto.IsLiveStation;
        dish.Notes = Opt(dto.Notes);
        dish.IsActive = dto.IsActive;

        // Recipe lines: update the ones still there, add the new ones, remove the rest.
        foreach (var i in dish.Ingredients.Where(i => lines.All(l => l.ProductId != i.ProductId)).ToList())
            _db.CateringDishIngredients.Remove(i);
        // An existing line gets its quantity and notes overwritten, and an unmatched product
        // becomes a new line. Together with the removal above, the stored recipe ends up matching
        // the request exactly.
        foreach (var l in lines)
        {
            var existing = dish.Ingredients.FirstOrDefault(i => i.ProductId == l.ProductId);
            if (existing == null)
                dish.Ingredients.Add(new CateringDishIngredient
                {
                    ProductId = l.ProductId, Quantity = l.Quantity, Notes = Opt(l.Notes)
                });
            else
            {
                existing.Quantity = l.Quantity;
                existing.Notes = Opt(l.Notes);
            }
        }

        // The header and its lines are saved in a single call, and the id of a new dish is read
        // only after the database assigns it.
        await _db.SaveChangesAsync(ct);
        return dish.Id;
    }

    // ---------------- Packages ----------------

    public async Task<IReadOnlyList<CateringPackageDto>> GetPackagesAsync(
        bool includeInactive = false, CancellationToken ct = default)
    {
        // The deep include is needed because the dish cost is computed in memory from ingredients
        // and their products.
        var packages = await _db.CateringPackages.AsNoTracking()
            .Where(p => includeInactive || p.IsActive)
            .Include(p => p.Dishes)
                .ThenInclude(d => d.Dish).ThenInclude(d => d.Ingredients).ThenInclude(i => i.Product)
            .ToListAsync(ct);

        return [..packages.OrderBy(p => p.Name).Select(p =>
        {
            // Link rows marked deleted, or whose dish did not load, are skipped. The rest keep the
            // SortOrder that SavePackageAsync wrote.
            var dishes = p.Dishes.Where(d => !d.IsDeleted && d.Dish != null).OrderBy(d => d.SortOrder).ToList();
            var cost = dishes.Sum(d => DishCostPerHead(d.Dish));
            return new CateringPackageDto(p.Id, p.Code, p.Name, p.NameLocal, p.PricingUnit.ToString(),
                p.PersonsPerUnit, p.Price, p.MinGuests, p.Description, p.IsActive,
                [..dishes.Select(d => new CateringPackageDishDto(
                    d.DishId, d.Dish.Name, d.Dish.NameLocal, d.Dish.Category, d.Dish.IsLiveStation))],
                cost, PricePerHead(p.PricingUnit, p.PersonsPerUnit, p.Price));
        })];
    }

    /// <summary>
    /// PerPerson prices are already per head, and a StationFee adds nothing per head. Any other
    /// unit divides the price by the guests served, with a floor of 1, and rounds to 2 places away
    /// from zero. For example, 10000 over 12 gives 833.33, and 0.05 over 2 gives 0.025, which
    /// becomes 0.03.
    /// </summary>
    private static decimal PricePerHead(CateringPricingUnit unit, int persons, decimal price) => unit switch
    {
        CateringPricingUnit.PerPerson => price,
        CateringPricingUnit.StationFee => 0,
        _ => Math.Round(price / Math.Max(1, persons), 2, MidpointRounding.AwayFromZero),
    };

    public async Task<int> SavePackageAsync(UpsertCateringPackageDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
            throw new InvalidOperationException("Enter the package name.");
        var unit = ParseEnum<CateringPricingUnit>(dto.PricingUnit, "pricing unit");
        if (dto.Price < 0) throw new InvalidOperationException("The price cannot be negative.");
        if (dto.MinGuests < 0) throw new InvalidOperationException("The minimum guests cannot be negative.");

        // Only units other than PerPerson and StationFee use the guest count. Those two units
        // store 1, which keeps the divisor in PricePerHead valid.
        var persons = unit != CateringPricingUnit.PerPerson && unit != CateringPricingUnit.StationFee
            ? dto.PersonsPerUnit : 1;
        if (persons < 1) throw new InvalidOperationException("Enter how many guests one thaal / deg serves.");

        // Distinct keeps the first occurrence of each id, and that order becomes SortOrder. A null
        // list gives a package with no dishes.
        var dishIds = (dto.DishIds ?? []).Distinct().ToList();
        // The count uses the default query filters, so a dish hidden by them counts as missing.
        if (await _db.CateringDishes.CountAsync(d => dishIds.Contains(d.Id), ct) != dishIds.Count)
            throw new InvalidOperationException("One of the dishes is missing.");

        CateringPackage package;
        if (dto.Id == 0)
        {
            var code = Opt(dto.Code) ?? await NextCodeAsync(
                _db.CateringPackages.IgnoreQueryFilters().Select(p => p.Code), "PKG-", 3, ct);
            if (await _db.CateringPackages.IgnoreQueryFilters().AnyAsync(p => p.Code == code, ct))
                throw new InvalidOperationException($"Package code {code} is already used.");
            package = new CateringPackage { Code = code };
            _db.CateringPackages.Add(package);
        }
        else
        {
            package = await _db.CateringPackages
                .Include(p => p.Dishes)
                .FirstOrDefaultAsync(p => p.Id == dto.Id, ct)
                ?? throw new InvalidOperationException("Package not found.");

            var code = Opt(dto.Code);
            if (code != null && code != package.Code)
            {
                if (await _db.CateringPackages.IgnoreQueryFilters()
                        .AnyAsync(p => p.Code == code && p.Id != package.Id, ct))
                    throw new InvalidOperationException($"Package code {code} is already used.");
                package.Code = code;
            }
        }

        package.Name = dto.Name.Trim();
        package.NameLocal = Opt(dto.NameLocal);
        package.PricingUnit = unit;
        package.PersonsPerUnit = persons;
        package.Price = dto.Price;
        package.MinGuests = dto.MinGuests;
        package.Description = Opt(dto.Description);
        package.IsActive = dto.IsActive;

        // Links to dishes no longer requested are removed before the remaining ones are re-sorted.
        foreach (var d in package.Dishes.Where(d => !dishIds.Contains(d.DishId)).ToList())
            _db.CateringPackageDishes.Remove(d);
        // SortOrder is the index in the deduplicated list. For example, ids [7, 3, 7] become [7,
        // 3], so dish 7 gets 0 and dish 3 gets 1.
        for (var i = 0; i < dishIds.Count; i++)
        {
            var existing = package.Dishes.FirstOrDefault(d => d.DishId == dishIds[i]);
            if (existing == null)
                package.Dishes.Add(new CateringPackageDish { DishId = dishIds[i], SortOrder = i });
            else
                existing.SortOrder = i;
        }

        await _db.SaveChangesAsync(ct);
        return package.Id;
    }

    // ---------------- Clients ----------------

    public async Task<IReadOnlyList<CateringClientDto>> SearchClientsAsync(
        string? text, int take = 30, CancellationToken ct = default)
    {
        // The walk-in customer is never offered as a catering client.
        var walkIn = await _db.GetWalkInCustomerIdAsync(ct);
        var query = _db.Customers.AsNoTracking()
            .Where(c => c.IsActive && c.Id != walkIn);
        if (!string.IsNullOrWhiteSpace(text))
        {
            var t = text.Trim();
            query = query.Where(c =>
                c.Name.Contains(t) || (c.Phone != null && c.Phone.Contains(t)) || c.Code.Contains(t));
        }
        // The page size is forced into 1 to 200, so a take of 0 returns 1 row and a take of 500
        // returns 200.
        var rows = await query.OrderBy(c => c.Name).Take(Math.Clamp(take, 1, 200)).ToListAsync(ct);

        var result = new List<CateringClientDto>();
        // The balances are fetched one customer after another, making one awaited call per
        // returned row.
        foreach (var c in rows)
            result.Add(new CateringClientDto(c.Id, c.Code, c.Name, c.Phone, c.Address,
                await _customers.GetCurrentBalanceAsync(c.Id, ct)));
        return result;
    }

    public async Task<CateringClientDto> AddClientAsync(
        string name, string? phone, string? address, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Enter the client's name.");
        var cleanPhone = Opt(phone);

        // One customer per phone number - adding a known client must not make a duplicate.
        if (cleanPhone != null)
        {
            // Only an active customer with exactly this phone counts as a match. If more than one
            // matches, no ordering decides which is returned.
            var existing = await _db.Customers.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Phone == cleanPhone && c.IsActive, ct);
            // A match that is the walk-in customer is ignored, so a new customer is created
            // instead.
            if (existing != null && existing.Id != await _db.GetWalkInCustomerIdAsync(ct))
                return new CateringClientDto(existing.Id, existing.Code, existing.Name, existing.Phone,
                    existing.Address, await _customers.GetCurrentBalanceAsync(existing.Id, ct));
        }

        // The new customer starts with zero credit limit, opening balance and discount, with no
        // tax exemption, and is active.
        var id = await _customers.CreateAsync(new UpsertCustomerDto(
            Code: "", Name: name.Trim(), CustomerType: "Regular", CustomerGroupId: null,
            Phone: cleanPhone, Email: null, Address: Opt(address), City: null, CnicOrTaxNo: null,
            CreditLimit: 0, OpeningBalance: 0, DiscountPct: 0, TaxExempt: false, IsActive: true), ct);

        var c = await _db.Customers.AsNoTracking().FirstAsync(x => x.Id == id, ct);
        // The balance is reported as 0 without asking the customer service, matching the zero
        // opening balance just set.
        return new CateringClientDto(c.Id, c.Code, c.Name, c.Phone, c.Address, 0);
    }
}
