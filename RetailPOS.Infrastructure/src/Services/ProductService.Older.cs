using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class ProductService : IProductService
{
    private readonly RetailPosDbContext _db;
    private readonly IStockService _stockService;
    private readonly INumberingService _numberingService;

    public ProductService(RetailPosDbContext db, IStockService stockService, INumberingService numberingService)
    {
        _db = db;
        _stockService = stockService;
        _numberingService = numberingService;
    }

    // Server-side product search. SearchText is OR'd across Name/Code/Barcode with '%X%' contains semantics;
    // CategoryId/BrandId are AND'd as exact-match filters. CurrentStock is the ledger sum (0 when there are no
    // ledger rows); LastPurchasePrice is the unit cost of the latest non-void purchase invoice line.
    // Results are ordered by Name; a positive maxResults caps the row count, null/0/negative = no cap.
    public async Task<IReadOnlyList<ProductListItemDto>> SearchAsync(string? searchText, int? categoryId, int? brandId, CancellationToken ct = default, int? maxResults = null)
    {
        var products = _db.Products.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The text is trimmed but not escaped, so any '%' or '_' the user types acts as a LIKE
            // wildcard.
            var pattern = $"%{searchText.Trim()}%";
            products = products.Where(p => EF.Functions.Like(p.Name, pattern) || EF.Functions.Like(p.Code, pattern) || EF.Functions.Like(p.Barcode, pattern));
        }
        if (categoryId.HasValue)
        {
            products = products.Where(p => p.CategoryId == categoryId.Value);
        }
        if (brandId.HasValue)
        {
            products = products.Where(p => p.BrandId == brandId.Value);
        }
        // Ordering is applied before Take so the cap keeps the first names alphabetically rather
        // than an arbitrary set.
        products = products.OrderBy(p => p.Name);
        if (maxResults is > 0)
        {
            products = products.Take(maxResults.Value);
        }
        var rows = await products
            .Select(p => new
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
                LastPurchasePrice = (from l in _db.PurchaseInvoiceLines where l.ProductId == p.Id && l.PurchaseInvoice.Status != InvoiceStatus.Void orderby l.PurchaseInvoice.InvoiceDate descending, l.Id descending select (decimal?)l.UnitCost).FirstOrDefault()
            })
            .ToListAsync(ct);
        return rows
            .Select(p => new ProductListItemDto(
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

    // "Z" for the Zero VAT bucket, "E" for Exempt, "S" for everything else.
    private static string ToZatcaTaxCategoryCode(VatCategory category) => category switch
    {
        VatCategory.Zero => "Z",
        VatCategory.Exempt => "E",
        _ => "S"
    };

    public async Task<ProductDetailDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var p = await _db.Products.AsNoTracking().Include(x => x.TaxRate).Include(x => x.BaseUnit).Include(x => x.SalesUnit).Include(x => x.PurchaseUnit).FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p is null) return null;

        // The 0 passed as the second argument goes to the stock service unchanged; its meaning
        // depends on that service.
        var stock = await _stockService.GetCurrentStockAsync(id, 0, ct);

        // Offer every distinct unit referenced by this product's own three unit properties, so
        // single-unit products don't end up with an empty dropdown.
        var unitOptions = new[] { p.BaseUnit, p.SalesUnit, p.PurchaseUnit }
            .Where(u => u is not null)
            .Cast<Unit>()
            .GroupBy(u => u.Id)
            .Select(g => new ProductUnitOptionDto(g.Key, g.First().Abbreviation, g.First().ConversionRate))
            .ToList();

        return new ProductDetailDto(
            p.Id, p.Code, p.Barcode, p.Name, p.CategoryId, p.BrandId,
            p.BaseUnitId, p.SalesUnitId, p.PurchaseUnitId,
            p.CostPrice, p.SalePrice, p.MinSalePrice, p.TaxRateId,
            p.TracksBatches, p.ReorderLevel, p.MaxStockLevel, p.ImagePath, p.IsActive,
            stock,
            p.FbrHsCode, p.FbrSaleTypeCode, p.FbrUomCode,
            p.GenericName, p.DrugSchedule.ToString(), p.Manufacturer, p.DosageForm, p.Strength, p.RequiresColdChain,
            p.IsService,
            p.TaxRate?.Rate ?? 0m,
            p.PurchaseUnit?.Abbreviation ?? string.Empty,
            p.CostPrice * (p.PurchaseUnit?.ConversionRate ?? 1m),
            unitOptions,
            p.NameArabic, p.NameUrdu);
    }

    public async Task<ProductDetailDto?> GetByBarcodeAsync(string barcode, CancellationToken ct = default)
    {
        // Delegates to GetByIdAsync so the returned detail carries every field.
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Barcode == barcode, ct);
        return product is null ? null : await GetByIdAsync(product.Id, ct);
    }

    private static DrugSchedule ParseDrugSchedule(string value) =>
        Enum.TryParse<DrugSchedule>(value, ignoreCase: true, out var parsed)
            ? parsed
            : throw new InvalidOperationException($"Drug Schedule must be OTC, Prescription, or Controlled - \"{value}\" is not valid.");

    // Shared by the create and update paths: no negative prices, MinSalePrice not above SalePrice, and a
    // non-blank Barcode must not be used by another product. excludeProductId lets an update keep its own Barcode.
    private async Task ValidatePricingAndBarcodeAsync(string? barcode, decimal costPrice, decimal salePrice, decimal minSalePrice, int? excludeProductId, CancellationToken ct)
    {
        if (costPrice < 0 || salePrice < 0 || minSalePrice < 0)
        {
            throw new InvalidOperationException("Cost Price, Sale Price, and Minimum Sale Price cannot be negative.");
        }
        // A zero on either side switches this check off, so a 0 sale price with a positive minimum
        // is accepted.
        if (minSalePrice > 0 && salePrice > 0 && minSalePrice > salePrice)
        {
            throw new InvalidOperationException("Minimum Sale Price cannot be higher than Sale Price - every ordinary sale would be rejected at the till.");
        }
        // Id 0 is never a saved product, so on create (excludeProductId null) every existing
        // product counts as a clash; on update the product's own row is skipped.
        if (!string.IsNullOrWhiteSpace(barcode) && await _db.Products.AnyAsync(p => p.Barcode == barcode && p.Id != (excludeProductId ?? 0), ct))
        {
            throw new InvalidOperationException($"Barcode '{barcode}' is already used by another product.");
        }
    }

    // Fallback resolution for unset FK ids: a missing category becomes "General" (created on demand), and
    // missing sales/purchase units fall back to the base unit. Returns an updated copy of the dto.
    private async Task<UpsertProductDto> FillOptionalProductFieldsAsync(UpsertProductDto dto, CancellationToken ct)
    {
        if (dto.CategoryId <= 0)
        {
            var general = await _db.Categories.FirstOrDefaultAsync(c => c.Name == "General", ct);
            if (general is null)
            {
                // Codes are drawn from all categories, including filtered-out ones, so a new code
                // does not collide with a hidden row; with a 3-digit width the code looks like
                // "CAT-001".
                general = new Category { Code = await AutoCodes.NextAsync(_db.Categories.IgnoreQueryFilters().Select(c => c.Code), "CAT-", 3, ct), Name = "General", IsActive = true };
                _db.Categories.Add(general);
                // Saved here, before the product itself, so general.Id holds the generated key
                // when it is copied into the dto.
                await _db.SaveChangesAsync(ct);
            }
            dto = dto with { CategoryId = general.Id };
        }
        if (dto.SalesUnitId <= 0)
        {
            dto = dto with { SalesUnitId = dto.BaseUnitId };
        }
        if (dto.PurchaseUnitId <= 0)
        {
            dto = dto with { PurchaseUnitId = dto.BaseUnitId };
        }
        return dto;
    }

    private async Task<int> CreateCoreAsync(UpsertProductDto dto, int createdByUserId, CancellationToken ct = default)
    {
        await ValidatePricingAndBarcodeAsync(dto.Barcode, dto.CostPrice, dto.SalePrice, dto.MinSalePrice, excludeProductId: null, ct);
        // An enabled "Product" numbering format wins; otherwise the caller's code is kept, or an
        // auto-code is generated when blank.
        string code;
        // The numbering check runs after validation, so a rejected product does not consume a
        // number from the sequence.
        if ((await _numberingService.GetFormatAsync("Product", ct))?.IsEnabled == true)
        {
            code = await _numberingService.GenerateAndConsumeNextNumberAsync("Product", ct);
        }
        else
        {
            code = string.IsNullOrWhiteSpace(dto.Code)
                ? await AutoCodes.NextAsync(_db.Products.IgnoreQueryFilters().Select(p => p.Code), "P-", 5, ct)
                : dto.Code;
        }
        dto = await FillOptionalProductFieldsAsync(dto, ct);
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
            // Conventional defaults for the FBR sale-type and UOM codes when none are given.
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
            // Blank/whitespace is stored as NULL, not "".
            NameArabic = string.IsNullOrWhiteSpace(dto.NameArabic) ? null : dto.NameArabic.Trim(),
            NameUrdu = string.IsNullOrWhiteSpace(dto.NameUrdu) ? null : dto.NameUrdu.Trim(),
        };
        _db.Products.Add(entity);
        // Saved before recording opening stock because the movement needs the generated entity.Id
        // as both product and reference id.
        await _db.SaveChangesAsync(ct);
        // Service products never get opening stock; a zero, negative or null quantity, or no
        // warehouse, also skips the movement. The quantity is booked in the base unit at the
        // entered cost price.
        if (!entity.IsService && dto.OpeningStock is > 0 && dto.OpeningStockWarehouseId.HasValue)
        {
            // Opening stock is only recorded when a warehouse was picked on the screen.
            await _stockService.RecordMovementAsync(entity.Id, null, dto.OpeningStockWarehouseId.Value, dto.OpeningStock.Value, dto.BaseUnitId, dto.CostPrice, StockReferenceType.OpeningStock, entity.Id, DateTime.UtcNow, ct);
        }
        return entity.Id;
    }

    // Checks the demo limit before creating and records usage only after a successful save.
    public async Task<int> CreateAsync(UpsertProductDto dto, int createdByUserId, CancellationToken ct = default)
    {
        // Check comes before the create and Record after it, so a create that throws is never
        // counted against the limit.
        DemoMode.Check("Products", 1);
        var id = await CreateCoreAsync(dto, createdByUserId, ct);
        DemoMode.Record("Products", 1);
        return id;
    }

    public async Task UpdateAsync(int id, UpsertProductDto dto, CancellationToken ct = default)
    {
        var entity = await _db.Products.FirstOrDefaultAsync(p => p.Id == id, ct)
            ?? throw new KeyNotFoundException($"Product {id} not found.");
        await ValidatePricingAndBarcodeAsync(dto.Barcode, dto.CostPrice, dto.SalePrice, dto.MinSalePrice, id, ct);
        // Runs after validation so a request that fails the price or barcode rules does not create
        // the "General" category as a side effect.
        dto = await FillOptionalProductFieldsAsync(dto, ct);
        // Null/blank Code means "not provided - leave as-is", not "blank this out".
        if (!string.IsNullOrWhiteSpace(dto.Code))
        {
            entity.Code = dto.Code;
        }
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
        // Refuses deactivating a product that any fuel tank (in any company) is linked to. Only checked on the
        // active->inactive transition, never on every save.
        if (entity.IsActive && !dto.IsActive && await _db.Tanks.IgnoreQueryFilters().AnyAsync(t => t.ProductId == id, ct))
        {
            throw new InvalidOperationException("This product has a fuel tank linked to it - deactivate the tank (Tank Setup) instead. Deactivating the product here wouldn't actually stop it from being dispensed/priced/invoiced.");
        }
        // Must stay after the tank check; assigning first would make entity.IsActive equal
        // dto.IsActive and the guard would never fire.
        entity.IsActive = dto.IsActive;
        entity.IsService = dto.IsService;
        // null = "not supplied", leave the entity's existing value untouched.
        if (dto.FbrHsCode is not null) entity.FbrHsCode = dto.FbrHsCode;
        if (dto.FbrSaleTypeCode is not null) entity.FbrSaleTypeCode = dto.FbrSaleTypeCode;
        if (dto.FbrUomCode is not null) entity.FbrUomCode = dto.FbrUomCode;
        if (dto.GenericName is not null) entity.GenericName = dto.GenericName;
        if (dto.DrugSchedule is not null) entity.DrugSchedule = ParseDrugSchedule(dto.DrugSchedule);
        if (dto.Manufacturer is not null) entity.Manufacturer = dto.Manufacturer;
        if (dto.DosageForm is not null) entity.DosageForm = dto.DosageForm;
        if (dto.Strength is not null) entity.Strength = dto.Strength;
        if (dto.RequiresColdChain.HasValue) entity.RequiresColdChain = dto.RequiresColdChain.Value;
        // Same null=leave-alone convention as the fields above.
        if (dto.NameArabic is not null) entity.NameArabic = dto.NameArabic.Trim().Length == 0 ? null : dto.NameArabic.Trim();
        if (dto.NameUrdu is not null) entity.NameUrdu = dto.NameUrdu.Trim().Length == 0 ? null : dto.NameUrdu.Trim();
        await _db.SaveChangesAsync(ct);
    }

    // Removes the product; refused while any fuel tank (in any company) is linked to it.
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Products.FirstOrDefaultAsync(p => p.Id == id, ct)
            ?? throw new KeyNotFoundException($"Product {id} not found.");
        if (await _db.Tanks.IgnoreQueryFilters().AnyAsync(t => t.ProductId == id, ct))
        {
            throw new InvalidOperationException("This product has a fuel tank linked to it and can't be deleted - delete the tank first (Tank Setup), or reassign it to a different product.");
        }
        _db.Products.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }

    // A product's batches with stock on hand that have not expired before today, ordered by soonest
    // expiry (undated last).
    public async Task<IReadOnlyList<ProductBatchAvailabilityDto>> GetAvailableBatchesAsync(int productId, CancellationToken ct = default)
    {
        var today = DateTime.Today;
        var batches = await _db.ProductBatches.AsNoTracking()
            .Where(b => b.ProductId == productId
                && b.QuantityOnHandBaseUnit > 0
                && (b.ExpiryDate == null || b.ExpiryDate >= today))
            .OrderBy(b => b.ExpiryDate == null ? 1 : 0)
            .ThenBy(b => b.ExpiryDate)
            .ToListAsync(ct);
        return batches.Select(b => new ProductBatchAvailabilityDto(b.Id, b.BatchNo, b.ExpiryDate, b.QuantityOnHandBaseUnit)).ToList();
    }
}
