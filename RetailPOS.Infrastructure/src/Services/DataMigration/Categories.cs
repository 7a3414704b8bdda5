using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.DataMigration;

// =============================================================================
//  Categories and brands.
//
//  Both stand alone: a product may be sold with no brand at all, and a
//  category with no parent sits at the top. Only live rows are matched; a
//  deleted one never is, and a row that reuses its code is refused rather
//  than quietly filing the product under something the user had put in the
//  bin.
// =============================================================================

/// <summary>
/// Product categories, with the tree written the only way a human would
/// write a tree: one name and the name of the parent.
/// </summary>
/// <remarks>
/// The first tree anywhere in the file, and it is treated as one because a
/// parent may appear on a row below the one that names it. So the file is
/// read twice - once to see the tree, once to write it - and the work is
/// done against a map built up as it goes, which is what makes a parent
/// work on a row not yet reached.
/// </remarks>
internal sealed class CategoryMigration : MigrationModule
{
    public CategoryMigration(MigrationServices services) : base(services) { }

    /// <summary>
    /// The key names the module in the migration run.
    /// </summary>
    public override string Key => "categories";
    /// <summary>
    /// Categories run before brands and before anything whose rows name a category.
    /// </summary>
    public override int Order => 1;
    public override string Title => "Categories";

    public override string Description =>
        "Product categories. Matched by Code, then by Name. Fill this in "
      + "first: products refer to these by name.";

    public override IReadOnlyList<MigrationColumn> Columns { get; } =
    [
        new("Code", false,
            "Your own code. Blank: the next number is given automatically.",
            ["CategoryCode", "Cat Code"]),

        new("Name", true, "Category name.", ["Category", "CategoryName", "Category Name"]),

        new("ParentCategory", false,
            "Name or code of the category this one sits under. May be a row "
          + "further down the same sheet.",
            ["Parent", "Parent Category"]),

        new("Description", false, "Free text."),
        new MigrationColumn("DisplayOrder", false,
            "A whole number; lower shows first."),
        new("IsActive", false, "Yes or No. Blank: Yes.", ["Active"]),
    ];

    public override IReadOnlyList<object[]> SampleRows { get; } =
    [
        new object[] { "GROC", "Groceries",    null, null, 1, true },
        new object[] { "OIL",  "Cooking Oil",  "Groceries", "Oil and ghee", 2, true },
    ];

    // -- Export --------------------------------------------------------------

    public override async Task<IReadOnlyList<object[]>> ExportAsync(DateTime? from, DateTime? to,
        CancellationToken ct)
    {
        // The service already returns every live category with the name of
        // its parent, which is exactly the form the file takes - so export
        // and the sample cannot disagree about the shape of this table.
        var all = await S.Categories.GetAllAsync(ct);

        // Values follow the order of Columns, so an exported file reads back in unchanged.
        return all.Select(c => new object[] { c.Code, c.Name, c.ParentCategoryName,
                c.Description, c.DisplayOrder, c.IsActive })
            .ToList();
    }

    // -- Check ---------------------------------------------------------------

