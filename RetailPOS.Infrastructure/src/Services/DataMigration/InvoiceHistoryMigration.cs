/*
 * Imports old sales or purchase invoices as history, one sheet row per invoice line, and exports
 * live and history invoices in that same row shape. One instance handles either sales or
 * purchases, chosen by the constructor flag, which also fixes the columns, keys and entities used.
 * AnalyzeAsync loads parties, products and existing invoice keys, groups rows into invoices and
 * validates each one. It returns plan items whose deferred run step removes any archived copy,
 * adds the history invoice and saves. Runs that create rather than replace raise a counter, which
 * FinishAsync reports afterwards.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>
/// Old sales / purchase invoices kept as HISTORY only.
///
/// They do not:
///   - change stock or balances, or post to the accounts,
///   - appear in live reports,
///   - go to ZATCA or FBR.
///
/// Stock and balances come from the opening figures. An invoice imported before is
/// replaced when updating is allowed, and skipped otherwise.
/// </summary>
internal sealed class InvoiceHistoryMigration : MigrationModule
{
    /// <summary>
    /// The flag decides every per-kind difference below; the columns are built once here because
    /// they depend only on it.
    /// </summary>
    public InvoiceHistoryMigration(MigrationServices s, bool sales) : base(s)
    {
        _sales = sales;
        Columns = BuildColumns(sales);
    }

    public override string Key => _sales ? "sales" : "purchases";
    public override int Order => _sales ? 8 : 9;
    public override string Title => _sales ? "Sales Invoices (history)" : "Purchase Invoices (history)";
    public override string Description =>
        (_sales ? "Old sales invoices" : "Old purchase invoices")
        + " from the previous software, one row per invoice line. Kept as history only: "
        + "they do not change stock, balances or the accounts, do not appear in live "
        + "reports, and are never sent to ZATCA or FBR. Stock and balances come from the "
        + "opening figures.";
    public override string AllowUnmatchedLabel =>
        "Keep lines whose product is not here as text only (otherwise they are errors)";
    public override bool IsHistorical => true;
    public override bool HasDateFilter => true;
    public override bool ApplyInBulk => true;
    public override string? DemoModule => _sales ? "SalesInvoices" : "PurchaseInvoices";

    public override IReadOnlyList<MigrationColumn> Columns { get; }

    /// <summary>
    /// Counts history invoices newly created while applying the plan, not replacements; FinishAsync
    /// reads it.
    /// </summary>
    private readonly bool _sales;
    private int _created;
    /// <summary>
    /// Used as the shown party of a sale with no customer, and matched after cleaning, ignoring
    /// case, against the name column to recognise cash sales.
    /// </summary>
    private const string WalkIn = "Walk-in";
    /// <summary>
    /// Column-name prefixes that differ by kind, e.g. CustomerCode or SupplierCode, and UnitPrice
    /// or UnitCost.
    /// </summary>
    private string Party => _sales ? "Customer" : "Supplier";
    private string Price => _sales ? "UnitPrice" : "UnitCost";

    /// <summary>
    /// Column order matters: SampleRows and ExportAsync build positional arrays in exactly this
    /// order, 18 values for sales and 19 for purchases, which alone carry OtherCharges.
    /// </summary>
    private static IReadOnlyList<MigrationColumn> BuildColumns(bool sales)
    {
        var party = sales ? "Customer" : "Supplier";
        var cols = new List<MigrationColumn>
        {
            new("InvoiceNo", true,
                "The invoice's number in the previous software. Rows with the same number and date are one invoice.",
                new[] { "Invoice No", "Invoice Number", "InvoiceNumber", "Bill No", "BillNo", "Voucher No", "VoucherNo", "Doc No" }),
            new("InvoiceDate", true, "The invoice's date.",
                new[] { "Invoice Date", "Date", "Bill Date", "Voucher Date", "Doc Date" }),
            new(party + "Code", false,
                "The party's code." + (sales ? " Blank code and name: a walk-in sale." : " Give this or the name."),
                new[] { party + " Code", "Party Code", "PartyCode", "Account Code" }),
            new(party + "Name", false,
                "The party's name, used when the code is blank or not found.",
                new[] { party + " Name", party, "Party Name", "PartyName", "Account Name" }),
            new("PaymentMode", false, "Cash, Card, Bank, Credit... Kept as written.",
                new[] { "Payment Mode", "Payment Type", "PaymentType", "Pay Mode", "Payment Method" }),
            new("InvoiceDiscount", false, "A discount on the whole invoice, as an amount.",
                new[] { "Invoice Discount", "Discount Amount", "DiscountAmount", "Bill Discount" }),
        };
        // Added here so the purchase-only column sits right after InvoiceDiscount and before
        // AmountPaid, where the purchase export arrays put it.
        if (!sales)
            cols.Add(new("OtherCharges", false, "Freight and other charges on the whole invoice.",
                new[] { "Other Charges", "Freight", "Carriage" }));
        cols.AddRange(new[]
        {
            new MigrationColumn("AmountPaid", false,
                "Paid against this invoice. Blank: nothing for Credit, the whole total otherwise.",
                new[] { "Amount Paid", "Paid", "Paid Amount", "PaidAmount", "Received", "Amount Received" }),
            new MigrationColumn("InvoiceTotal", false,
                "The invoice's total in the previous software. Blank: added up from the lines. "
                + "A difference from the lines is reported as a warning.",
                new[] { "Invoice Total", "Net Total", "NetTotal", "Grand Total", "GrandTotal", "Total Amount", "TotalAmount" }),
            new("Notes", false, "Free text.", new[] { "Remarks", "Note" }),
            // Lines
            new("ProductCode", false, "The product's code. Give this, the barcode or the name.",
                new[] { "Product Code", "Item Code", "ItemCode", "SKU" }),
            new("Barcode", false, "The product's barcode.", new[] { "Bar Code", "EAN" }),
            new("ProductName", false, "The product's name.", new[] { "Product Name", "Item Name", "ItemName",
                "Product", "Item", "Description" }),
            new("Qty", true, "Quantity. Negative is taken as a returned line.", new[] { "Quantity", "Sold Qty", "Purchased Qty" }),
            new("Unit", false, "Unit name, kept as written.", new[] { "UOM" }),
            new(sales ? "UnitPrice" : "UnitCost", true,
                sales ? "Selling price per unit." : "Cost per unit.",
                new[] { "Rate", "Price", sales ? "Unit Price" : "Unit Cost", sales ? "Sale Price" : "Cost",
                sales ? "Selling Price" : "Purchase Price" }),
            new("DiscountPct", false, "Discount percent on this line.",
                new[] { "Discount %", "Disc %", "Disc", "Discount" }),
            new("TaxPct", false, "Tax percent on this line.", new[] { "Tax %", "VAT %", "GST %", "Tax Rate", "TaxRate" }),
            new("LineTotal", false,
                "This line's total including tax. Blank: worked out.",
                new[] { "Line Total", "Amount", "Net Amount", "Total" }),
        });
        return cols;
    }

    /// <summary>
    /// Worked sale: lines of 3 × 375 = 1125 and 0.5 × 100 = 50 add to 1175, and less the 50 invoice
    /// discount that gives the stated 1125, so no mismatch warning; Credit with AmountPaid 0. The
    /// purchase line is 50 × 320 = 16000, paid in full.
    /// </summary>
    public override IReadOnlyList<object?[]> SampleRows => _sales
        ? new object?[][]
        {
            new object?[] { "INV-1001", new DateTime(2025, 6, 30), "C-001", "Ahmad Traders", "Credit", 50m, 0m, 1125m,
                null, "PRD-001", null, "Sunflower Oil 1L", 3m, "Piece", 375m, 0m, 0m, null },
            new object?[] { "INV-1001", new DateTime(2025, 6, 30), "C-001", "Ahmad Traders", "Credit", 50m, 0m, 1125m,
                null, null, null, "Basmati Rice (loose)", 0.5m, "Kg", 100m, 0m, 0m, null },
        }
        : new object?[][]
        {
            new object?[] { "PUR-501", new DateTime(2025, 6, 15), "S-001", "Punjab Wholesale", "Bank", 0m, 0m, 16000m, 16000m,
                null, "PRD-001", null, "Sunflower Oil 1L", 50m, "Piece", 320m, 0m, 0m, null },
        };

    // ------------------------------------------------------------------
    // Export: one row per invoice line, with the invoice header on it.
    // ------------------------------------------------------------------

    public override async Task<IReadOnlyList<object?[]>> ExportAsync(DateTime? from, DateTime? to, CancellationToken ct)
    {
        var rows = new List<object?[]>();
        var start = from;                               // DbContext is not thread safe - sequential awaits
        // The upper bound is exclusive and moved to the next midnight, so invoices at any time on
        // the to day are included; a null bound turns that side of the filter off.
        var end = to?.Date.AddDays(1);
        if (_sales)
        {
            // Only completed sales are exported. Paid is the amount kept after change was handed
            // back, e.g. 1000 tendered with 125 change exports as 875.
            var lines = await Db.SalesInvoiceLines.AsNoTracking()
                .Where(l => l.SalesInvoice.Status == SalesInvoiceStatus.Completed)
                .Where(l => start == null || l.SalesInvoice.InvoiceDate >= start)
                .Where(l => end == null || l.SalesInvoice.InvoiceDate < end)
                .OrderBy(l => l.SalesInvoice.InvoiceDate).ThenBy(l => l.SalesInvoiceId).ThenBy(l => l.Id)
                .Select(l => new
                {
                    l.SalesInvoice.InvoiceNo, l.SalesInvoice.InvoiceDate, Code = l.SalesInvoice.Customer!.Code,
                    Party = l.SalesInvoice.Customer!.Name, Mode = l.SalesInvoice.PaymentMode,
                    l.SalesInvoice.DiscountAmount, Paid = l.SalesInvoice.AmountPaid - l.SalesInvoice.ChangeGiven,
                    l.SalesInvoice.NetTotal, l.SalesInvoice.Notes,
                    ProductCode = l.Product.Code, l.Product.Barcode, ProductName = l.Product.Name,
                    l.Qty, Unit = l.Unit.Name, l.UnitPrice, l.DiscountPct, l.TaxPct, l.LineTotal,
                }).ToListAsync(ct);
            // The payment mode is written as its enum name, so a re-import keeps it as text.
            rows.AddRange(lines.Select(l => new object?[]
            {
                l.InvoiceNo, l.InvoiceDate, l.Code, l.Party, l.Mode.ToString(), l.DiscountAmount, l.Paid,
                l.NetTotal, l.Notes, l.ProductCode, l.Barcode, l.ProductName, l.Qty, l.Unit, l.UnitPrice,
                l.DiscountPct, l.TaxPct, l.LineTotal,
            }));

            // History invoices follow all live lines, each block sorted by date on its own, so the
            // combined list is not one date order. History lines keep no barcode, hence the null
            // in that slot.
            var old = await Db.Set<HistoricalSalesInvoice>().AsNoTracking()
                .Where(i => start == null || i.InvoiceDate >= start)
                .Where(i => end == null || i.InvoiceDate < end)
                .Include(i => i.Lines).OrderBy(i => i.InvoiceDate).ToListAsync(ct);
            foreach (var i in old)
                foreach (var l in i.Lines)
                    rows.Add(new object?[]
                    {
                        i.InvoiceNo, i.InvoiceDate, i.CustomerCode, i.CustomerName, i.PaymentMode, i.DiscountAmount,
                        i.AmountPaid, i.NetTotal, i.Notes, l.ProductCode, null, l.ProductName, l.Qty, l.UnitName, l.UnitPrice,
                        l.DiscountPct, l.TaxPct, l.LineTotal,
                    });
        }
        else
        {
            // Purchases are exported in every status except cancelled, unlike sales, which must be
            // completed.
            var lines = await Db.PurchaseInvoiceLines.AsNoTracking()
                .Where(l => l.PurchaseInvoice.Status != PurchaseInvoiceStatus.Cancelled)
                .Where(l => start == null || l.PurchaseInvoice.InvoiceDate >= start)
                .Where(l => end == null || l.PurchaseInvoice.InvoiceDate < end)
                .OrderBy(l => l.PurchaseInvoice.InvoiceDate).ThenBy(l => l.PurchaseInvoiceId).ThenBy(l => l.Id)
                .Select(l => new
                {
                    l.PurchaseInvoice.InvoiceNo, l.PurchaseInvoice.InvoiceDate, Code = l.PurchaseInvoice.Supplier!.Code,
                    Party = l.PurchaseInvoice.Supplier!.Name, Mode = l.PurchaseInvoice.PaymentMode,
                    l.PurchaseInvoice.DiscountAmount, l.PurchaseInvoice.OtherCharges, l.PurchaseInvoice.PaidAmount,
                    l.PurchaseInvoice.TotalAmount, l.PurchaseInvoice.Notes,
                    ProductCode = l.Product.Code, l.Product.Barcode, ProductName = l.Product.Name,
                    l.Qty, Unit = l.Unit.Name, l.UnitCost, l.DiscountPct, l.TaxPct,
                }).ToListAsync(ct);
            // No line total is projected for live purchase lines, so the last slot is blank and a
            // re-import works it out from qty, cost, discount and tax.
            rows.AddRange(lines.Select(l => new object?[]
            {
                l.InvoiceNo, l.InvoiceDate, l.Code, l.Party, l.Mode.ToString(), l.DiscountAmount, l.OtherCharges,
                l.PaidAmount, l.TotalAmount, l.Notes, l.ProductCode, l.Barcode, l.ProductName, l.Qty, l.Unit,
                l.UnitCost, l.DiscountPct, l.TaxPct, null,
            }));

            var old = await Db.Set<HistoricalPurchaseInvoice>().AsNoTracking()
                .Where(i => start == null || i.InvoiceDate >= start)
                .Where(i => end == null || i.InvoiceDate < end)
                .Include(i => i.Lines).OrderBy(i => i.InvoiceDate).ToListAsync(ct);
            foreach (var i in old)
                foreach (var l in i.Lines)
                    rows.Add(new object?[]
                    {
                        i.InvoiceNo, i.InvoiceDate, i.SupplierCode, i.SupplierName, i.PaymentMode, i.DiscountAmount,
                        i.OtherCharges, i.PaidAmount, i.TotalAmount, i.Notes, l.ProductCode, null, l.ProductName, l.Qty,
                        l.UnitName, l.UnitCost, l.DiscountPct, l.TaxPct, l.LineTotal,
                    });
        }
        return rows;
    }

    // ------------------------------------------------------------------
    // Analyze: group the lines by invoice, then check the invoice as a whole.
    // ------------------------------------------------------------------

    public override async Task<List<MigrationPlanItem>> AnalyzeAsync(MigrationTable table, MigrationOptionsDto options, CancellationToken ct)
    {
        // A new batch number tags every history invoice added by this plan: prefix HS for sales,
        // HP for purchases.
        BatchNo = NewBatchNo(_sales ? "HS" : "HP");
        // Parties are indexed by code and name so a row can be matched by either.
        var parties = new MasterIndex<PartyRef>();
        if (_sales)
            foreach (var c in await Db.Customers.AsNoTracking().Select(c => new { c.Id, c.Code, c.Name }).ToListAsync(ct))
                parties.Add(c.Code, c.Name, new PartyRef(c.Id, c.Code, c.Name));
        else
            foreach (var s in await Db.Suppliers.AsNoTracking().Select(c => new { c.Id, c.Code, c.Name }).ToListAsync(ct))
                parties.Add(s.Code, s.Name, new PartyRef(s.Id, s.Code, s.Name));

        var products = new MasterIndex<ProductRef>();
        // Barcodes are matched trimmed and ignoring case; when two products share a barcode, the
        // one loaded later wins.
        var byBarcode = new Dictionary<string, ProductRef>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in await Db.Products.AsNoTracking().Select(x => new { x.Id, x.Code, x.Barcode, x.Name }).ToListAsync(ct))
        {
            var pr = new ProductRef(p.Id, p.Code, p.Name);
            products.Add(p.Code, p.Name, pr);
            if (!string.IsNullOrWhiteSpace(p.Barcode)) byBarcode[p.Barcode.Trim()] = pr;
        }

        // Live invoices win: a history invoice with the same number and date would
        // double up on the register.
        var liveKeys = await LiveKeysAsync(ct);
        // Maps each archived invoice key to its history id, used below to skip or replace a
        // re-imported invoice.
        var archived = await ArchivedKeysAsync(ct);

        var result = new List<MigrationPlanItem>();
        // Rows with none of InvoiceNo, Qty or ProductName count as blank and are dropped. An
        // invoice is the rows sharing number and normalised date; for purchases the lower-cased
        // supplier code, or failing that the name, is in the key too, so two suppliers' bills with
        // one number stay apart, and one bill's rows must name the supplier the same way to stay
        // together.
        var groups = table.Rows.Where(r => r.Has("InvoiceNo") || r.Has("Qty") || r.Has("ProductName"))
            .GroupBy(r => ((r.Text("InvoiceNo")), DateKey(r), _sales ? string.Empty : PartyKey(r)));

        foreach (var g in groups)
        {
            var first = g.First();
            var problems = new RowProblems();
            var invoiceNo = g.Key.Item1;
            // A blank number is an error, but the group is still checked so all its problems show
            // at once.
            if (invoiceNo.Length == 0)
                problems.Error($"Row {first.Number}: InvoiceNo is required.");
            CheckLength<HistoricalSalesInvoice>("InvoiceNo", "InvoiceNo", invoiceNo, problems);

            // Header values are read from the group's first row. A date that is present but
            // unreadable is reported by the parser, so the required error covers only a blank
            // cell.
            var date = first.Date("InvoiceDate", problems);
            if (!date.HasValue && !first.Has("InvoiceDate")) problems.Error($"Row {first.Number}: InvoiceDate is required.");
            // A future date only warns, and only when it is past both the opening date and today.
            if (date.HasValue && date.Value > options.OpeningDate.Date && date.Value.Date > DateTime.Today)
                problems.Warn($"Dated {date:yyyy-MM-dd}, which is in the future.");

            // Invoice-level values must agree across the invoice's lines.
            foreach (var col in new[] { Party + "Code", Party + "Name", "PaymentMode", "InvoiceDiscount", "AmountPaid", "InvoiceTotal", "OtherCharges" })
            {
                // Blank cells and case are ignored, so Credit and credit agree, while 50 on one
                // row and 45 on another is an error naming both.
                var vals = g.Select(r => r.Text(col)).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (vals.Count > 1) problems.Error($"{col} differs between this invoice's rows: {string.Join(" / ", vals)}.");
            }

            // The first non-blank code and name across the invoice's rows are used.
            var partyCode = g.Select(r => r.Opt(Party + "Code")).FirstOrDefault(v => v != null);
            var partyName = g.Select(r => r.Opt(Party + "Name")).FirstOrDefault(v => v != null);
            PartyRef? match = null;
            // A sale named only as a walk-in, with no customer of that name: no party.
            if (_sales && partyCode == null && string.Equals(MasterIndex<PartyRef>.Clean(partyName), WalkIn, StringComparison.OrdinalIgnoreCase)
                && parties.ByName(partyName!).Count == 0)
                partyName = null;
            if (partyCode != null || partyName != null)
            {
                // Find can add its own errors; the not-found error is added only when it did not,
                // so one cause is reported once. With AllowUnmatched the party is kept as text
                // with no id.
                match = parties.Find(Party, partyCode, partyName, problems);
                if (match == null && problems.Errors.Count == 0 && !options.AllowUnmatched)
                    problems.Error($"{Party} \"{partyCode ?? partyName}\" was not found - import {Party}s first.");
                else if (match == null && options.AllowUnmatched)
                    problems.Warn($"{Party} \"{partyCode ?? partyName}\" was not found - kept as text only.");
            }
            else if (!_sales)
                problems.Error("Give the supplier's code or name.");

            // Shown and stored party name: the matched master's name first, then the given name,
            // then the code, else the walk-in text.
            var showParty = match?.Name ?? partyName ?? partyCode ?? WalkIn;
            CheckLength<HistoricalSalesInvoice>(Party + "Name", "CustomerName", showParty, problems);
            // Each invoice-level amount comes from the first row that has it, falling back to the
            // first row so a parse error is still reported; a blank discount or charge counts as
            // 0, and sales always take 0 for other charges.
            var discount = (g.FirstOrDefault(r => r.Has("InvoiceDiscount")) ?? first).Dec("InvoiceDiscount", problems) ?? 0m;
            var other = _sales ? 0m : (g.FirstOrDefault(r => r.Has("OtherCharges")) ?? first).Dec("OtherCharges", problems) ?? 0m;
            var paidIn = (g.FirstOrDefault(r => r.Has("AmountPaid")) ?? first).Dec("AmountPaid", problems);
            var statedTotal = (g.FirstOrDefault(r => r.Has("InvoiceTotal")) ?? first).Dec("InvoiceTotal", problems, allowBlank: true);

            // Lines: validate each, keeping the parsed values.
            var lines = new List<ParsedLine>();
            foreach (var r in g)
            {
                // Each row's problems are collected apart, then copied into the invoice with a Row
                // prefix, so one failing line fails the whole invoice.
                var rowProblems = new RowProblems();
                var qty = r.Dec("Qty", rowProblems, allowBlank: true);
                if (qty == null && !r.Has("Qty")) rowProblems.Error("Qty is required.");
                // Zero is refused; a negative qty passes with a warning and flows into the totals
                // as a return.
                if (qty == 0) rowProblems.Error("Qty cannot be zero.");
                if (qty < 0) rowProblems.Warn("Negative Qty is kept as a returned line.");
                var price = r.Dec(Price, rowProblems, allowBlank: false);
                if (price == null && !r.Has(Price)) rowProblems.Error($"{Price} is required.");
                var discountPct = r.Dec("DiscountPct", rowProblems) ?? 0m;
                // Only the upper limit of 100 is checked for both percents.
                if (discountPct > 100) rowProblems.Error("DiscountPct cannot be over 100.");
                var taxPct = r.Dec("TaxPct", rowProblems) ?? 0m;
                if (taxPct > 100) rowProblems.Error("TaxPct cannot be over 100.");
                var lineTotal = r.Dec("LineTotal", rowProblems, allowBlank: true);

                var code = r.Opt("ProductCode");
                var barcode = r.Opt("Barcode");
                var name = r.Opt("ProductName");
                // The barcode is tried first; if it is blank or unknown, code and name go through
                // the product index.
                var hit = (barcode != null ? byBarcode.GetValueOrDefault(barcode) : null) ?? products.Find("Product", code, name, rowProblems);
                if (code == null && barcode == null && name == null)
                    rowProblems.Error("Give the product's code, barcode or name.");
                else if (hit == null && rowProblems.Errors.Count == 0)
                {
                    if (options.AllowUnmatched) rowProblems.Warn($"Product \"{code ?? barcode ?? name}\" was not found - kept as text only.");
                    else rowProblems.Error($"Product \"{code ?? barcode ?? name}\" was not found.");
                }
                CheckLength<HistoricalSalesInvoiceLine>("ProductName", "ProductName", hit?.Name ?? name, rowProblems);

                foreach (var e in rowProblems.Errors) problems.Error($"Row {r.Number}: {e}");
                foreach (var w in rowProblems.Warnings) problems.Warn($"Row {r.Number}: {w}");
                // A line with any error, or without a readable qty or price, stays out of the
                // totals; its invoice already carries an error.
                if (rowProblems.Errors.Count > 0 || qty == null || price == null) continue;

                // Work the line out from what is given.
                var preTax = qty.Value * price.Value * (1 - discountPct / 100m);
                var given = lineTotal;
                var tax = preTax * taxPct / 100m;
                // Tax is normally added on top. When a given LineTotal is within 0.05 of the
                // pre-tax amount, the price is taken as tax-inclusive and the tax is drawn out of
                // it. E.g. 2 × 115 at 15% with LineTotal 230: added tax would be 34.5, but since
                // 230 matches, tax is 230 − 230 / 1.15 = 30.
                if (given.HasValue && taxPct > 0 && Math.Abs((decimal)given - preTax) <= 0.05m)
                    tax = preTax - preTax / (1 + taxPct / 100m);
                // A given LineTotal is always stored as is; the worked total is used only when it
                // was blank.
                var total = preTax + tax;
                // Names fall back from the matched product to the given name, code, barcode, then
                // empty, so an unmatched line still has a label.
                lines.Add(new ParsedLine(hit?.Id, hit?.Code ?? code, hit?.Name ?? name ?? code ?? barcode ?? string.Empty,
                    r.Opt("Unit"), qty.Value, price.Value, discountPct, taxPct, given ?? total, tax));
            }

            // Total from the lines: line totals less the invoice discount plus other charges.
            // Sample sale: 1125 + 50 − 50 = 1125.
            var sum = lines.Sum(l => l.LineTotal) - discount + other;
            // Differences of up to 1 pass silently as rounding; larger ones warn, yet the stated
            // total still wins.
            if (statedTotal is decimal said && problems.Errors.Count == 0 && Math.Abs(said - sum) > 1m)
                problems.Warn($"InvoiceTotal says {said:N2} but the lines add up to {sum:N2}. The stated total is kept.");
            var finalTotal = statedTotal ?? sum;
            var mode = g.Select(r => r.Opt("PaymentMode")).FirstOrDefault(v => v != null);
            CheckLength<HistoricalSalesInvoice>("PaymentMode", "PaymentMode", mode, problems);
            // A blank AmountPaid means 0 for Credit in any case, and the full total for any other
            // or blank mode.
            var finalPaid = paidIn ?? (string.Equals(mode, "Credit", StringComparison.OrdinalIgnoreCase) ? 0m : finalTotal);

            var show = $"{(date.HasValue ? date.Value.ToString("yyyy-MM-dd") : "?")} - {showParty} - {finalTotal:N2} ({g.Count()} line(s))";
            // Same key shape as the live and archived sets, so matches ignore case and spaces
            // around the number, and the time of day.
            var key = KeyOf(invoiceNo, date, match?.Id, showParty);
            // A live invoice always causes a skip, even with UpdateExisting. Both duplicate checks
            // run only on error-free invoices, so errors stay visible.
            if (problems.Errors.Count == 0 && liveKeys.Contains(key))
            {
                result.Add(Skip(first.Number, invoiceNo, show, "A live invoice with this number and date already exists here - skipped."));
                continue;
            }
            // 0 means no archived copy; otherwise the copy's id, replaced only when UpdateExisting
            // is set.
            var existing = archived.GetValueOrDefault(key);
            if (problems.Errors.Count == 0 && existing != 0 && !options.UpdateExisting)
            {
                result.Add(Skip(first.Number, invoiceNo, show, "Already imported as history - skipped."));
                continue;
            }
            var notes = g.Select(r => r.Opt("Notes")).FirstOrDefault(v => v != null);
            var partyId = match?.Id;
            var partyCodeKept = match?.Code ?? partyCode;
            // Runs when the plan is applied. The old copy is removed and saved first, then the new
            // invoice is added and saved, so a replace takes two saves. Only new invoices raise
            // _created.
            async Task run(CancellationToken c)
            {
                if (existing != 0) await RemoveAsync(existing, c);
                Add(invoiceNo, date!.Value, partyId, partyCodeKept, showParty, mode, lines,
                    discount, other, finalTotal, finalPaid, notes);
                await Db.SaveChangesAsync(c);
                if (existing == 0) _created++;
            }
            // The item is told whether it replaces an archived copy.
            result.Add(Item(first.Number, invoiceNo, show, problems, existing != 0, run));
        }
        // Plan items come back in sheet order by each invoice's first row.
        return result.OrderBy(i => i.Row).ToList();
    }

    /// <summary>
    /// A parsable date becomes yyyy-MM-dd, so different spellings of one day group together;
    /// unparsable text groups by its raw form, and its error is reported later.
    /// </summary>
    private static string DateKey(MigrationRow r)
        => MigrationRow.TryParseDate(r.Text("InvoiceDate"), out var d) ? d.ToString("yyyy-MM-dd") : r.Text("InvoiceDate");

    /// <summary>
    /// Lower-cased code, else name, else empty; used only to split purchase groups.
    /// </summary>
    private string PartyKey(MigrationRow r)
        => (r.Opt(Party + "Code") ?? r.Opt(Party + "Name") ?? string.Empty).ToLowerInvariant();

    /// <summary>
    /// Builds number|day|party. The number is trimmed and lower-cased, the date keeps only its day
    /// and is empty when null, and the party part is empty for sales; for purchases it is the
    /// supplier id when known, else the lower-cased name. E.g. a sale numbered INV-7 with spaces
    /// around it gives inv-7|day|.
    /// </summary>
    private string KeyOf(string invoiceNo, DateTime? date, int? partyId, string partyName)
        => $"{invoiceNo.Trim().ToLowerInvariant()}|{date:yyyy-MM-dd}|{(_sales ? string.Empty : (partyId?.ToString() ?? partyName.ToLowerInvariant()))}";

    /// <summary>
    /// Keys of all live invoices, whatever their status, so any of them blocks a history import.
    /// </summary>
    private async Task<HashSet<string>> LiveKeysAsync(CancellationToken ct)
    {
        // One query; the key is built in memory.
        if (_sales)
            return (await Db.SalesInvoices.AsNoTracking().Select(i => new { i.InvoiceNo, i.InvoiceDate }).ToListAsync(ct))
                .Select(i => KeyOf(i.InvoiceNo, i.InvoiceDate, null, string.Empty)).ToHashSet();
        return (await Db.PurchaseInvoices.AsNoTracking().Select(i => new { i.InvoiceNo, i.InvoiceDate, i.SupplierId }).ToListAsync(ct))
            .Select(i => KeyOf(i.InvoiceNo, i.InvoiceDate, i.SupplierId, string.Empty)).ToHashSet();
    }

    private async Task<Dictionary<string, int>> ArchivedKeysAsync(CancellationToken ct)
    {
        // A key seen twice keeps the later row's id.
        var map = new Dictionary<string, int>();
        if (_sales)
        {
            var rows = await Db.Set<HistoricalSalesInvoice>().AsNoTracking().Select(i => new { i.Id, i.InvoiceNo, i.InvoiceDate }).ToListAsync(ct);
            foreach (var i in rows) map[KeyOf(i.InvoiceNo, i.InvoiceDate, null, string.Empty)] = i.Id;
        }
        else
        {
            var rows = await Db.Set<HistoricalPurchaseInvoice>().AsNoTracking()
                .Select(i => new { i.Id, i.InvoiceNo, i.InvoiceDate, i.SupplierId, i.SupplierName }).ToListAsync(ct);
            // An unmatched supplier was stored with a null id, so its key falls back to the stored
            // name, the same shown name AnalyzeAsync keys it by.
            foreach (var i in rows) map[KeyOf(i.InvoiceNo, i.InvoiceDate, i.SupplierId, i.SupplierName)] = i.Id;
        }
        return map;
    }

    /// <summary>
    /// Loads one history invoice with its lines as tracked entities, deletes both and saves at
    /// once. FirstAsync throws if the id no longer exists.
    /// </summary>
    private async Task RemoveAsync(int id, CancellationToken ct)
    {
        if (_sales)
        {
            var old = await Db.Set<HistoricalSalesInvoice>().Include(i => i.Lines).FirstAsync(i => i.Id == id, ct);
            Db.RemoveRange(old.Lines);
            Db.Remove(old);
        }
        else
        {
            var old = await Db.Set<HistoricalPurchaseInvoice>().Include(i => i.Lines).FirstAsync(i => i.Id == id, ct);
            Db.RemoveRange(old.Lines);
            Db.Remove(old);
        }
        await Db.SaveChangesAsync(ct);
    }

    private void Add(string invoiceNo, DateTime date, int? partyId, string? partyCode, string partyName,
        string? mode, List<ParsedLine> lines, decimal discount, decimal other, decimal total, decimal paid, string? notes)
    {
        // Invoice tax is the sum of line taxes, rounded to 2 places with halves away from zero;
        // SubTotal is line totals less that tax, before the invoice discount and charges. E.g.
        // lines of 230 (tax 30) and 115 (tax 15) give tax 45 and SubTotal 300.
        var tax = Math.Round(lines.Sum(l => l.Tax), 2, MidpointRounding.AwayFromZero);
        var taxable = lines.Sum(l => l.LineTotal) - tax;
        if (_sales)
        {
            var i = new HistoricalSalesInvoice
            {
                ImportBatchNo = BatchNo, InvoiceNo = invoiceNo, InvoiceDate = date, CustomerId = partyId,
                CustomerCode = partyCode, CustomerName = partyName, PaymentMode = mode, SubTotal = taxable,
                DiscountAmount = discount, TaxAmount = tax, NetTotal = total, AmountPaid = paid, Notes = notes,
            };
            foreach (var l in lines)
                i.Lines.Add(new HistoricalSalesInvoiceLine
                {
                    ProductId = l.ProductId, ProductCode = l.ProductCode, ProductName = l.ProductName, UnitName = l.Unit,
                    Qty = l.Qty, UnitPrice = l.Price, DiscountPct = l.DiscountPct, TaxPct = l.TaxPct, LineTotal = l.LineTotal,
                });
            // Only added to the context; the run step saves it.
            Db.Add(i);
        }
        else
        {
            var i = new HistoricalPurchaseInvoice
            {
                ImportBatchNo = BatchNo, InvoiceNo = invoiceNo, InvoiceDate = date, SupplierId = partyId,
                SupplierCode = partyCode, SupplierName = partyName, PaymentMode = mode, SubTotal = taxable,
                DiscountAmount = discount, TaxAmount = tax, OtherCharges = other, TotalAmount = total,
                PaidAmount = paid, Notes = notes,
            };
            foreach (var l in lines)
                i.Lines.Add(new HistoricalPurchaseInvoiceLine
                {
                    ProductId = l.ProductId, ProductCode = l.ProductCode, ProductName = l.ProductName, UnitName = l.Unit,
                    Qty = l.Qty, UnitCost = l.Price, DiscountPct = l.DiscountPct, TaxPct = l.TaxPct, LineTotal = l.LineTotal,
                });
            Db.Add(i);
        }
    }

    public override Task FinishAsync(MigrationOptionsDto options, CancellationToken ct)
    {
        // Records how many history invoices this run created, and nothing when none were.
        if (_created > 0 && DemoModule != null) DemoMode.Record(DemoModule, _created);
        return Task.CompletedTask;
    }

    private sealed record PartyRef(int Id, string Code, string Name);
    private sealed record ProductRef(int Id, string Code, string Name);
    /// <summary>
    /// One validated line with its worked tax; Price holds the unit price or unit cost, by kind.
    /// </summary>
    private sealed record ParsedLine(int? ProductId, string ProductCode, string ProductName, string? Unit,
        decimal Qty, decimal Price, decimal DiscountPct, decimal TaxPct, decimal LineTotal, decimal Tax);
}
