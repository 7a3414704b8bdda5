/*
 * Builds the sections of a billing statement: a ledger, receipt and return lists, a product
 * statement, a per-sub-account statement and a VAT summary. Every builder first fixes its columns,
 * either through ResolveColumns for the ledger or through Fixed with glossary headers for the
 * rest. It then adds rows and ends with a total row. Each row carries printed text and raw numbers
 * side by side, so totals are summed from the numbers rather than re-parsed from text. AddRow and
 * AddTotal are positional: values must be passed in the same order as the columns were declared.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services.Billing;

// The section builders (ledger / money lists / product / sub-account / VAT) and the small helpers
// they share: glossary rows and fixed-schema sections.
internal sealed partial class BillingEngine
{
    /// <summary>
    /// Only boxed decimal and int count as numbers; any other value, such as a string, a date, a
    /// double or null, yields null, and summing code treats that as 0.
    /// </summary>
    static decimal? Number(object? v) => v is decimal d ? d : v is int i ? i : null;

    /// <summary>
    /// Builds a total row over items for ledger-style columns; columns not flagged Total get null
    /// text and a null number so the row stays aligned with the columns.
    /// </summary>
    static BillRowDto TotalRow(
        List<(BillColumnDefDto Def, BillColumnOutDto Out)> cols, IReadOnlyCollection<Item> items, BillRowType type, string label,
        Formats fmt)
    {
        var row = new BillRowDto { Type = type, Label = label };
        foreach (var (cd, _) in cols)
        {
            if (!cd.Total) { row.Text.Add(null); row.Numbers.Add(null); continue; }
            // A missing or non-numeric cell adds 0, so a column with no numeric values totals 0
            // rather than null.
            var sum = items.Sum(i => Number(i[cd.Key]) ?? 0);
            // For Integer columns only the printed text is truncated toward zero, for example a
            // sum of 12.7 prints from 12, while Numbers keeps 12.7.
            row.Text.Add(fmt.Cell(cd.Kind == BillColumnKind.Integer ? (decimal)(int)sum : sum, cd.Kind));
            row.Numbers.Add(sum);
        }
        return row;
    }

    // -- fixed sections -------------------------------------------------------------------------
    // Ledger: rows = transactions, columns = entry fields. Invoices, receipts and returns all
    // become debit/credit rows.
    RetailPOS.Application.DTOs.BillSectionDto LedgerSection(BillingDefinition def,
        List<DocFact> docs, List<ReceiptX> receipts, List<ReturnX> returns, Dictionary<int, decimal> openings,
        List<PartyX> parties, bool multi, string businessType, Words w, Formats fmt)
    {
        var s = new RetailPOS.Application.DTOs.BillSectionDto { Kind = "ledger" };
        (s.Title, s.Title2) = w.Pick(null, null, BillingCatalog.Words["Statement"]);
        // The second argument to ResolveColumns is passed as true.
        var cols = ResolveColumns(def, true, businessType, w);
        s.Columns = cols.Select(c => c.Out).ToList();

        // Invoices, receipts and returns are collected into one item list so that the grouping,
        // totals and closing balance below all work over the same set.
        var items = new List<Item>();
        foreach (var d in docs)
        {
            var it = new Item();
            DocValues(it, d);
            it["Description"] = Lvl("Invoice") + (d.Lines.Count == 1 ? " - " + d.Lines[0].Product : "");
            it["Qty"] = d.Qty;
            it["Debit"] = d.Total;
            // A zero paid share leaves Credit null rather than 0, so the cell prints empty instead
            // of showing a zero credit.
            it["Credit"] = d.PaidShare == 0 ? null : d.PaidShare;
            it.Amount = d.Total;
            items.Add(it);
        }
        foreach (var r in receipts)
        {
            var it = new Item { Date = r.Date, DocNo = r.No };
            // First throws if no party has the receipt's CustomerId, so every receipt and return
            // must belong to a listed party.
            AccountValues(it, parties.First(p => p.Id == r.CustomerId));
            it["Date"] = r.Date;
            it["DocumentNo"] = r.No;
            it["PaymentMode"] = r.Mode;
            it["Description"] = Lvl("Receipt") + " - " + r.Mode
                + (string.IsNullOrWhiteSpace(r.Reference) ? "" : " - " + r.Reference);
            it["Credit"] = r.Amount;
            items.Add(it);
        }
        foreach (var r in returns)
        {
            var it = new Item { Date = r.Date, DocNo = r.No };
            AccountValues(it, parties.First(p => p.Id == r.CustomerId));
            it["Date"] = r.Date;
            it["DocumentNo"] = r.No;
            it["Description"] = Lvl("Return") + (r.InvoiceNo == null ? "" : " - " + r.InvoiceNo);
            it["Credit"] = r.Amount;
            items.Add(it);
        }

        // Grouping happens only when both multi and the definition's flag are set; otherwise every
        // item goes into one block with no account label.
        if (multi && def.GroupHeadAccountBySubAccount)
        {
            foreach (var p in parties)
            {
                // Items are matched to a party by their CustomerId, so an item whose CustomerId
                // matches no listed party appears in no block but is still counted in the grand
                // total below.
                var its = items.Where(e => e.CustomerId == p.Id).ToList();
                var open = openings.GetValueOrDefault(p.Id);
                // A party with no items and a zero opening is left out; a party with only an
                // opening balance still gets a block.
                if (its.Count == 0 && open == 0) continue;
                AccountBlock(its, open, p.Code + " - " + p.Name);
            }
            var total = TotalRow(cols, items, BillRowType.Total, Lvl("Total"), fmt);
            var balIdx = cols.FindIndex(c => c.Def.Key == "Balance");
            if (balIdx >= 0)
            {
                // a closing balance is debit minus credit - a figure even when the other columns
                // (Date, lines, mode, reference) have no single value to print
                var close = openings.Values.Sum() + items.Sum(e => (Number(e["Debit"]) ?? 0) - (Number(e["Credit"]) ?? 0));
                total.Text[balIdx] = fmt.Cell(close, BillColumnKind.Money);
                total.Numbers[balIdx] = close;
            }
            s.Rows.Add(total);
        }
        else AccountBlock(items, openings.Values.Sum(), null);
        return s;

        // Each block gets its own LedgerCtx, created fresh on every call, and WriteAccount writes
        // the block's rows into s through it.
        void AccountBlock(List<Item> list, decimal openingAmt, string? acct)
        {
            var ctx = new LedgerCtx(s, def, cols, w, fmt);
            WriteAccount(list, openingAmt, acct, ref ctx);
        }
        // A ledger word in the bill's language.
        string Lvl(string key) => w.Primary(Word(key));
    }
    /// <summary>
    /// Creates a section with its title and columns only; callers add rows with AddRow and finish
    /// with AddTotal.
    /// </summary>
    static RetailPOS.Application.DTOs.BillSectionDto Fixed(string kind, string titleKey, Words w, params (string Key, BillText Header, BillColumnKind Kind, double Width, bool Total)[] cols)
    {
        var s = new RetailPOS.Application.DTOs.BillSectionDto { Kind = kind };
        (s.Title, s.Title2) = w.Pick(null, null, BillingCatalog.Words[titleKey]);
        foreach (var c in cols)
        {
            var p = w.Pick(null, null, c.Header);
            s.Columns.Add(new BillColumnOutDto(c.Key, p.Primary, p.Secondary, c.Kind, c.Width, c.Total));
        }
        return s;
    }
    // Column headers reuse the glossary's bilingual headers.
    static BillText Col(string key) => BillingCatalog.ColumnByKey[key].Text;
    static BillText Word(string key) => BillingCatalog.Words[key];

    /// <summary>
    /// Values map to columns by position: missing trailing values become null cells and values
    /// beyond the column count are ignored.
    /// </summary>
    static void AddRow(RetailPOS.Application.DTOs.BillSectionDto s, Formats fmt, params object?[] values)
    {
        var row = new BillRowDto();
        for (int i = 0; i < s.Columns.Count; i++)
        {
            var v = i < values.Length ? values[i] : null;
            row.Text.Add(fmt.Cell(v, s.Columns[i].Kind));
            row.Numbers.Add(Number(v));
        }
        s.Rows.Add(row);
    }
    /// <summary>
    /// Sums only rows whose Type is Detail, so earlier total rows are not counted twice; columns
    /// not flagged Total stay null.
    /// </summary>
    static void AddTotal(RetailPOS.Application.DTOs.BillSectionDto s, Formats fmt, Words w)
    {
        var row = new BillRowDto { Type = BillRowType.Total, Label = w.Primary(Word("Total")) };
        for (int i = 0; i < s.Columns.Count; i++)
        {
            if (!s.Columns[i].Total) { row.Text.Add(null); row.Numbers.Add(null); continue; }
            var sum = s.Rows.Where(r => r.Type == BillRowType.Detail).Sum(r => r.Numbers[i] ?? 0);
            row.Text.Add(fmt.Cell(sum, s.Columns[i].Kind));
            row.Numbers.Add(sum);
        }
        s.Rows.Add(row);
    }

    // Receipts section - ungrouped: one row per receipt.
    static RetailPOS.Application.DTOs.BillSectionDto ReceiptsSection(List<ReceiptX> receipts,
        Dictionary<int, PartyX> parties, bool multi, Words w, Formats fmt)
    {
        // The optional SubAccount column is inserted third, and the matching value is inserted at
        // the same position below, keeping values and columns aligned.
        var specs = new List<(string Key, BillText Head, BillColumnKind Kind, double W, bool T)>
        {
            ("Date", Col("Date"), BillColumnKind.Date, 1, false),
            ("ReceiptNo", Word("ReceiptNo"), BillColumnKind.Text, 1.2, false),
        };
        if (multi) specs.Add(("SubAccount", Col("SubAccount"), BillColumnKind.Text, 2, false));
        specs.Add(("Mode", Word("Mode"), BillColumnKind.Text, 1, false));
        specs.Add(("Reference", Word("Reference"), BillColumnKind.Text, 1.5, false));
        specs.Add(("Amount", Col("Total"), BillColumnKind.Money, 1.1, true));
        var s = Fixed("receipts", "Receipts", w, specs.ToArray());

        foreach (var r in receipts)
        {
            var vals = new List<object?> { r.Date, r.No };
            // The dictionary indexer throws if the receipt's CustomerId is not a key in parties.
            if (multi) vals.Add(parties[r.CustomerId].Name);
            vals.Add(r.Mode); vals.Add(r.Reference); vals.Add(r.Amount);
            AddRow(s, fmt, vals.ToArray());
        }
        AddTotal(s, fmt, w);
        return s;
    }

    // Returns section - ungrouped: one row per sale return / credit note.
    static RetailPOS.Application.DTOs.BillSectionDto ReturnsSection(List<ReturnX> returns,
        Dictionary<int, PartyX> parties, bool multi, Words w, Formats fmt)
    {
        // Invoice holds the return's InvoiceNo, which may be null and then prints as an empty
        // cell.
        var specs = new List<(string Key, BillText Head, BillColumnKind Kind, double W, bool T)>
        {
            ("Date", Col("Date"), BillColumnKind.Date, 1, false),
            ("ReturnNo", Word("ReturnNo"), BillColumnKind.Text, 1.2, false),
            ("Invoice", Col("DocumentNo"), BillColumnKind.Text, 1.2, false),
        };
        if (multi) specs.Add(("SubAccount", Col("SubAccount"), BillColumnKind.Text, 2, false));
        specs.Add(("Amount", Col("Total"), BillColumnKind.Money, 1.1, true));
        var s = Fixed("returns", "Returns", w, specs.ToArray());
        foreach (var r in returns)
        {
            var vals = new List<object?> { r.Date, r.No, r.InvoiceNo };
            // As in the receipts section, this throws if the return's CustomerId is not a key in
            // parties.
            if (multi) vals.Add(parties[r.CustomerId].Name);
            vals.Add(r.Amount);
            AddRow(s, fmt, vals.ToArray());
        }
        AddTotal(s, fmt, w);
        return s;
    }

    // Product statement: one row per product per unit, with quantity, average rate and total.
    static RetailPOS.Application.DTOs.BillSectionDto ProductSection(List<LineFact> lines, Words w, Formats fmt)
    {
        var s = Fixed("products", "Products", w,
            ("Product", Col("Product"), BillColumnKind.Text, 2.6, false),
            ("Unit", Col("Unit"), BillColumnKind.Text, 0.8, false),
            ("Qty", Col("Qty"), BillColumnKind.Quantity, 1, true),
            ("Rate", Col("Rate"), BillColumnKind.Price, 1, false),
            ("Total", Col("Total"), BillColumnKind.Money, 1.2, true));
        // Groups by product id together with unit, so one product sold in two units gives two
        // rows. Groups are ordered by the first line's product name using the current culture,
        // ignoring case.
        foreach (var g in lines.GroupBy(l => (l.ProductId, l.Unit)).OrderBy(g => g.First().Product, StringComparer.CurrentCultureIgnoreCase))
        {
            var qty = g.Sum(l => l.Qty);
            // The rate is gross divided by quantity and is passed through R; for example a
            // quantity of 4 and a gross of 10 give 2.5 before R. A zero quantity yields a null
            // rate instead of dividing by zero. The Rate column is not totalled.
            AddRow(s, fmt, w.ProductName(g.First()), g.Key.Unit, qty,
                qty == 0 ? null : R(g.Sum(l => l.Gross) / qty),
                g.Sum(l => l.Total));
        }
        AddTotal(s, fmt, w);
        return s;
    }

    // Sub-account statement: one row per sub-account.
    static RetailPOS.Application.DTOs.BillSectionDto SubAccountSection(List<PartyX> parties,
        List<DocFact> docs, List<ReceiptX> receipts, List<ReturnX> returns,
        Dictionary<int, decimal> openings, Words w, Formats fmt)
    {
        var s = Fixed("subaccounts", "SubAccounts", w,
            ("Code", Col("SubAccountCode"), BillColumnKind.Text, 1, false), ("Account", Col("SubAccount"), BillColumnKind.Text, 2.2, false),
            ("Opening", Word("Opening"), BillColumnKind.Money, 1.1, true), ("Charges", Word("Charges"), BillColumnKind.Money, 1.1, true),
            ("Paid", Col("PaidAtSale"), BillColumnKind.Money, 1, true), ("Receipts", Word("Receipts"), BillColumnKind.Money, 1, true),
            ("Returns", Word("Returns"), BillColumnKind.Money, 1, true), ("Closing", Word("Closing"), BillColumnKind.Money, 1.1, true));

        // Every listed party is checked, and each one's totals are gathered by filtering docs,
        // receipts and returns on its Id.
        foreach (var p in parties)
        {
            var d = docs.Where(x => x.CustomerId == p.Id).ToList();
            var open = openings.GetValueOrDefault(p.Id);
            var charges = d.Sum(x => x.Total);
            var paid = d.Sum(x => x.PaidShare);
            var rec = receipts.Where(r => r.CustomerId == p.Id).Sum(r => r.Amount);
            var ret = returns.Where(r => r.CustomerId == p.Id).Sum(r => r.Amount);
            // A party is skipped only when it has no opening, no documents and no receipts or
            // returns; a party whose documents total 0 still gets a row.
            if (open == 0 && d.Count == 0 && rec == 0 && ret == 0) continue;
            // Closing is opening plus charges minus what was paid at sale, received and returned;
            // for example 100 + 500 - 200 - 150 - 50 = 200.
            AddRow(s, fmt, p.Code, p.Name, open, charges, paid, rec, ret, open + charges - paid - rec - ret);
        }
        AddTotal(s, fmt, w);
        return s;
    }

    // Taxable / Vat / Total derived per line, analyzed by VAT rate, summed over the period.
    static RetailPOS.Application.DTOs.BillSectionDto VatSection(List<LineFact> lines, Words w, Formats fmt)
    {
        var s = Fixed("vat", "VatSummary", w,
            ("VatPct", Col("VatPct"), BillColumnKind.Percent, 1, false), ("Taxable", Col("Taxable"), BillColumnKind.Money, 1.2, true),
            ("Vat", Col("Vat"), BillColumnKind.Money, 1.2, true), ("Total", Col("Total"), BillColumnKind.Money, 1.2, true));
        // One row per distinct VatPct value, ordered by ascending rate; the percent column itself
        // is not totalled.
        foreach (var g in lines.GroupBy(l => l.VatPct).OrderBy(g => g.Key))
            AddRow(s, fmt, g.Key, g.Sum(l => l.Taxable), g.Sum(l => l.Vat), g.Sum(l => l.Total));
        AddTotal(s, fmt, w);
        return s;
    }
}
