using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>
/// Products plus their opening stock.
///
/// Opening stock for a NEW product is more than a number on the product: it has to reach the
/// stock ledger (which every stock total is computed from) and the books (which the balance
/// sheet is computed from). So the product is created first, with its opening stock, and - once,
/// at the end - one opening-balance journal is posted for the whole value:
/// DR inventory (1200) / CR opening stock (OPENING-STOCK).
///
/// For a product that already exists its opening stock is ignored (the product already has
/// stock and a value): stock is changed through Stock Adjustment.
/// </summary>
internal sealed class ProductMigration : MigrationModule
{
    public ProductMigration(MigrationServices s) : base(s)
    {
    }

    public override string Key => "products";
    public override int Order => 3;
    public override string Title => "Products";
    public override string Description =>
        "Products with prices and opening stock. Matched by Barcode, then Code, then Name (when the row has no code). "
        + "Opening stock applies only to new products: the books get it as one entry dated the opening date.";
    public override string AllowUnmatchedLabel => "Create categories, brands and units that are not here yet (otherwise they are errors)";
    public override string DemoModule => "Products";

    public override IReadOnlyList<MigrationColumn> Columns { get; } =
    [
        new("Code", false, "Your own product code. Blank: the next number is given automatically.", ["ProductCode", "Product Code", "Item Code", "ItemCode", "SKU"]),
        new("Barcode", false, "Must not belong to another product.", ["Bar Code", "EAN", "UPC"]),
        new("Name", true, "Product name.", ["ProductName", "Product Name", "Item Name", "ItemName", "Description"]),
        new("Category", true, "Category name or code.", ["CategoryName", "Category Name", "Group"]),
        new("Brand", false, "Brand name or code.", ["BrandName", "Brand Name", "Company"]),
        new("BaseUnit", false, "The unit stock is kept in. Blank: Piece.", ["Unit", "UOM", "Base Unit"]),
        new("SalesUnit", false, "Blank: the base unit.", ["Sales Unit"]),
        new("PurchaseUnit", false, "Blank: the base unit.", ["Purchase Unit"]),
        new("CostPrice", true, "Cost per base unit.", ["Cost", "Cost Price", "Purchase Price", "PurchasePrice"]),
        new("SalePrice", true, "Sale price.", ["Price", "Sale Price", "Selling Price", "Retail Price", "RetailPrice"]),
        new("MinSalePrice", false, "Lowest allowed sale price.", ["Min Price", "Min Sale Price"]),
        new("TaxRatePercent", false, "Must be a tax rate already set up under Products > Tax Rates. Blank: the zero rate.", ["Tax", "TaxPercent", "Tax %", "VAT", "VAT %", "GST"]),
        new("OpeningStock", false, "Quantity on hand in base units on the opening date. New products only.", ["Stock", "Qty", "Quantity", "Opening Stock", "Closing Stock"]),
        new("Warehouse", false, "Warehouse name. Blank: the main warehouse.", ["Location", "Store"]),
        new("ReorderLevel", false, "Number.", ["Reorder Level", "Min Stock"]),
        new("MaxStockLevel", false, "Number.", ["Max Stock"]),
        new("NameArabic", false, "Name in Arabic.", ["Arabic Name"]),
        new("NameUrdu", false, "Name in Urdu.", ["Urdu Name"]),
        new("IsService", false, "Yes for an item with no stock (a service charge). Blank: No."),
        new("IsActive", false, "Yes or No. Blank: Yes.", ["Active"]),
    ];

    public override IReadOnlyList<object[]> SampleRows { get; } =
    [
        new object[] { "PRD-001", "8964000000012", "Sunflower Oil 1L", "Groceries", "Dalda", "Piece", "Piece", "Piece", 320m, 375m, 350m, 0m, 50m, "Main Warehouse", 10m, null!, null!, null!, false, true },
        new object[] { null!, null!, "Basmati Rice (loose)", "Groceries", null!, "Kg", "Kg", "Kg", 280m, 320m, 300m, 0m, null!, null!, null!, null!, null!, null!, false, true },
    ];