    public override async Task<List<MigrationPlanItem>> AnalyzeAsync(MigrationTable table,
        MigrationOptionsDto options, CancellationToken ct)
    {
        var live = (await S.Categories.GetAllAsync(ct)).ToList();

        var index = new MasterIndex<CategoryDto>();
        foreach (var c in live) index.Add(c.Code, c.Name, c);

        // Query filters are ignored, so this set holds the codes of live rows as well. It is only
        // consulted when no live category matched.
        var deletedCodes = (await Db.Categories.IgnoreQueryFilters().AsNoTracking()
            .Select(c => c.Code).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // What every row in THIS file will be called, by code first and then
        // by name. A parent may be named either way, and it may be a category
        // that the same sheet is about to create. So the reference is
        // resolved to the name the category is left under, and only then
        // checked: there is deliberately no map from code to id, because id
        // assignment is the very thing done at write time.
        var rowNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var parentOf = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in table.Rows)
        {
            var name = MasterIndex<CategoryDto>.Clean(row.Text("Name"));
            // Rows without a name cannot be a parent and are left out of both maps.
            if (name.Length == 0) continue;

            // TryAdd keeps the first row when a name or code repeats; the repeat is refused below
            // in any case.
            rowNames.TryAdd(name, name);
            var code = row.Opt("Code");
            // The code maps to the row's name, so a parent can be given by a code that only this
            // sheet introduces.
            if (code is not null) rowNames.TryAdd(code, name);

            // Only the first row with a name sets its parent for the depth walk.
            parentOf.TryAdd(name, row.Opt("ParentCategory"));
        }

        var created = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var namesSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var codesSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var plan = new List<MigrationPlanItem>();

        foreach (var row in table.Rows)
        {
            var p = new RowProblems();

            var name = MasterIndex<CategoryDto>.Clean(row.Text("Name"));
            var code = row.Opt("Code");
            if (name.Length == 0) p.Error("Name is required.");

            CheckLength<Category>("Code", nameof(Category.Code), code, p);
            CheckLength<Category>("Name", nameof(Category.Name), name, p);

            // The value is read as a decimal and cast to int at write time, so a fraction is cut
            // off, not rounded.
            var order = row.Dec("DisplayOrder", p, false);
            var active = row.Bool("IsActive", p);

            // Two rows claiming the same name describe one category twice,
            // and whichever runs second would silently rewrite the first -
            // including its parent. Codes are unique too.
            if (name.Length > 0 && !namesSeen.Add(name))
                p.Error($"\"{name}\" is on more than one row of this file.");
            if (code is not null && !codesSeen.Add(code))
                p.Error($"Code \"{code}\" is on more than one row of this file.");

            // Code wins over name. With several live categories of one name, the first is taken.
            var match = index.ByCode(code) ?? (index.ByName(name).Count > 0
                ? index.ByName(name)[0] : null);

            // A matched row is only skipped when it has no errors, so a faulty row still shows its
            // errors instead of a quiet skip.
            if (match is not null && !options.UpdateExisting && p.Errors.Count == 0)
            {
                plan.Add(Skip(row.Number, code ?? name, name, $"Already here as \"{match.Name}\" - skipped."));
                continue;
            }

            // Code is unique on the table, and a deleted row keeps its own.
            // Uploading CAT-004 over a deleted CAT-004 would therefore collide
            // with that dead row, which the live index never sees.
            if (match is null && code is not null && deletedCodes.Contains(code))
                p.Error($"Code \"{code}\" was used by a deleted category.");

            // The parent is given as a name (the natural human form) OR as
            // that category's own code, so resolve it to the category first
            // and only then look its name up in the map.
            var refText = row.Opt("ParentCategory");
            int? parentId = null;
            string? parentName = null;

            if (refText is not null)
            {
                var soFar = new RowProblems();
                // Problems from this lookup are collected apart and thrown away, so a parent that
                // exists only further down the sheet is not refused here; the sheet names are
                // tried next.
                var parent = index.Find("Parent category", refText, refText, soFar, true);

                if (parent is not null) parentId = parent.Id;
                else if (rowNames.TryGetValue(MasterIndex<CategoryDto>.Clean(refText), out var named))
                    parentName = named;
                else
                    p.Error($"Parent category \"{refText}\" was not found here or on this sheet.");

                // The name the parent will carry is compared, so naming oneself by one's own code
                // is caught too.
                var parentsName = parentName ?? parent?.Name;
                if (string.Equals(parentsName, name, StringComparison.OrdinalIgnoreCase))
                    p.Error("A category cannot be its own parent.");
            }

            // The depth goes with the plan item, so a row can be placed relative to the rows that
            // create its parent.
            var depth = Depth(name, parentOf, rowNames, p);

            // These locals belong to this iteration, and the write delegate runs long after the
            // loop ends.
            var capturedCode = code;
            var capturedName = name;

            plan.Add(Item(row.Number, code ?? name, name, p, match is not null,
                async c =>
                {
                    // The parent is resolved at write time. An existing parent uses its id. One
                    // made earlier in this run comes from created. Otherwise it is looked up by
                    // name in the database. A parent named only on the sheet therefore has to be
                    // written before this row.
                    int? parent = parentId
                        ?? (parentName is not null && created.TryGetValue(parentName, out var made)
                                ? made
                                : parentName is not null
                                    ? await Db.Categories.AsNoTracking()
                                        .Where(x => x.Name == parentName)
                                        .Select(x => (int?)x.Id)
                                        .FirstOrDefaultAsync(c)
                                    : null);

                    if (match is not null)
                    {
                        // A blank cell keeps the stored value. The tax rate and icon are never set
                        // from the sheet and are carried over.
                        await S.Categories.UpdateAsync(match.Id, new UpsertCategoryDto(
                            capturedCode ?? match.Code,
                            capturedName, parent ?? match.ParentCategoryId,
                            match.DefaultTaxRateId,
                            match.IconPath,
                            row.Opt("Description") ?? match.Description,
                            order is { } o ? (int)o : match.DisplayOrder,
                            active ?? match.IsActive), c);
                        return;
                    }

                    // A blank code is passed as an empty string.
                    var id = await S.Categories.CreateAsync(new UpsertCategoryDto(
                        capturedCode ?? string.Empty, capturedName, parent,
                        null,
                        null,
                        row.Opt("Description"), order is { } o2 ? (int)o2 : 0,
                        active ?? true), c);

                    // The code from the file is kept on the new row, and a blank one is left as
                    // given.
                    await KeepCodeAsync<Category>(id, capturedCode, c);
                    // This is recorded after the create, so later rows naming this category as
                    // parent can find its id without a query.
                    created[capturedName] = id;
                }, depth));
        }

        return plan;
    }

