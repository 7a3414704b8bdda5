/*
 * Imports and exports product packs (units other than a product's piece unit, each with a piece
 * count, barcode and prices) for the data migration framework. Export walks every product that has
 * unit rows, asks ProductUnitService for its pack info and writes one row per non-base pack.
 * Analysis loads non-service, non-variant products, active units and the ids of products that
 * already have packs. It parses each sheet row into a PackRow with its own RowProblems, then
 * groups rows by product code so each product's packs are checked and saved together. Plan items
 * come back sorted by sheet row number.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.DataMigration;

internal sealed class ProductPackMigration(MigrationServices s) : MigrationModule(s)
{
    public override string Key => "productpacks";

    public override int Order => 5;

    public override string Title => "Product packs";

    public override string Description =>
        "One row per pack, carton or pallet of a product: the product code, the " +
        "unit, how many pieces it holds, its barcode and prices. A product's rows " +
        "replace its packs; its piece unit is added for you.";

    public override bool SupportsUpdate => true;

    public override string? DemoModule => null;

    public override IReadOnlyList<MigrationColumn> Columns { get; } =
    [
        new MigrationColumn("ProductCode", true,  "The product's code.", null, false),
        new MigrationColumn("Unit",        true,  "The pack's unit: its abbreviation or name (Ctn, Pack, Carton...). It must exist under Units.", null, false),
        new MigrationColumn("PiecesInside", true, "How many pieces (base units) one of this unit holds, e.g. 24 for a carton of 24.", null, false),
        new MigrationColumn("Barcode", false,     "Barcode of this unit. Scanning it adds this unit to a sale.", null, false),
        new MigrationColumn("RetailPrice", false,    "Fixed retail price of one of this unit. Blank: worked out from the piece price.", null, false),
        new MigrationColumn("WholesalePrice", false, "Wholesale price of one of this unit. Blank: the retail price.", null, false),
        new MigrationColumn("SpecialPrice", false,   "Special price of one of this unit. Blank: the retail price.", null, false),
        new MigrationColumn("DefaultForSales", false,    "Yes for the unit a sale starts in. One per product.", null, false),
        new MigrationColumn("DefaultForPurchases", false, "Yes for the unit a purchase starts in. One per product.", null, false),
    ];

    public override IReadOnlyList<object?[]> SampleRows { get; } =
    [
        ["P-0001", "Pack", 6,       "8901234500012", null, null, null, false, false],
        ["P-0001", "Ctn",  24,      "8901234500029", 230,  215,  null, false, true],
    ];

    /// <summary>
    /// The base unit is filtered out because import adds it back itself. Each pack is written by
    /// abbreviation, which the import's unit lookup tries first, so exported rows read back in.
    /// </summary>
    public override async Task<IReadOnlyList<object?[]>> ExportAsync(
        DateTime? from, DateTime? to, CancellationToken ct)
    {
        var service = new ProductUnitService(Db, null);
        var rows = new List<object?[]>();

        var ids = await Db.ProductUnits.AsNoTracking()
            .Select(u => u.ProductId).Distinct().ToListAsync(ct);

        foreach (var id in ids)
        {
            // Products for which GetPackInfoAsync returns null produce no rows.
            var info = await service.GetPackInfoAsync(id, ct);
            if (info is null) continue;

            var code = await Db.Products.AsNoTracking().Where(p => p.Id == id)
                .Select(p => p.Code).FirstAsync(ct);

            foreach (var p in info.Packs.Where(p => p.UnitId != info.BaseUnitId))
                rows.Add([code, p.Abbreviation, p.Factor, p.Barcode,
                          p.RetailPrice, p.WholesalePrice, p.SpecialPrice,
                          p.IsDefaultSalesUnit, p.IsDefaultPurchaseUnit]);
        }
        return rows;
    }

    public override async Task<List<MigrationPlanItem>> AnalyzeAsync(
        MigrationTable table, MigrationOptionsDto options, CancellationToken ct)
    {
        var products = new MasterIndex<Product>();
        foreach (var p in await Db.Products.AsNoTracking()
                     .Where(x => !x.IsService && x.VariantOfProductId == null)
                     .ToListAsync(ct))
            products.Add(p.Code, p.Name, p);

        var units = await Db.Units.AsNoTracking().Where(u => u.IsActive).ToListAsync(ct);

        var withPacks = (await Db.ProductUnits.AsNoTracking()
            .Select(u => u.ProductId).Distinct().ToListAsync(ct)).ToHashSet();

        var parsed = new List<(Product? Product, string Code, PackRow Row)>();

        foreach (var row in table.Rows)
        {
            var p = new RowProblems();

            var code = row.Text("ProductCode");
            var product = products.ByCode(code);
            if (code.Length == 0) p.Error("ProductCode is required.");
            else if (product is null) p.Error($"Product \"{code}\" was not found (or it is a variant).");

            var unitText = row.Text("Unit");
            // Abbreviation matches win over name matches, both case-insensitive; if one unit is
            // named "Ctn" and another is abbreviated "Ctn", the second is chosen.
            var unit = units.FirstOrDefault(u => string.Equals(u.Abbreviation, unitText, StringComparison.OrdinalIgnoreCase))
                       ?? units.FirstOrDefault(u => string.Equals(u.Name, unitText, StringComparison.OrdinalIgnoreCase));
            if (unit is null) p.Error($"Unit \"{unitText}\" does not exist - add it under Units first.");

            var factor = row.Dec("PiecesInside", p, false);
            // The pattern binds before &&, so this reads (null or at most 1) and no earlier error.
            // A row whose product, unit or number already failed gets no second message. A factor
            // of exactly 1 is rejected because that would equal the piece unit.
            if (factor is null or <= 1m && p.Errors.Count == 0)
                p.Error("PiecesInside must be more than 1.");

            var barcode = row.Opt("Barcode");
            CheckLength<ProductUnit>(nameof(ProductUnit.Barcode), "Barcode", barcode, p);

            // The unit and factor may be null here; such rows always carry an error, so the DTO
            // step that reads UnitEntity and Factor never sees them.
            parsed.Add((product, code, new PackRow(
                row.Number, unitText, unit!, factor ?? 0m, barcode,
                row.Dec("RetailPrice", p, false),
                row.Dec("WholesalePrice", p, false),
                row.Dec("SpecialPrice", p, false),
                row.Bool("DefaultForSales", p) ?? false,
                row.Bool("DefaultForPurchases", p) ?? false,
                p)));
        }

        var items = new List<MigrationPlanItem>();

        // Codes are grouped case-insensitively, so "p-0001" and "P-0001" rows form one product's
        // pack list.
        foreach (var group in parsed.GroupBy(x => x.Code, StringComparer.OrdinalIgnoreCase))
        {
            var product = group.First().Product;
            // One service per group, captured by that group's save action.
            var service = new ProductUnitService(Db, null);
            var rows = group.Select(g => g.Row).ToList();

            var rowProblems = new RowProblems();

            // A single bad row sends every row of the product down the no-op path at the end, so a
            // product's packs are never partly replaced.
            if (product is not null && rows.All(r => r.P.Errors.Count == 0))
            {
                // With updates off, a product that already has packs is left untouched and every
                // one of its rows is reported as skipped.
                if (!options.UpdateExisting && withPacks.Contains(product.Id))
                {
                    foreach (var r in rows)
                        items.Add(Skip(r.Row, group.Key, group.Key,
                            "This product already has packs - skipped (turn on 'update existing' to replace them)."));
                    continue;
                }

                // The piece unit is prepended with factor 1 so the saved list always contains it
                // alongside the sheet's packs.
                var dtos = new List<ProductPackDto>
                {
                    new(product.BaseUnitId, "", "", 0, 1m, null, false, false, false, null, null, null),
                };
                dtos.AddRange(rows.Select(r => new ProductPackDto(
                    r.UnitEntity.Id, r.UnitEntity.Name, r.UnitEntity.Abbreviation,
                    0, r.Factor, r.Barcode, r.DefSales, r.DefPurch, false,
                    r.Retail, r.Wholesale, r.Special)));

                // A validation failure is a product-wide error; it is copied onto every row of the
                // group below.
                try { PackValidation.Validate(product.BaseUnitId, dtos); }
                catch (InvalidOperationException ex) { rowProblems.Error(ex.Message); }

                if (rowProblems.Errors.Count == 0)
                {
                    var first = rows[0];
                    var productId = product.Id;

                    // All rows get a plan item, but only the first carries the save that writes
                    // the whole list, so the packs are saved once per product. PackRow is a record
                    // and == compares values, but row numbers differ, so only the first row
                    // matches.
                    foreach (var r in rows)
                        items.Add(Item(r.Row, group.Key, $"{group.Key} {r.Unit}", r.P,
                            withPacks.Contains(productId),
                            r == first
                                ? async c => await service.SavePacksAsync(productId, dtos, c)
                                : static _ => Task.CompletedTask));
                    continue;
                }
            }

            // Rows reach here when the product is missing, any row failed, or validation failed;
            // they get no-op actions and the group errors are added to each.
            foreach (var r in rows)
            {
                var p = r.P;
                foreach (var e in rowProblems.Errors) p.Error(e);
                items.Add(Item(r.Row, group.Key, $"{group.Key} {r.Unit}", p, false, _ => Task.CompletedTask));
            }
        }
        // Sorting by row restores sheet order after grouping by product.
        return [.. items.OrderBy(i => i.Row)];

    }

    /// <summary>
    /// One parsed sheet row. UnitEntity is null and Factor is 0 only on rows whose P holds errors.
    /// </summary>
    private sealed record PackRow(
        int Row,
        string Unit,
        Unit UnitEntity,
        decimal Factor,
        string? Barcode,
        decimal? Retail,
        decimal? Wholesale,
        decimal? Special,
        bool DefSales,
        bool DefPurch,
        RowProblems P);
}
