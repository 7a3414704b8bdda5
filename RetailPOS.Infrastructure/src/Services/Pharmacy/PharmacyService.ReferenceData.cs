using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

public partial class PharmacyService : IPharmacyService
{
    // ---- Drug interaction register (maintainer CRUD) ------------------
    public async Task<int> SaveInteractionAsync(int id, UpsertDrugInteractionDto dto, CancellationToken ct = default)
    {
        // Rejected before any lookup, since a generic cannot interact with itself.
        if (dto.GenericAId == dto.GenericBId) throw new InvalidOperationException("Choose two different generics.");
        if (!Enum.TryParse<InteractionSeverity>(dto.Severity, true, out var sev)) throw new InvalidOperationException($"'{dto.Severity}' is not a severity (Minor, Moderate, Major, Contraindicated).");
        if (string.IsNullOrWhiteSpace(dto.Description)) throw new InvalidOperationException("Describe the interaction (what happens, what to do).");
        if (!await _db.DrugGenerics.AnyAsync(g => g.Id == dto.GenericAId, ct) || !await _db.DrugGenerics.AnyAsync(g => g.Id == dto.GenericBId, ct)) throw new InvalidOperationException("Generic not found.");

        // store the pair ordered, so (Ibuprofen, Warfarin) and (Warfarin, Ibuprofen) are one row
        var (a, b) = dto.GenericAId < dto.GenericBId ? (dto.GenericAId, dto.GenericBId) : (dto.GenericBId, dto.GenericAId);
        // The row being edited is left out, so saving it with its own pair is not a duplicate.
        if (await _db.DrugInteractions.AnyAsync(i => i.Id != id && i.GenericAId == a && i.GenericBId == b, ct)) throw new InvalidOperationException("This pair already has an interaction - edit that one.");
        DrugInteraction row;
        if (id == 0) { row = new DrugInteraction(); _db.DrugInteractions.Add(row); }
        else row = await _db.DrugInteractions.FirstOrDefaultAsync(i => i.Id == id, ct) ?? throw new InvalidOperationException("Interaction not found.");
        row.GenericAId = a; row.GenericBId = b; row.Severity = sev;
        // Trimmed first, then capped at 500 characters, the same cap the import uses.
        row.Description = dto.Description.Trim().Length > 500 ? dto.Description.Trim()[..500] : dto.Description.Trim();
        row.Source = string.IsNullOrWhiteSpace(dto.Source) ? null : dto.Source.Trim();
        row.IsActive = dto.IsActive;
        await _db.SaveChangesAsync(ct);
        return row.Id;
    }

