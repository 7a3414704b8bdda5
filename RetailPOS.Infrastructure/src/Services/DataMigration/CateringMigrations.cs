/*
 * Import and export for three kinds of catering master data: menu packages, hire items (crockery,
 * furniture and the like) and staff. Export reads the current records and turns each into a row
 * whose values follow the order of Columns. AnalyzeAsync first indexes the saved records by code
 * and name. It then checks each sheet row and matches it to a record by code, falling back to the
 * first record with the same name. Each row yields one plan item: a skip, or an item holding a
 * deferred upsert in which blank cells keep the matched record's values.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>Catering menu packages with their dish lists (codes or names separated by commas).</summary>
internal sealed class CateringPackageMigration : CateringMigrationBase
{
    public override string Key => "cateringpackages";
    public override int Order => 22;
    public override string Title => "Catering menu packages";
    public override string Description => "Ready-made menus. Dishes: dish codes or names separated by commas. " +
        "Matched by Code, then by Name.";

    /// <summary>
    /// Column order here is the order of values in every SampleRows entry and every exported row,
    /// so adding or moving a column means changing all three together.
    /// </summary>
    public override IReadOnlyList<MigrationColumn> Columns { get; } =
    [
        new("Code", false, "Your own code. Blank: the next number is given automatically."),
        new("Name", true, "Package name.", ["Package"]),
        new("NameLocal", false, "The name in Urdu / Arabic for printouts."),
        new("PricingUnit", false, "PerHead, PerThaal, PerDeg or Fixed. Blank: PerHead."),
        new("PersonsPerUnit", false, "Guests one thaal / deg serves."),
        new("Price", true, "Price per head / thaal / deg, or the fixed price."),
        new("MinGuests", false, "The smallest guest count it is quoted for."),
        new("Dishes", false, "Dish codes or names, separated by commas."),
        new("IsActive", false, "Yes or No. Blank: Yes.", ["Active"]),
    ];

    /// <summary>
    /// Read by position against Columns: priced PerThaal, one thaal serves 4 guests, 6000 per
    /// thaal, quoted from 100 guests, with three dish references.
    /// </summary>
    public override IReadOnlyList<object?[]> SampleRows { get; } =
    [
        ["PKG-001", "Barat Menu A", null, "PerThaal", 4, 6000, 100, "DSH-0001, Mutton Qorma, Naan", true],
    ];

    public CateringPackageMigration(MigrationServices s) : base(s)
    {
    }

    public override async Task<IReadOnlyList<object?[]>> ExportAsync(DateTime? from, DateTime? to,
        CancellationToken ct)
    {
        // The from and to dates are not used. Dishes are written by name, so a re-import resolves
        // each one only when exactly one dish carries that name.
        var packages = await Catering.GetPackagesAsync(true, ct);
        return packages.Select(p => (object?[])
        [
            p.Code, p.Name, p.NameLocal, p.PricingUnit, p.PersonsPerUnit, p.Price, p.MinGuests,
            string.Join(", ", p.Dishes.Select(d => d.DishName)), p.IsActive,
        ]).ToList();
    }

    public override async Task<List<MigrationPlanItem>> AnalyzeAsync(MigrationTable table,
        MigrationOptionsDto options, CancellationToken ct)
    {
        // Both indexes hold saved data only and are built once, before any row is read. A package
        // created by an earlier row of the same file is therefore not found by a later row.
        var index = new MasterIndex<CateringPackageDto>();
        foreach (var p in await Catering.GetPackagesAsync(true, ct))
            index.Add(p.Code, p.Name, p);

        var dishes = new MasterIndex<CateringDishDto>();
        foreach (var d in await Catering.GetDishesAsync(true, ct))
            dishes.Add(d.Code, d.Name, d);

        var items = new List<MigrationPlanItem>();
        foreach (var row in table.Rows)
        {
            var problems = new RowProblems();
            var name = MasterIndex<CateringPackageDto>.Clean(row.Text("Name"));
            // Opt gives null for a blank cell, which is what makes the ?? fallbacks below apply.
            var code = row.Opt("Code");
            if (name.Length == 0) problems.Error("Name is required.");

            // The check is case-sensitive, so "perhead" is an error. A blank cell keeps the matched
            // package's unit, or gives PerHead for a new one.
            var unit = row.Opt("PricingUnit")
                       ?? (index.ByCode(code) ?? (index.ByName(name).Count > 0 ? index.ByName(name)[0] : null))?.PricingUnit
                       ?? "PerHead";
            // For example, "perThaal" fails this check. A blank cell on a new package passes,
            // because it becomes "PerHead".
            if (unit is not ("PerHead" or "PerThaal" or "PerDeg" or "Fixed"))
                problems.Error("PricingUnit must be PerHead, PerThaal, PerDeg or Fixed.");
            // A null from Dec or Bool is treated as a blank cell by the fallbacks in the save
            // call.
            var persons = row.Dec("PersonsPerUnit", problems);
            var price = row.Dec("Price", problems);
            // Price is required even when a match exists, because the save call never falls back
            // to the matched price.
            if (price is null) problems.Error("Price is required.");
            var min = row.Dec("MinGuests", problems);
            var active = row.Bool("IsActive", problems);

            // "DSH-0001, Mutton Qorma, Naan" splits into three trimmed parts. Each part is tried
            // as a code, then as a name. A name shared by two dishes counts as not found, whereas
            // a package name match simply takes the first record. A dish given twice is kept once.
            var dishIds = new List<int>();
            foreach (var part in (row.Opt("Dishes") ?? "").Split(',', StringSplitOptions.TrimEntries |
                                                                      StringSplitOptions.RemoveEmptyEntries))
            {
                var dish = dishes.ByCode(part) ?? (dishes.ByName(part).Count == 1 ? dishes.ByName(part)[0] : null);
                if (dish is null) { problems.Error($"Dish \"{part}\" was not found."); continue; }
                if (!dishIds.Contains(dish.Id)) dishIds.Add(dish.Id);
            }

            // This is the same lookup as the one used for unit, so the unit fallback and the
            // record being updated are always the same package.
            var match = index.ByCode(code) ?? (index.ByName(name).Count > 0 ? index.ByName(name)[0] : null);
            // A row with errors is never skipped. Its problems then reach the plan even when the
            // package already exists and updates are off.
            if (match is not null && !options.UpdateExisting && problems.Errors.Count == 0)
            {
                items.Add(MigrationModule.Skip(row.Number, code ?? name, name,
                    $"Already here as \"{match.Name}\" - skipped."));
                continue;
            }

            // The lambda runs only when the plan is applied, using the values captured here. Id 0
            // marks a new package. The int casts drop fractions, so 2.7 persons becomes 2. An
            // empty dish list keeps the matched package's dishes, or gives none for a new package.
            // Description is always taken from the match and never from the sheet.
            items.Add(MigrationModule.Item(row.Number, code ?? name, name, problems, match is not null,
                async c => await Catering.SavePackageAsync(new UpsertCateringPackageDto(
                    match?.Id ?? 0,
                    code ?? match?.Code,
                    name,
                    row.Opt("NameLocal") ?? match?.NameLocal,
                    unit,
                    (int)(persons ?? match?.PersonsPerUnit ?? 1),
                    price ?? 0,
                    (int)(min ?? match?.MinGuests ?? 0),
                    match?.Description,
                    active ?? match?.IsActive ?? true,
                    dishIds.Count > 0 ? dishIds : match?.Dishes.Select(d => d.DishId).ToList() ?? []), c)));
        }
        // The plan holds exactly one item per sheet row, in sheet order, since every row adds
        // either a skip or an item.
        return items;
    }
}

/// <summary>Crockery, cutlery, tents... with what you own.</summary>
internal sealed class CateringHireItemMigration : CateringMigrationBase
{
    public override string Key => "cateringitems";
    public override int Order => 23;
    public override string Title => "Catering crockery and furniture";
    public override string Description => "Plates, glasses, chairs, tables, tents, degs... with how many you own. " +
        "Matched by Code, then by Name.";

    public override IReadOnlyList<MigrationColumn> Columns { get; } =
    [
        new("Code", false, "Your own code. Blank: the next number is given automatically."),
        new("Name", true, "Item name.", ["Item"]),
        new("NameLocal", false, "The name in Urdu / Arabic."),
        new("Category", false,
            "Crockery, Cutlery, Furniture, Tent, Decoration, Cooking, Lighting, Linen or Other."),
        new("OwnedQty", true, "How many you own."),
        new("ReplacementCost", false, "The price of one broken or missing piece."),
        new("IsActive", false, "Yes or No. Blank: Yes.", ["Active"]),
    ];

    public override IReadOnlyList<object?[]> SampleRows { get; } =
    [
        ["ITM-0001", "Dinner plate", null, "Crockery", 800, 250, true],
    ];

    public CateringHireItemMigration(MigrationServices s) : base(s)
    {
    }

    public override async Task<IReadOnlyList<object?[]>> ExportAsync(DateTime? from, DateTime? to,
        CancellationToken ct)
    {
        // As with packages, the date range is ignored and every record returned by the service is
        // exported.
        var items = await Catering.GetHireItemsAsync(true, ct);
        return items.Select(i => (object?[])
            [i.Code, i.Name, i.NameLocal, i.Category, i.OwnedQty, i.ReplacementCost, i.IsActive]).ToList();
    }

    public override async Task<List<MigrationPlanItem>> AnalyzeAsync(MigrationTable table,
        MigrationOptionsDto options, CancellationToken ct)
    {
        var index = new MasterIndex<CateringHireItemDto>();
        foreach (var i in await Catering.GetHireItemsAsync(true, ct))
            index.Add(i.Code, i.Name, i);

        var items = new List<MigrationPlanItem>();
        foreach (var row in table.Rows)
        {
            var problems = new RowProblems();
            var name = MasterIndex<CateringHireItemDto>.Clean(row.Text("Name"));
            var code = row.Opt("Code");
            if (name.Length == 0) problems.Error("Name is required.");
            // OwnedQty has no fallback to the match. A blank cell is an error, so the 0 in the
            // save call is only reached on a row that already has errors.
            var owned = row.Dec("OwnedQty", problems);
            if (owned is null) problems.Error("OwnedQty is required.");
            var cost = row.Dec("ReplacementCost", problems);
            var active = row.Bool("IsActive", problems);

            // Lookup is by code first. Among several items sharing a name, the first one indexed
            // is taken.
            var match = index.ByCode(code) ?? (index.ByName(name).Count > 0 ? index.ByName(name)[0] : null);
            if (match is not null && !options.UpdateExisting && problems.Errors.Count == 0)
            {
                items.Add(MigrationModule.Skip(row.Number, code ?? name, name,
                    $"Already here as \"{match.Name}\" - skipped."));
                continue;
            }

            // Category is not checked against the listed values. A blank cell keeps the matched
            // category, or gives "Other" for a new item.
            items.Add(MigrationModule.Item(row.Number, code ?? name, name, problems, match is not null,
                async c => await Catering.SaveHireItemAsync(new UpsertCateringHireItemDto(
                    match?.Id ?? 0,
                    code ?? match?.Code,
                    name,
                    row.Opt("NameLocal") ?? match?.NameLocal,
                    row.Opt("Category") ?? match?.Category ?? "Other",
                    owned ?? 0,
                    cost ?? match?.ReplacementCost ?? 0,
                    active ?? match?.IsActive ?? true), c)));
        }
        // One plan item per row, skip or upsert, in sheet order.
        return items;
    }
}

/// <summary>Cooks, waiters, helpers and drivers with their usual wage per event.</summary>
internal sealed class CateringStaffMigration : CateringMigrationBase
{
    public override string Key => "cateringstaff";
    public override int Order => 24;
    public override string Title => "Catering staff";
    public override string Description => "Cooks, waiters, helpers and drivers with their usual wage per event. " +
        "Matched by Code, then by Name.";

    public override IReadOnlyList<MigrationColumn> Columns { get; } =
    [
        new("Code", false, "Your own code. Blank: the next number is given automatically."),
        new("Name", true, "Name."),
        new("Role", false, "Cook, Helper, Waiter, Supervisor, Driver, Cleaner or Other. Blank: Waiter."),
        new("Phone", false, "Mobile number."),
        new("DailyWage", false, "The usual wage for one event."),
        new("IsActive", false, "Yes or No. Blank: Yes.", ["Active"]),
    ];

    public override IReadOnlyList<object?[]> SampleRows { get; } =
    [
        [null, "Aslam", "Waiter", "03001234567", 1500, true],
    ];

    public CateringStaffMigration(MigrationServices s) : base(s)
    {
    }

    public override async Task<IReadOnlyList<object?[]>> ExportAsync(DateTime? from, DateTime? to,
        CancellationToken ct)
    {
        var staff = await Catering.GetStaffAsync(true, ct);
        // Wage is exported as DailyWage. Notes have no column, so they are neither exported nor
        // imported.
        return staff.Select(s => (object?[]) [s.Code, s.Name, s.Role, s.Phone, s.DailyWage, s.IsActive]).ToList();
    }

    public override async Task<List<MigrationPlanItem>> AnalyzeAsync(MigrationTable table,
        MigrationOptionsDto options, CancellationToken ct)
    {
        var index = new MasterIndex<CateringStaffDto>();
        foreach (var s in await Catering.GetStaffAsync(true, ct))
            index.Add(s.Code, s.Name, s);

        var items = new List<MigrationPlanItem>();
        foreach (var row in table.Rows)
        {
            var problems = new RowProblems();
            var name = MasterIndex<CateringStaffDto>.Clean(row.Text("Name"));
            var code = row.Opt("Code");
            if (name.Length == 0) problems.Error("Name is required.");
            // DailyWage is optional. A blank cell keeps the matched wage, or gives 0 for a new
            // person.
            var wage = row.Dec("DailyWage", problems);
            var active = row.Bool("IsActive", problems);

            // Staff are matched the same way as packages and items: code first, then the first
            // person indexed with that name.
            var match = index.ByCode(code) ?? (index.ByName(name).Count > 0 ? index.ByName(name)[0] : null);
            if (match is not null && !options.UpdateExisting && problems.Errors.Count == 0)
            {
                items.Add(MigrationModule.Skip(row.Number, code ?? name, name,
                    $"Already here as \"{match.Name}\" - skipped."));
                continue;
            }

            // Role is not validated. A blank cell keeps the matched role, or gives "Waiter" for a
            // new person. Notes are carried over from the match so an update does not clear them.
            items.Add(MigrationModule.Item(row.Number, code ?? name, name, problems, match is not null,
                async c => await Catering.SaveStaffAsync(new UpsertCateringStaffDto(
                    match?.Id ?? 0,
                    code ?? match?.Code,
                    name,
                    row.Opt("Role") ?? match?.Role ?? "Waiter",
                    row.Opt("Phone") ?? match?.Phone,
                    wage ?? match?.DailyWage ?? 0,
                    match?.Notes,
                    active ?? match?.IsActive ?? true), c)));
        }
        // Each row contributes exactly one plan item, in the order the rows appear in the table.
        return items;
    }
}