    /// <summary>
    /// How far below the top a category would end up, following parents both
    /// where they already exist and where they are about to.
    /// </summary>
    /// <remarks>
    /// Nothing is turned away for being deep. What earns the row an error
    /// instead is going around in a circle, which no amount of depth is ever
    /// going to turn into a sensible tree.
    /// </remarks>
    private static int Depth(string name, Dictionary<string, string?> parentOf,
        Dictionary<string, string> rowNames, RowProblems p)
    {
        var hops = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { name };

        var current = name;
        // The walk follows only parents that are rows of this sheet. A parent that already exists
        // ends it, so a row under an existing category counts as 0 deep. With A under B, B under C
        // and C with no parent, A is 2 deep.
        while (parentOf.TryGetValue(current, out var parent) && parent is not null
            && rowNames.TryGetValue(MasterIndex<CategoryDto>.Clean(parent), out var next))
        {
            if (!seen.Add(next))
            {
                // A loop that does not pass through this row is left to the rows inside it to
                // report. Here the walk just stops. With D under A and A, B each other's parents,
                // D gets no error and a depth of 2.
                if (!string.Equals(next, name, StringComparison.OrdinalIgnoreCase)) break;

                p.Error("These categories are each other's parents.");
                // A chain such as A under B under A makes every row in the loop report it, each
                // from its own start; the count returned is how far it got before coming back
                // round.
                return hops;
            }

            hops++;
            current = next;
        }

        return hops;
    }

    // -- Finish --------------------------------------------------------------

    public override async Task FinishAsync(MigrationOptionsDto options, CancellationToken ct)
    {
        // The counter is moved on past every code now in use.
        var used = await Db.Categories.AsNoTracking().Select(c => c.Code).ToListAsync(ct);

        // The counter moves past every code in use, so the next automatic code cannot collide with
        // one uploaded here.
        await BumpNumberingAsync("Category", used, ct);
    }
}

internal sealed class BrandMigration : MigrationModule
{
    public BrandMigration(MigrationServices services) : base(services) { }

    public override string Key => "brands";
    public override int Order => 2;
    public override string Title => "Brands";
    public override string Description => "Product brands. Matched by Code, then by Name.";

    public override IReadOnlyList<MigrationColumn> Columns { get; } =
    [
        new("Code", false, "Your own code. Blank: the next number is given automatically.",
            ["BrandCode", "Brand Code"]),
        new("Name", true, "Brand name.", ["Brand", "BrandName", "Brand Name"]),
        new("Country", false, "Free text."),
        new("Website", false, "Free text."),
        new("Description", false, "Free text."),
        new MigrationColumn("DisplayOrder", false, "A whole number; lower shows first."),
        new("IsActive", false, "Yes or No. Blank: Yes.", ["Active"]),
    ];

