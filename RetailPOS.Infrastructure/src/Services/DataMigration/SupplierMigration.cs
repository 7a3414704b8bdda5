/*
 * Imports supplier master rows from a sheet and exports existing suppliers in the same column
 * layout. AnalyzeAsync loads current suppliers, groups and payment terms once, checks every row,
 * and matches it by Code or, when Code is blank, by Name. It returns one plan item per row, either
 * a skip or an item carrying a deferred action that creates or updates the supplier. Those actions
 * share per-call dictionaries, so a missing group or term named on several rows is created only
 * once. FinishAsync hands every supplier code to BumpNumberingAsync.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>
/// Suppliers <b>without</b> balances: a supplier's <c>OpeningBalance</c> is always left at 0 here,
/// and balances come in the Opening Balances import.
/// </summary>
internal sealed class SupplierMigration : MigrationModule
{
    public SupplierMigration(MigrationServices s) : base(s) { }

    public override string Key => "suppliers";
    public override int Order => 5;
    public override string Title => "Suppliers";

    public override string Description =>
        "Suppliers, without balances (those come next, in Opening Balances). Matched by Code; a "
            + "row with no code is matched by Name.";

    public override string AllowUnmatchedLabel =>
        "Create supplier groups and payment terms that are not here yet (otherwise they are errors)";

    public override string DemoModule => "Suppliers";

    /// <summary>
    /// The column order matches the arrays built in ExportAsync and SampleRows, 14 values each;
    /// adding or moving a column means changing all three together.
    /// </summary>
    public override IReadOnlyList<MigrationColumn> Columns { get; } =
    [
        new("Code", false,
            "Your own code. Blank: the next number is given automatically. Invoices and balances "
                + "match on this.",
            ["SupplierCode", "Supplier Code", "Vendor Code", "Account Code"]),
        new("Name", true, "Supplier name.", ["SupplierName", "Supplier Name", "Vendor Name",
            "Party Name", "Account Name"]),
        new("Type", false, "Local or Import. Blank: Local.", ["SupplierType", "Supplier Type"]),
        new("Group", false, "Supplier group name.", ["SupplierGroup", "Supplier Group"]),
        new("Phone", false, "Phone or mobile.", ["Mobile", "Contact", "Cell", "Phone No",
            "Mobile No"]),
        new("Email", false, "Email address."),
        new("Address", false, "Address."),
        new("City", false, "City."),
        new("NtnNumber", false, "NTN or VAT number.", ["NTN", "NTN No", "VAT No", "VAT Number",
            "Tax No"]),
        new("CreditLimit", false, "0 or blank: no limit.", ["Credit Limit"]),
        new("PaymentTerm", false, "Payment term name.", ["Payment Terms", "Terms"]),
        new("DiscountPct", false, "Standing discount percent.", ["Discount", "Discount %"]),
        new("TaxExempt", false, "Yes or No. Blank: No.", ["Tax Exempt"]),
        new("IsActive", false, "Yes or No. Blank: Yes.", ["Active"]),
    ];

    public override IReadOnlyList<object[]> SampleRows { get; } =
    [
        ["S-001", "Punjab Wholesale", "Local", null, "04235551234", null, "Akbari Mandi", "Lahore", "1234567-8", 0m, null, 0m, false, true],
    ];

    /// <summary>
    /// Group and payment term ids are turned back into names, so an exported sheet can be imported
    /// again; an id with no entry in the lookup exports as a blank cell.
    /// </summary>
    public override async Task<IReadOnlyList<object[]>> ExportAsync(DateTime? from, DateTime? to,
        CancellationToken ct)
    {
        // Both id-to-name maps are loaded before the supplier list, so the per-supplier projection
        // runs in memory without further queries.
        var groups = await Db.SupplierGroups.AsNoTracking().ToDictionaryAsync(g => g.Id, g => g.Name, ct);
        var terms = await Db.PaymentTerms.AsNoTracking().ToDictionaryAsync(g => g.Id, g => g.Name, ct);
        var rows = await Db.Suppliers.AsNoTracking().OrderBy(c => c.Code).ToListAsync(ct);
        return rows.Select(s => new object[]
        {
            s.Code, s.Name, s.Type.ToString(),
            s.SupplierGroupId is int g && groups.TryGetValue(g, out var gn) ? gn : null,
            s.Phone, s.Email, s.Address, s.City, s.NtnNumber, s.CreditLimit,
            s.PaymentTermId is int t && terms.TryGetValue(t, out var tn) ? tn : null,
            s.DiscountPct, s.TaxExempt, s.IsActive,
        }).ToList();
    }

    public override async Task<List<MigrationPlanItem>> AnalyzeAsync(MigrationTable table,
        MigrationOptionsDto options, CancellationToken ct)
    {
        // Only the upper bound of DiscountPct is checked here; other numeric checks come from
        // row.Dec.
        const int maxDiscount = 100;

        // The index holds only suppliers visible under the query filters, while usedCodes ignores
        // the filters, so it also holds codes of rows the filters hide; both compare codes
        // case-insensitively.
        var index = new MasterIndex<Supplier>();
        foreach (var s in await Db.Suppliers.AsNoTracking().ToListAsync(ct)) index.Add(s.Code, s.Name, s);
        var usedCodes = (await Db.Suppliers.AsNoTracking().IgnoreQueryFilters()
            .Select(c => c.Code).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var groups = await Db.SupplierGroups.AsNoTracking().ToListAsync(ct);
        var terms = await Db.PaymentTerms.AsNoTracking().ToListAsync(ct);
        // These maps are captured by every row's deferred action and keyed by the sheet text
        // case-insensitively, so "Grains" on one row and "grains" on another create one group.
        var createdGroups = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var createdTerms = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // These sets track codes and names within this file only, to catch repeats between rows
        // rather than against the database.
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var plan = new List<MigrationPlanItem>();
        foreach (var row in table.Rows)
        {
            var p = new RowProblems();
            var name = MasterIndex<Supplier>.Clean(row.Text("Name"));
            var code = row.Opt("Code");
            if (name.Length == 0) p.Error("Name is required.");
            CheckLength<Supplier>("Code", "Code", code, p);
            CheckLength<Supplier>("Name", "Name", name, p);
            CheckLength<Supplier>("Phone", "Phone", row.Opt("Phone"), p);
            CheckLength<Supplier>("Email", "Email", row.Opt("Email"), p);
            CheckLength<Supplier>("Address", "Address", row.Opt("Address"), p);
            CheckLength<Supplier>("City", "City", row.Opt("City"), p);

            var credit = row.Dec("CreditLimit", p, minimumZero: false);
            var discount = row.Dec("DiscountPct", p, minimumZero: false);
            if (discount > maxDiscount) p.Error($"DiscountPct cannot be over {maxDiscount}.");
            var exempt = row.Bool("TaxExempt", p);
            var active = row.Bool("IsActive", p);
            var type = PartyText.ParseSupplierType(row.Opt("Type"), p);

            // The first row with a code passes; a later row with the same code, in any letter
            // case, gets the error.
            if (code != null && !seenCodes.Add(code))
                p.Error($"Code \"{code}\" is on more than one row of this file.");

            // A code that is given but not found never falls back to name matching; such a row
            // becomes a new supplier.
            var match = index.ByCode(code);
            if (match is null && code is null)
            {
                // Two or more existing suppliers with the name make the row an error, because the
                // row cannot pick one.
                var found = index.ByName(name);
                if (found.Count > 1) p.Error($"\"{name}\": {found.Count} suppliers have this name - put the code in the sheet.");
                else if (found.Count == 1) match = found[0];
            }
            if (match is null && name.Length > 0)
            {
                // With no match, an existing supplier of the same name means the row carried a
                // different code. A name already in the database is not added to seenNames, so
                // only names new to the database are checked for repeats within the file.
                if (index.ByName(name).Count > 0)
                    p.Warn($"A supplier named \"{name}\" exists under another code - this row adds a second one.");
                else if (!seenNames.Add(name))
                    p.Warn($"\"{name}\" is on more than one row of this file - each row adds a supplier.");
                // A code held only by a filtered-out supplier is refused for a new supplier.
                if (code != null && usedCodes.Contains(code))
                    p.Error($"Code \"{code}\" was used by a deleted supplier.");
            }
            // A matched row is skipped only when it has no errors, so a row with problems still
            // shows its errors in the plan instead of vanishing as a skip.
            if (match is not null && !options.UpdateExisting && p.Errors.Count == 0)
            {
                plan.Add(Skip(row.Number, code ?? name, name, $"Already here as \"{match.Name}\" - skipped."));
                continue;
            }

            // When the group is not found and AllowUnmatched is on, group stays null while
            // groupText is kept; the deferred action then creates the group.
            var groupText = row.Opt("Group");
            var group = groupText is null ? null
                : groups.FirstOrDefault(g => string.Equals(g.Name, groupText, StringComparison.OrdinalIgnoreCase));
            if (groupText is not null && group is null && !options.AllowUnmatched)
                p.Error($"Supplier group \"{groupText}\" was not found.");
            var termText = row.Opt("PaymentTerm");
            var term = termText is null ? null
                : terms.FirstOrDefault(g => string.Equals(g.Name, termText, StringComparison.OrdinalIgnoreCase));
            if (termText is not null && term is null && !options.AllowUnmatched)
                p.Error($"Payment term \"{termText}\" was not found.");

            // The lambda runs later, when the plan is executed, and uses the values resolved here;
            // it does not read the database state again, apart from the created-group and
            // created-term maps.
            plan.Add(Item(row.Number, code ?? name, name, p, isUpdate: match is not null, async c =>
            {
                // A new group is saved immediately so that its generated Id is available for this
                // supplier and for later rows that name the same group.
                int? groupId = group?.Id;
                if (groupId is null && groupText is not null)
                {
                    if (!createdGroups.TryGetValue(groupText, out var made))
                    {
                        var added = new SupplierGroup { Name = groupText };
                        Db.SupplierGroups.Add(added);
                        await Db.SaveChangesAsync(c);
                        createdGroups[groupText] = made = added.Id;
                    }
                    groupId = made;
                }
                int? termId = term?.Id;
                if (termId is null && termText is not null)
                {
                    if (!createdTerms.TryGetValue(termText, out var made))
                    {
                        // A payment term made from a sheet name gets Days = 0, since the sheet
                        // carries only the name.
                        var added = new PaymentTerm { Name = termText, Days = 0 };
                        Db.PaymentTerms.Add(added);
                        await Db.SaveChangesAsync(c);
                        createdTerms[termText] = made = added.Id;
                    }
                    termId = made;
                }

                if (match is not null)
                {
                    // Every blank cell keeps the supplier's current value through ??.
                    // OpeningBalance is copied from the existing supplier, so an update never
                    // changes the balance. For example, a row with only Code and Name set renames
                    // the supplier and leaves the rest as it was.
                    await S.Suppliers.UpdateAsync(match.Id, new UpsertSupplierDto(
                        Code: code ?? match.Code, Name: name, Type: (type ?? match.Type).ToString(),
                        SupplierGroupId: groupId ?? match.SupplierGroupId,
                        Phone: row.Opt("Phone") ?? match.Phone,
                        Email: row.Opt("Email") ?? match.Email,
                        Address: row.Opt("Address") ?? match.Address,
                        City: row.Opt("City") ?? match.City,
                        NtnNumber: row.Opt("NtnNumber") ?? match.NtnNumber,
                        CreditLimit: credit ?? match.CreditLimit,
                        OpeningBalance: match.OpeningBalance,
                        PaymentTermId: termId ?? match.PaymentTermId,
                        DiscountPct: discount ?? match.DiscountPct,
                        TaxExempt: exempt ?? match.TaxExempt,
                        IsActive: active ?? match.IsActive), c);
                }
                else
                {
                    // OpeningBalance is left at 0: balances come in Opening Balances.
                    var created = await S.Suppliers.CreateAsync(new UpsertSupplierDto(
                        Code: code ?? string.Empty, Name: name,
                        Type: (type ?? SupplierType.Local).ToString(),
                        SupplierGroupId: groupId,
                        Phone: row.Opt("Phone"), Email: row.Opt("Email"),
                        Address: row.Opt("Address"), City: row.Opt("City"),
                        NtnNumber: row.Opt("NtnNumber"),
                        CreditLimit: credit ?? 0m,
                        OpeningBalance: 0m,
                        PaymentTermId: termId,
                        DiscountPct: discount ?? 0m,
                        TaxExempt: exempt ?? false,
                        IsActive: active ?? true), c);
                    // The sheet code is passed along; it is null when the Code cell was blank.
                    await KeepCodeAsync<Supplier>(created, code, c);
                }
            }));
        }
        return plan;
    }

    /// <summary>
    /// Reads every supplier code visible through the query filters and passes the list, under the
    /// "Supplier" key, to BumpNumberingAsync.
    /// </summary>
    public override async Task FinishAsync(MigrationOptionsDto options, CancellationToken ct)
    {
        var allCodes = await Db.Suppliers.AsNoTracking().Select(c => c.Code).ToListAsync(ct);
        await BumpNumberingAsync("Supplier", allCodes, ct);
    }
}
