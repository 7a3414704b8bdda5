/*
 * Imports products from CSV text in two passes. ParseAndValidateAsync splits the text with
 * ParseCsv and maps columns by header name. It then checks each data row against the current
 * categories, brands, units, tax rates, warehouses and products, writing nothing, and returns one
 * preview row per non-blank line with either its errors or what it will create. CommitAsync takes
 * parsed rows without re-checking them and resolves category, brand and unit names to ids,
 * creating any that are missing and caching them so later rows reuse them. It then creates each
 * product through IProductService, turning a thrown exception into that row's failure.
 */
using System.Text;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Two-step import: <c>ParseAndValidateAsync</c> reads + validates without touching the DB (so the
/// form can show a preview), then <c>CommitAsync</c> creates whatever reference data is missing
/// (category / brand / unit - matched by name) and then the product itself via
/// <see cref="IProductService.CreateAsync"/>. A row that fails is reported and the rest carry on.
/// </summary>
public class ProductImportService : IProductImportService
{
    /// <summary>
    /// _db is used directly only for the product-name and warehouse lookups; all reference data
    /// goes through the services below.
    /// </summary>
    private readonly RetailPosDbContext _db;
    private readonly ICategoryService _categoryService;
    private readonly IBrandService _brandService;
    private readonly IUnitService _unitService;
    private readonly ITaxRateService _taxRateService;
    private readonly IProductService _productService;

    // Columns are matched by name below, so the order only matters for the template; naming these
    // exact strings keeps the file readable for the human filling it in.
    private static readonly string[] ExpectedHeaders =
    {
        "Code", "Barcode", "Name", "Category", "Brand", "BaseUnit", "SalesUnit", "PurchaseUnit",
        "CostPrice", "SalePrice", "MinSalePrice", "TaxRatePercent", "OpeningStock", "Warehouse"
    };

    public ProductImportService(RetailPosDbContext db, ICategoryService categoryService, IBrandService brandService,
        IUnitService unitService, ITaxRateService taxRateService, IProductService productService)
    {
        _db = db;
        _categoryService = categoryService;
        _brandService = brandService;
        _unitService = unitService;
        _taxRateService = taxRateService;
        _productService = productService;
    }

    /// <summary>
    /// Builds the header line plus three sample rows. Together the samples show a blank Code and
    /// Barcode, a blank Brand, a blank OpeningStock and a non-zero tax rate of 17, which the
    /// preview accepts only if a 17% rate is configured.
    /// </summary>
    public string BuildTemplateCsv()
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", ExpectedHeaders));
        sb.AppendLine("PRD-001,,Sunflower Oil 1L,Groceries,Dalda,Piece,Piece,Piece,320,375,350,0,50,Main Warehouse");
        sb.AppendLine(",,Basmati Rice (loose),Groceries,,Kg,Kg,Kg,280,320,300,0,,Main Warehouse");
        sb.AppendLine(",,Lays Chips 40g,Snacks,Lays,Piece,Piece,Piece,25,35,30,17,100,Main Warehouse");
        return sb.ToString();
    }

    /// <summary>
    /// Read-only pass: reference lists are loaded once per call, while product, barcode and
    /// warehouse existence are queried per row, so a file of N rows can issue up to about 3N extra
    /// queries.
    /// </summary>
    public async Task<IReadOnlyList<ProductImportPreviewRowDto>> ParseAndValidateAsync(string csvContent, CancellationToken ct = default)
    {
        var rows = ParseCsv(csvContent);
        var preview = new List<ProductImportPreviewRowDto>();
        // Empty content, or content with only blank lines, produces no rows from ParseCsv and
        // therefore an empty preview.
        if (rows.Count == 0) return preview;

        var headerFields = rows[0];
        // Header names are trimmed and matched case-insensitively, so " name " and "NAME" both map
        // to the Name column.
        var columnIndex = BuildColumnIndex(headerFields);

        var categories = await _categoryService.GetAllAsync(ct);
        var brands = await _brandService.GetAllAsync(ct);
        var units = await _unitService.GetAllAsync(ct);
        var taxRates = await _taxRateService.GetAllAsync(ct);

        // Two rows of the same file repeating the same name/barcode would both *pass* a per-row DB
        // check (neither exists yet) and then the second one fails at CommitAsync time - catch it
        // here so the preview is honest instead of "looks fine, two imported" ending in "one fails".
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 1; i < rows.Count; i++)
        {
            var fields = rows[i];
            // The index counts parsed rows, and ParseCsv drops blank lines, so a blank line in the
            // file does not advance this number.
            var rowNumber = i;   // matches what the user sees when the template's row 1 is the header
            // A line of only commas or spaces survives ParseCsv as a row of blank fields; it is
            // skipped here rather than reported as missing Name and Category.
            if (fields.All(string.IsNullOrWhiteSpace)) continue;

            string Get(string column) => TryGetField(fields, columnIndex, column);

            var name = Get("Name").Trim();
            var category = Get("Category").Trim();
            var barcode = Get("Barcode").Trim();
            var errors = new List<string>();

            if (string.IsNullOrWhiteSpace(name)) errors.Add("Name is required.");
            if (string.IsNullOrWhiteSpace(category)) errors.Add("Category is required.");

            // decimal.TryParse uses the current culture and tolerates surrounding spaces, so
            // untrimmed fields still parse. A failed or negative value is recorded as an error and
            // replaced by 0 so the preview row can still be built.
            if (!decimal.TryParse(Get("CostPrice"), out var costPrice) || costPrice < 0)
            {
                errors.Add("Cost Price must be a number, 0 or greater.");
                costPrice = 0;
            }
            if (!decimal.TryParse(Get("SalePrice"), out var salePrice) || salePrice < 0)
            {
                errors.Add("Sale Price must be a number, 0 or greater.");
                salePrice = 0;
            }

            // An unparseable MinSalePrice, TaxRatePercent or OpeningStock becomes null, which
            // later code treats the same as a blank cell.
            decimal? minSalePrice = decimal.TryParse(Get("MinSalePrice"), out var m) ? m : null;
            // Only compared when both prices are positive. For example, MinSalePrice 400 against
            // SalePrice 375 is an error, but MinSalePrice 400 with SalePrice 0 (or an invalid sale
            // price reset to 0) passes this check.
            if (minSalePrice.HasValue && minSalePrice > 0 && salePrice > 0 && minSalePrice > salePrice)
                errors.Add("Min Sale Price cannot be higher than Sale Price.");

            decimal? taxRate = decimal.TryParse(Get("TaxRatePercent"), out var tr) ? tr : null;
            decimal? openingStock = decimal.TryParse(Get("OpeningStock"), out var os) ? os : null;

            // Add returns false on a repeat, so the first row with a barcode claims it and only
            // the later rows get the in-file duplicate error. The database lookup runs only for
            // the first occurrence.
            if (!string.IsNullOrWhiteSpace(barcode) && !seenBarcodes.Add(barcode))
                errors.Add($"Barcode \"{barcode}\" is used by more than one row in this file.");
            else if (!string.IsNullOrWhiteSpace(barcode) && await _productService.GetByBarcodeAsync(barcode, ct) is not null)
                errors.Add($"Barcode \"{barcode}\" already belongs to an existing product.");

            // Same pattern as the barcode: in-file duplicates are compared ignoring case, while
            // the database check uses an equality comparison inside the query.
            if (!string.IsNullOrWhiteSpace(name) && !seenNames.Add(name))
                errors.Add($"Product name \"{name}\" is used by more than one row in this file.");
            else if (!string.IsNullOrWhiteSpace(name) && await _db.Products.AsNoTracking().AnyAsync(p => p.Name == name, ct))
                errors.Add($"A product named \"{name}\" already exists.");

            // A missing category is not an error; it is only reported as something CommitAsync
            // will create.
            var categoryExists = categories.Any(c => string.Equals(c.Name, category, StringComparison.OrdinalIgnoreCase));

            // Brand / unit / tax rate are *optional* on this template (only Name/Category/price
            // are required) - match what ResolveOrCreate* below does at CommitAsync time so the
            // preview and the actual import never disagree: blank means "none" / "Piece" default,
            // anything else is matched by name and created if missing.
            var brandName = Get("Brand").Trim();
            // A blank brand counts as existing, so it neither adds "brand" to the message nor sets
            // BrandWillBeCreated.
            var brandExists = string.IsNullOrWhiteSpace(brandName) || brands.Any(b => string.Equals(b.Name, brandName, StringComparison.OrdinalIgnoreCase));
            // A blank BaseUnit defaults to "Piece", and blank SalesUnit or PurchaseUnit fall back
            // to the resolved base unit. For example, BaseUnit "Kg" with the other two blank gives
            // Kg for all three.
            var baseUnitName = string.IsNullOrWhiteSpace(Get("BaseUnit")) ? "Piece" : Get("BaseUnit").Trim();
            var salesUnitName = string.IsNullOrWhiteSpace(Get("SalesUnit")) ? baseUnitName : Get("SalesUnit").Trim();
            var purchaseUnitName = string.IsNullOrWhiteSpace(Get("PurchaseUnit")) ? baseUnitName : Get("PurchaseUnit").Trim();
            var baseUnitExists = units.Any(u => string.Equals(u.Name, baseUnitName, StringComparison.OrdinalIgnoreCase));
            var salesUnitExists = units.Any(u => string.Equals(u.Name, salesUnitName, StringComparison.OrdinalIgnoreCase));
            var purchaseUnitExists = units.Any(u => string.Equals(u.Name, purchaseUnitName, StringComparison.OrdinalIgnoreCase));

            // Unlike category, brand and unit, a tax rate is never created on import, so an
            // unmatched percentage fails the row. Comparison is exact on the decimal value.
            if (taxRate.HasValue && !taxRates.Any(t => t.Rate == taxRate.Value))
                errors.Add($"No tax rate of {taxRate}% is configured - add it under Products -> Tax Rates first, or leave this column blank.");

            var warehouseName = Get("Warehouse").Trim();
            // The warehouse name is checked only when there is positive opening stock and a name
            // is given. A blank name with stock passes here and CommitAsync assigns the main
            // warehouse.
            if (openingStock is > 0m && !string.IsNullOrWhiteSpace(warehouseName))
            {
                var warehouseExists = await _db.Warehouses.AsNoTracking().AnyAsync(w => w.Name == warehouseName, ct);
                if (!warehouseExists) errors.Add($"Warehouse \"{warehouseName}\" does not exist.");
            }

            var parsedRow = new ProductImportRowDto(
                rowNumber,
                Code: Get("Code").Trim(),
                Barcode: barcode,
                Name: name,
                Category: category,
                Brand: string.IsNullOrWhiteSpace(brandName) ? null : brandName,
                BaseUnit: baseUnitName,
                SalesUnit: salesUnitName,
                PurchaseUnit: purchaseUnitName,
                CostPrice: costPrice,
                SalePrice: salePrice,
                MinSalePrice: minSalePrice,
                TaxRatePercent: taxRate,
                OpeningStock: openingStock,
                Warehouse: string.IsNullOrWhiteSpace(warehouseName) ? null : warehouseName);

            // Errors and the will-create note share the single Message field: an invalid row shows
            // its errors joined by spaces, a valid one shows "OK" plus any creations.
            var isValid = errors.Count == 0;
            var message = isValid
                ? BuildWillCreateMessage(categoryExists, brandExists, baseUnitExists, salesUnitExists, purchaseUnitExists)
                : string.Join(" ", errors);

            preview.Add(new ProductImportPreviewRowDto(parsedRow, isValid, message,
                CategoryWillBeCreated: !categoryExists,
                BrandWillBeCreated: !string.IsNullOrWhiteSpace(brandName) && !brandExists,
                BaseUnitWillBeCreated: !baseUnitExists,
                SalesUnitWillBeCreated: !salesUnitExists,
                PurchaseUnitWillBeCreated: !purchaseUnitExists));
        }

        return preview;
    }

    /// <summary>
    /// Lists which kinds of reference rows (category / brand / unit) Commit will create implicitly,
    /// so the preview can tell the admin up-front rather than the first time they notice a stray new
    /// row afterward. When nothing needs creating it just reads "OK".
    /// </summary>
    private static string BuildWillCreateMessage(bool categoryExists, bool brandExists, bool baseUnitExists, bool salesUnitExists, bool purchaseUnitExists)
    {
        var willCreate = new List<string>();
        if (!categoryExists) willCreate.Add("category");
        if (!brandExists) willCreate.Add("brand");
        // The three unit checks collapse into one "unit" entry. For example, a missing category
        // and a missing sales unit give "OK - will create new category, unit".
        if (!baseUnitExists || !salesUnitExists || !purchaseUnitExists) willCreate.Add("unit");
        return willCreate.Count == 0 ? "OK" : "OK - will create new " + string.Join(", ", willCreate);
    }

    /// <summary>
    /// Rows are processed in order and each in its own try block, so one failing row never stops
    /// the others. The result carries the success count, the failure count and one message per
    /// failure.
    /// </summary>
    public async Task<ProductImportResultDto> CommitAsync(IReadOnlyList<ProductImportRowDto> rows, int createdByUserId, CancellationToken ct = default)
    {
        var imported = 0;
        var failures = new List<string>();

        // Materialised as mutable lists because the ResolveOrCreate helpers append newly created
        // entries. This way a second row naming the same new category reuses the first row's id
        // instead of creating another.
        var categories = (await _categoryService.GetAllAsync(ct)).ToList();
        var brands = (await _brandService.GetAllAsync(ct)).ToList();
        var units = (await _unitService.GetAllAsync(ct)).ToList();
        var taxRates = (await _taxRateService.GetAllAsync(ct)).ToList();

        // Null when no warehouse is flagged as main; it is used only for rows with stock but no
        // warehouse name.
        var mainWarehouseId = await _db.Warehouses.AsNoTracking()
            .Where(w => w.IsMainWarehouse).Select(w => (int?)w.Id).FirstOrDefaultAsync(ct);

        foreach (var row in rows)
        {
            try
            {
                // References are resolved before the product is created, so a row whose product
                // creation throws still leaves any category, brand or unit it created in the
                // cached lists for later rows.
                var categoryId = await ResolveOrCreateCategoryAsync(row.Category, categories, ct);
                int? brandId = string.IsNullOrWhiteSpace(row.Brand) ? null : await ResolveOrCreateBrandAsync(row.Brand!, brands, ct);
                // Mirrors the preview defaults: a null base unit becomes "Piece" and null sales or
                // purchase units follow the base unit.
                var baseUnitId = await ResolveOrCreateUnitAsync(row.BaseUnit ?? "Piece", units, ct);
                var salesUnitId = await ResolveOrCreateUnitAsync(row.SalesUnit ?? row.BaseUnit ?? "Piece", units, ct);
                var purchaseUnitId = await ResolveOrCreateUnitAsync(row.PurchaseUnit ?? row.BaseUnit ?? "Piece", units, ct);

                int taxRateId;
                if (row.TaxRatePercent.HasValue)
                {
                    // First throws when no configured rate matches, for instance if rates changed
                    // after the preview. The catch below records that as this row's failure.
                    var matchingTax = taxRates.First(t => t.Rate == row.TaxRatePercent.Value);
                    taxRateId = matchingTax.Id;
                }
                else
                {
                    // Without a percentage, a zero rate is preferred, otherwise the first
                    // configured rate. With no tax rates at all, First throws and the row fails.
                    taxRateId = (taxRates.FirstOrDefault(t => t.Rate == 0m) ?? taxRates.First()).Id;
                }

                // A null OpeningStock compares as not greater than 0, so rows without stock get no
                // warehouse. A named warehouse that is not found also yields null.
                int? warehouseId = row.OpeningStock > 0
                    ? (string.IsNullOrWhiteSpace(row.Warehouse)
                        ? mainWarehouseId
                        : await _db.Warehouses.AsNoTracking().Where(w => w.Name == row.Warehouse).Select(w => (int?)w.Id).FirstOrDefaultAsync(ct))
                    : null;

                // A blank Code gets "IMP-" plus the first 8 hex digits of a new GUID, upper-cased,
                // giving a value shaped like "IMP-3F2A9C1B". A null Barcode is passed as an empty
                // string and a null MinSalePrice as 0.
                var dto = new UpsertProductDto(
                    string.IsNullOrWhiteSpace(row.Code) ? "IMP-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant() : row.Code!,
                    row.Barcode ?? string.Empty,
                    row.Name,
                    categoryId,
                    brandId,
                    baseUnitId,
                    salesUnitId,
                    purchaseUnitId,
                    row.CostPrice,
                    row.SalePrice,
                    row.MinSalePrice ?? 0m,
                    taxRateId,
                    false,
                    0m,
                    0m,
                    null,
                    true,
                    row.OpeningStock,
                    warehouseId,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    null,
                    null);

                await _productService.CreateAsync(dto, createdByUserId, ct);
                imported++;
            }
            catch (Exception ex)
            {
                // Records the exception message with the row number and name, for example Row 3
                // ("Lays Chips 40g"): followed by the message, and moves on to the next row.
                failures.Add($"Row {row.RowNumber} (\"{row.Name}\"): {ex.Message}");
            }
        }

        return new ProductImportResultDto(imported, failures.Count, failures);
    }

    // ---------- name-based reference resolution (only at commit) ----------

    private async Task<int> ResolveOrCreateCategoryAsync(string name, List<CategoryDto> categories, CancellationToken ct)
    {
        // Matched ignoring case, so "groceries" reuses an existing "Groceries" category.
        var existing = categories.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing.Id;

        // The positional value categories.Count + 1 is taken before the new entry is appended;
        // with 12 cached categories it is 13 in both the create call and the cached copy.
        var id = await _categoryService.CreateAsync(new UpsertCategoryDto(NewFallbackCode("CAT"), name, null, null, null, null, categories.Count + 1, true), ct);
        // The cached copy only needs Id and Name for later matching, so its code is left empty
        // rather than echoing the generated one.
        categories.Add(new CategoryDto(id, string.Empty, name, null, null, null, null, null, categories.Count + 1, true, 0));
        return id;
    }

    private async Task<int> ResolveOrCreateBrandAsync(string name, List<BrandDto> brands, CancellationToken ct)
    {
        // Same resolve-or-create pattern as categories: case-insensitive match first, otherwise
        // create with a "BRD-" fallback code and cache the result.
        var existing = brands.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing.Id;

        var id = await _brandService.CreateAsync(new UpsertBrandDto(NewFallbackCode("BRD"), name, null, null, null, null, null, brands.Count + 1, true), ct);
        brands.Add(new BrandDto(id, string.Empty, name, null, null, null, null, null, brands.Count + 1, true, 0));
        return id;
    }

    private async Task<int> ResolveOrCreateUnitAsync(string name, List<UnitDto> units, CancellationToken ct)
    {
        var existing = units.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing.Id;

        // The abbreviation is the name cut to four characters: "Kg" stays "Kg" and "Bottle"
        // becomes "Bott".
        var abbreviation = name.Length <= 4 ? name : name[..4];
        var id = await _unitService.CreateAsync(new UpsertUnitDto(NewFallbackCode("UNT"), name, abbreviation, null, 1m, 0, "Simple", true, true, null, null, true), ct);
        // Appended with the same values sent to CreateAsync so later rows naming this unit resolve
        // to the new id.
        units.Add(new UnitDto(id, string.Empty, name, abbreviation, null, null, 1m, 0, "Simple", true, true, null, null, true));
        return id;
    }

    /// <summary>
    /// Returns the prefix, a hyphen and six upper-case hex digits from a new GUID, shaped like
    /// "CAT-9B41E0".
    /// </summary>
    private static string NewFallbackCode(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();

    // ---------- tiny RFC-4180-ish CSV parser (handles quoted fields + escaped quotes) ----------

    private static Dictionary<string, int> BuildColumnIndex(List<string> headerFields)
    {
        // If a header name appears twice, the later column overwrites the earlier one and wins.
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headerFields.Count; i++) index[headerFields[i].Trim()] = i;
        return index;
    }

    /// <summary>
    /// Missing column -> empty string (so a file that just leaves out the last few columns still
    /// works, e.g. an older half-filled template) rather than an exception.
    /// </summary>
    private static string TryGetField(List<string> fields, Dictionary<string, int> columnIndex, string column)
        => columnIndex.TryGetValue(column, out var i) && i < fields.Count ? fields[i] : string.Empty;

    /// <summary>
    /// Parses the whole CSV into rows-of-fields (header row included as row[0]) honoring double-quoted
    /// fields that may contain commas, newlines, and "" as an escaped quote. Blank lines are
    /// dropped. Deliberately not a full CSV library - every import template this produces
    /// (see <see cref="BuildTemplateCsv"/>) is a flat file this handles fine.
    /// </summary>
    internal static List<List<string>> ParseCsv(string content)
    {
        // Builds rows one character at a time with a single flag for being inside quotes. Fields
        // are not trimmed here; callers trim where needed.
        var result = new List<List<string>>();
        var currentRow = new List<string>();
        var currentField = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < content.Length; i++)
        {
            var c = content[i];
            if (inQuotes)
            {
                // Inside quotes, a doubled quote appends one literal quote and skips the second
                // character; a single quote closes the quoted part. Commas, newlines and carriage
                // returns are kept as text.
                if (c == '"')
                {
                    if (i + 1 < content.Length && content[i + 1] == '"') { currentField.Append('"'); i++; }
                    else inQuotes = false;
                }
                else currentField.Append(c);
                continue;
            }

            switch (c)
            {
                // A quote opens quoted mode anywhere in a field, not only at its start, so ab"c,d"
                // reads as the single field abc,d.
                case '"': inQuotes = true; break;
                case ',':
                    currentRow.Add(currentField.ToString()); currentField.Clear(); break;
                case '\r': break;   // tolerate CRLF files without emitting a stray \r into the last field
                case '\n':
                    currentRow.Add(currentField.ToString()); currentField.Clear();
                    // A line holding one empty field is a blank line and is dropped. A line of
                    // spaces or commas is kept and left to the caller.
                    if (currentRow.Count > 1 || !string.IsNullOrEmpty(currentRow[0])) result.Add(currentRow);
                    currentRow = new List<string>();
                    break;
                default: currentField.Append(c); break;
            }
        }

        // Flushes the last row when the text does not end with a newline. A trailing newline
        // leaves both empty, so no extra empty row is added. An unclosed quote makes the rest of
        // the text part of the final field.
        if (currentField.Length > 0 || currentRow.Count > 0)
        {
            currentRow.Add(currentField.ToString());
            result.Add(currentRow);
        }

        return result;
    }
}