    public async Task<ImportResultDto> ImportInteractionsAsync(byte[] content, string fileName, CancellationToken ct = default)
    {
        var rows = ReadTable(content, fileName);
        // generics by name (case-insensitive) so an interaction row can name one instead of an id
        var generics = (await _db.DrugGenerics.ToListAsync(ct)).GroupBy(g => g.Name.Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
        int created = 0, updated = 0, skipped = 0; var problems = new List<string>();
        foreach (var (rn, cells) in rows)
        {
            // a row names the two generics - as a name cell or as a numeric id
            var aCell = Pick(cells, "generica", "druga", "drug1", "generic1", "ingredienta");
            var bCell = Pick(cells, "genericb", "drugb", "drug2", "generic2", "ingredientb");
            var sevCell = Pick(cells, "severity", "level");
            var desc = Pick(cells, "description", "effect", "management", "note", "notes");
            if (aCell == null || bCell == null || sevCell == null || desc == null) { skipped++; problems.Add($"Row {rn}: GenericA, GenericB, Severity and Description are all needed."); continue; }
            // Spaces are removed so a cell with a space inside a severity name still parses.
            if (!Enum.TryParse<InteractionSeverity>(sevCell.Replace(" ", ""), true, out var severity)) { skipped++; problems.Add($"Row {rn}: '{sevCell}' is not a severity."); continue; }
            var a = await ResolveGenericAsync(aCell); var b = await ResolveGenericAsync(bCell);
            // A row naming the same generic twice is skipped without a problem message.
            if (a.Id == b.Id) { skipped++; continue; }
            var (lo, hi) = a.Id < b.Id ? (a.Id, b.Id) : (b.Id, a.Id);
            var existing = await _db.DrugInteractions.FirstOrDefaultAsync(i => i.GenericAId == lo && i.GenericBId == hi, ct);
            if (existing == null) { existing = new DrugInteraction { GenericAId = lo, GenericBId = hi }; _db.DrugInteractions.Add(existing); created++; } else updated++;
            // An existing pair is overwritten in full, and IsActive is set back to true, so an
            // import re-enables a pair that was switched off.
            existing.Severity = severity; existing.Description = desc.Length > 500 ? desc[..500] : desc; existing.Source = Pick(cells, "source", "reference"); existing.IsActive = true;
            // Saving after every row lets a later row naming the same pair find this
            // interaction through the database query
            // above instead of adding a second row.
            await _db.SaveChangesAsync(ct); continue;

            // an existing generic by id or name, or - if the name is new - one created on the spot
            async Task<DrugGeneric> ResolveGenericAsync(string cell)
            {
                if (int.TryParse(cell.Trim(), out var gid) && gid > 0)
                {
                    // A cell that parses as a positive number is always read as an id, never as a
                    // name. An unknown id throws and ends the whole import, while rows already
                    // saved stay saved.
                    if (!generics.Values.Any(g => g.Id == gid)) throw new InvalidOperationException($"There is no generic with Id {gid}.");
                    return generics.Values.First(g => g.Id == gid);
                }
                if (generics.TryGetValue(cell.Trim().ToLowerInvariant(), out var found)) return found;
                var g = await _db.DrugGenerics.FirstOrDefaultAsync(x => x.Name == cell.Trim(), ct) ?? new DrugGeneric { Name = cell.Trim() };
                if (g.Id == 0) { _db.DrugGenerics.Add(g); await _db.SaveChangesAsync(ct); }
                // Reusing this entity means a later row naming the same new generic does not add
                // it a second time.
                generics[cell.Trim().ToLowerInvariant()] = g;   // for the next row
                return g;
            }
        }
        // Only the first 200 problems are returned, but the counts cover every row.
        return new ImportResultDto(created, updated, skipped, problems.Take(200).ToList());
    }

    public PharmacyService(RetailPosDbContext db, ISystemSettingsService settings, IStockAdjustmentService adjustments, IPurchaseReturnService returns, IPurchaseOrderService orders, IClinicService clinic, ICustomerService customers, IProductService products)
    {
        _products = products;
        _clinic = clinic; _db = db; _settings = settings; _adjustments = adjustments; _returns = returns; _orders = orders; _customers = customers;
    }

    public Task<PharmacySettingsDto> GetSettingsAsync(CancellationToken ct = default) => PharmacyRules.LoadSettingsAsync(_settings, ct);
    public Task SaveSettingsAsync(PharmacySettingsDto dto, CancellationToken ct = default) => PharmacyRules.SaveSettingsAsync(_settings, dto, ct);

    public async Task<IReadOnlyList<PharmacyAlertDto>> CheckSaleAsync(PharmacyCheckRequestDto request, CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        return await PharmacyRules.EvaluateAsync(_db, settings, request.Lines, request.Info, ct);
    }

#if LEGACY_DUPLICATE // another data model (batch locations, LocationStocks); GetBatchOptionsAsync of PharmacyService.BatchOptionsAndClaims.cs stands
    public async Task<IReadOnlyList<PharmacyBatchOptionDto>> GetBatchOptionsAsync(int productId, CancellationToken ct = default)
    {
        var batches = await _db.ProductBatches.Include(b => b.Location).Where(b => b.ProductId == productId && b.Quantity > 0)
                        .Select(b => new { b.Id, b.BatchNumber, b.LocationId, Location = b.Location!.Name, b.Quantity, b.ExpiryDate }).ToListAsync(ct);
        // Shelf stock is only used when no batch has quantity left. Its options are flagged
        // IsFefo, while batch options are not.
        if (batches.Count == 0)
        {
            // No batch numbers, but the shelves still hold stock - dispense by expiry. Only then,
            // so a drug that is genuinely out of stock says so rather than letting you sell it.
            var shelves = await _db.LocationStocks.Include(s => s.Location).Where(s => s.ProductId == productId && s.Quantity > 0)
                            .Select(s => new { s.Quantity, s.ExpiryDate, Location = s.Location!.Name }).ToListAsync(ct);
            return shelves.OrderBy(s => s.ExpiryDate ?? DateTime.MaxValue)
                          .Select(s => new PharmacyBatchOptionDto(null, null, s.ExpiryDate, null, s.Location, s.Quantity, true)).ToList();
        }
        // Stock with no expiry sorts last, because null is treated as the latest possible date.
        return batches.OrderBy(b => b.ExpiryDate ?? DateTime.MaxValue)
                      .Select(b => new PharmacyBatchOptionDto(b.Id, b.BatchNumber, b.ExpiryDate, b.LocationId, b.Location, b.Quantity, IsFefo: false)).ToList();
    }
#endif

    // The useful unit list for a drug - base, the sales unit, and any purchase unit.
    private static IEnumerable<Unit> UnitsOf(Product p) => new[] { p.SalesUnit, p.BaseUnit, p.PurchaseUnit }
        .Where(u => u != null).Select(u => u!).GroupBy(u => u.Id).Select(g => g.First());

#if LEGACY_DUPLICATE // another data model (BrandName, ControlClass ...); GetProductInfoAsync of PharmacyService.PanelsAndProductInfo.cs stands
    public async Task<PharmacyProductInfoDto?> GetProductInfoAsync(int productId, CancellationToken ct = default)
    {
        var p = await _db.Products.AsNoTracking()
            .Include(x => x.BaseUnit).Include(x => x.SalesUnit).Include(x => x.PurchaseUnit)
            .FirstOrDefaultAsync(x => x.Id == productId, ct);
        if (p == null) return null;
        static IEnumerable<Unit> Units(Product pr) => new[] { pr.SalesUnit, pr.BaseUnit, pr.PurchaseUnit }
            .Where(u => u != null).Cast<Unit>().GroupBy(u => u.Id).Select(g => g.First());
        return new PharmacyProductInfoDto(p.Id, p.Name, p.GenericName, p.DrugGenericId, p.BrandName, p.Strength, p.DosageForm,
            p.RackLocation, p.MaxRetailPrice, p.GenerateBarcodeLabel, p.BatchTracking, p.ControlClass, p.IsColdChain, (int)p.RiskCategory,
            p.ShelfLifeDays, p.DefaultDosage, p.CounsellingNotes,
            Units(p).Select(u => new PharmacyUnitOptionDto(u.Id, u.Abbreviation, UnitConversion.RateForProduct(u, p), GenerateBarcodeLabels: u.GenerateBarcodeLabels)).ToList());
    }
#endif

    // ---- Unit pricing ---------------------------------------------------
    public async Task<IReadOnlyList<ProductUnitPriceDto>> GetUnitPricesAsync(int productId, CancellationToken ct = default)
    {
        var info = await GetProductInfoAsync(productId, ct);
        if (info == null) return Array.Empty<ProductUnitPriceDto>();
        // Reloaded because the info DTO carries no sale price.
        var p = await _db.Products.AsNoTracking().Include(x => x.SalesUnit).FirstAsync(x => x.Id == productId, ct);
        var salesRate = PharmacyRules.Rate(p.SalesUnit, p);
        // Price per sales unit divided by the sales rate, times the unit's rate. For example,
        // 12.00 per strip of 10 is 1.20 per tablet (rate 1) and 120.00 per box (rate 100), rounded
        // to cents away from zero.
        return info.Units.Select(u => new ProductUnitPriceDto(u.UnitId, u.Abbreviation, u.ConversionRate,
            u.IsFixedPrice ? u.SalePrice : null,
            Math.Round(p.SalePrice / salesRate * u.ConversionRate, 2, MidpointRounding.AwayFromZero))).ToList();
    }

    public async Task SaveUnitPricesAsync(int productId, IReadOnlyList<UnitPriceInputDto> prices, CancellationToken ct = default)
    {
        var p = await _db.Products.AsNoTracking().Include(x => x.BaseUnit).Include(x => x.SalesUnit).Include(x => x.PurchaseUnit)
                .FirstOrDefaultAsync(x => x.Id == productId, ct) ?? throw new InvalidOperationException("Product not found.");
        // Only the product's base, sales or purchase unit may carry a price.
        var allowed = UnitsOf(p).Select(u => u.Id).ToHashSet();
        var existing = await _db.ProductUnitPrices.Where(x => x.ProductId == productId).ToListAsync(ct);
        foreach (var (unitId, price) in prices.Select(x => (x.UnitId, x.Price)))
        {
            // Throwing here, before any save, leaves all prices unchanged even if earlier items in
            // the list were valid.
            if (!allowed.Contains(unitId)) throw new InvalidOperationException("That unit is not one of this product's units (base, sales or purchase).");
            if (price.HasValue && price.Value < 0) throw new InvalidOperationException("A price cannot be negative.");
            var row = existing.FirstOrDefault(x => x.UnitId == unitId);
            // A null price removes the unit's own price, and zero is kept as a price. Units not
            // listed are left as they are.
            if (!price.HasValue) { if (row != null) _db.ProductUnitPrices.Remove(row); }
            else if (row == null) _db.ProductUnitPrices.Add(new ProductUnitPrice { ProductId = productId, UnitId = unitId, SalePrice = price.Value });
            else row.SalePrice = price.Value;
        }
        await _db.SaveChangesAsync(ct);
    }

    // ---- Optional drug data on a product ------------------------------
    public async Task SaveProductPharmacyFieldsAsync(int productId, string rackLocation, decimal? maxRetailPrice, string? defaultDosage, string? counsellingNotes, int? drugGenericId, CancellationToken ct = default)
    {
        var p = await _db.Products.FirstOrDefaultAsync(x => x.Id == productId, ct) ?? throw new InvalidOperationException("Product not found.");
        if (maxRetailPrice.HasValue && maxRetailPrice.Value < 0) throw new InvalidOperationException("The MRP cannot be negative.");
        p.RackLocation = Nz(rackLocation, 40);
        // An MRP of zero is stored as no MRP. Negative values are rejected above.
        p.MaxRetailPrice = maxRetailPrice is > 0 ? maxRetailPrice : null;
        p.DefaultDosage = Nz(defaultDosage, 200);
        p.CounsellingNotes = Nz(counsellingNotes, 500);
        if (drugGenericId.HasValue)
        {
            var gid = drugGenericId.Value;
            var g = await _db.DrugGenerics.AsNoTracking().FirstOrDefaultAsync(x => x.Id == gid, ct) ?? throw new InvalidOperationException("Generic not found.");
            p.DrugGenericId = gid;
            p.GenericName = g.Name.Length > 200 ? g.Name[..200] : g.Name;   // keep the text on the product for reports
        }
        else p.DrugGenericId = null;
        await _db.SaveChangesAsync(ct);
    }

    // ---- Generic catalogue (the maintainer's list) --------------------
    public async Task<IReadOnlyList<DrugGenericDto>> GetGenericsAsync(string? search = null, bool includeInactive = false, CancellationToken ct = default)
    {
        var q = _db.DrugGenerics.AsNoTracking().AsQueryable();
        if (!includeInactive) q = q.Where(g => g.IsActive);
        if (!string.IsNullOrWhiteSpace(search)) { var s = search.Trim().ToLower(); q = q.Where(g => g.Name.ToLower().Contains(s)); }
        return await q.OrderBy(g => g.Name).Select(g => new DrugGenericDto(g.Id, g.Name, g.AllergyGroup, g.TherapeuticClass, g.Notes, g.IsActive, _db.Products.Count(p => p.DrugGenericId == g.Id))).ToListAsync(ct);
    }

    public async Task<int> SaveGenericAsync(int id, UpsertDrugGenericDto dto, CancellationToken ct = default)
    {
        var name = (dto.Name ?? "").Trim(); if (name.Length == 0) throw new InvalidOperationException("Enter the generic name.");
        if (name.Length > 200) name = name[..200];
        var lower = name.ToLower();
        // Names are unique regardless of case, and the row being edited is excluded.
        if (await _db.DrugGenerics.AnyAsync(g => g.Id != id && g.Name.ToLower() == lower, ct)) throw new InvalidOperationException($"The generic \"{name}\" already exists.");
        DrugGeneric row;
        if (id == 0) { row = new DrugGeneric(); _db.DrugGenerics.Add(row); }
        else row = await _db.DrugGenerics.FirstOrDefaultAsync(g => g.Id == id, ct) ?? throw new InvalidOperationException("Generic not found.");
        // This must be read before Name is overwritten. A new row is never counted as renamed, so
        // products are only touched on an edit.
        var renamed = id != 0 && row.Name != name;
        row.Name = name;
        row.AllergyGroup = string.IsNullOrWhiteSpace(dto.AllergyGroup) ? null : dto.AllergyGroup.Trim();
        row.TherapeuticClass = string.IsNullOrWhiteSpace(dto.TherapeuticClass) ? null : dto.TherapeuticClass.Trim();
        row.Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim();
        row.IsActive = dto.IsActive;
        await _db.SaveChangesAsync(ct);
        // Runs after the first save, as a separate save, so the generic's change is already stored
        // before product text is updated.
        if (renamed)
            foreach (var p in await _db.Products.Where(p => p.DrugGenericId == row.Id).ToListAsync(ct)) p.GenericName = row.Name;   // keep the printed text in step
        await _db.SaveChangesAsync(ct);
        return row.Id;
    }
}
