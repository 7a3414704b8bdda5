/*
 * Moves customer master records between a sheet and the database as one migration step.
 * ExportAsync writes one row per customer, ordered by code, turning the group id back into its
 * name. AnalyzeAsync loads the stored customers once, checks each row, and matches it by code or,
 * when the code is blank, by a single exact name. It returns plan items whose deferred actions
 * create or update customers through the customer service. FinishAsync reads the stored codes and
 * hands them to BumpNumberingAsync for the Customer series.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>
/// Customers (step 4). One row each; the party itself, without money - balances are handled in
/// the Opening Balances sheet. Blank CustomerCode uses the document numbering series.
/// A customer is matched by code, or by exact name when there is no code; a name that exists
/// under several codes is flagged rather than picked.
/// </summary>
internal sealed class CustomerMigration : MigrationModule
{
    public CustomerMigration(MigrationServices s) : base(s) { }

    public override string Key => "customers";
    public override int Order => 4;
    public override string Title => "Customers";
    public override string Description
        => "Customers, without balances (those come next, in Opening Balances). Matched by Code; a row with no code is matched by Name.";
    public override string AllowUnmatchedLabel => "Create customer groups that are not here yet (otherwise they are errors)";
    public override string DemoModule => "Customers";

    /// <summary>
    /// Each column's position is the position of its value in ExportAsync rows and in SampleRows,
    /// 19 in all. Name is the only column passed true, which matches the single required-field
    /// check in AnalyzeAsync.
    /// </summary>
    public override IReadOnlyList<MigrationColumn> Columns { get; } =
    [
        Col("Code", false, "Your own code. Blank: the next number is given automatically. Invoices and balances match on this.",
            "CustomerCode", "Customer Code", "Account Code", "AccountNo", "Account No"),
        Col("Name", true, "Customer name.", "CustomerName", "Customer Name", "Party Name", "Account Name"),
        Col("Type", false, "WalkIn, Regular, Business or Wholesale. Blank: Regular.", "CustomerType", "Customer Type"),
        Col("Group", false, "Customer group name.", "CustomerGroup", "Customer Group"),
        Col("Phone", false, "Phone or mobile.", "Mobile", "Contact", "Cell", "Phone No", "Mobile No"),
        Col("Email", false, "Email address."),
        Col("Address", false, "Address."),
        Col("City", false, "City."),
        Col("CnicOrTaxNo", false, "CNIC or NTN.", "CNIC", "NTN", "Tax No"),
        Col("VatNumber", false, "Saudi VAT number (15 digits). Makes this customer a registered business for ZATCA.",
            "VAT No", "VAT Number", "VATNo", "TRN"),
        Col("Crn", false, "Commercial registration number.", "CR No", "CR Number"),
        Col("BuildingNumber", false, "Saudi address: building number.", "Building No"),
        Col("District", false, "Saudi address: district."),
        Col("PostalCode", false, "Saudi address: postal code.", "Postal Code", "Zip", "Zip Code"),
        Col("AdditionalNumber", false, "Saudi address: additional number.", "Additional No"),
        Col("CreditLimit", false, "0 or blank: no limit.", "Credit Limit"),
        Col("DiscountPct", false, "Standing discount percent.", "Discount", "Discount %"),
        Col("TaxExempt", false, "Yes or No. Blank: No.", "Tax Exempt"),
        Col("IsActive", false, "Yes or No. Blank: Yes.", "Active"),
    ];

    /// <summary>
    /// The second sample leaves Code blank, so on import the code comes from the numbering series,
    /// as the Code help text says.
    /// </summary>
    public override IReadOnlyList<object?[]> SampleRows { get; } =
    [
        ["C-001", "Ahmad Traders", "Business", null, "03001234567", null, "Main Bazaar", "Lahore", null, null,
         null, null, null, null, null, 50_000m, 0m, false, true],
        [null, "Sara Khan", "Regular", null, "03217654321", null, null, "Karachi", null, null,
         null, null, null, null, null, null, null, null, null],
    ];

    public override async Task<IReadOnlyList<object?[]>> ExportAsync(DateTime? from, DateTime? to, CancellationToken ct)
    {
        // Group names are loaded once into a dictionary so each customer's group is resolved in
        // memory; an id with no entry exports as null.
        var groups = await Db.CustomerGroups.AsNoTracking().ToDictionaryAsync(g => g.Id, g => g.Name, ct);
        var customers = await Db.Customers.AsNoTracking().OrderBy(c => c.Code).ToListAsync(ct);
        return customers.Select(c => new object?[]
        {
            c.Code, c.Name, c.Type.ToString(),
            c.CustomerGroupId is { } g ? groups.GetValueOrDefault(g) : null,
            c.Phone, c.Email, c.Address, c.City, c.CnicOrTaxNo,
            c.VatNumber, c.Crn, c.BuildingNumber, c.District, c.PostalCode, c.AdditionalNumber,
            c.CreditLimit, c.DiscountPct, c.TaxExempt, c.IsActive,
        }).ToList();
    }

    public override async Task<List<MigrationPlanItem>> AnalyzeAsync(MigrationTable table, MigrationOptionsDto options, CancellationToken ct)
    {
        // This query keeps the normal query filters, so only customers that are not deleted can be
        // matched. The deleted-code check below uses the unfiltered query.
        var existing = await Db.Customers.AsNoTracking().ToListAsync(ct);
        var index = new MasterIndex<Customer>();
        foreach (var c in existing) index.Add(c.Code, c.Name, c);

        // Codes ever used, deleted rows included, so a new customer is never given an old one's code.
        var usedCodes = (await Db.Customers.AsNoTracking().IgnoreQueryFilters().Select(c => c.Code).ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var groups = await Db.CustomerGroups.AsNoTracking().ToListAsync(ct);
        // Shared by every row's deferred action and filled only when those actions run. A new
        // group name used on many rows is therefore saved once and its id reused,
        // case-insensitively.
        var createdGroups = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Both sets track this file only. Adding to a set returns false on a repeat, so the first
        // row with a value passes and each later row is flagged.
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var plan = new List<MigrationPlanItem>();
        foreach (var row in table.Rows)
        {
            var problems = new RowProblems();
            var name = MasterIndex<Customer>.Clean(row.Text("Name"));
            var code = row.Opt("Code");
            if (name.Length == 0) problems.Error("Name is required.");
            CheckLength<Customer>("Code", nameof(Customer.Code), code, problems);
            CheckLength<Customer>("Name", nameof(Customer.Name), name, problems);
            CheckLength<Customer>("Phone", nameof(Customer.Phone), row.Opt("Phone"), problems);
            CheckLength<Customer>("Email", nameof(Customer.Email), row.Opt("Email"), problems);
            CheckLength<Customer>("Address", nameof(Customer.Address), row.Opt("Address"), problems);
            CheckLength<Customer>("City", nameof(Customer.City), row.Opt("City"), problems);

            var credit = row.Dec("CreditLimit", problems);
            var discount = row.Dec("DiscountPct", problems);
            // A null discount fails the pattern, so a blank cell never raises this error.
            if (discount is > 100) problems.Error("DiscountPct cannot be over 100.");
            var exempt = row.Bool("TaxExempt", problems);
            var active = row.Bool("IsActive", problems);
            var type = PartyText.ParseCustomerType(row.Opt("Type"), problems);
            var vat = row.Opt("VatNumber");
            // A 14-digit value gives only a warning, so the row can still be imported.
            if (vat is not null && (vat.Length != 15 || !vat.All(char.IsDigit)))
                problems.Warn($"VatNumber \"{vat}\" is not 15 digits - ZATCA will refuse a tax invoice to this customer until it is corrected.");

            if (code is not null && !seenCodes.Add(code)) problems.Error($"Code \"{code}\" is on more than one row of this file.");
            var match = index.ByCode(code);
            // Name matching is tried only when the code is blank. A code not found in the index
            // means a new customer, even if the name already exists.
            if (match is null && code is null)
            {
                var byName = index.ByName(name);
                // Two or more stored customers with this name block the row instead of one of them
                // being picked.
                if (byName.Count is > 1)
                    problems.Error($"\"{name}\": {byName.Count} customers have this name - put the code in the sheet.");
                else if (byName.Count is 1)
                    match = byName[0];
            }
            // This branch handles rows that will create a customer: no code match, and either a
            // code was given or the name is unknown.
            if (match is null && name.Length > 0)
            {
                if (index.ByName(name).Count > 0)
                    problems.Warn($"A customer named \"{name}\" exists under another code - this row adds a second one.");
                else if (!seenNames.Add(name))
                    problems.Warn($"\"{name}\" is on more than one row of this file - each row adds a customer.");

                // usedCodes also holds live codes, but a live code would have matched above. A hit
                // here can only come from a deleted customer.
                if (code is not null && usedCodes.Contains(code))
                    problems.Error($"Code \"{code}\" was used by a deleted customer.");
            }

            // A matched row is skipped only when it has no errors. A matched row with errors falls
            // through to Item, so its problems are still reported.
            if (match is not null && !options.UpdateExisting && problems.Errors.Count is 0)
            {
                plan.Add(Skip(row.Number, code ?? name, name, $"Already here as \"{match.Name}\" - skipped."));
                continue;
            }

            var groupText = row.Opt("Group");
            // Groups are compared by name, ignoring case; if several share a name, the first in
            // the loaded list is used.
            var group = groupText is null ? null
                : groups.FirstOrDefault(g => string.Equals(g.Name, groupText, StringComparison.OrdinalIgnoreCase));
            // With AllowUnmatched set, group stays null but groupText is kept, so the deferred
            // action creates the group.
            if (groupText is not null && group is null && !options.AllowUnmatched)
                problems.Error($"Customer group \"{groupText}\" was not found.");

            // The action captures this row's parsed values and runs later with its own token c.
            // Nothing is written to the database during analysis.
            plan.Add(Item(row.Number, code ?? name, name, problems, match is not null, async c =>
            {
                int? groupId = group?.Id;
                if (groupId is null && groupText is not null)
                {
                    if (!createdGroups.TryGetValue(groupText, out var made))
                    {
                        var added = new CustomerGroup { Name = groupText };
                        Db.CustomerGroups.Add(added);
                        // Saving here gives the new group its Id before that Id is stored in
                        // createdGroups and on the customer.
                        await Db.SaveChangesAsync(c);
                        createdGroups[groupText] = made = added.Id;
                    }
                    groupId = made;
                }

                if (match is not null)
                {
                    // Each blank cell falls back to the stored value, so a sheet can fill or
                    // change fields but cannot clear them. Opening balance and parent customer are
                    // always carried over unchanged, because balances belong to the Opening
                    // Balances step.
                    await S.Customers.UpdateAsync(match.Id, new UpsertCustomerDto(
                        code ?? match.Code, name, (type ?? match.Type).ToString(), groupId ?? match.CustomerGroupId,
                        row.Opt("Phone") ?? match.Phone, row.Opt("Email") ?? match.Email,
                        row.Opt("Address") ?? match.Address, row.Opt("City") ?? match.City,
                        row.Opt("CnicOrTaxNo") ?? match.CnicOrTaxNo, credit ?? match.CreditLimit,
                        match.OpeningBalance, discount ?? match.DiscountPct,
                        exempt ?? match.TaxExempt, active ?? match.IsActive,
                        row.Opt("VatNumber") ?? match.VatNumber, row.Opt("Crn") ?? match.Crn,
                        row.Opt("BuildingNumber") ?? match.BuildingNumber, row.Opt("District") ?? match.District,
                        row.Opt("PostalCode") ?? match.PostalCode, row.Opt("AdditionalNumber") ?? match.AdditionalNumber,
                        match.ParentCustomerId), c);
                    return;
                }
                // Blank values take defaults: an empty code, Regular type, no credit limit, zero
                // discount, not exempt, active, zero opening balance and no parent.
                var createdId = await S.Customers.CreateAsync(new UpsertCustomerDto(
                    code ?? string.Empty, name, (type ?? CustomerAccountType.Regular).ToString(), groupId,
                    row.Opt("Phone"), row.Opt("Email"), row.Opt("Address"), row.Opt("City"),
                    row.Opt("CnicOrTaxNo"), credit ?? 0m, 0m, discount ?? 0m, exempt ?? false, active ?? true,
                    row.Opt("VatNumber"), row.Opt("Crn"), row.Opt("BuildingNumber"), row.Opt("District"),
                    row.Opt("PostalCode"), row.Opt("AdditionalNumber"), null), c);
                await KeepCodeAsync<Customer>(createdId, code, c);
            }));
        }
        return plan;
    }

    public override async Task FinishAsync(MigrationOptionsDto options, CancellationToken ct)
    {
        // Only customers that are not deleted are read here, since the query keeps its filters.
        var codes = await Db.Customers.AsNoTracking().Select(c => c.Code).ToListAsync(ct);
        await BumpNumberingAsync("Customer", codes, ct);
    }
}
