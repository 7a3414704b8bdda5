/*
 * Turns document facts into bill rows at a chosen level (lines, documents, days, products or
 * sub-accounts). Each row is an Item that holds keyed values plus typed Qty, Amount, Date and
 * Product fields, which sorting and grouping read. The charges section resolves its columns once,
 * builds and sorts the rows, then nests them recursively into group headers, detail rows and
 * subtotals, ending with a grand total. Detail cells and sum rows follow the resolved column
 * order, so the column list has to be fixed before any row is emitted.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Billing;

/// <summary>
/// The report engine that assembles a <see cref="BillPreviewDto"/>: the
/// definition's rows at the chosen level, grouped and sorted, with bilingual
/// headers, resolved columns and per-column formatted cells, plus an optional
/// charges section.
/// </summary>
internal sealed partial class BillingEngine
{
    // ------------- aggregation -------

    private static void Amounts(Item it, IEnumerable<LineFact> lines)
    {
        // Materialise the sequence once so the six sums below don't each re-enumerate a lazy
        // source such as a SelectMany over a group.
        var l = lines as IList<LineFact> ?? lines.ToList();
        it["Qty"] = l.Sum(x => x.Qty);
        it["Gross"] = R(l.Sum(x => x.Gross));
        it["Discount"] = R(l.Sum(x => x.Discount));
        it["Taxable"] = l.Sum(x => x.Taxable);
        it["Vat"] = l.Sum(x => x.Vat);
        it["Total"] = l.Sum(x => x.Total);
        // The typed Qty and Amount copy the Qty and Total sums, and the Quantity and Amount sorts
        // read these fields.
        it.Qty = (decimal)it["Qty"]!;
        it.Amount = (decimal)it["Total"]!;
    }

    /// <summary>
    /// Emits one Item per line, per document, per calendar day, per (product, unit) pair or per
    /// customer, depending on the level; a level not listed yields an empty list.
    /// </summary>
    private static List<Item> Items(BillRowLevel level, List<DocFact> docs)
    {
        var rows = new List<Item>();
        switch (level)
        {
            case BillRowLevel.Lines:
                foreach (var d in docs) foreach (var l in d.Lines)
                    {
                        var it = new Item();
                        DocValues(it, d);
                        it["Date"] = l.Date;
                        it.Date = l.Date;
                        it["ProductCode"] = l.ProductCode;
                        it["Product"] = l.Product;
                        it["ProductArabic"] = l.ProductArabic;
                        it["ProductUrdu"] = l.ProductUrdu;
                        it["Category"] = l.Category;
                        it["Unit"] = l.Unit;
                        it["BatchNo"] = l.BatchNo;
                        it["Expiry"] = l.Expiry;
                        it["Rate"] = l.Rate;
                        it["DiscountPct"] = l.DiscountPct;
                        it["VatPct"] = l.VatPct;
                        // These keys are written only when the line has a value, so anything
                        // DocValues stored under them stays in place otherwise.
                        if (l.SlipNo != null) it["SlipNo"] = l.SlipNo;
                        if (l.VehicleReg != null) it["VehicleReg"] = l.VehicleReg;
                        it["MeterQty"] = l.MeterQty;
                        // Variance is the meter reading minus the line quantity, e.g. meter 1000
                        // and qty 980 give 20; with no meter reading the cell is null.
                        it["Variance"] = l.MeterQty.HasValue ? (object)(l.MeterQty.GetValueOrDefault() - l.Qty) : null!;
                        // A one-element array makes Amounts total just this line.
                        Amounts(it, new[] { l });
                        it.Product = l.Product;
                        rows.Add(it);
                    }
                break;
            case BillRowLevel.Documents:
                foreach (var d in docs)
                {
                    var it = new Item();
                    DocValues(it, d);
                    Amounts(it, d.Lines);
                    it["Items"] = d.Lines.Count;
                    it["PaidAtSale"] = d.PaidShare;
                    it["OnAccount"] = d.OnAccount;
                    it["MeterQty"] = d.MeterQty;
                    // At document level, variance compares the meter with DeliveredQty rather than
                    // with summed line quantities, and needs both values to be present.
                    it["Variance"] = d.MeterQty.HasValue && d.DeliveredQty.HasValue ? (object)(d.MeterQty.GetValueOrDefault() - d.DeliveredQty.GetValueOrDefault()) : null!;
                    it["Guests"] = d.Guests;
                    // A document row takes its Product from its first line, or "" when it has no
                    // lines, so product sorting and grouping at this level use that first line.
                    it.Product = d.Lines.FirstOrDefault()?.Product ?? "";
                    rows.Add(it);
                }
                break;
            case BillRowLevel.Days:
                // Documents are grouped on the date part only, so two sales at different times on
                // the same day share a row.
                foreach (var g in docs.GroupBy(d => d.Date.Date))
                {
                    var it = new Item { Date = g.Key };
                    it["Date"] = g.Key;
                    Amounts(it, g.SelectMany(d => d.Lines));
                    it["Documents"] = g.Count();
                    it["PaidAtSale"] = g.Sum(d => d.PaidShare);
                    it["OnAccount"] = g.Sum(d => d.OnAccount);
                    rows.Add(it);
                }
                break;
            case BillRowLevel.Products:
                // The key includes Unit, so one product sold in two units gives two rows; codes,
                // names and category come from the group's first line.
                foreach (var g in docs.SelectMany(d => d.Lines).GroupBy(l => (l.ProductId, l.Unit)))
                {
                    var first = g.First();
                    var it = new Item { Product = first.Product, Date = g.Min(l => l.Date) };
                    it["ProductCode"] = first.ProductCode;
                    it["Product"] = first.Product;
                    it["ProductArabic"] = first.ProductArabic;
                    it["ProductUrdu"] = first.ProductUrdu;
                    it["Category"] = first.Category;
                    it["Unit"] = first.Unit;
                    Amounts(it, g);
                    // Counts distinct document ids, so a product appearing twice in one document
                    // counts that document once.
                    it["Documents"] = g.Select(l => l.Doc.Id).Distinct().Count();
                    var sold = g.Sum(l => l.Qty);
                    // The weighted average rate is gross over quantity, e.g. gross 150 over qty 4
                    // gives 37.5; a zero quantity gives null instead of dividing by zero.
                    it["Rate"] = sold == 0 ? null! : R(g.Sum(l => l.Gross) / sold);
                    rows.Add(it);
                }
                break;
            case BillRowLevel.SubAccounts:
                // Grouped by CustomerId; the party details come from the first document and the
                // row's date is the earliest document date.
                foreach (var g in docs.GroupBy(d => d.CustomerId))
                {
                    var first = g.First();
                    var it = new Item { Date = g.Min(d => d.Date) };
                    AccountValues(it, first.Party);
                    Amounts(it, g.SelectMany(d => d.Lines));
                    it["Documents"] = g.Count();
                    it["PaidAtSale"] = g.Sum(d => d.PaidShare);
                    it["OnAccount"] = g.Sum(d => d.OnAccount);
                    rows.Add(it);
                }
                break;
        }
        return rows;
    }

    /// <summary>True when the grouping column exists in the query at this level.</summary>
    private static bool GroupFits(BillGroupBy g, BillRowLevel level) => g switch
    {
        BillGroupBy.None => false,
        BillGroupBy.Product or BillGroupBy.Category => level is BillRowLevel.Lines or BillRowLevel.Products,
        BillGroupBy.VatRate => level is BillRowLevel.Lines,
        BillGroupBy.Day => level is BillRowLevel.Lines or BillRowLevel.Documents,
        BillGroupBy.Week or BillGroupBy.Month => level is BillRowLevel.Lines or BillRowLevel.Documents or BillRowLevel.Days,
        _ => level is BillRowLevel.Lines or BillRowLevel.Documents,
    };

    /// <summary>
    /// The group key (chronologically ordered where it is a date) and its caption.
    /// </summary>
    private static (IComparable Key, string Caption) GroupOf(BillGroupBy g, Item it, Formats fmt, Words w)
    {
        // A null or empty value becomes "-", so rows with no value fall into one "-" group.
        string Text(string key) => it[key]?.ToString() is { Length: > 0 } x ? x : "-";
        (IComparable Key, string Caption) Week(DateTime start)
        {
            // A week spans its start date plus six days, both shown in the caption.
            var e = start.AddDays(6);
            return ((IComparable)start, $"{w.Primary(BillingCatalog.Words["Week"])} {fmt.Date(start)} - {fmt.Date(e)}");
        }
        // Week start is found with (DayOfWeek + 6) % 7 days back, e.g. Sunday (0) steps back 6 and
        // Wednesday (3) steps back 2, so weeks begin on Monday. The sub-account key joins the name
        // and id with \x01, so same-named accounts stay apart. A VatPct that isn't a decimal keys
        // as 0.
        return g switch
        {
            BillGroupBy.SubAccount => ((IComparable)(it.Account + "\x01" + it.CustomerId), $"{it["SubAccountCode"]} - {it.Account}"),
            BillGroupBy.Product => (it.Product, it.Product),
            BillGroupBy.Day => ((IComparable)it.Date.Date, fmt.Date(it.Date)),
            BillGroupBy.Week => Week(it.Date.Date.AddDays(-(((int)it.Date.DayOfWeek + 6) % 7))),
            BillGroupBy.Month => ((IComparable)new DateTime(it.Date.Year, it.Date.Month, 1), w.MonthName(it.Date)),
            BillGroupBy.Vehicle => (Text("VehicleReg"), Text("VehicleReg")),
            BillGroupBy.Tanker => (Text("Tanker"), Text("Tanker")),
            BillGroupBy.Trip => (Text("TripNo"), Text("TripNo")),
            BillGroupBy.Warehouse => (Text("Warehouse"), Text("Warehouse")),
            BillGroupBy.VatRate => (it["VatPct"] is decimal d ? d : 0m, fmt.Percent(it["VatPct"] as decimal? ?? 0m)),
            BillGroupBy.Category => (Text("Category"), Text("Category")),
            _ => ((IComparable)"", ""),
        };
    }

    private static IEnumerable<Item> Sort(IEnumerable<Item> items, BillingDefinition def)
    {
        // Primary order comes from SortBy, and any other value sorts by date.
        IOrderedEnumerable<Item> ord = def.SortBy switch
        {
            BillSortBy.DocumentNo => def.SortDescending ? items.OrderByDescending(i => i.DocNo, StringComparer.OrdinalIgnoreCase) : items.OrderBy(i => i.DocNo, StringComparer.OrdinalIgnoreCase),
            BillSortBy.Product => def.SortDescending ? items.OrderByDescending(i => i.Product, StringComparer.CurrentCultureIgnoreCase) : items.OrderBy(i => i.Product, StringComparer.CurrentCultureIgnoreCase),
            BillSortBy.Quantity => def.SortDescending ? items.OrderByDescending(i => i.Qty) : items.OrderBy(i => i.Qty),
            BillSortBy.Amount => def.SortDescending ? items.OrderByDescending(i => i.Amount) : items.OrderBy(i => i.Amount),
            BillSortBy.SubAccount => def.SortDescending ? items.OrderByDescending(i => i.Account, StringComparer.CurrentCultureIgnoreCase) : items.OrderBy(i => i.Account, StringComparer.CurrentCultureIgnoreCase),
            _ => def.SortDescending ? items.OrderByDescending(i => i.Date) : items.OrderBy(i => i.Date),
        };
        // Ties are always broken ascending, by date and then by document number compared ordinally
        // without case, even when the primary order is descending.
        return ord.ThenBy(i => i.Date).ThenBy(i => i.DocNo, StringComparer.OrdinalIgnoreCase);
    }

    // ------------------------- columns and cells -----------------------------

    /// <summary>
    /// The bill's columns: the definition's chosen columns, falling back to the
    /// standard set for the grid; then the bilingual headers and widths.
    /// </summary>
    private static List<(BillColumnDefDto Def, BillColumnOutDto Out)> ResolveColumns(
        BillingDefinition def, bool ledger, string businessType, Words w)
    {
        // Duplicate keys are compared without case and the first occurrence is kept.
        var chosen = ApplicableColumns(def.Columns, def, ledger, businessType).GroupBy(c => c.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        // When no chosen column applies, the ledger default set or the default set for the row
        // level is used.
        if (chosen.Count == 0)
            chosen = (ledger ? DefaultLedgerColumns : DefaultColumns[def.Rows]).Select(k => new BillColumn { Key = k }).ToList();
        var list = new List<(BillColumnDefDto Def, BillColumnOutDto Out)>();
        // The "#" row-number column is added only for non-ledger bills that ask for it, at a fixed
        // width of 0.35.
        if (def.RowNumbers && !ledger)
        {
            var (en, ar) = w.Pick(null, null, BillingCatalog.Words["No"]);
            list.Add((new BillColumnDefDto("#", BillColumnKind.Integer, "", [], [], false, BillingCatalog.Words["No"], false),
                new BillColumnOutDto("#", en, ar, BillColumnKind.Integer, 0.35, false)));
        }
        foreach (var sel in chosen)
        {
            var defn = BillingCatalog.ColumnByKey[sel.Key];
            var (en, ar) = w.Pick(sel.Caption, sel.CaptionAr, defn.Text);
            // A positive width is clamped to 0.2..6, and zero or a negative width takes the kind's
            // default. A width of exactly 1 is also replaced by the default, e.g. 1.2 for a Date
            // column.
            var width = sel.Width > 0 ? Math.Clamp(sel.Width, 0.2, 6) : DefaultWidth(defn);
            if (sel.Width == 1) width = DefaultWidth(defn);
            list.Add((defn, new BillColumnOutDto(defn.Key, en, ar, defn.Kind, width, defn.Total)));
        }
        return list;
    }

    /// <summary>Default width per column.</summary>
    private static double DefaultWidth(BillColumnDefDto c) => c.Kind switch
    {
        BillColumnKind.Integer => 0.7,
        BillColumnKind.Quantity => 0.7,
        BillColumnKind.Money => 1.0,
        BillColumnKind.Percent => 1.0,
        BillColumnKind.Date => 1.2,
        BillColumnKind.DateTime => 1.45,
        _ when c.Key is "Product" or "SubAccount" or "Description" or "ProductArabic" or "ProductUrdu" or "Notes" => 2.4,
        _ when c.Key is "DocumentNo" or "DeliveryNo" or "OrderNo" => 1.5,
        _ => 1.2,
    };

    // --------------------------- charges section -----------------------------

    private BillSectionDto ChargesSection(BillingDefinition def, List<DocFact> docs, bool multi,
        BillScope scope, string businessType, Words w, Formats fmt)
    {
        var section = new BillSectionDto { Kind = "charges" };
        (section.Title, section.Title2) = w.Pick(null, null, BillingCatalog.Words["Charges"]);
        var cols = ResolveColumns(def, false, businessType, w);
        section.Columns = cols.Select(c => c.Out).ToList();
        var levels = new List<BillGroupBy>();
        // The sub-account level goes first, and only for multi-customer bills outside customer
        // scope, when the definition asks for it and the row level supports it.
        if (multi && scope != BillScope.Customer && def.GroupHeadAccountBySubAccount
            && GroupFits(BillGroupBy.SubAccount, def.Rows)) levels.Add(BillGroupBy.SubAccount);
        // The definition's own grouping is appended if the level supports it and it isn't already
        // the sub-account level.
        if (GroupFits(def.GroupBy, def.Rows) && !levels.Contains(def.GroupBy)) levels.Add(def.GroupBy);
        // Rows are sorted before grouping; Enumerable.GroupBy keeps keys in order of first
        // appearance, so groups follow the sort order.
        var chg = Sort(Items(def.Rows, docs), def).ToList();
        // One counter is shared across all groups, so row numbers run on through the whole
        // section.
        var rowNo = 0;
        GroupAt(chg, 0, null);
        // The grand total row is added only when there is at least one row.
        if (chg.Count > 0)
            section.Rows.Add(TotalRow(cols, chg, BillRowType.Total, w.Primary(BillingCatalog.Words["Total"]), fmt));
        return section;

        void GroupAt(List<Item> rows, int depth, object[]? values)
        {
            // Past the last grouping level the recursion stops and writes detail rows.
            var group = depth < levels.Count ? levels[depth] : BillGroupBy.None;
            if (group == BillGroupBy.None)
            {
                foreach (var it in rows)
                    section.Rows.Add(Detail(cols, it, ++rowNo, fmt));
                return;
            }
            foreach (var g in rows.GroupBy(it => GroupOf(group, it, fmt, w), GroupEq))
            {
                var (_, caption) = g.Key;
                // The key path grows with depth, e.g. sub-account then month gives [accountKey,
                // monthStart], so each header and subtotal carries its full group path.
                var key = (object[]?)[.. values ?? [], g.Key.Key];
                var (ca, cb) = w.Pick(caption, null, BillingCatalog.Words["Total"]);
                var head = new BillRowDto { Type = BillRowType.Group, GroupText = caption, GroupText2 = cb, GroupValues = key };
                // Head sums are shown only on outer levels; the innermost group's totals appear
                // only in its subtotal row.
                if (def.Subtotals && depth + 1 < levels.Count) head.Sums = Sums(g, fmt);
                section.Rows.Add(head);
                GroupAt(g.ToList(), depth + 1, key);
                // Every group closes with a subtotal row, and with subtotals off it still gets one
                // empty cell per column so it lines up with the columns.
                section.Rows.Add(new BillRowDto { Type = BillRowType.Subtotal, GroupText = $"{ca} ({cb})", GroupText2 = null, GroupValues = key,
                    Sums = def.Subtotals ? Sums(g, fmt) : EmptySums(fmt) });
            }
            // Nested levels with subtotals on add one more subtotal over all rows of the parent
            // group.
            if (depth > 0 && def.Subtotals)
                section.Rows.Add(new BillRowDto { Type = BillRowType.Subtotal, GroupValues = values, Sums = Sums(rows, fmt) });
            return;
        }

        // A group's column sums, lined up with the section's columns; none where sums are off.
        List<string> Sums(IEnumerable<Item> set, Formats f) => TotalRow(cols, set.ToList(), BillRowType.Subtotal, "", f).Text;
        // One null per column, keeping the sum list aligned with the columns.
        List<string> EmptySums(Formats f) => cols.Select(_ => (string)null!).ToList();
    }

    /// <summary>
    /// Produces one formatted text and one number per resolved column, in column order.
    /// </summary>
    private static BillRowDto Detail(List<(BillColumnDefDto Def, BillColumnOutDto Out)> cols, Item it, int no, Formats fmt)
    {
        var row = new BillRowDto { Type = BillRowType.Detail };
        foreach (var (def, _) in cols)
        {
            // The "#" column shows the running row number instead of an item value.
            var value = def.Key == "#"? (object)no : it[def.Key];
            row.Text.Add(fmt.Cell(value, def.Kind));
            row.Numbers.Add(Number(value));
        }
        return row;
    }
}
