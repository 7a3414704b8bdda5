/*
 * Imports catering dishes and their recipe lines from spreadsheet rows, and exports them back in
 * the same column order so an exported file can be read in again. Both modules first load the
 * current dishes into a MasterIndex keyed by code and name. They then check each row, collecting
 * errors in RowProblems, and return plan items whose delegates call SaveDishAsync when they run.
 * The recipe module only looks up dishes that already exist, so a dish must be imported on the
 * dishes sheet before its ingredients.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Services.DataMigration;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>
/// The catering kitchen's dishes and recipes. A dish is matched on its
/// code, then on its name. Its recipe (the ingredients and how much of each for its
/// recipe guests) is on its own sheet below, because one row of it is one ingredient.
/// </summary>
internal abstract class CateringMigrationBase : MigrationModule
{
    protected CateringMigrationBase(MigrationServices s) : base(s) { }
    public override string BusinessType => "Catering";
    /// <summary>
    /// A new CateringService is built on every read of this property, each one using the same Db
    /// and S.Customers.
    /// </summary>
    protected CateringService Catering => new(Db, S.Customers);
}

internal sealed class CateringDishMigration : CateringMigrationBase
{
    public CateringDishMigration(MigrationServices s) : base(s) { }
    public override string Key => "cateringdishes";
    public override int Order => 20;
    public override string Title => "Catering dishes";
    public override string Description =>
        "Dishes the kitchen makes. Matched by Code, then by Name. Their ingredients go on the Catering recipes sheet.";

    public override IReadOnlyList<MigrationColumn> Columns { get; } =
    [
        new("Code", false, "Your own code. Blank: the next number is given automatically."),
        new("Name", true, "Dish name.", ["Dish"]),
        new("NameLocal", false, "The name in Urdu / Arabic for printouts."),
        new("Category", false, "Rice, Curry, BBQ, Bread, Sweet, Salad, Starter, Drink, LiveStation, Main or Other. Blank: Main."),
        new("RecipeForGuests", false, "How many guests the recipe is for. Blank: 100."),
        new("ExtraPricePerHead", false, "Price per guest when added to an event as an extra dish."),
        new("IsLiveStation", false, "Yes or No."),
        new("IsActive", false, "Yes or No. Blank: Yes.", ["Active"]),
    ];

    public override IReadOnlyList<object?[]> SampleRows { get; } =
    [
        ["DSH-0001", "Chicken Biryani", "چکن بریانی", "Rice", 100, 250, false, true],
        [null, "BBQ counter", null, "LiveStation", 100, 400, true, true],
    ];

    /// <summary>
    /// Each row's values follow the order of Columns above.
    /// </summary>
    public override async Task<IReadOnlyList<object?[]>> ExportAsync(DateTime? from, DateTime? to, CancellationToken ct) =>
        (await Catering.GetDishesAsync(true, ct))
            .Select(d => new object?[] { d.Code, d.Name, d.NameLocal, d.Category, d.RecipeForGuests, d.ExtraPricePerHead, d.IsLiveStation, d.IsActive }).ToList();

    public override async Task<List<MigrationPlanItem>> AnalyzeAsync(MigrationTable table, MigrationOptionsDto options, CancellationToken ct = default)
    {
        // Existing dishes are indexed by code and by name so each row can be matched to one of
        // them.
        var dishes = new MasterIndex<CateringDishDto>();
        foreach (var d in await Catering.GetDishesAsync(true, ct)) { dishes.Add(d.Code, d.Name, d); }
        // Case-insensitive, so "Biryani" on one row and "biryani" on a later row make the later
        // row fail as a duplicate.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var plan = new List<MigrationPlanItem>();
        foreach (var row in table.Rows)
        {
            var p = new RowProblems();
            var name = MasterIndex<CateringDishDto>.Clean(row.Text("Name"));
            var code = row.Opt("Code");
            if (name.Length == 0) p.Error("Name is required.");
            CheckLength<CateringDish>("Name", "Name", name, p);
            CheckLength<CateringDish>("Code", "Code", code, p);
            var guests = row.Dec("RecipeForGuests", p);
            var price = row.Dec("ExtraPricePerHead", p);
            var live = row.Bool("IsLiveStation", p);
            var active = row.Bool("IsActive", p);
            // A blank value stays null and passes. A value of 0 or 0.5 fails, while 1.5 passes and
            // the (int?) cast below turns it into 1.
            if (guests is < 1) p.Error("RecipeForGuests must be at least 1.");
            if (name.Length > 0 && !seen.Add(name)) p.Error($"\"{name}\" is on more than one row of this file.");
            // The code is tried first. If it finds nothing, the first dish with that name is used.
            var match = dishes.ByCode(code) ?? (dishes.ByName(name).Count > 0 ? dishes.ByName(name)[0] : null);
            // A row is skipped only when it has no errors, so a bad row that matches an existing
            // dish still shows its problems in the plan.
            if (match is not null && !options.UpdateExisting && p.Errors.Count == 0)
            {
                plan.Add(Skip(row.Number, code ?? name, name, $"Already here as \"{match.Name}\" - skipped."));
                continue;
            }
            // Each blank cell falls back to the matched dish's value, then to a default. A new
            // dish with a blank Category becomes "Main", with 100 guests and a price of 0. The
            // matched dish's ingredients and notes are passed through, so updating a dish keeps
            // its recipe.
            plan.Add(Item(row.Number, code ?? name, name, p, match is not null,
                async c => await Catering.SaveDishAsync(new UpsertCateringDishDto(
                    match?.Id ?? 0,
                    code ?? match?.Code,
                    name,
                    row.Opt("NameLocal") ?? match?.NameLocal,
                    row.Opt("Category") ?? match?.Category ?? "Main",
                    (int?)guests ?? match?.RecipeForGuests ?? 100,
                    price ?? match?.ExtraPricePerHead ?? 0,
                    live ?? match?.IsLiveStation ?? false,
                    match?.Notes,
                    active ?? match?.IsActive ?? true,
                    (match?.Ingredients ?? []).Select(i => new CateringIngredientInputDto(i.ProductId, i.Quantity, i.Notes)).ToList()), c)));
        }
        return plan;
    }
}

internal sealed class CateringRecipeMigration : CateringMigrationBase
{
    public CateringRecipeMigration(MigrationServices s) : base(s) { }
    public override string Key => "cateringrecipes";
    public override int Order => 21;
    public override string Title => "Catering recipes";
    public override string Description =>
        "One ingredient of one dish per row: the dish (code or name), the product (code or name) and its quantity for the dish's recipe guests. A dish's ingredients in the file replace the ones it had.";

    public override IReadOnlyList<MigrationColumn> Columns { get; } =
    [
        new("DishCode", false, "The dish's code (or give the name)."),
        new("DishName", false, "The dish's name, when there is no code."),
        new("ProductCode", false, "The ingredient's product code (or give the name)."),
        new("ProductName", false, "The ingredient's product name, when there is no code."),
        new("Quantity", true, "Quantity in the product's base unit for the dish's recipe guests."),
    ];

    public override IReadOnlyList<object?[]> SampleRows { get; } =
    [
        ["DSH-0001", null, "RICE", null, 12],
        ["DSH-0001", null, null, "Chicken", 15],
    ];

    /// <summary>
    /// Recipe rows replace a dish's whole ingredient list rather than matching single lines, so
    /// there is no separate update mode.
    /// </summary>
    public override bool SupportsUpdate => false;

    public override async Task<IReadOnlyList<object?[]>> ExportAsync(DateTime? from, DateTime? to, CancellationToken ct) =>
        (await Catering.GetDishesAsync(true, ct))
            .SelectMany(d => d.Ingredients.Select(i => new object?[] { d.Code, d.Name, i.ProductCode, i.ProductName, i.Quantity }))
            .ToList();

    public override async Task<List<MigrationPlanItem>> AnalyzeAsync(MigrationTable table, MigrationOptionsDto options, CancellationToken ct = default)
    {
        var dishes = new MasterIndex<CateringDishDto>();
        foreach (var d in await Catering.GetDishesAsync(true, ct)) { dishes.Add(d.Code, d.Name, d); }
        var products = new MasterIndex<Product>();
        // Products marked IsService are left out, so they can't be found as ingredients.
        foreach (var p in await Db.Products.AsNoTracking().Where(x => !x.IsService).ToListAsync(ct)) products.Add(p.Code, p.Name, p);

        var resolved = new List<(int Row, CateringDishDto? Dish, Product? Prod, decimal Qty, RowProblems Problems, string Label)>();
        foreach (var row in table.Rows)
        {
            var p = new RowProblems();
            var dish = dishes.Find("Dish", row.Opt("DishCode"), row.Opt("DishName"), p);
            var prod = products.Find("Product", row.Opt("ProductCode"), row.Opt("ProductName"), p);
            // This is added only when Find left no error of its own, so each row reports a single
            // reason.
            if (dish is null && p.Errors.Count == 0) p.Error("The dish was not found - import the Catering dishes sheet first.");
            if (prod is null && p.Errors.Count == 0) p.Error("The product was not found - import it on the Products sheet first.");
            // A blank quantity becomes 0 and then fails the check below.
            var qty = row.Dec("Quantity", p) ?? 0;
            if (qty <= 0) p.Error("Quantity must be greater than zero.");
            resolved.Add((row.Number, dish, prod, qty, p, (row.Opt("DishCode") ?? row.Opt("DishName") ?? "") + " / " + (row.Opt("ProductCode") ?? row.Opt("ProductName") ?? "")));
        }

        // Rows with errors are left out of each dish's group, so a bad line is neither saved nor
        // counted as a duplicate.
        var failed = resolved.Where(x => x.Problems.Errors.Count > 0).Select(x => x.Row).ToHashSet();
        var plan = new List<MigrationPlanItem>();
        foreach (var r in resolved)
        {
            if (r.Dish is null || r.Prod is null || r.Problems.Errors.Count > 0)
            {
                // A row that failed gets an item with only its problems and a delegate that does
                // nothing.
                plan.Add(Item(r.Row, r.Label, r.Label, r.Problems, false, _ => Task.CompletedTask));
                continue;
            }
            // All good rows for this dish, in file order, including the current row.
            var same = resolved.Where(x => x.Dish?.Id == r.Dish.Id && x.Prod is not null && !failed.Contains(x.Row)).ToList();
            // Every row of the dish gets this error, not just the second copy of the product.
            if (same.GroupBy(x => x.Prod!.Id).Any(g => g.Count() > 1))
                r.Problems.Error($"\"{r.Prod!.Name}\" is listed twice for \"{r.Dish.Name}\".");
            // Only the dish's first row in the file does the save. For example, three good rows
            // for DSH-0001 give three items, but only the first item's delegate writes all three
            // ingredients.
            var first = same.First().Row == r.Row;
            var dish = r.Dish;
            plan.Add(Item(r.Row, r.Label, $"{dish.Name}: {r.Prod!.Name} {r.Qty:0.###}", r.Problems, true,
                async c =>
                {
                    // Later rows of the same dish return here, because the first row's save
                    // already included their ingredients.
                    if (!first) return;
                    // The dish's own fields are sent unchanged from the loaded copy. The
                    // ingredient list is replaced by this file's rows for the dish, with their
                    // notes set to null.
                    await Catering.SaveDishAsync(new UpsertCateringDishDto(
                        dish.Id, dish.Code, dish.Name, dish.NameLocal, dish.Category, dish.RecipeForGuests,
                        dish.ExtraPricePerHead, dish.IsLiveStation, dish.Notes, dish.IsActive,
                        same.Select(x => new CateringIngredientInputDto(x.Prod!.Id, x.Qty, null)).ToList()), c);
                }));
        }
        return plan;
    }
}