    public override async Task<IReadOnlyList<object[]>> ExportAsync(DateTime? from, DateTime? to, CancellationToken ct)
    {
        // Stock is the sum of every ledger change for the product, or 0 when it has none. This is
        // the same source the opening stock is written to on import.
        var rows = await Db.Products.AsNoTracking().OrderBy(p => p.Name)
            .Select(p => new
            {
                p.Code,
                p.Barcode,
                p.Name,
                Category = p.Category.Name,
                Brand = p.Brand == null ? null : p.Brand.Name,
                Base = p.BaseUnit.Name,
                Sales = p.SalesUnit.Name,
                Purchase = p.PurchaseUnit.Name,
                p.CostPrice,
                p.SalePrice,
                p.MinSalePrice,
                Tax = p.TaxRate == null ? 0m : p.TaxRate.Rate,
                p.ReorderLevel,
                p.MaxStockLevel,
                p.NameArabic,
                p.NameUrdu,
                p.IsService,
                p.IsActive,
                Stock = Db.StockLedgerEntries.Where(s => s.ProductId == p.Id).Sum(s => (decimal?)s.QuantityChangeBaseUnit) ?? 0m,
            })
            .ToListAsync(ct);

        return rows.Select(p => new object[]
        {
            p.Code, p.Barcode, p.Name, p.Category, p.Brand!, p.Base, p.Sales, p.Purchase,
            p.CostPrice, p.SalePrice, p.MinSalePrice, p.Tax,
            p.IsService ? null! : p.Stock,
            null!, p.ReorderLevel, p.MaxStockLevel,
            p.NameArabic!, p.NameUrdu!, p.IsService, p.IsActive,
        }).ToList();
    }