    public override IReadOnlyList<object[]> SampleRows { get; } =
    [
        new object[] { "DAL",  "Dalda", "Pakistan", null, null, 1, true },
        new object[] { null,   "Lays",  null,       null, null, 2, true },
    ];

    public override async Task<IReadOnlyList<object[]>> ExportAsync(DateTime? from, DateTime? to,
        CancellationToken ct)
    {
        var all = await S.Brands.GetAllAsync(ct);

        return all.Select(b => new object[] { b.Code, b.Name, b.Country, b.Website,
                b.Description, b.DisplayOrder, b.IsActive })
            .ToList();
    }

    public override async Task<List<MigrationPlanItem>> AnalyzeAsync(MigrationTable table,
        MigrationOptionsDto options, CancellationToken ct)
    {
        var live = await S.Brands.GetAllAsync(ct);

        var index = new MasterIndex<BrandDto>();
        foreach (var b in live) index.Add(b.Code, b.Name, b);

        // This set holds every code, live or deleted, and is only used when no live brand matched.
        var deletedCodes = (await Db.Brands.IgnoreQueryFilters().AsNoTracking()
            .Select(c => c.Code).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var namesSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var codesSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var plan = new List<MigrationPlanItem>();

        foreach (var row in table.Rows)
        {
            var p = new RowProblems();

            var name = MasterIndex<BrandDto>.Clean(row.Text("Name"));
            var code = row.Opt("Code");
            if (name.Length == 0) p.Error("Name is required.");

            CheckLength<Brand>("Code", nameof(Brand.Code), code, p);
            CheckLength<Brand>("Name", nameof(Brand.Name), name, p);

            var order = row.Dec("DisplayOrder", p, false);
            var active = row.Bool("IsActive", p);

            // Names and codes must each be unique within the file, or the second row would
            // overwrite the first.
            if (name.Length > 0 && !namesSeen.Add(name))
                p.Error($"\"{name}\" is on more than one row of this file.");
            if (code is not null && !codesSeen.Add(code))
                p.Error($"Code \"{code}\" is on more than one row of this file.");

            // Code first, then the first live brand with that name.
            var match = index.ByCode(code) ?? (index.ByName(name).Count > 0
                ? index.ByName(name)[0] : null);

            // A row with errors is never turned into a skip, so its problems stay visible.
            if (match is not null && !options.UpdateExisting && p.Errors.Count == 0)
            {
                plan.Add(Skip(row.Number, code ?? name, name, $"Already here as \"{match.Name}\" - skipped."));
                continue;
            }

            // See the equivalent note on CategoryMigration: the live index
            // cannot see a deleted row's code, and the insert that reuses it
            // would collide with that row.
            if (match is null && code is not null && deletedCodes.Contains(code))
                p.Error($"Code \"{code}\" was used by a deleted brand.");

            plan.Add(Item(row.Number, code ?? name, name, p, match is not null,
                async c =>
                {
                    if (match is not null)
                    {
                        // A blank cell keeps the stored value. The tax rate and logo always come
                        // from the existing brand.
                        await S.Brands.UpdateAsync(match.Id, new UpsertBrandDto(
                            code ?? match.Code, name,
                            row.Opt("Country") ?? match.Country,
                            row.Opt("Website") ?? match.Website,
                            row.Opt("Description") ?? match.Description,
                            match.DefaultTaxRateId,
                            match.LogoPath,
                            order is { } o ? (int)o : match.DisplayOrder,
                            active ?? match.IsActive), c);
                        return;
                    }

                    // A blank code is passed as an empty string and, unlike categories, no
                    // explicit code is kept afterwards.
                    await S.Brands.CreateAsync(new UpsertBrandDto(
                        code ?? string.Empty, name,
                        row.Opt("Country"), row.Opt("Website"), row.Opt("Description"),
                        null,
                        null,
                        order is { } o2 ? (int)o2 : 0,
                        active ?? true), c);
                }, 0));
        }

        return plan;
    }
}
