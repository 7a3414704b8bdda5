/*
 * Serves product lookups and edits for the point of sale on top of the EF Core context. The search
 * methods build one filter query with Filter and turn it into list rows with ProjectAsync, which
 * reads stock and last purchase cost inside the same database query. GetByIdAsync assembles a
 * detail view and picks purchase units from the product's conversion rows. The create and update
 * paths first run ValidatePricingAndBarcodeAsync and then FillOptionalProductFieldsAsync. Creating
 * a product saves it before any opening stock is recorded, so the new Id can be used.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class ProductService : IProductService
{
    /// <summary>
    /// Used directly for every read and save. Lookups are read without tracking; only UpdateAsync
    /// and DeleteAsync load tracked entities.
    /// </summary>
    private readonly RetailPosDbContext _db;
    /// <summary>
    /// Supplies the current stock for the detail view and records the opening-stock movement when a
    /// product is created.
    /// </summary>
    private readonly IStockService _stockService;
    /// <summary>
    /// Consulted only on create, to decide whether the "Product" number series supplies the code.
    /// </summary>
    private readonly INumberingService _numberingService;

    public ProductService(RetailPosDbContext db, IStockService stockService, INumberingService numberingService)
    {
        _db = db;
        _stockService = stockService;
        _numberingService = numberingService;
    }

    /// <summary>
    /// A null, zero or negative maxResults means no cap. Inactive products are always included
    /// here, unlike SearchPageAsync, where activeOnly is passed through.
    /// </summary>
    public async Task<IReadOnlyList<ProductListItemDto>> SearchAsync(string searchText, int? categoryId, int? brandId, CancellationToken ct = default, int? maxResults = null)
    {
        var query = Filter(searchText, categoryId, brandId, activeOnly: false).OrderBy(p => p.Name);
        IQueryable<Product> capped = (maxResults.HasValue && maxResults.Value > 0) ? query.Take(maxResults.Value) : query;
        return await ProjectAsync(capped, ct);
    }

    public async Task<ProductPageDto> SearchPageAsync(string searchText, int? categoryId, bool activeOnly, int page, int pageSize, int? brandId = null, CancellationToken ct = default)
    {
        // Out-of-range sizes are pulled into 1..500; for example, 0 becomes 1 and 1000 becomes
        // 500.
        pageSize = Math.Clamp(pageSize, 1, 500);
        var filtered = Filter(searchText, categoryId, brandId, activeOnly);

        var total = await filtered.CountAsync(ct);
        // Ceiling division with a floor of one page. For example, 45 rows at 20 per page gives
        // (45+19)/20 = 3 pages, and 0 rows still gives 1 page, so the clamp below always has a
        // valid range.
        var totalPages = Math.Max(1, (total + pageSize - 1) / pageSize);
        // A page past the end shows the last page, and 0 or a negative page shows the first,
        // instead of returning an empty slice.
        page = Math.Clamp(page, 1, totalPages);

        // ThenBy Id gives products with equal names a fixed order, so the same row cannot appear
        // on two pages. For example, page 3 of size 20 skips 40 rows and, out of 45, returns the
        // last 5.
        var pageSlice = filtered.OrderBy(p => p.Name).ThenBy(p => p.Id).Skip((page - 1) * pageSize).Take(pageSize);
        var items = await ProjectAsync(pageSlice, ct);

        // The total is the count before paging, so callers can work out the page count themselves.
        return new ProductPageDto(items, total);
    }

    /// <summary>
    /// Returns a composable, untracked query that has not run yet. Each supplied criterion adds
    /// another Where, so the criteria combine with AND.
    /// </summary>
    private IQueryable<Product> Filter(string searchText, int? categoryId, int? brandId, bool activeOnly)
    {
        // EF.Functions.Like keeps filtering server-side instead of forcing EF to evaluate
        // ToLower() row-by-row in memory.
        var query = _db.Products.AsNoTracking().AsQueryable();
        if (activeOnly) query = query.Where(p => p.IsActive);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The text is trimmed and wrapped in wildcards for a contains match; for example, "
            // cola " becomes "%cola%" and matches name, code or barcode.
            var pattern = $"%{searchText.Trim()}%";
            query = query.Where(p =>
                EF.Functions.Like(p.Name, pattern) ||
                EF.Functions.Like(p.Code, pattern) ||
                EF.Functions.Like(p.Barcode, pattern));
        }
        if (categoryId.HasValue) query = query.Where(p => p.CategoryId == categoryId.Value);
        if (brandId.HasValue) query = query.Where(p => p.BrandId == brandId.Value);
        return query;
    }

    // CurrentStock is summed from the stock ledger inside the projection itself, so the
    // whole list is still a single database query no matter how many products it returns.
    private async Task<List<ProductListItemDto>> ProjectAsync(IQueryable<Product> capped, CancellationToken ct)
    {
        // Navigations that can be null are mapped to fallbacks inside the query. A missing brand
        // gives a null name, a missing purchase unit gives a rate of 1, and a missing tax rate
        // gives 0% and Standard.
        var rows = await capped.Select(p => new
            {
                p.Id,
                p.Code,
                p.Barcode,
                p.Name,
                CategoryName = p.Category.Name,
                p.CategoryId,
                p.ImagePath,
                p.IsService,
                BrandName = p.Brand != null ? p.Brand.Name : null,
                UnitAbbreviation = p.SalesUnit.Abbreviation,
                p.SalesUnitId,
                p.SalePrice,
                p.IsActive,
                p.CostPrice,
                PurchaseUnitConversionRate = p.PurchaseUnit != null ? p.PurchaseUnit.ConversionRate : 1m,
                TaxRatePercent = p.TaxRate != null ? p.TaxRate.Rate : 0m,
                VatCategory = p.TaxRate != null ? p.TaxRate.VatCategory : VatCategory.Standard,
                CurrentStock = _db.StockLedgerEntries.Where(s => s.ProductId == p.Id).Sum(s => (decimal?)s.QuantityChangeBaseUnit) ?? 0m,
                // Last Purchase Price -> the most recent purchase invoice line for this
                // product (newest invoice date, then newest line), skipping rejected invoices.
                LastPurchasePrice = _db.PurchaseInvoiceLines
                    .Where(l => l.ProductId == p.Id && l.PurchaseInvoice.Status != PurchaseInvoiceStatus.Rejected)
                    .OrderByDescending(l => l.PurchaseInvoice.InvoiceDate)
                    .ThenByDescending(l => l.Id)
                    .Select(l => (decimal?)l.UnitCost)
                    .FirstOrDefault()
            })
            .ToListAsync(ct);

        // The second pass runs in memory on the fetched rows. It maps the VAT category to its code
        // and prices one purchase unit. For example, a cost price of 2.50 with a conversion rate
        // of 12 gives 30.00.
        return rows.Select(p => new ProductListItemDto(
                p.Id,
                p.Code,
                p.Barcode,
                p.Name,
                p.CategoryName,
                p.BrandName,
                p.UnitAbbreviation,
                p.CurrentStock,
                p.SalePrice,
                p.IsActive,
                p.SalesUnitId,
                p.CategoryId,
                p.ImagePath,
                p.IsService,
                p.CostPrice,
                p.LastPurchasePrice,
                p.TaxRatePercent,
                ToZatcaTaxCategoryCode(p.VatCategory),
                p.CostPrice * p.PurchaseUnitConversionRate))
            .ToList();
    }

    // ZATCA Phase 2 (BT-158, InvoiceLine 'cac:TaxCategory'/'cbc:ID') - "Z" (zero-rated) and
    // "E" (exempt); anything else is "S" (standard-rated).
    private static string ToZatcaTaxCategoryCode(RetailPOS.Domain.Enums.VatCategory category) => category switch
    {
        RetailPOS.Domain.Enums.VatCategory.ZeroRated => "Z",
        RetailPOS.Domain.Enums.VatCategory.Exempt => "E",
        _ => "S",
    };

    /// <summary>
    /// Returns null for an unknown id. Otherwise it loads the product with its tax rate and three
    /// unit navigations, then makes one query for stock and one for conversion rows.
    /// </summary>
    public async Task<ProductDetailDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var p = await _db.Products.AsNoTracking()
            .Include(x => x.TaxRate).Include(x => x.BaseUnit).Include(x => x.SalesUnit).Include(x => x.PurchaseUnit)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p is null) return null;

        // Current stock comes from the stock service, not from the ledger sum used in the list
        // projection.
        var currentStock = await _stockService.GetCurrentStockAsync(id, 0, ct);

        // The fallback unit list is taken from the base, sales and purchase units. Null units are
        // dropped and duplicates are removed by Id, so a product whose three units are the same
        // unit offers one option.
        var purchaseUnits = new[] { p.BaseUnit, p.SalesUnit, p.PurchaseUnit }.Where(u => u is not null).Cast<Unit>()
            .GroupBy(u => u.Id)
            .Select(g => new ProductUnitOptionDto(g.Key, g.First().Abbreviation, g.First().ConversionRate))
            .ToList();

        // Defaults taken from the product's own Purchase Unit; overridden below when the
        // product has conversion rows of its own.
        var purchaseFactor = p.PurchaseUnit?.ConversionRate ?? 1m;
        // Starts out as the product's stored purchase unit; only a conversion row marked as the
        // default purchase unit replaces it.
        var defaultPurchaseUnitId = p.PurchaseUnitId;
        var defaultPurchaseUnitName = p.PurchaseUnit?.Abbreviation ?? "";

        // A variant reads its parent's conversion rows, because the ProductId filter uses
        // VariantOfProductId when it is set. The rows are sorted from smallest to largest factor.
        var conversionRows = await _db.ProductUnits.AsNoTracking().Include(u => u.Unit)
            .Where(u => u.ProductId == (p.VariantOfProductId ?? p.Id) && u.IsActive)
            .OrderBy(u => u.FactorToBase)
            .ToListAsync(ct);
        if (conversionRows.Count > 0)
        {
            // Whenever active conversion rows exist, they replace the unit list completely, and
            // their factors take the place of the units' own conversion rates.
            purchaseUnits = conversionRows
                .Select(r => new ProductUnitOptionDto(r.UnitId, r.Unit?.Abbreviation ?? "", r.FactorToBase)).ToList();
            // A purchase unit equal to the base unit always has a factor of 1. Otherwise the
            // matching row's factor is used, and if no row matches, the unit's own rate is kept.
            if (p.PurchaseUnitId != p.BaseUnitId)
            {
                var pu = conversionRows.FirstOrDefault(r => r.UnitId == p.PurchaseUnitId);
                purchaseFactor = pu?.FactorToBase ?? purchaseFactor;
            }
            else
            {
                purchaseFactor = 1m;
            }
            // A row flagged as the default purchase unit overrides the earlier choice. For
            // example, a default row with factor 24 and a cost price of 1.00 reports the unit cost
            // as 24.00, unless that row is the base unit, in which case the factor is 1.
            var def = conversionRows.FirstOrDefault(r => r.IsDefaultPurchaseUnit);
            if (def is not null)
            {
                defaultPurchaseUnitId = def.UnitId;
                defaultPurchaseUnitName = def.Unit?.Abbreviation ?? defaultPurchaseUnitName;
                purchaseFactor = def.UnitId == p.BaseUnitId ? 1m : def.FactorToBase;
            }
        }

        // The purchase-unit cost passed here is CostPrice times the factor chosen above, so it
        // follows whichever unit defaultPurchaseUnitName names.
        return new ProductDetailDto(p.Id, p.Code, p.Barcode, p.Name, p.CategoryId, p.BrandId,
            p.BaseUnitId, p.SalesUnitId, defaultPurchaseUnitId, p.CostPrice, p.SalePrice, p.MinSalePrice, p.TaxRateId,
            p.TracksBatches, p.ReorderLevel, p.MaxStockLevel, p.ImagePath, p.IsActive, currentStock,
            p.FbrHsCode, p.FbrSaleTypeCode, p.FbrUomCode,
            p.GenericName, p.DrugSchedule.ToString(), p.Manufacturer, p.DosageForm, p.Strength, p.RequiresColdChain,
            p.IsService,
            // TaxRateId is null for No-Tax products.
            p.TaxRate?.Rate ?? 0m,
            defaultPurchaseUnitName,
            p.CostPrice * purchaseFactor,
            AvailableUnits: purchaseUnits,
            p.NameArabic,
            p.NameUrdu);
    }

    /// <summary>
    /// Looks for an exact barcode match and, when one is found, rebuilds the full detail through
    /// GetByIdAsync. That is one lookup query followed by the detail queries.
    /// </summary>
    public async Task<ProductDetailDto?> GetByBarcodeAsync(string barcode, CancellationToken ct = default)
    {
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Barcode == barcode, ct);
        return product is null ? null : await GetByIdAsync(product.Id, ct);
    }

    /// <summary>
    /// The match is case-insensitive; any value that does not parse to a DrugSchedule throws, which
    /// stops the create or update before anything is saved.
    /// </summary>
    private static DrugSchedule ParseDrugSchedule(string value)
        => Enum.TryParse<DrugSchedule>(value, ignoreCase: true, out var parsed)
            ? parsed
            : throw new InvalidOperationException($"Drug Schedule must be OTC, Prescription, or Controlled - \"{value}\" is not valid.");

    // Pricing rules, validated for every create/update path - a product with impossible
    // pricing should never be savable in the first place.
    private async Task ValidatePricingAndBarcodeAsync(string? barcode, decimal costPrice, decimal salePrice, decimal minSalePrice, int? excludeProductId, CancellationToken ct)
    {
        // Zero is allowed for every price; only negative values are rejected.
        if (costPrice < 0 || salePrice < 0 || minSalePrice < 0)
            throw new InvalidOperationException("Cost Price, Sale Price, and Minimum Sale Price cannot be negative.");
        // A zero is treated as not set, so the comparison is made only when both prices are
        // positive. For example, a minimum of 12 and a sale price of 10 is rejected, but a minimum
        // of 12 with a sale price of 0 passes.
        if (minSalePrice > 0 && salePrice > 0 && minSalePrice > salePrice)
            throw new InvalidOperationException("Minimum Sale Price cannot be higher than Sale Price - every ordinary sale would be rejected at the till.");
        // A blank or whitespace barcode skips the uniqueness check. When excludeProductId is null
        // the comparison uses Id != 0, and when updating it leaves out the product's own row so an
        // unchanged barcode passes.
        if (!string.IsNullOrWhiteSpace(barcode) &&
            await _db.Products.AnyAsync(p => p.Barcode == barcode && p.Id != (excludeProductId ?? 0), ct))
            throw new InvalidOperationException($"Barcode '{barcode}' is already used by another product.");
    }

    // CategoryId == 0 -> get-or-create a "General" category on the fly. An unset Sales
    // Unit/Purchase Unit defaults to the product's own Base Unit.
    private async Task<UpsertProductDto> FillOptionalProductFieldsAsync(UpsertProductDto dto, CancellationToken ct)
    {
        // Zero or a negative value both mean no category was chosen.
        if (dto.CategoryId <= 0)
        {
            var general = await _db.Categories.FirstOrDefaultAsync(c => c.Name == "General", ct);
            if (general is null)
            {
                // The next code is computed over all categories, including any that global query
                // filters hide.
                general = new Category { Code = await AutoCodes.NextAsync(_db.Categories.IgnoreQueryFilters().Select(c => c.Code), "CAT-", 3, ct), Name = "General", IsActive = true };
                _db.Categories.Add(general);
                // Saved immediately so that general.Id has its database value before it is copied
                // into the dto. This save happens before the product itself is saved.
                await _db.SaveChangesAsync(ct);
            }
            dto = dto with { CategoryId = general.Id };
        }
        // Records with copies are returned, so the caller's dto object is left unchanged.
        if (dto.SalesUnitId <= 0) dto = dto with { SalesUnitId = dto.BaseUnitId };
        if (dto.PurchaseUnitId <= 0) dto = dto with { PurchaseUnitId = dto.BaseUnitId };
        return dto;
    }

    /// <summary>
    /// Steps in order: validate, choose the code, fill defaults, insert and save, then optionally
    /// record opening stock. Any exception from validation stops the create before a number or
    /// category is used.
    /// </summary>
    private async Task<int> CreateCoreAsync(UpsertProductDto dto, int createdByUserId, CancellationToken ct = default)
    {
        await ValidatePricingAndBarcodeAsync(dto.Barcode, dto.CostPrice, dto.SalePrice, dto.MinSalePrice, null, ct);

        string code;
        // Product has its own Number Series; when it is enabled the series is the only way
        // a product gets its code.
        var numbering = await _numberingService.GetFormatAsync("Product", ct);
        // The == true comparison also covers a null format, which falls through to the manual or
        // automatic code.
        if (numbering?.IsEnabled == true)
        {
            // The series number is generated and consumed here, before the defaults are filled and
            // before the product is saved.
            code = await _numberingService.GenerateAndConsumeNextNumberAsync("Product", ct);
        }
        else
        {
            // No enabled Number Series - use the entered code, or the next "P-" code.
            code = !string.IsNullOrWhiteSpace(dto.Code) ? dto.Code : await AutoCodes.NextAsync(_db.Products.IgnoreQueryFilters().Select(p => p.Code), "P-", 5, ct);
        }

        dto = await FillOptionalProductFieldsAsync(dto, ct);

        // Null optional fields get fixed defaults: the FBR codes shown, an OTC drug schedule and
        // no cold chain. The Arabic and Urdu names are trimmed, and a blank one is stored as null.
        var entity = new Product
        {
            Code = code,
            Barcode = dto.Barcode,
            Name = dto.Name,
            CategoryId = dto.CategoryId,
            BrandId = dto.BrandId,
            BaseUnitId = dto.BaseUnitId,
            SalesUnitId = dto.SalesUnitId,
            PurchaseUnitId = dto.PurchaseUnitId,
            CostPrice = dto.CostPrice,
            SalePrice = dto.SalePrice,
            MinSalePrice = dto.MinSalePrice,
            TaxRateId = dto.TaxRateId,
            TracksBatches = dto.TracksBatches,
            ReorderLevel = dto.ReorderLevel,
            MaxStockLevel = dto.MaxStockLevel,
            ImagePath = dto.ImagePath,
            IsActive = dto.IsActive,
            FbrHsCode = dto.FbrHsCode ?? string.Empty,
            FbrSaleTypeCode = dto.FbrSaleTypeCode ?? "T1000075",
            FbrUomCode = dto.FbrUomCode ?? "U1000087",
            GenericName = dto.GenericName,
            DrugSchedule = dto.DrugSchedule is not null ? ParseDrugSchedule(dto.DrugSchedule) : DrugSchedule.OTC,
            Manufacturer = dto.Manufacturer,
            DosageForm = dto.DosageForm,
            Strength = dto.Strength,
            RequiresColdChain = dto.RequiresColdChain ?? false,
            IsService = dto.IsService,
            NameArabic = string.IsNullOrWhiteSpace(dto.NameArabic) ? null : dto.NameArabic.Trim(),
            NameUrdu = string.IsNullOrWhiteSpace(dto.NameUrdu) ? null : dto.NameUrdu.Trim()
        };
        _db.Products.Add(entity);
        // Saving here assigns entity.Id, which the stock movement and the opening-balance
        // references below use.
        await _db.SaveChangesAsync(ct);

        // Services never physically hold stock - an opening stock quantity/warehouse is
        // simply ignored for a service rather than recorded against this product.
        if (!entity.IsService && dto.OpeningStock is > 0 && dto.OpeningStockWarehouseId is int warehouseId)
        {
            // The quantity is recorded in the base unit at the entered cost price, with the
            // product's own Id as the reference of the OpeningBalance movement.
            await _stockService.RecordMovementAsync(entity.Id, null, warehouseId,
                dto.OpeningStock.Value, dto.BaseUnitId, dto.CostPrice,
                StockReferenceType.OpeningBalance, entity.Id,
                DateTime.UtcNow, ct);

            // Optional posting for a value of quantity times cost; for example, 10 units at 2.50
            // posts 25.00. The references are built from the Id and code, so product 42 is posted
            // as "OB-P42".
            if (dto.PostOpeningStockToBooks)
                await _db.PostOpeningBalanceChangeAsync(
                    $"OB-P{entity.Id}",
                    $"Opening stock - {entity.Name}",
                    $"OPEN-{entity.Code}",
                    "1200",
                    dto.OpeningStock.Value * dto.CostPrice,
                    ct);
        }

        return entity.Id;
    }

    /// <summary>
    /// The DemoMode calls wrap the create. Record runs only if CreateCoreAsync returns without
    /// throwing.
    /// </summary>
    public async Task<int> CreateAsync(UpsertProductDto dto, int createdByUserId, CancellationToken ct = default)
    {
        RetailPOS.Domain.Branding.DemoMode.Check("Products", 1);
        var id = await CreateCoreAsync(dto, createdByUserId, ct);
        RetailPOS.Domain.Branding.DemoMode.Record("Products", 1);
        return id;
    }

    /// <summary>
    /// Loads a tracked entity so that the property changes below are written by the single
    /// SaveChangesAsync at the end. An unknown id throws KeyNotFoundException.
    /// </summary>
    public async Task UpdateAsync(int id, UpsertProductDto dto, CancellationToken ct = default)
    {
        var entity = await _db.Products.FirstOrDefaultAsync(p => p.Id == id, ct)
            ?? throw new KeyNotFoundException($"Product {id} not found.");

        // Passing the product's own id lets it keep its current barcode.
        await ValidatePricingAndBarcodeAsync(dto.Barcode, dto.CostPrice, dto.SalePrice, dto.MinSalePrice, id, ct);
        dto = await FillOptionalProductFieldsAsync(dto, ct);

        // A blank code keeps the current code. The number series is never consulted when updating.
        if (!string.IsNullOrWhiteSpace(dto.Code)) entity.Code = dto.Code;
        entity.Barcode = dto.Barcode;
        entity.Name = dto.Name;
        entity.CategoryId = dto.CategoryId;
        entity.BrandId = dto.BrandId;
        entity.BaseUnitId = dto.BaseUnitId;
        entity.SalesUnitId = dto.SalesUnitId;
        entity.PurchaseUnitId = dto.PurchaseUnitId;
        entity.CostPrice = dto.CostPrice;
        entity.SalePrice = dto.SalePrice;
        entity.MinSalePrice = dto.MinSalePrice;
        entity.TaxRateId = dto.TaxRateId;
        entity.TracksBatches = dto.TracksBatches;
        entity.ReorderLevel = dto.ReorderLevel;
        entity.MaxStockLevel = dto.MaxStockLevel;
        entity.ImagePath = dto.ImagePath;
        // The tank check runs only when an active product is being deactivated. Because it uses
        // IgnoreQueryFilters, tanks that query filters hide also block the change.
        if (entity.IsActive && !dto.IsActive)
        {
            // A product linked to a fuel tank keeps being dispensed through that tank, so
            // deactivating the product alone wouldn't stop it - tell the user directly.
            if (await _db.Tanks.IgnoreQueryFilters().AnyAsync(t => t.ProductId == id, ct))
                throw new InvalidOperationException("This product has a fuel tank linked to it - deactivate the tank (Tank Setup) instead. Deactivating the product here wouldn't actually stop it from being dispensed/priced/invoiced.");
        }
        entity.IsActive = dto.IsActive;
        entity.IsService = dto.IsService;

        // For these optional fields, null means leave the value as it is. For the Arabic and Urdu
        // names, a blank string clears the value to null.
        if (dto.FbrHsCode is not null) entity.FbrHsCode = dto.FbrHsCode;
        if (dto.FbrSaleTypeCode is not null) entity.FbrSaleTypeCode = dto.FbrSaleTypeCode;
        if (dto.FbrUomCode is not null) entity.FbrUomCode = dto.FbrUomCode;
        if (dto.GenericName is not null) entity.GenericName = dto.GenericName;
        if (dto.DrugSchedule is not null) entity.DrugSchedule = ParseDrugSchedule(dto.DrugSchedule);
        if (dto.Manufacturer is not null) entity.Manufacturer = dto.Manufacturer;
        if (dto.DosageForm is not null) entity.DosageForm = dto.DosageForm;
        if (dto.Strength is not null) entity.Strength = dto.Strength;
        if (dto.RequiresColdChain.HasValue) entity.RequiresColdChain = dto.RequiresColdChain.Value;
        if (dto.NameArabic is not null) entity.NameArabic = dto.NameArabic.Trim().Length == 0 ? null : dto.NameArabic.Trim();
        if (dto.NameUrdu is not null) entity.NameUrdu = dto.NameUrdu.Trim().Length == 0 ? null : dto.NameUrdu.Trim();

        // Nothing has been written before this point, so a failed validation or tank check leaves
        // the product unchanged.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Removes the row itself after checking for a linked tank; an unknown id throws
    /// KeyNotFoundException.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Products.FirstOrDefaultAsync(p => p.Id == id, ct)
            ?? throw new KeyNotFoundException($"Product {id} not found.");

        // A linked fuel tank is caught here, where the product is being deleted, rather
        // than later when the product is sold.
        if (await _db.Tanks.IgnoreQueryFilters().AnyAsync(t => t.ProductId == id, ct))
            throw new InvalidOperationException("This product has a fuel tank linked to it and can't be deleted - delete the tank first (Tank Setup), or reassign it to a different product.");

        // No other references to the product are checked here besides tanks.
        _db.Products.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }

    // Every unexpired batch of the product with stock left, earliest expiry first and
    // batches without an expiry date last.
    public async Task<IReadOnlyList<ProductBatchAvailabilityDto>> GetAvailableBatchesAsync(int productId, CancellationToken ct = default)
    {
        // Uses the local calendar date, and the >= comparison keeps batches that expire today.
        var today = DateTime.Today;
        // Sorting on ExpiryDate == null ? 1 : 0 first pushes batches with no expiry date after all
        // dated ones; ThenBy then orders the dated batches by earliest expiry.
        var batches = await _db.ProductBatches.AsNoTracking()
            .Where(b => b.ProductId == productId && b.QuantityOnHandBaseUnit > 0 && (b.ExpiryDate == null || b.ExpiryDate >= today))
            .OrderBy(b => b.ExpiryDate == null ? 1 : 0).ThenBy(b => b.ExpiryDate)
            .ToListAsync(ct);

        // Quantities are reported in the base unit, as stored on the batch.
        return batches.Select(b => new ProductBatchAvailabilityDto(b.Id, b.BatchNo, b.ExpiryDate, b.QuantityOnHandBaseUnit)).ToList();
    }
}
