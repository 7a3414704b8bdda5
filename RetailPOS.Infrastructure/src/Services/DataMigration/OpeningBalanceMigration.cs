/*
 * Imports opening balances for customers and suppliers and exports the current ones in the same
 * column layout. Export joins each party's stored opening balance with the current balance from
 * the customer or supplier service. Analysis loads every party into a code-and-name index and
 * reads current balances and closed periods once. It then checks each row and turns it into a skip
 * or a plan item. Each item carries a delegate that writes nothing until it is run later. When
 * run, it re-reads the party, stores the new opening balance and posts the difference inside one
 * transaction.
 */
using Microsoft.EntityFrameworkCore;

using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>
/// Opening what each customer owes and each supplier is owed on the opening date.
///
/// The party is set first and the entry posted second, in one transaction,
/// so the balance on screen and the books are never apart.
///
/// Importing the same figure twice is a no-op and says so in the preview
/// rather than quietly posting a second row of zeros. A balance that is
/// already different and <c>Update existing</c> is off is skipped with an
/// explanation that names the balance already there, because the silent
/// alternative is moving money between the opening balance and Owner's
/// Equity without the file having asked for it. Where the party has already
/// traded the preview warns what their balance becomes.
/// </summary>
internal sealed class OpeningBalanceMigration : MigrationModule
{
    public OpeningBalanceMigration(MigrationServices s) : base(s)
    {
    }

    public override string Key => "balances";
    public override int Order => 6;
    public override string Title => "Opening Balances";
    public override string Description =>
        "Optional. What each customer owes and each supplier is owed on the opening date. Sets the "
        + "party's opening balance and posts the change to the books against Owner's Equity. Importing "
        + "the same file twice changes nothing.";

    /// <summary>
    /// CurrentBalance is the sixth and last column, which matches the six values each export row
    /// writes. Sample rows stop at five cells and leave it out.
    /// </summary>
    public override IReadOnlyList<MigrationColumn> Columns { get; } =
    [
        new("PartyType", true, "Customer or Supplier.",
            ["Type", "Party Type", "Account Type"]),
        new("Code", false, "The party's code. Give this or the name.",
            ["PartyCode", "Party Code", "CustomerCode", "SupplierCode", "Account Code"]),
        new("Name", false, "The party's name, used when the code is blank or not found.",
            ["PartyName", "Party Name", "CustomerName", "SupplierName", "Account Name"]),
        new("Balance", true,
            "Customer: what they owe us. Supplier: what we owe them. Negative: an advance the other way.",
            ["Opening Balance", "OpeningBalance", "Closing Balance", "ClosingBalance", "Outstanding", "Due", "Amount"]),
        new("AsOfDate", false, "Date of the entry in the books. Blank: the opening date on the screen.",
            ["Date", "As Of Date", "As Of"]),
        new("CurrentBalance", false, "Written by Export for information: the balance today including everything since. Ignored on import.",
            null, ExportOnly: true),
    ];

    public override IReadOnlyList<object?[]> SampleRows { get; } =
    [
        ["Customer", "C-001", "Ahmad Traders", 12500m, null],
        ["Supplier", "S-001", "Punjab Wholesale", 80000m, null],
    ];

