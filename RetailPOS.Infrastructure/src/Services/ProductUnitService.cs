/*
 * Manages how products are counted and priced in more than one unit. Feature switches live as
 * SystemSettings rows. A product's pack levels live as ProductUnits rows, each with a factor to
 * the base unit, and per-unit prices live in ProductUnitPrices. A variant reads its template's
 * levels and prices but keeps its own stock, so most readers resolve an owner id first. Breaking a
 * pack posts a document, an optional average-cost update and two ledger movements through
 * IStockService in one transaction. Sales schemes, weighed-item settings, variant creation, a
 * migration from flat units to level rows and per-unit reports work from the same tables, and each
 * writing method saves its own changes.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Units;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// The product unit structure: pack levels, size-wise unit prices, mixed
/// quantity stock, breaking a pack and the quantity calculator.
///
/// A product's own structure lives on its rows in <c>ProductUnits</c>;
/// variants show their template's structure. Every figure stays in the base
/// unit — see <see cref="PackMath"/>.
/// </summary>
public class ProductUnitService : IProductUnitService
{
    /// <summary>
    /// Shared by every method; the writing methods each finish with their own SaveChangesAsync, so
    /// nothing stays pending between calls.
    /// </summary>
    private readonly RetailPosDbContext _db;
    /// <summary>
    /// Supplies current stock, each product's rate for a unit, weighted-average cost updates and
    /// ledger movements; break-pack and scheme maths take every unit factor from here.
    /// </summary>
    private readonly IStockService _stock;

    public ProductUnitService(RetailPosDbContext db, IStockService stock)
    {
        _db = db;
        _stock = stock;
    }

    /// <summary>
    /// Builds the settings key for a switch, e.g. "Packs" becomes "Units.Packs"; the preset key
    /// "Units.Preset" is written out in full rather than built here.
    /// </summary>
    private static string Key(string name) => "Units." + name;

    // ---------------- Settings ----------------

    public async Task<ProductUnitFeaturesDto> GetFeaturesAsync(CancellationToken ct = default)
    {
        // One query fetches every switch row plus the preset row; ToDictionaryAsync would throw if
        // two setting rows shared the same key.
        var keys = ProductUnitFeatureRules.SwitchNames.Select(Key)
            .Append("Units.Preset").ToList();
        var rows = await _db.SystemSettings.AsNoTracking()
            .Where(s => keys.Contains(s.Key))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // A switch reads as on only when its row exists and parses as true; a missing row or text
        // such as "yes" reads as off.
        bool On(string n) => rows.TryGetValue(Key(n), out var v) && bool.TryParse(v, out var b) && b;
        // When there is no preset row, preset stays null, and a blank stored value is also turned
        // into null below.
        rows.TryGetValue("Units.Preset", out var preset);

        // The values read back pass through the same ProductUnitFeatureRules.Normalize step that
        // SaveFeaturesAsync applies before writing.
        return ProductUnitFeatureRules.Normalize(new ProductUnitFeaturesDto(
            On("Packs"),
            On("UnitPrices"),
            On("MixedQty"),
            On("BreakPack"),
            On("PurchaseSchemes"),
            On("SaleSchemes"),
            On("Weighed"),
            On("Variants"),
            string.IsNullOrWhiteSpace(preset) ? null : preset));
    }

    /// <summary>
    /// Writes all nine settings rows in one save, inserting any key that has no row yet.
    /// </summary>
    public async Task SaveFeaturesAsync(ProductUnitFeaturesDto features, CancellationToken ct = default)
    {
        // Normalizing first means the stored rows hold the normalized combination, not the raw
        // input.
        var f = ProductUnitFeatureRules.Normalize(features);
        // bool.ToString writes "True" or "False", which bool.TryParse in GetFeaturesAsync reads
        // back. A null preset is stored as an empty string, and reading turns that back into null.
        var values = new Dictionary<string, string>
        {
            [Key("Packs")]           = f.Packs.ToString(),
            [Key("UnitPrices")]      = f.UnitPrices.ToString(),
            [Key("MixedQty")]        = f.MixedQty.ToString(),
            [Key("BreakPack")]       = f.BreakPack.ToString(),
            [Key("PurchaseSchemes")] = f.PurchaseSchemes.ToString(),
            [Key("SaleSchemes")]     = f.SaleSchemes.ToString(),
            [Key("Weighed")]         = f.Weighed.ToString(),
            [Key("Variants")]        = f.Variants.ToString(),
            ["Units.Preset"]         = f.Preset ?? string.Empty,
        };

        // Loaded with tracking, so setting Value on a found row becomes an update at
        // SaveChangesAsync.
        var existing = await _db.SystemSettings
            .Where(s => values.Keys.Contains(s.Key))
            .ToListAsync(ct);
        // Upserts every key: a key without a row is added and a key with a row is overwritten.
        foreach (var (key, value) in values)
        {
            // existing holds at most the nine rows just queried, so a linear search per key is
            // enough.
            var row = existing.FirstOrDefault(s => s.Key == key);
            if (row == null) _db.SystemSettings.Add(new SystemSetting { Key = key, Value = value });
            else row.Value = value;
        }
        // The inserts and updates for all keys go in one save.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Builds the switches for the named preset through ProductUnitFeatureRules.Preset, saves them,
    /// and returns the features as built.
    /// </summary>
    public async Task<ProductUnitFeaturesDto> ApplyPresetAsync(string? preset, CancellationToken ct = default)
    {
        var f = ProductUnitFeatureRules.Preset(preset);
        await SaveFeaturesAsync(f, ct);
        return f;
    }

    // ---------------- structure ----------------

    /// <summary>
    /// The owner product, resolving a variant to its template so both read and
    /// stock the same way.
    /// </summary>
    private async Task<(Product product, int ownerId)> LoadProductAsync(int productId, CancellationToken ct)
    {
        // Untracked because callers only read. BaseUnit is included for the single-row pack editor
        // and for LevelsAsync's fallback.
        var product = await _db.Products.AsNoTracking()
            .Include(p => p.BaseUnit)
            .FirstOrDefaultAsync(p => p.Id == productId, ct)
            ?? throw new KeyNotFoundException("Product not found.");
        // Example: variant 42 of template 7 returns (product 42, 7). Structure and prices are read
        // for 7, while stock calls still pass 42.
        return (product, product.VariantOfProductId ?? product.Id);
    }

    /// <summary>Level rows of a product, smallest first.</summary>
    internal async Task<List<ProductUnit>> StructureAsync(int ownerId, CancellationToken ct) =>
        await _db.ProductUnits.AsNoTracking()
            .Include(u => u.Unit)
            .Where(u => u.ProductId == ownerId && u.IsActive)
            .OrderBy(u => u.FactorToBase)
            .ThenBy(u => u.Id)
            .ToListAsync(ct);

    /// <summary>The factor of the product's sales unit: its level row, else the flat unit's rate.</summary>
    private static decimal SalesFactor(Product p, IReadOnlyList<ProductUnit> rows, IReadOnlyDictionary<int, Unit> flatUnits)
    {
        // A sales unit equal to the base unit always has factor 1.
        if (p.SalesUnitId == p.BaseUnitId) return 1m;
        // A level row for the sales unit wins over the flat unit's own rate.
        var row = rows.FirstOrDefault(r => r.UnitId == p.SalesUnitId);
        if (row != null) return row.FactorToBase;
        // Falls back to the unit's ConversionRate when positive, else 1. For example, a sales unit
        // with no row and a rate of 12 gives 12.
        return flatUnits.TryGetValue(p.SalesUnitId, out var u) && u.ConversionRate > 0 ? u.ConversionRate : 1m;
    }

    public async Task<ProductPackInfoDto> GetPackInfoAsync(int productId, CancellationToken ct = default)
    {
        // Resolving the owner makes a variant show its template's levels and prices.
        var (product, ownerId) = await LoadProductAsync(productId, ct);
        var rows = await StructureAsync(ownerId, ct);
        // Prices of every unit of the owner, matched to levels by unit id below.
        var prices = await _db.ProductUnitPrices.AsNoTracking()
            .Where(p => p.ProductId == ownerId)
            .ToListAsync(ct);

        // With no level rows, the editor gets one level-0 row for the base unit with factor 1, no
        // barcode and no flags.
        if (rows.Count == 0)
        {
            // No pack levels saved yet: this product is in one unit only, which
            // in the editor shows as a single row for its base unit.
            var unitPrices = await _db.ProductUnitPrices.AsNoTracking()
                .Where(p => p.ProductId == ownerId)
                .ToListAsync(ct);
            // Only the base unit's price row matters here; its absence leaves all three prices
            // null.
            var price = unitPrices.FirstOrDefault(x => x.UnitId == product.BaseUnitId);
            // The owner id is returned, so a variant's pack info names its template as the product
            // whose structure is being edited.
            return new ProductPackInfoDto(ownerId, product.Name, product.BaseUnitId,
                [new ProductPackDto(
                    product.BaseUnitId,
                    product.BaseUnit?.Name ?? "",
                    product.BaseUnit?.Abbreviation ?? "",
                    0, 1m, null, false, false, false,
                    price?.SalePrice,
                    price?.WholesalePrice,
                    price?.SpecialPrice)]);
        }

        // One DTO per active level, in the smallest-first order from StructureAsync.
        var packs = rows.Select(r =>
        {
            // A level with no price row gets null wholesale, special and, for non-base levels,
            // retail.
            var price = prices.FirstOrDefault(p => p.UnitId == r.UnitId);
            // The base unit always prices through Product.SalePrice; the
            // product-unit price applies to every other level.
            bool isBase = r.UnitId == product.BaseUnitId;
            return new ProductPackDto(
                r.UnitId,
                r.Unit?.Name ?? "",
                r.Unit?.Abbreviation ?? "",
                r.Level,
                r.FactorToBase,
                r.Barcode,
                r.IsDefaultSalesUnit,
                r.IsDefaultPurchaseUnit,
                r.IsVariablePack,
                isBase ? null : price?.SalePrice,
                price?.WholesalePrice,
                price?.SpecialPrice);
        }).ToList();

        // The levels stay in factor order, so the editor lists the smallest unit first.
        return new ProductPackInfoDto(ownerId, product.Name, product.BaseUnitId, packs);
    }

    /// <summary>
    /// Replaces the levels of a product. An empty list removes them all: the
    /// product is back to being measured in its base unit only.
    /// </summary>
    public async Task SavePacksAsync(int productId, IReadOnlyList<ProductPackDto> packs, CancellationToken ct = default)
    {
        // Loaded untracked; only ids, SalesUnitId and SalePrice are used, and the product row
        // itself is never changed here.
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId, ct)
            ?? throw new KeyNotFoundException("Product not found.");
        // Variants are rejected because their levels are the template's rows.
        if (product.VariantOfProductId != null)
            throw new InvalidOperationException(
                "This product is a variant: it shares the pack structure of its template product. Change the packs there.");

        // Both lists are tracked so that the removals and price edits below apply at
        // SaveChangesAsync.
        var existing = await _db.ProductUnits.Where(u => u.ProductId == productId).ToListAsync(ct);
        // Every price row of the product, including those for units that were never levels; the
        // stale cleanup below needs them.
        var existingPrices = await _db.ProductUnitPrices.Where(p => p.ProductId == productId).ToListAsync(ct);

        if (packs.Count == 0)
        {
            // Prices stay: turning every level back on is then painless.
            _db.ProductUnits.RemoveRange(existing);
            // Only the level rows go; price rows are left untouched.
            await _db.SaveChangesAsync(ct);
            return;
        }

        // Runs before any tracked change is made, so a rejected list leaves the stored structure
        // as it was.
        PackValidation.Validate(product.BaseUnitId, packs);

        // A pack barcode cannot belong to another product, or to another pack
        // of this product (a pack's barcode must scan to one thing).
        var barcodes = packs.Select(p => p.Barcode?.Trim()).Where(b => !string.IsNullOrEmpty(b)).Distinct();
        // Two queries per distinct trimmed barcode check it against other products' own barcodes
        // and other products' level barcodes. This product's old rows are excluded because they
        // are about to be replaced.
        foreach (var barcode in barcodes)
        {
            bool clashes = await _db.Products.AnyAsync(p => p.Barcode == barcode && p.Id != productId, ct)
                || await _db.ProductUnits.AnyAsync(u => u.Barcode == barcode && u.ProductId != productId, ct);
            // The first clashing barcode aborts the save before anything has been removed.
            if (clashes)
                throw new InvalidOperationException($"Barcode '{barcode}' is already used by another product or unit.");
        }

        // Levels are numbered by ascending factor, and equal factors keep their input order.
        // Example: factors 24, 1 and 6 become level 0 with factor 1, level 1 with factor 6 and
        // level 2 with factor 24.
        var ordered = packs.OrderBy(p => p.Factor).ToList();

        // Old rows are deleted and new ones inserted instead of being updated, so level rows get
        // new ids on every save.
        _db.ProductUnits.RemoveRange(existing);
        // The loop index becomes the stored Level, so levels always run 0, 1, 2… with no gaps.
        for (int level = 0; level < ordered.Count; level++)
        {
            var p = ordered[level];
            _db.ProductUnits.Add(new ProductUnit
            {
                ProductId = productId,
                UnitId = p.UnitId,
                Level = level,
                FactorToBase = p.Factor,
                Barcode = string.IsNullOrWhiteSpace(p.Barcode) ? null : p.Barcode.Trim(),
                IsDefaultSalesUnit = p.IsDefaultSalesUnit,
                IsDefaultPurchaseUnit = p.IsDefaultPurchaseUnit,
                // The base unit is fixed: it is defined by stock, not by the saved row.
                IsVariablePack = p.IsVariablePack && p.UnitId != product.BaseUnitId,
                IsActive = true,
            });
        }

        // Product.SalePrice is the price of the sales unit, so dividing by that unit's new factor
        // gives the base-unit price. Example: SalePrice 240 with a carton factor of 24 gives 10.
        // When the sales unit is not among the packs, the factor is 1.
        var salesFactor = ordered.FirstOrDefault(o => o.UnitId == product.SalesUnitId)?.Factor ?? 1m;
        // A zero or negative factor is treated as 1, which avoids division by zero.
        var basePrice = product.SalePrice / (salesFactor <= 0 ? 1m : salesFactor);

        // Product-unit prices: the genuine per-size retail / wholesale / special.
        foreach (var p in ordered)
        {
            var row = existingPrices.FirstOrDefault(x => x.UnitId == p.UnitId);
            // The base unit never stores its own retail figure from the editor; its retail comes
            // from the product.
            bool isBase = p.UnitId == product.BaseUnitId;
            // own is the only retail input considered when deciding whether a level has any price
            // of its own.
            decimal? own = isBase ? null : p.RetailPrice;
            if (own == null && p.WholesalePrice == null && p.SpecialPrice == null)
            {
                // Nothing of its own: a level's row goes, the base row keeps
                // its retail figure but drops the rest.
                if (row != null && !isBase) { _db.ProductUnitPrices.Remove(row); continue; }
                // A base unit with no price row has nothing to clear.
                if (row == null) continue;
                // The base row keeps SalePrice; only its wholesale and special figures are
                // cleared.
                row.WholesalePrice = null;
                row.SpecialPrice = null;
                continue;
            }

            // A level priced from the chart but saved without its own figure is
            // stored as one, so the editor stops being the only place that knows it.
            decimal retail = !isBase && p.RetailPrice is { } pinned
                ? pinned
                : isBase ? Math.Round(basePrice * salesFactor, 4)
                         : PackMath.ConvertPrice(basePrice, p.Factor);
            // retail, chosen above, is the pinned figure for a non-base level. For the base unit
            // it is basePrice × salesFactor rounded to 4 places, which is the product's sale price
            // again (10 × 24 = 240). Any other level gets PackMath.ConvertPrice of the base price
            // by its factor.
            if (row == null)
            {
                // A new row stores all three figures, and for the base unit that includes the
                // derived retail.
                _db.ProductUnitPrices.Add(new ProductUnitPrice
                {
                    ProductId = productId,
                    UnitId = p.UnitId,
                    SalePrice = retail,
                    WholesalePrice = p.WholesalePrice,
                    SpecialPrice = p.SpecialPrice,
                });
            }
            else
            {
                // Retail stays on the product row for the base unit so the
                // point of sale and the stock card both keep working.
                if (!isBase || row.SalePrice == 0) row.SalePrice = retail;
                // Wholesale and special are always overwritten, so a null from the editor clears
                // the stored figure.
                row.WholesalePrice = p.WholesalePrice;
                row.SpecialPrice = p.SpecialPrice;
            }
        }

        // A level with no pack any more loses its price too.
        var keep = ordered.Select(o => o.UnitId).ToHashSet();
        // Only price rows of units that were levels before and are not levels now are removed.
        // Price rows for units that never had a level row stay.
        foreach (var stale in existingPrices.Where(x => !keep.Contains(x.UnitId) &&
            existing.Any(e => e.UnitId == x.UnitId)))
            _db.ProductUnitPrices.Remove(stale);

        // Level deletes and inserts and price adds, edits and removals are committed together in
        // one save.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Lists every unit a product can be sold or bought in, with a selling price chosen by
    /// priceType and a cost per unit.
    /// </summary>
    public async Task<IReadOnlyList<ProductUnitChoiceDto>> GetUnitChoicesAsync(
        int productId, string? priceType = null, CancellationToken ct = default)
    {
        // Sales and purchase units are included for the fallback used when the product has no
        // level rows.
        var product = await _db.Products.AsNoTracking()
            .Include(x => x.BaseUnit).Include(x => x.SalesUnit).Include(x => x.PurchaseUnit)
            .FirstOrDefaultAsync(x => x.Id == productId, ct)
            ?? throw new KeyNotFoundException("Product not found.");
        // Levels and prices come from the template for a variant, while SalePrice and CostPrice
        // stay the variant's own.
        int ownerId = product.VariantOfProductId ?? product.Id;

        var rows = await StructureAsync(ownerId, ct);
        var prices = await _db.ProductUnitPrices.AsNoTracking()
            .Where(x => x.ProductId == ownerId).ToListAsync(ct);

        // The rate a unit multiplies by, falling back to the flat unit so a
        // pack-less product still lists its base / sales / purchase units.
        List<Lvl> levels;
        // With level rows present, each row becomes one choice with its saved factor, barcode and
        // flags.
        if (rows.Count > 0)
            levels = rows.Select(r => new Lvl(r.UnitId, r.Unit?.Abbreviation ?? "",
                    r.FactorToBase, r.Barcode, r.IsDefaultSalesUnit, r.IsDefaultPurchaseUnit, r.IsVariablePack))
                .ToList();
        else
        {
            // Without rows, the base, sales and purchase units are deduplicated by id and sorted
            // by factor. The base unit gets factor 1 and the others their ConversionRate, or 1 if
            // it is not positive. Example: base piece plus a box with rate 12 used for both sales
            // and purchase gives two choices, 1 and 12.
            var made = new[] { product.BaseUnit, product.SalesUnit, product.PurchaseUnit }
                .Where(u => u != null)
                .GroupBy(u => u!.Id)
                .Select(g => g.First()!)
                .Select(u => new Lvl(u.Id, u.Abbreviation,
                    u.Id == product.BaseUnitId ? 1m : (u.ConversionRate > 0 ? u.ConversionRate : 1m),
                    null, u.Id == product.SalesUnitId, u.Id == product.PurchaseUnitId, false))
                .OrderBy(x => x.Factor).ToList();
            levels = made;
        }

        // A sales unit missing from the levels, or with a factor that is not positive, counts as
        // factor 1.
        decimal salesFactor = levels.FirstOrDefault(l => l.UnitId == product.SalesUnitId)?.Factor ?? 1m;
        if (salesFactor <= 0) salesFactor = 1m;
        // Base-unit price, e.g. SalePrice 240 over factor 24 gives 10.
        decimal basePrice = product.SalePrice / salesFactor;

        return levels.Select(l =>
        {
            var price = prices.FirstOrDefault(p => p.UnitId == l.UnitId);
            bool isBase = l.UnitId == product.BaseUnitId;
            // The sales unit always sells at Product.SalePrice. A non-base level with a price row
            // uses that row's SalePrice. Everything else, including a base unit that is not the
            // sales unit, is converted from basePrice by its factor.
            decimal retail = l.UnitId == product.SalesUnitId ? product.SalePrice
                : !isBase && price != null ? price.SalePrice
                : PackMath.ConvertPrice(basePrice, l.Factor);

            // The three figures and priceType go to PackMath.PriceForLevel, which decides the
            // selling figure; missing wholesale or special figures are passed as null.
            decimal selling = PackMath.PriceForLevel(priceType,
                retail, price?.WholesalePrice, price?.SpecialPrice);

            // Cost is the product's average base-unit cost times the factor, e.g. 5 × 24 = 120 for
            // a carton.
            return new ProductUnitChoiceDto(l.UnitId, l.Abbr, l.Factor, l.Barcode,
                selling,
                // What stock of this unit cost to get — average cost of one base
                // unit times the level's factor.
                Math.Round(product.CostPrice * l.Factor, 4),
                l.DefSales, l.DefPurch, l.Variable);
        }).ToList();
    }

    public async Task<UnitBarcodeHitDto?> FindByUnitBarcodeAsync(string barcode, CancellationToken ct = default)
    {
        // A null barcode is treated as empty, and surrounding spaces are dropped before matching.
        barcode = (barcode ?? string.Empty).Trim();
        // An empty barcode never matches anything.
        if (barcode.Length == 0) return null;
        // Only active level rows are searched, and the first match is returned.
        var hit = await _db.ProductUnits.AsNoTracking()
            .Include(u => u.Unit)
            .Where(u => u.Barcode == barcode && u.IsActive)
            .FirstOrDefaultAsync(ct);
        // ProductId is the row's owner, so a level barcode resolves to the template product, never
        // to a variant.
        return hit == null ? null
            : new UnitBarcodeHitDto(hit.ProductId, hit.UnitId, hit.Unit?.Abbreviation ?? "", hit.FactorToBase);
    }

    /// <summary>The product's levels, smallest first; a product with none is one level, its base unit.</summary>
    private async Task<List<PackLevel>> LevelsAsync(Product product, int ownerId, CancellationToken ct)
    {
        // Level rows are read for the owner, so a variant formats with its template's levels.
        var rows = await StructureAsync(ownerId, ct);
        if (rows.Count > 0)
            return rows.Select(r => new PackLevel(r.Unit?.Abbreviation ?? "", r.FactorToBase)).ToList();
        // The included BaseUnit is used when present; otherwise the unit is loaded, and FirstAsync
        // throws if it does not exist.
        var unit = product.BaseUnit ?? await _db.Units.AsNoTracking().FirstAsync(u => u.Id == product.BaseUnitId, ct);
        return [new PackLevel(unit.Abbreviation, 1m)];
    }

    public async Task<MixedQuantityDto> GetMixedStockAsync(int productId, int warehouseId, CancellationToken ct = default)
    {
        // Levels follow the owner, while stock below is read for productId itself.
        var (product, ownerId) = await LoadProductAsync(productId, ct);
        // Stock belongs to the product actually stocked: a variant's own.
        decimal baseQty = await _stock.GetCurrentStockAsync(productId, warehouseId, ct);
        var levels = await LevelsAsync(product, ownerId, ct);
        // The base quantity is returned both as a number and as text split across the levels by
        // PackMath.Format.
        return new MixedQuantityDto(baseQty, PackMath.Format(baseQty, levels, 3));
    }

    /// <summary>
    /// Formats a given base quantity the same way as GetMixedStockAsync, without looking up stock.
    /// </summary>
    public async Task<string> FormatQuantityAsync(int productId, decimal baseQty, CancellationToken ct = default)
    {
        var (product, ownerId) = await LoadProductAsync(productId, ct);
        var levels = await LevelsAsync(product, ownerId, ct);
        return PackMath.Format(baseQty, levels, 3);
    }

    // ---------------- break pack ----------------

    public async Task<StockPackBreakDto> BreakPackAsync(BreakPackRequestDto r, int userId, CancellationToken ct = default)
    {
        // A zero or negative quantity is rejected before anything is loaded.
        if (r.FromQty <= 0) throw new InvalidOperationException("Enter how many to break or re-pack.");

        var from = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == r.ProductId, ct)
            ?? throw new KeyNotFoundException("Product not found.");
        // null, or the broken item itself: an ordinary pack break. Anything
        // else re-packs the pieces into that related product.
        var toProductId = r.ToProductId is { } tp && tp != r.ProductId ? tp : r.ProductId;
        // When source and target are the same product, the loaded row is reused instead of queried
        // again.
        var to = toProductId == from.Id
            ? from
            : await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == toProductId, ct)
                ?? throw new KeyNotFoundException("The product to put the pieces into was not found.");

        // A service on either side makes the break impossible.
        if (from.IsService || to.IsService)
            throw new InvalidOperationException("A service has no stock to break.");
        // Outbound and inbound move separate ledger rows under separate batch
        // ids, so a batch-tracked product could not come out whole into
        // another one.
        if (from.TracksBatches || to.TracksBatches)
            throw new InvalidOperationException(
                "Batch-tracked products cannot be broken here: the batch of every piece would be lost.");
        // The same unit out and back in is no re-pack.
        if (toProductId == from.Id && r.FromUnitId == r.ToUnitId)
            throw new InvalidOperationException("Choose two different units.");

        // The two rates differ whenever the same unit serves two products
        // (different packs, or one of them is a variant of a template).
        decimal fromRate = await _stock.GetProductUnitRateAsync(from.Id, r.FromUnitId, ct);
        // Each rate is the product's own factor for the unit, taken from the stock service.
        decimal toRate = await _stock.GetProductUnitRateAsync(to.Id, r.ToUnitId, ct);

        // Example: 2 cartons at rate 24 give 48 base units, rounded to 6 decimal places.
        decimal baseQty = Math.Round(r.FromQty * fromRate, 6);
        // How many target units come out is left to PackMath.BreakQuantity, and a result of zero
        // or less is refused below.
        decimal toQty = PackMath.BreakQuantity(r.FromQty, fromRate, toRate);
        if (toQty <= 0) throw new InvalidOperationException("Nothing would come out of this.");
        // Only a pack produces pieces; the other way round is a re-pack, which
        // keeps whatever part of a piece is left.
        if (toRate > 1m && !PackMath.IsWhole(toQty))
            throw new InvalidOperationException(
                $"{r.FromQty:0.###} of that unit does not make a whole number of the other unit ({toQty:0.######}). Use a quantity that divides evenly.");

        // Without a document date the break is dated now, and the period check below uses that
        // same date.
        var date = r.DocDate ?? DateTime.Now;
        // Checked before any stock query or write, so a closed period stops the break early.
        await _db.EnsurePeriodOpenAsync(date, ct);

        // Stock is that of the source product, and baseQty must not exceed it.
        decimal available = await _stock.GetCurrentStockAsync(from.Id, r.WarehouseId, ct);
        if (baseQty > available)
            throw new InvalidOperationException($"Only {available:0.###} is on hand in that warehouse; {baseQty:0.###} would be needed.");

        // The document, the optional average-cost update and both movements share this
        // transaction. Leaving before CommitAsync, for example on an exception, commits none of
        // them.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // DocNo counts every break row, including filtered ones, plus one, padded to five digits;
        // 41 existing rows give "BRK-00042".
        var doc = new StockPackBreak
        {
            DocNo = "BRK-" + (await _db.StockPackBreaks.IgnoreQueryFilters().CountAsync(ct) + 1).ToString("D5"),
            DocDate = date,
            WarehouseId = r.WarehouseId,
            ProductId = from.Id,
            ToProductId = toProductId == from.Id ? null : toProductId,
            FromUnitId = r.FromUnitId,
            FromQty = r.FromQty,
            ToUnitId = r.ToUnitId,
            ToQty = toQty,
            BaseQty = baseQty,
            Notes = string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim(),
            CreatedByUserId = userId,
        };
        // Saved before the movements because they reference doc.Id.
        _db.StockPackBreaks.Add(doc);
        await _db.SaveChangesAsync(ct);

        // Putting the pieces back into a different product: their cost
        // becomes part of that product's pool, worked out of what the
        // broken piece cost so there is no profit or loss on paper.
        if (toProductId != from.Id)
        {
            // value is the source cost of the base quantity, and the unit cost passed is value /
            // toQty. Example: 48 base units at cost 5 are worth 240; put into 4 boxes, that gives
            // 60 per box.
            decimal value = baseQty * from.CostPrice;
            await _stock.UpdateWeightedAverageCostAsync(to.Id, r.WarehouseId, toQty, r.ToUnitId,
                value / toQty, ct);
        }

        // One movement out (source) and one in, so the ledger stays a
        // complete record of why stock is where it is. The inward side is
        // valued at the average cost out of the broken piece.
        await _stock.RecordMovementAsync(from.Id, null, r.WarehouseId, -r.FromQty, r.FromUnitId,
            from.CostPrice, StockReferenceType.PackBreak, doc.Id, date, ct);
        // The inward unit cost is from.CostPrice × baseQty / (toQty × toRate). Example: cost 5, 48
        // base units and 48 pieces at rate 1 give 5.
        await _stock.RecordMovementAsync(to.Id, null, r.WarehouseId, toQty, r.ToUnitId,
            from.CostPrice * baseQty / (toQty * toRate), StockReferenceType.PackBreak, doc.Id, date, ct);

        // Committing makes the document and the movements permanent together.
        await tx.CommitAsync(ct);
        var day = date.Date;
        // The document is re-read through GetBreaksAsync for the names it joins. The range runs
        // from the day to the next day, which GetBreaksAsync widens to the end of that next day.
        return (await GetBreaksAsync(day, day.AddDays(1), null, ct)).First(b => b.Id == doc.Id);
    }

    public async Task<IReadOnlyList<StockPackBreakDto>> GetBreaksAsync(
        DateTime from, DateTime to, int? productId = null, CancellationToken ct = default)
    {
        // The upper bound is the start of the day after to, so any time on the to day includes
        // that whole day.
        var q = _db.StockPackBreaks
            .AsNoTracking()
            .Where(b => b.DocDate >= from && b.DocDate < to.Date.AddDays(1));
        // A product filter matches the broken product and the product the pieces were put into.
        if (productId != null) q = q.Where(b => b.ProductId == productId || b.ToProductId == productId);
        // Newest first, with id breaking ties. Names come from navigation properties in the SQL
        // projection.
        return await q.OrderByDescending(b => b.DocDate).ThenByDescending(b => b.Id)
            .Select(b => new StockPackBreakDto(
                b.Id, b.DocNo, b.DocDate,
                b.Warehouse.Name,
                b.ProductId, b.Product.Name,
                b.FromUnit.Abbreviation, b.FromQty,
                b.ToUnit.Abbreviation, b.ToQty, b.BaseQty, b.Notes,
                b.ToProduct != null ? b.ToProduct.Name : null))
            .ToListAsync(ct);
    }

    // ---------------- sales schemes ----------------

    public async Task<IReadOnlyList<SalesSchemeDto>> GetSchemesAsync(
        int? productId = null, bool activeOnly = false, CancellationToken ct = default)
    {
        // Optionally narrowed to one product and to schemes valid today.
        var q = _db.SalesSchemes.AsNoTracking().AsQueryable();
        if (productId != null) q = q.Where(s => s.ProductId == productId);
        if (activeOnly)
        {
            // Today comes from the local clock, and both ends of the date range count as inside
            // it.
            var today = DateTime.Today;
            q = q.Where(s => s.IsActive && (s.FromDate == null || s.FromDate <= today)
                && (s.ToDate == null || s.ToDate >= today));
        }
        // Ordered by product name, then scheme name, and projected with unit abbreviations.
        return await q.OrderBy(s => s.Product.Name).ThenBy(s => s.Name)
            .Select(s => new SalesSchemeDto(
                s.Id, s.Name, s.ProductId, s.Product.Name,
                s.BuyQty, s.BuyUnitId, s.BuyUnit.Abbreviation,
                s.FreeQty, s.FreeUnitId, s.FreeUnit.Abbreviation,
                s.RepeatForMultiples, s.FromDate, s.ToDate, s.IsActive))
            .ToListAsync(ct);
    }

    public async Task<int> SaveSchemeAsync(int id, UpsertSalesSchemeDto dto, CancellationToken ct = default)
    {
        // A blank name is rejected before any lookup.
        if (string.IsNullOrWhiteSpace(dto.Name)) throw new InvalidOperationException("Give the scheme a name.");
        // Both quantities must be positive, since a zero buy quantity has nothing to measure the
        // free quantity against.
        if (dto.BuyQty <= 0 || dto.FreeQty <= 0)
            throw new InvalidOperationException("Both the quantity to buy and the free quantity must be above zero.");
        // Only checked when both dates are given; an open end on either side is allowed.
        if (dto.ToDate != null && dto.FromDate != null && dto.ToDate < dto.FromDate)
            throw new InvalidOperationException("The end date is before the start date.");
        // The product must exist.
        if (!await _db.Products.AnyAsync(p => p.Id == dto.ProductId, ct))
            throw new InvalidOperationException("Choose a product.");
        await _stock.GetProductUnitRateAsync(dto.ProductId, dto.BuyUnitId, ct);
        await _stock.GetProductUnitRateAsync(dto.ProductId, dto.FreeUnitId, ct);

        // Id 0 creates a new scheme; any other id must exist and is loaded tracked so the
        // assignments below update it.
        var s = id == 0 ? new SalesScheme()
            : await _db.SalesSchemes.FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new KeyNotFoundException("Scheme not found.");
        // The name is stored trimmed.
        s.Name = dto.Name.Trim();
        s.ProductId = dto.ProductId;
        s.BuyQty = dto.BuyQty;
        s.BuyUnitId = dto.BuyUnitId;
        s.FreeQty = dto.FreeQty;
        s.FreeUnitId = dto.FreeUnitId;
        s.RepeatForMultiples = dto.RepeatForMultiples;
        // Dates are stored without time, so the day comparisons in GetBonusAsync and
        // GetSchemesAsync include the whole end day.
        s.FromDate = dto.FromDate?.Date;
        s.ToDate = dto.ToDate?.Date;
        s.IsActive = dto.IsActive;
        // Only a new scheme needs Add; an existing one is already tracked.
        if (id == 0) _db.SalesSchemes.Add(s);
        await _db.SaveChangesAsync(ct);
        // For a new scheme the id is set by the save.
        return s.Id;
    }

    /// <summary>
    /// Deleting an unknown id does nothing rather than throwing.
    /// </summary>
    public async Task DeleteSchemeAsync(int id, CancellationToken ct = default)
    {
        var s = await _db.SalesSchemes.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (s == null) return;
        _db.SalesSchemes.Remove(s);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Finds the free quantity a sale of qty in unitId earns on the date under the most generous
    /// active scheme.
    /// </summary>
    public async Task<SchemeBonusDto> GetBonusAsync(int productId, int unitId, decimal qty, DateTime date,
        CancellationToken ct = default)
    {
        // The empty answer has no scheme, zero free and the sold unit.
        var none = new SchemeBonusDto(null, null, 0m, unitId, string.Empty);
        // A zero or negative quantity earns nothing and skips the queries.
        if (qty <= 0) return none;
        // Only the date part is compared against the scheme's day-only dates.
        var day = date.Date;

        // Only the product's own schemes that are active on the day apply.
        var schemes = await _db.SalesSchemes.AsNoTracking()
            .Include(s => s.FreeUnit)
            .Where(s => s.ProductId == productId && s.IsActive
                && (s.FromDate == null || s.FromDate <= day)
                && (s.ToDate == null || s.ToDate >= day))
            .ToListAsync(ct);
        // No active scheme means no bonus, and no rate lookup is needed.
        if (schemes.Count == 0) return none;

        // The sold unit's factor is fetched once and reused for every scheme.
        decimal soldFactor = await _stock.GetProductUnitRateAsync(productId, unitId, ct);
        // best starts at none, so if no scheme yields free goods the empty answer is returned.
        SchemeBonusDto best = none;
        decimal bestBase = 0m;
        foreach (var s in schemes)
        {
            decimal buyFactor = await _stock.GetProductUnitRateAsync(productId, s.BuyUnitId, ct);
            // PackMath.SchemeBonus takes the buy threshold with its factor, the free quantity, the
            // repeat flag and the sale with its factor. It returns the free quantity in the
            // scheme's free unit, which is scaled to base units below.
            decimal free = PackMath.SchemeBonus(s.BuyQty, buyFactor, s.FreeQty, s.RepeatForMultiples, qty, soldFactor);
            if (free <= 0) continue;
            // Several schemes may qualify: the customer gets the most generous.
            decimal freeFactor = await _stock.GetProductUnitRateAsync(productId, s.FreeUnitId, ct);
            // Schemes are compared in base units, so 1 free carton of 24 beats 12 free pieces. On
            // a tie the earlier scheme is kept because the comparison is strict.
            decimal freeBase = free * freeFactor;
            if (freeBase > bestBase)
            {
                bestBase = freeBase;
                best = new SchemeBonusDto(s.Id, s.Name, free, s.FreeUnitId,
                    s.FreeUnit?.Abbreviation ?? string.Empty);
            }
        }
        // Returns the winning scheme's free quantity in its own free unit.
        return best;
    }

    public async Task<WeighedProductDto> GetWeighedAsync(int productId, CancellationToken ct = default)
    {
        // Read-only load, so a missing product throws instead of returning defaults.
        var p = await _db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Id == productId, ct)
            ?? throw new KeyNotFoundException("Product not found.");
        // Returns only the weighing flag and tare weight.
        return new WeighedProductDto(p.Id, p.SoldByWeight, p.TareWeight);
    }

    public async Task SaveWeighedAsync(WeighedProductDto dto, CancellationToken ct = default)
    {
        // A negative tare is rejected before the product is loaded.
        if (dto.TareWeight < 0) throw new InvalidOperationException("The container weight cannot be negative.");
        // Tracked, so the assignments below are saved.
        var p = await _db.Products.FirstOrDefaultAsync(x => x.Id == dto.ProductId, ct)
            ?? throw new KeyNotFoundException("Product not found.");
        p.SoldByWeight = dto.SoldByWeight;
        // The container only means something while it is weighed.
        p.TareWeight = dto.SoldByWeight ? dto.TareWeight : 0;
        // Only the two weighing fields change.
        await _db.SaveChangesAsync(ct);
    }

    // ---------------- variants ----------------

    public async Task<IReadOnlyList<ProductVariantDto>> GetVariantsAsync(int templateProductId, CancellationToken ct = default) =>
        await _db.Products.AsNoTracking()
            .Where(p => p.VariantOfProductId == templateProductId)
            .OrderBy(p => p.VariantLabel)
            .Select(p => new ProductVariantDto(p.Id, p.Code, p.Barcode, p.Name, p.VariantLabel,
                p.SalePrice, p.IsActive))
            .ToListAsync(ct);

    /// <summary>
    /// Creates one variant product per new option combination of a root template, with fresh codes.
    /// </summary>
    public async Task<IReadOnlyList<ProductVariantDto>> CreateVariantsAsync(CreateVariantsDto dto,
        CancellationToken ct = default)
    {
        // Variants belong to a root product.
        var template = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == dto.TemplateProductId, ct)
            ?? throw new KeyNotFoundException("Template product not found.");
        // A variant cannot be a template, which keeps the structure one level deep.
        if (template.VariantOfProductId != null)
            throw new InvalidOperationException("Make variants from the template product, not from another variant.");

        // VariantMath.Combine turns up to three option lists into labels.
        var labels = VariantMath.Combine(dto.Option1, dto.Option2, dto.Option3);
        // No labels means nothing to create.
        if (labels.Count == 0) throw new InvalidOperationException("Enter at least one size, colour or flavour.");
        // Over 200 labels are refused before any query for existing labels or codes.
        if (labels.Count > 200)
            throw new InvalidOperationException("That is more than 200 variants at once; split them into smaller sets.");

        // Don't duplicate a label the template already has.
        var existingLabels = (await _db.Products.AsNoTracking()
                .Where(p => p.VariantOfProductId == template.Id).Select(p => p.VariantLabel).ToListAsync(ct))
            .Where(l => l != null).Select(l => l!.ToLowerInvariant()).ToHashSet();

        // Codes are the template code, a dash and a two-digit counter.
        string prefix = template.Code + "-";
        // Codes already issued for this template, deleted ones included, so
        // none is handed out twice.
        var taken = (await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.Code.StartsWith(prefix)).Select(p => p.Code).ToListAsync(ct)).ToHashSet();
        // The counter restarts at zero on every call and steps past every code already taken.
        int next = 0;

        // Kept so the returned DTOs can be built after the save assigns ids.
        var created = new List<Product>();
        foreach (var label in labels)
        {
            // Labels the template already has are skipped, ignoring case.
            if (existingLabels.Contains(label.ToLowerInvariant())) continue;
            string code;
            // Example: with T100-01 and T100-02 taken, the next variant gets T100-03. Counts above
            // 99 simply get more digits.
            do { next++; code = $"{template.Code}-{next:D2}"; } while (taken.Contains(code));
            // Adding the new code keeps the next label in this call from getting it.
            taken.Add(code);
            // Prices, tax, units, weighing and reorder settings are copied from the template,
            // while Barcode starts empty and the variant starts active.
            var v = new Product
            {
                Code = code,
                // Each variant is its own item: its own barcode, to be filled in later.
                Barcode = string.Empty,
                Name = template.Name + " - " + label,
                NameArabic = template.NameArabic,
                NameUrdu = template.NameUrdu,
                CategoryId = template.CategoryId,
                BrandId = template.BrandId,
                BaseUnitId = template.BaseUnitId,
                SalesUnitId = template.SalesUnitId,
                PurchaseUnitId = template.PurchaseUnitId,
                CostPrice = template.CostPrice,
                SalePrice = template.SalePrice,
                MinSalePrice = template.MinSalePrice,
                TaxRateId = template.TaxRateId,
                FbrHsCode = template.FbrHsCode,
                FbrSaleTypeCode = template.FbrSaleTypeCode,
                FbrUomCode = template.FbrUomCode,
                TracksBatches = template.TracksBatches,
                ReorderLevel = template.ReorderLevel,
                MaxStockLevel = template.MaxStockLevel,
                ImagePath = template.ImagePath,
                IsActive = true,
                IsService = false,
                SoldByWeight = template.SoldByWeight,
                TareWeight = template.TareWeight,
                VariantOfProductId = template.Id,
                VariantLabel = label,
            };
            // The variant is queued here and saved together with the others below.
            _db.Products.Add(v);
            created.Add(v);
        }
        // All variants are saved at once, and their ids exist only after this.
        await _db.SaveChangesAsync(ct);
        // DTOs are built from the saved entities, so they carry the new ids.
        return created.Select(p => new ProductVariantDto(p.Id, p.Code, p.Barcode, p.Name, p.VariantLabel,
            p.SalePrice, p.IsActive)).ToList();
    }

    // ---------------- migration ----------------

    /// <summary>Products that should have level rows: the distinct units in
    /// play (base first) and the factor each gets, with the set of products
    /// that already have rows.</summary>
    private async Task<(List<MigrationPlan> plans, HashSet<int> done)> PlanMigrationAsync(CancellationToken ct)
    {
        // A product counts as done if it has any level row, active or not.
        var done = (await _db.ProductUnits.AsNoTracking().Select(u => u.ProductId).Distinct().ToListAsync(ct)).ToHashSet();
        // Only root, non-service products are planned, because variants use their template's
        // levels.
        var products = await _db.Products.AsNoTracking()
            .Include(p => p.BaseUnit).Include(p => p.SalesUnit).Include(p => p.PurchaseUnit)
            .Where(p => !p.IsService && p.VariantOfProductId == null)
            .OrderBy(p => p.Name).ToListAsync(ct);

        var plans = new List<MigrationPlan>();
        foreach (var p in products)
        {
            // A product without a loaded base unit cannot be planned.
            if (p.BaseUnit == null) continue;
            var units = new List<(Unit Unit, decimal Factor)> { (p.BaseUnit, 1m) };
            foreach (var u in new[] { p.SalesUnit, p.PurchaseUnit })
            {
                // Sales and purchase units add a level only when they are present, differ from the
                // base unit and are not already listed.
                if (u == null || u.Id == p.BaseUnitId || units.Any(x => x.Unit.Id == u.Id)) continue;
                // A rate of 1 or less cannot be a pack of the base unit, so such a unit is left
                // out.
                if (u.ConversionRate <= 1m) continue;
                // Two units with the same rate would be two levels of equal size; only the first
                // is kept.
                if (units.Any(x => x.Factor == u.ConversionRate)) continue;
                units.Add((u, u.ConversionRate));
            }
            // A product in its base unit only is no migration candidate.
            if (units.Count <= 1) continue;
            // Example: base piece, sales box at rate 12 and purchase carton at rate 144 give the
            // levels 1, 12 and 144.
            plans.Add(new MigrationPlan(p, units.OrderBy(x => x.Factor).ToList()));
        }
        return (plans, done);
    }

    /// <summary>
    /// Shows the plan for at most the first 5000 products by name, each flagged if it already has
    /// rows.
    /// </summary>
    public async Task<IReadOnlyList<UnitMigrationRowDto>> PreviewMigrationAsync(CancellationToken ct = default)
    {
        var (plans, done) = await PlanMigrationAsync(ct);
        // PackMath.Describe renders each plan's levels as text.
        return plans.Take(5000).Select(pl => new UnitMigrationRowDto(
            pl.Product.Id, pl.Product.Code, pl.Product.Name,
            PackMath.Describe(pl.Units.Select(u => new PackLevel(u.Unit.Abbreviation, u.Factor)).ToList()),
            done.Contains(pl.Product.Id))).ToList();
    }

    public async Task<UnitMigrationResultDto> RunMigrationAsync(CancellationToken ct = default)
    {
        // The same plan as the preview, so what runs matches what was shown.
        var (plans, done) = await PlanMigrationAsync(ct);
        int converted = 0, skipped = 0, rows = 0;

        foreach (var plan in plans)
        {
            // Products that already have rows are counted as skipped and left alone.
            if (done.Contains(plan.Product.Id)) { skipped++; continue; }
            // Level numbers follow the factor order of the plan, starting at 0 for the base unit.
            for (int level = 0; level < plan.Units.Count; level++)
            {
                var (unit, factor) = plan.Units[level];
                _db.ProductUnits.Add(new ProductUnit
                {
                    ProductId = plan.Product.Id,
                    UnitId = unit.Id,
                    Level = level,
                    FactorToBase = factor,
                    IsDefaultSalesUnit = unit.Id == plan.Product.SalesUnitId,
                    IsDefaultPurchaseUnit = unit.Id == plan.Product.PurchaseUnitId,
                    IsActive = true,
                });
                // rows counts every level inserted across all products.
                rows++;
            }
            converted++;
        }

        // All products' rows are inserted in a single save.
        await _db.SaveChangesAsync(ct);
        return new UnitMigrationResultDto(converted, skipped, rows);
    }

    // ---------------- packs in the chart ----------------

    /// <summary>Products, units and pack factors, loaded once for a report.</summary>
    private async Task<UnitLookup> LoadLookupAsync(CancellationToken ct)
    {
        // Loads every product, unit and active factor into memory once, so reports resolve units
        // without further queries.
        var d = new UnitLookup();
        // All products are loaded, including services and variants; callers filter as needed.
        d.Products = await _db.Products.AsNoTracking().ToDictionaryAsync(p => p.Id, ct);
        d.Units = await _db.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, ct);
        // Factors are keyed by owner and unit, and a duplicate active row for the same pair
        // overwrites the earlier one.
        foreach (var u in await _db.ProductUnits.AsNoTracking().Where(u => u.IsActive).ToListAsync(ct))
            d.Factors[(u.ProductId, u.UnitId)] = u.FactorToBase;
        // Each owner's levels are sorted by factor for PackMath.Format and Columns.
        foreach (var g in d.Factors.GroupBy(f => f.Key.ProductId))
            d.Levels[g.Key] = g.OrderBy(x => x.Value).Select(x => new PackLevel(
                d.Units.TryGetValue(x.Key.UnitId, out var u) ? u.Abbreviation : "", x.Value)).ToList();
        return d;
    }

    /// <summary>
    /// Reports stock per product in base units and split across its levels, valued at average cost.
    /// </summary>
    public async Task<IReadOnlyList<UnitStockRowDto>> GetStockByUnitAsync(
        int warehouseId = 0, int? categoryId = null, CancellationToken ct = default)
    {
        // Products, units and levels are loaded once for the whole report.
        var d = await LoadLookupAsync(ct);

        // Stock on hand per product, in base units, from the ledger.
        var ledger = _db.StockLedgerEntries.AsNoTracking().AsQueryable();
        // A warehouse id of 0 means all warehouses.
        if (warehouseId != 0) ledger = ledger.Where(s => s.WarehouseId == warehouseId);
        // Ledger quantities are summed per product in the database, giving stock in base units.
        var held = await ledger.GroupBy(s => s.ProductId)
            .Select(g => new { g.Key, Qty = g.Sum(x => x.QuantityChangeBaseUnit) })
            .ToListAsync(ct);

        // Category names come from one dictionary load, and a missing category shows as empty.
        var cats = await _db.Categories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        var rows = new List<UnitStockRowDto>();
        // Rows are ordered by product name, and ledger products that are not loaded sort with an
        // empty name.
        foreach (var h in held.OrderBy(x => d.Products.TryGetValue(x.Key, out var pr) ? pr.Name : ""))
        {
            // Products missing from the lookup, and services, are left out.
            if (!d.Products.TryGetValue(h.Key, out var product) || product.IsService) continue;
            // The category filter applies only when a category is given.
            if (categoryId != null && product.CategoryId != categoryId) continue;
            // A variant is split by its template's levels, and a product with none gets a single
            // base-unit level.
            var levels = d.LevelsOf(product);
            // PackMath.Columns splits the base quantity into the whole, inner and loose figures
            // for the report columns.
            var (whole, inner, loose) = PackMath.Columns(h.Qty, levels);
            // Stock value is base quantity times average cost, rounded to 2 places.
            rows.Add(new UnitStockRowDto(product.Id, product.Code, product.Name,
                cats.GetValueOrDefault(product.CategoryId, ""), d.Units.TryGetValue(product.BaseUnitId, out var bu) ? bu.Abbreviation : "",
                h.Qty, PackMath.Format(h.Qty, levels, 3),
                whole, inner, loose,
                Math.Round(h.Qty * product.CostPrice, 2)));
        }
        return rows;
    }

    public async Task<IReadOnlyList<UnitMovementRowDto>> GetSalesByUnitAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Approved sales in the period; a free quantity without a unit of its
        // own is in the sold unit.
        var lines = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.SalesInvoice.Status == Domain.Enums.SalesInvoiceStatus.Completed
                && l.SalesInvoice.InvoiceDate >= from.Date && l.SalesInvoice.InvoiceDate < to.Date.AddDays(1))
            .Select(l => new MovementLine(l.ProductId, l.UnitId, l.Qty, l.BonusUnitId ?? l.UnitId, l.BonusQty,
                l.LineTotal))
            .ToListAsync(ct);
        // Only completed invoices within the inclusive day range count.
        return await SummariseAsync(lines, ct);
    }

    public async Task<IReadOnlyList<UnitMovementRowDto>> GetPurchasesByUnitAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Every purchase invoice that is not cancelled counts, whatever its other status.
        var raw = await _db.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => l.PurchaseInvoice.Status != Domain.Enums.PurchaseInvoiceStatus.Cancelled
                && l.PurchaseInvoice.InvoiceDate >= from.Date && l.PurchaseInvoice.InvoiceDate < to.Date.AddDays(1))
            .Select(l => new { l.ProductId, l.UnitId, l.Qty, l.BonusQty, l.UnitCost, l.DiscountPct, l.DiscountPct2 })
            .ToListAsync(ct);
        // The amount is quantity × cost less both discounts in turn, e.g. 10 × 50 with 10% and 5%
        // gives 500 × 0.9 × 0.95 = 427.5. The bonus is in the line's own unit.
        var lines = raw.Select(l => new MovementLine(l.ProductId, l.UnitId, l.Qty, l.UnitId, l.BonusQty,
                l.Qty * l.UnitCost * (1 - l.DiscountPct / 100) * (1 - l.DiscountPct2 / 100)))
            .ToList();
        // Purchases and sales are summed and formatted the same way.
        return await SummariseAsync(lines, ct);
    }

    private async Task<IReadOnlyList<UnitMovementRowDto>> SummariseAsync(
        List<MovementLine> lines, CancellationToken ct)
    {
        // The lookup is reloaded on each call, so results use the current factors.
        var d = await LoadLookupAsync(ct);

        // One running total per product: base-unit quantity and money amount.
        var agg = new Dictionary<int, (decimal Flat, decimal Amount)>();
        foreach (var l in lines)
        {
            // Quantity and bonus are both converted to base units. Example: 2 cartons at factor 24
            // plus 1 free piece give 49.
            decimal flat = l.Qty * d.Factor(l.ProductId, l.UnitId) + l.BonusQty * d.Factor(l.ProductId, l.BonusUnitId);
            // A product seen for the first time starts from (0, 0).
            var a = agg.GetValueOrDefault(l.ProductId);
            agg[l.ProductId] = (a.Flat + flat, a.Amount + l.Amount);
        }

        var rows = new List<UnitMovementRowDto>();
        // Rows are ordered by product name, and unknown products sort with an empty name.
        foreach (var (productId, (flat, amount)) in agg.OrderBy(x => d.Products.TryGetValue(x.Key, out var p) ? p.Name : ""))
        {
            // Lines for products no longer loaded are dropped from the report.
            if (!d.Products.TryGetValue(productId, out var product)) continue;
            // Variants are split by their template's levels.
            var levels = d.LevelsOf(product);
            // The base total is split into level columns, as in the stock report.
            var (whole, inner, loose) = PackMath.Columns(flat, levels);
            rows.Add(new UnitMovementRowDto(
                product.Id, product.Code, product.Name,
                d.Units.TryGetValue(product.BaseUnitId, out var bu) ? bu.Abbreviation : "",
                flat, PackMath.Format(flat, levels, 3),
                whole, inner, loose,
                Math.Round(amount, 2)));
        }
        // Amounts are rounded to 2 places per product.
        return rows;
    }

    /// <summary>
    /// One unit choice in GetUnitChoicesAsync, taken from a level row or built from a flat unit.
    /// </summary>
    private sealed record Lvl(int UnitId, string Abbr, decimal Factor, string? Barcode,
        bool DefSales, bool DefPurch, bool Variable);

    /// <summary>
    /// A product and its planned units with factors, sorted smallest first.
    /// </summary>
    private sealed record MigrationPlan(Product Product, List<(Unit Unit, decimal Factor)> Units);

    /// <summary>
    /// A sale or purchase line reduced to product, quantity, bonus and amount for SummariseAsync.
    /// </summary>
    private sealed record MovementLine(int ProductId, int UnitId, decimal Qty, int BonusUnitId,
        decimal BonusQty, decimal Amount);

    /// <summary>Units a stock figure can be counted in, by product and unit.</summary>
    private sealed class UnitLookup
    {
        /// <summary>
        /// All products by id.
        /// </summary>
        public Dictionary<int, Product> Products = new();
        /// <summary>
        /// All units by id, for abbreviations and flat conversion rates.
        /// </summary>
        public Dictionary<int, Unit> Units = new();
        /// <summary>
        /// Active level factors keyed by owner product and unit.
        /// </summary>
        public Dictionary<(int ProductId, int UnitId), decimal> Factors = new();
        /// <summary>
        /// Each owner's levels, sorted by factor.
        /// </summary>
        public Dictionary<int, List<PackLevel>> Levels = new();

        /// <summary>
        /// An unknown product or the base unit gives 1. Next comes the owner's level factor, then
        /// the unit's own rate when positive, then 1. Example: a variant's carton uses the
        /// template's factor of 24.
        /// </summary>
        public decimal Factor(int productId, int unitId)
        {
            if (!Products.TryGetValue(productId, out var p)) return 1m;
            if (unitId == p.BaseUnitId) return 1m;
            if (Factors.TryGetValue((p.VariantOfProductId ?? p.Id, unitId), out var f) && f > 0) return f;
            return Units.TryGetValue(unitId, out var u) && u.ConversionRate > 0 ? u.ConversionRate : 1m;
        }

        /// <summary>
        /// Looks levels up under the owner id, falling back to one base-unit level with factor 1.
        /// </summary>
        public IReadOnlyList<PackLevel> LevelsOf(Product p) =>
            Levels.TryGetValue(p.VariantOfProductId ?? p.Id, out var v)
                ? v : [new PackLevel(Units.TryGetValue(p.BaseUnitId, out var u) ? u.Abbreviation : "", 1m)];
    }
}