    public override async Task<List<MigrationPlanItem>> AnalyzeAsync(
        MigrationTable table, MigrationOptionsDto options, CancellationToken ct)
    {
        var existing = await Db.Products.AsNoTracking().ToListAsync(ct);
        var index = new MasterIndex<Product>();
        foreach (var p in existing) index.Add(p.Code, p.Name, p);
        var byBarcode = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in existing.Where(x => !string.IsNullOrWhiteSpace(x.Barcode))) byBarcode[p.Barcode!.Trim()] = p;
        // Deleted products are included through IgnoreQueryFilters, so a code once used by a
        // removed product is refused for a new row rather than reused.
        var usedCodes = (await Db.Products.AsNoTracking().IgnoreQueryFilters().Select(x => x.Code).ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var categories = new MasterIndex<Category>();
        foreach (var c in await Db.Categories.AsNoTracking().ToListAsync(ct)) categories.Add(c.Code, c.Name, c);
        var brands = new MasterIndex<Brand>();
        foreach (var b in await Db.Brands.AsNoTracking().ToListAsync(ct)) brands.Add(b.Code, b.Name, b);
        var units = new MasterIndex<Unit>();
        // A unit can be matched by code, name or abbreviation. The abbreviation is indexed as a
        // name.
        foreach (var u in await Db.Units.AsNoTracking().ToListAsync(ct)) { units.Add(u.Code, u.Name, u); units.Add(null, u.Abbreviation, u); }
        var taxRates = await Db.TaxRates.AsNoTracking().ToListAsync(ct);
        var warehouses = await Db.Warehouses.AsNoTracking().ToListAsync(ct);
        // The first warehouse is used when none is marked main. It is null when there are no
        // warehouses, and stock rows then error.
        var mainWarehouse = warehouses.FirstOrDefault(w => w.IsMainWarehouse) ?? warehouses.FirstOrDefault();

        var closed = await ClosedPeriodsAsync(ct);
        // creates is true for the Arabian brand or when ZATCA is enabled. In that case a new
        // product saved without a tax cell is warned about.
        var creates = AppBrand.IsArabian ||
                      await Db.ZatcaSettings.AsNoTracking().AnyAsync(z => z.IsEnabled, ct);

        var createdCategories = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var createdBrands = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var createdUnits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var seenBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var plan = new List<MigrationPlanItem>();

        foreach (var row in table.Rows)
        {
            var p = new RowProblems();
            var name = MasterIndex<Product>.Clean(row.Text("Name"));
            var code = row.Opt("Code");
            var barcode = row.Opt("Barcode");
            var categoryText = row.Opt("Category");
            if (name.Length == 0) p.Error("Name is required.");
            if (categoryText == null) p.Error("Category is required.");
            CheckLength<Product>("Code", "Code", code, p);
            CheckLength<Product>("Barcode", "Barcode", barcode, p);
            CheckLength<Product>("Name", "Name", name, p);

            var cost = row.Dec("CostPrice", p);
            var sale = row.Dec("SalePrice", p);
            // A value that is present but does not parse is reported by Dec, so "required" is
            // raised only when the cell is absent.
            if (cost == null && !row.Has("CostPrice")) p.Error("CostPrice is required.");
            if (sale == null && !row.Has("SalePrice")) p.Error("SalePrice is required.");
            var minSale = row.Dec("MinSalePrice", p);
            // The check is skipped when either price is zero or blank.
            if (minSale is > 0 && sale is > 0 && minSale > sale) p.Error("MinSalePrice cannot be higher than SalePrice.");
            var taxPercent = row.Dec("TaxRatePercent", p);
            var openingStock = row.Dec("OpeningStock", p);
            var reorder = row.Dec("ReorderLevel", p);
            var maxStock = row.Dec("MaxStockLevel", p);
            var isService = row.Bool("IsService", p);
            var isActive = row.Bool("IsActive", p);

            if (barcode != null && !seenBarcodes.Add(barcode)) p.Error($"Barcode \"{barcode}\" is on more than one row of this file.");
            if (code != null && !seenCodes.Add(code)) p.Error($"Code \"{code}\" is on more than one row of this file.");

            // An empty key is looked up when there is no barcode. byBarcode is filled only from
            // barcodes that are not blank, so that lookup finds nothing.
            byBarcode.TryGetValue(barcode ?? "", out var byBc);
            var byCode = index.ByCode(code);
            // A barcode and a code that point at two different products cannot both be honoured,
            // so the row is refused rather than updating either one.
            if (byBc != null && byCode != null && byBc.Id != byCode.Id)
                p.Error($"Barcode \"{barcode}\" belongs to \"{byBc.Name}\" but code \"{code}\" belongs to \"{byCode.Name}\".");

            // Barcode wins over code. A name alone is tried only when the row has neither.
            var match = byBc ?? byCode;
            if (match == null && code == null && barcode == null)
            {
                // Products carry no unique name, so a bare name that matches more than one is
                // refused rather than guessed.
                var named = index.ByName(name);
                if (named.Count > 1) p.Error(
                    $"\"{name}\": {named.Count} products have this name - put the code in the sheet.");
                else if (named.Count == 1) match = named[0];
            }
            // A name clash is only a warning. Names are not unique, so a new product under another
            // code is allowed.
            if (match == null && name.Length > 0)
            {
                if (index.ByName(name).Count > 0)
                    p.Warn($"A product named \"{name}\" exists under another code - this row adds a second one.");
                if (!seenNames.Add(name)) p.Warn($"\"{name}\" is on more than one row of this file.");
                if (code != null && usedCodes.Contains(code))
                    p.Error($"Code \"{code}\" was used by a deleted product.");
            }

            // A row with errors is not skipped here. It falls through so that its errors show in
            // the plan instead of a quiet skip.
            if (match != null && !options.UpdateExisting && p.Errors.Count == 0)
            {
                plan.Add(Skip(row.Number, code ?? barcode ?? name, name, $"Already here as \"{match.Name}\" - skipped."));
                continue;
            }

            // Masters.
            var category = categoryText == null ? null : categories.Find("Category", categoryText, categoryText, new RowProblems());
            if (categoryText != null && category == null && !options.AllowUnmatched)
                p.Error($"Category \"{categoryText}\" was not found.");
            var brandText = row.Opt("Brand");
            var brand = brandText == null ? null : brands.Find("Brand", brandText, brandText, new RowProblems());
            if (brandText != null && brand == null && !options.AllowUnmatched) p.Error($"Brand \"{brandText}\" was not found.");

            var baseText = row.Opt("BaseUnit") ?? "Piece";
            var salesText = row.Opt("SalesUnit") ?? baseText;
            var purchaseText = row.Opt("PurchaseUnit") ?? baseText;
            // Distinct stops one unknown unit used as base, sales and purchase unit from being
            // reported three times.
            foreach (var t in new[] { baseText, salesText, purchaseText }.Distinct(StringComparer.OrdinalIgnoreCase))
                if (units.Find("Unit", t, t, new RowProblems()) == null && !options.AllowUnmatched)
                    p.Error($"Unit \"{t}\" was not found.");

            TaxRate? tax = null;
            if (taxPercent != null)
            {
                tax = taxRates.FirstOrDefault(t => t.Rate == taxPercent);
                if (tax == null) p.Error($"No tax rate of {taxPercent:0.##}% is set up - add it under Products > Tax Rates, or leave this cell blank.");
            }
            else if (match == null && creates && taxRates.Count > 0)
                p.Warn("No tax rate given - saved at the zero rate.");
            var zeroTax = taxRates.FirstOrDefault(t => t.Rate == 0) ?? taxRates.FirstOrDefault();
            if (tax == null && zeroTax == null) p.Error("No tax rate is set up - add one under Products > Tax Rates.");

            var warehouseText = row.Opt("Warehouse");
            var warehouse = warehouseText == null
                ? mainWarehouse
                : warehouses.FirstOrDefault(w => string.Equals(w.Name, warehouseText, StringComparison.OrdinalIgnoreCase));

            // A service item never carries opening stock, and stock is never posted for a row that
            // matched. Both cases only warn and are ignored.
            var hasStock = openingStock is > 0 && isService != true;
            if (hasStock && match == null)
            {
                if (warehouse == null)
                    p.Error(warehouseText == null ? "No warehouse is set up for the opening stock."
                        : $"Warehouse \"{warehouseText}\" was not found.");
                // The opening entry is dated the opening date, so that period must be open. This
                // is checked per row because the journal is posted only after every row is saved.
                CheckPeriodOpen(closed, options.OpeningDate, p);
                if (cost is 0m) p.Warn("Opening stock with a zero cost adds no value to the books.");
            }
            else if (openingStock is > 0 && isService == true) p.Warn("A service item keeps no stock - OpeningStock ignored.");
            else if (openingStock is > 0) p.Warn("OpeningStock is ignored for a product that already exists - use Stock Adjustment.");

            var baseUnitChange = false;
            if (match != null)
            {
                var be = units.Find("Unit", baseText, baseText, new RowProblems());
                // An existing product's base unit is never changed, because its stock is kept in
                // that unit. The warning is raised only when the sheet names a different known
                // unit.
                if (row.Has("BaseUnit") && be != null && be.Id != match.BaseUnitId)
                {
                    baseUnitChange = true;
                    p.Warn("BaseUnit is not changed on an existing product - stock is kept in it.");
                }
            }

            plan.Add(Item(row.Number, code ?? barcode ?? name, name, p, match != null, async c =>
            {
                // The row has already been checked, so reaching here with an unknown unit means
                // creation was allowed.
                async Task<int> Unit(string text)
                {
                    // The row has already been checked: an unknown unit is an error unless it was
                    // allowed to be created.
                    var u = units.Find("Unit", text, text, new RowProblems());
                    return u?.Id ?? await CreateUnitAsync(text, createdUnits, c);
                }

                var categoryId = category?.Id
                    ?? await CreateCategoryAsync(categoryText!, createdCategories, c);
                var brandId = brand?.Id ?? (brandText == null ? null : await CreateBrandAsync(brandText, createdBrands, c));
                // An existing product keeps its own tax rate when the cell is blank. A new product
                // falls back to the zero rate, or the first rate when no zero rate exists. The
                // analysis has already raised an error when neither exists, which is why the
                // null-forgiving access is reached only with a rate.
                var taxRateId = tax?.Id ?? (match is { } m && m.TaxRateId > 0 ? m.TaxRateId : zeroTax!.Id);

                int savedId;
                if (match != null)
                {
                    int baseUnitId;
                    // The base unit stays as it is when it would change or when the cell is blank.
                    // The row's unit is resolved only when it matches the current one.
                    if (baseUnitChange || !row.Has("BaseUnit"))
                        baseUnitId = match.BaseUnitId;
                    else baseUnitId = await Unit(baseText);
                    var salesUnitId = row.Has("SalesUnit") ? await Unit(salesText) : match.SalesUnitId;
                    var purchaseUnitId = row.Has("PurchaseUnit") ? await Unit(purchaseText) : match.PurchaseUnitId;

                    await S.Products.UpdateAsync(match.Id, new UpsertProductDto(
                        Code: code ?? match.Code,
                        Barcode: barcode ?? match.Barcode,
                        Name: name,
                        CategoryId: categoryId,
                        BrandId: brandId ?? match.BrandId,
                        BaseUnitId: baseUnitId,
                        SalesUnitId: salesUnitId,
                        PurchaseUnitId: purchaseUnitId,
                        CostPrice: cost ?? match.CostPrice,
                        SalePrice: sale ?? match.SalePrice,
                        MinSalePrice: minSale ?? match.MinSalePrice,
                        TaxRateId: taxRateId,
                        TracksBatches: match.TracksBatches,
                        ReorderLevel: reorder ?? match.ReorderLevel,
                        MaxStockLevel: maxStock ?? match.MaxStockLevel,
                        ImagePath: match.ImagePath,
                        IsActive: isActive ?? match.IsActive,
#if LEGACY_DUPLICATE // batch fields of another UpsertProductDto; the one in 002 has none
                        BatchNo: null, ManufacturingDate: null, ExpiryDate: null,
                        ExpiryAlertDays: null,
                        LockedBatchNo: null, LockedManufacturingDate: null,
                        LockedExpiryDate: null, LockedExpiryAlertDays: null,
#endif
                        IsService: isService ?? match.IsService,
                        NameArabic: row.Opt("NameArabic") ?? match.NameArabic,
                        NameUrdu: row.Opt("NameUrdu") ?? match.NameUrdu,
                        OpeningStock: null,              // opening stock for a NEW product only
                        OpeningStockWarehouseId: null), c);
                    // Updates return here. KeepCodeAsync and the opening-stock value apply to
                    // created products only.
                    return;
                }
                else
                {
                    savedId = await S.Products.CreateAsync(new UpsertProductDto(
                        Code: code ?? string.Empty,
                        Barcode: barcode ?? string.Empty,
                        Name: name,
                        CategoryId: categoryId,
                        BrandId: brandId,
                        BaseUnitId: await Unit(baseText),
                        SalesUnitId: await Unit(salesText),
                        PurchaseUnitId: await Unit(purchaseText),
                        CostPrice: cost ?? 0m,
                        SalePrice: sale ?? 0m,
                        MinSalePrice: minSale ?? 0m,
                        TaxRateId: taxRateId,
                        TracksBatches: false,
                        ReorderLevel: reorder ?? 0m,
                        MaxStockLevel: maxStock ?? 0m,
                        ImagePath: null,
                        IsActive: isActive ?? true,
#if LEGACY_DUPLICATE // batch fields of another UpsertProductDto; the one in 002 has none
                        BatchNo: null, ManufacturingDate: null, ExpiryDate: null,
                        ExpiryAlertDays: null,
                        LockedBatchNo: null, LockedManufacturingDate: null,
                        LockedExpiryDate: null, LockedExpiryAlertDays: null,
#endif
                        OpeningStock: hasStock ? openingStock : null,
                        OpeningStockWarehouseId: hasStock ? warehouse?.Id : null,
                        IsService: isService ?? false,
                        NameArabic: row.Opt("NameArabic"),
                        NameUrdu: row.Opt("NameUrdu")), 0, c);
                }
                await KeepCodeAsync<Product>(savedId, code, c);
                // Only new products with stock reach this sum; it is posted once in FinishAsync. A
                // row of 50 at cost 320 adds 16,000. A blank cost counts as zero, so that stock
                // adds no value to the books.
                if (hasStock) _openingStockValue += openingStock!.Value * (cost ?? 0m);
            }));
        }
        return plan;
    }