    public override async Task<IReadOnlyList<object?[]>> ExportAsync(
        DateTime? from, DateTime? to, CancellationToken ct)
    {
        var rows = new List<object?[]>();

        // Current balances come from the service search and opening balances from the table. The
        // two are joined by Id.
        var customers = (await S.Customers.SearchAsync(null, ct)).ToDictionary(c => c.Id);
        foreach (var c in await Db.Customers.AsNoTracking().OrderBy(x => x.Code).ToListAsync(ct))
        {
            // A party with a zero opening balance but a nonzero current balance is still exported,
            // with Balance 0. Importing that row again finds 0 equal to 0 and skips it.
            if (c.OpeningBalance != 0 || customers[c.Id].CurrentBalance != 0)
            {
                // AsOfDate is left empty so a re-import falls back to the opening date chosen on
                // the screen.
                rows.Add(["Customer", c.Code, c.Name, c.OpeningBalance, null, customers[c.Id].CurrentBalance]);
            }
        }

        var suppliers = (await S.Suppliers.SearchAsync(null, ct)).ToDictionary(c => c.Id);
        foreach (var c in await Db.Suppliers.AsNoTracking().OrderBy(x => x.Code).ToListAsync(ct))
        {
            if (c.OpeningBalance != 0 || suppliers[c.Id].CurrentBalance != 0)
            {
                rows.Add(["Supplier", c.Code, c.Name, c.OpeningBalance, null, suppliers[c.Id].CurrentBalance]);
            }
        }

        return rows;
    }

    public override async Task<List<MigrationPlanItem>> AnalyzeAsync(
        MigrationTable table, MigrationOptionsDto options, CancellationToken ct)
    {
        var customers = new MasterIndex<Customer>();
        foreach (var c in await Db.Customers.AsNoTracking().ToListAsync(ct))
        {
            customers.Add(c.Code, c.Name, c);
        }

        var suppliers = new MasterIndex<Supplier>();
        foreach (var c in await Db.Suppliers.AsNoTracking().ToListAsync(ct))
        {
            suppliers.Add(c.Code, c.Name, c);
        }

        // Current balances are read once before the loop, so the warnings below describe the state
        // at analysis time.
        var customerNow = (await S.Customers.SearchAsync(null, ct)).ToDictionary(c => c.Id, c => c.CurrentBalance);
        var supplierNow = (await S.Suppliers.SearchAsync(null, ct)).ToDictionary(c => c.Id, c => c.CurrentBalance);
        var closed = await ClosedPeriodsAsync(ct);

        // The key includes the party type, so a customer and a supplier that share an Id do not
        // count as duplicates.
        var seen = new HashSet<(string Type, int Id)>();
        var plan = new List<MigrationPlanItem>();
        foreach (var row in table.Rows)
        {
            var p = new RowProblems();
            var code = row.Opt("Code");
            var name = row.Opt("Name");
            var label = code ?? name ?? string.Empty;
            var type = PartyText.ParsePartyType(row.Opt("PartyType"), p);
            var balance = row.Dec("Balance", p, negative: true);
            // The required message is added only when row.Has finds no Balance. A cell that is
            // present but gives null gets no message here.
            if (balance == null && !row.Has("Balance"))
            {
                p.Error("Balance is required.");
            }

            if (code == null && name == null)
            {
                p.Error("Give the party's code or name.");
            }

            int id = 0;
            decimal before = 0;
            decimal now = 0;
            var resolvedName = name ?? string.Empty;
            // A row date takes precedence over options.OpeningDate, and .Date drops any time of
            // day.
            var date = (row.Date("AsOfDate", p) ?? options.OpeningDate).Date;
            // The lookup is skipped when both code and name are blank, because that row already
            // carries an error.
            if (type == "Customer" && (code ?? name) is not null)
            {
                var customer = customers.Find("Customer", code, name, p);
                if (customer == null)
                {
                    // Find can record problems of its own, so the not-found message is added only
                    // when the row has no errors yet. The row then shows a single reason.
                    if (p.Errors.Count == 0)
                    {
                        p.Error($"Customer \"{label}\" was not found - import Customers first.");
                    }
                }
                else
                {
                    (id, before, resolvedName) = (customer.Id, customer.OpeningBalance, customer.Name);
                    now = customerNow.GetValueOrDefault(customer.Id);
                }
            }
            else if (type == "Supplier" && (code ?? name) is not null)
            {
                var supplier = suppliers.Find("Supplier", code, name, p);
                if (supplier == null)
                {
                    if (p.Errors.Count == 0)
                    {
                        p.Error($"Supplier \"{label}\" was not found - import Suppliers first.");
                    }
                }
                else
                {
                    (id, before, resolvedName) = (supplier.Id, supplier.OpeningBalance, supplier.Name);
                    now = supplierNow.GetValueOrDefault(supplier.Id);
                }
            }

            // HashSet.Add returns false on a repeat, so the first row for a party stays valid and
            // every later row for it gets the error. A nonzero id is only set inside a branch
            // where type was matched, so type is non-null here.
            if (id != 0 && !seen.Add((type!, id)))
            {
                p.Error($"{type} \"{resolvedName}\" is on more than one row of this file.");
            }

            // A null balance never equals a decimal, so an unparsed balance never lands here. For
            // example, a file value of 12500 against a stored 12500 becomes a skip.
            if (p.Errors.Count == 0 && balance == before)
            {
                plan.Add(Skip(row.Number, label, resolvedName, "Already at this opening balance - nothing to do."));
                continue;
            }

            // A party whose opening balance is still zero goes ahead even when Update existing is
            // off.
            if (p.Errors.Count == 0 && before != 0 && !options.UpdateExisting)
            {
                plan.Add(Skip(row.Number, label, resolvedName,
                    $"Already has an opening balance of {before:N2} - skipped. Tick Update existing to change it."));
                continue;
            }

            if (id != 0)
            {
                MigrationModule.CheckPeriodOpen(closed, date, p);
            }

            if (id != 0 && now != before)
            {
                // Example: opening 10000, current 14000 and file 12500 give 14000 - 10000 + 12500
                // = 16500.
                p.Warn($"This party has transactions on top of the opening balance: their balance becomes {now - before + (balance ?? 0):N2}.");
            }

            // The delegate runs after analysis has finished, and it closes over these per-row
            // values.
            var (capturedType, capturedId, capturedName) = (type!, id, resolvedName);
            var capturedBalance = balance ?? 0;
            plan.Add(Item(row.Number, label, $"{capturedName}: {capturedBalance:N2}", p,
                before != 0,
                async c =>
                {
                    // The balance update and the posted entry share this transaction. If posting
                    // throws, disposal without a commit rolls back the SaveChanges.
                    await using var tx = await Db.Database.BeginTransactionAsync(c);
                    var change = 0m;
                    if (capturedType == "Customer")
                    {
                        var entity = await Db.Customers.FirstAsync(x => x.Id == capturedId, c);
                        // The change is taken from the value stored when the delegate runs, not
                        // the one seen at analysis. Stored 10000 with a file value of 12500 gives
                        // 2500.
                        change = capturedBalance - entity.OpeningBalance;
                        entity.OpeningBalance = capturedBalance;
                        await Db.SaveChangesAsync(c);
                        // The reference includes the party id and a timestamp down to
                        // milliseconds, so repeated runs for one party get distinct references.
                        await PostOpeningEntryAsync(
                            $"OB-C{capturedId}-{DateTime.Now:yyMMddHHmmssfff}", date, "Opening balance - " + capturedName,
                            "OPEN-" + entity.Code, "1100", change, c);
                    }
                    else
                    {
                        var entity = await Db.Suppliers.FirstAsync(x => x.Id == capturedId, c);
                        change = capturedBalance - entity.OpeningBalance;
                        entity.OpeningBalance = capturedBalance;
                        await Db.SaveChangesAsync(c);
                        // The supplier change is posted with its sign reversed. Moving from 0 to
                        // 80000 posts -80000.
                        await PostOpeningEntryAsync(
                            $"OB-S{capturedId}-{DateTime.Now:yyMMddHHmmssfff}", date, "Opening balance - " + capturedName,
                            "OPEN-" + entity.Code, "2000", -change, c);
                    }

                    // The transaction commits only after both the balance and the entry have been
                    // written.
                    await tx.CommitAsync(c);
                }));
        }

        return plan;
    }
}