    private async Task<int> CreateCategoryAsync(string name, Dictionary<string, int> created, CancellationToken ct)
    {
        // created is shared across all rows of one run. Two rows naming the same new category,
        // brand or unit get one record, matched case-insensitively.
        if (created.TryGetValue(name, out var id)) return id;
        id = await S.Categories.CreateAsync(new UpsertCategoryDto(string.Empty, name, null, null, null, null, 0, true), ct);
        created[name] = id;
        return id;
    }
    private async Task<int> CreateBrandAsync(string name, Dictionary<string, int> created, CancellationToken ct)
    {
        if (created.TryGetValue(name, out var id)) return id;
        id = await S.Brands.CreateAsync(new UpsertBrandDto(string.Empty, name, null, null, null, null, null, 0, true), ct);
        created[name] = id;
        return id;
    }
    private async Task<int> CreateUnitAsync(string name, Dictionary<string, int> created, CancellationToken ct)
    {
        if (created.TryGetValue(name, out var id)) return id;
        // The abbreviation is the first four characters of the name. "Carton" becomes "Cart".
        var abbreviation = name.Length <= 4 ? name : name[..4];
        id = await S.Units.CreateAsync(new UpsertUnitDto(
            "UNT-" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant(), name, abbreviation,
            null, 1m, 0, "Simple", true, true, null, null, true), ct);
        created[name] = id;
        return id;
    }

    private decimal _openingStockValue;

    public override async Task FinishAsync(MigrationOptionsDto options, CancellationToken ct)
    {
        // The per-row products are rounded only here, once, so the journal matches the total to
        // the cent. A value that rounds to zero posts no entry.
        var value = decimal.Round(_openingStockValue, 2, MidpointRounding.AwayFromZero);
        if (value != 0)
        {
            await PostOpeningEntryAsync(
                $"OB-STK-{DateTime.Now:yyMMddHHmmssfff}", options.OpeningDate.Date,
                "Opening stock imported", "OPENING-STOCK", "1200", value, ct);
        }
        // Keep the numbering series ahead of the imported codes - every code, including the
        // ones on codeless rows (PRD-004 at the end of the sheet must not be used again by the
        // next product someone types in).
        var codes = await Db.Products.AsNoTracking().Select(x => x.Code).ToListAsync(ct);
        await BumpNumberingAsync("Product", codes, ct);
    }
}
