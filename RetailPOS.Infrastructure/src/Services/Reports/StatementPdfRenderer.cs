/*
 * Builds a QuestPDF document from a statement's data and a print request, then outputs it either
 * as one PDF byte array or as PNG images, one per page. Build sets up a single page template with
 * a header (logo, shop name, title, date line and pattern), a body and a footer showing the print
 * time and page numbers. The body is either a six-column stacked table or the side-by-side table
 * that BuildSides fills and LeftRightContent draws. All text labels go through L, which tries the
 * request's Labels first, then EnglishDefaults, then the literal fallback. The data's pattern
 * decides the depth: group headings only, headings plus the account tree, or the tree plus each
 * account's entries.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// Renders the financial statements to PDF (or page images) with QuestPDF. Each layout walks
/// the data-driven <see cref="StatementTreeDto"/>: headings, account rows and, with full
/// details, each account's entries.
/// </summary>
internal static class StatementPdfRenderer
{
    /// <summary>
    /// Set once as the default font family for all page text, through DefaultTextStyle in Build.
    /// </summary>
    private const string Font = "Tahoma";

    // English fallbacks, used when the request carries no label for a key.
    private static readonly Dictionary<string, string> EnglishDefaults = new()
    {
        ["ShiftClosing"] = "Shift Closing Report",
        ["BalanceSheet"] = "Balance Sheet",
        ["TrialBalance"] = "Trial Balance",
        ["ProfitAndLoss"] = "Profit & Loss",
        ["CashFlow"] = "Cash Flow Statement",
        ["DayBook"] = "Day Book",
        ["Assets"] = "Assets",
        ["Liabilities"] = "Liabilities",
        ["Equity"] = "Equity",
        ["TotalLiabilitiesAndEquity"] = "Total Liabilities & Equity",
        ["tbAsset"] = "Assets",
        ["tbLiability"] = "Liabilities",
        ["tbEquity"] = "Equity",
        ["tbIncome"] = "Income",
        ["tbExpense"] = "Expenses",
        ["TrialTotal"] = "Total",
        ["Revenue"] = "Revenue",
        ["Cogs"] = "Cost of Goods Sold",
        ["GrossProfit"] = "Gross Profit",
        ["OpEx"] = "Operating Expenses",
        ["NetProfit"] = "Net Profit",
        ["CfOpening"] = "Opening cash and bank",
        ["CfOperating"] = "Cash flow from operating activities",
        ["CfClosing"] = "Closing cash and bank",
        ["ShOpening"] = "Opening cash in the drawer",
        ["ShCashIn"] = "Cash received",
        ["ShCashOut"] = "Cash paid out",
        ["ShExpected"] = "Expected cash in the drawer",
        ["ShCounted"] = "Cash counted",
        ["ShVariance"] = "Variance (counted less expected)",
        ["ShSalesByMode"] = "Sales by payment method",
        ["DbOpening"] = "Cash In Hand B/F",
        ["DbReceipts"] = "Receipts",
        ["DbPayments"] = "Payments",
        ["DbClosing"] = "Cash In Hand C/F",
    };

    /// <summary>
    /// Builds a new document on each call, so separate renders share no layout state.
    /// </summary>
    public static byte[] RenderPdf(StatementPrintDataDto data, StatementPrintRequestDto request)
    {
        // The ??= assigns the Community license only when no license has been set yet, so a
        // license chosen elsewhere in the process is kept. QuestPDF will not generate a document
        // until some license is set.
        QuestPDF.Settings.License ??= QuestPDF.Infrastructure.LicenseType.Community;
        return Build(data, request).GeneratePdf();
    }

    /// <summary>One PNG per page at 110 DPI, for printing the statement as images.</summary>
    public static IReadOnlyList<byte[]> RenderImages(StatementPrintDataDto data, StatementPrintRequestDto request)
    {
        // Same guard as in RenderPdf, because either entry point may be the first call in the
        // process.
        QuestPDF.Settings.License ??= QuestPDF.Infrastructure.LicenseType.Community;
        // GenerateImages returns a sequence with one image per laid-out page, and ToList
        // materialises it into the list that is returned.
        return Build(data, request)
            .GenerateImages(new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = 110 })
            .ToList();
    }

    /// <summary>
    /// Uses the invariant culture, so the output does not depend on the server's culture: 1234.5
    /// becomes "1,234.50", and -5 becomes "-5.00" with a leading minus.
    /// </summary>
    private static string Money(decimal v) => v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    // Depth-first walk of the account nodes with their nesting level.
    private static IEnumerable<(StatementNodeDto Node, int Level)> Walk(IEnumerable<StatementNodeDto> nodes, int level = 0)
    {
        // Pre-order walk: each node is yielded before its children, and each nesting step adds one
        // to the level. A root with a child and a grandchild yields levels 0, 1 and 2.
        foreach (var node in nodes)
        {
            yield return (node, level);
            var children = node.Children;
            // A null or empty Children list both make the node a leaf, so the recursion stops
            // there.
            if (children is { Count: > 0 })
            {
                foreach (var child in Walk(children, level + 1))
                    yield return child;
            }
        }
    }

    // A real leaf account: not a synthetic node and without children of its own.
    private static bool HasOwnEntries(StatementNodeDto node)
        => node.Key.Length > 0 && node.Key != "z:other" && node.Children is not { Count: > 0 };

    /// <summary>
    /// Resolves a display label. The key is looked up only in the request's labels, while the
    /// fallback is looked up in EnglishDefaults.
    /// </summary>
    private static string L(StatementPrintRequestDto r, string key, string fallback)
    {
        // A request label is used only when it is not blank. An empty or whitespace value falls
        // through to the defaults instead of printing an empty label.
        if (r.Labels.TryGetValue(key, out var text) && !string.IsNullOrWhiteSpace(text))
            return text;
        // The fallback also serves as the EnglishDefaults key. For example, L(r, "Title",
        // "BalanceSheet") with no request label returns "Balance Sheet". A fallback that is not a
        // key, such as "As of", is returned unchanged.
        return EnglishDefaults.TryGetValue(fallback, out var english) ? english : fallback;
    }

    private static IDocument Build(StatementPrintDataDto data, StatementPrintRequestDto request)
    {
        var tree = data.Tree;
        // Profit & loss and cash flow cover a date range, so they print a "Period from - to" line.
        // Every kind other than shift closing prints a single as-of date.
        var isPeriod = tree.Kind is StatementKind.ProfitAndLoss or StatementKind.CashFlow;
        // The patterns are nested: complete details implies withAccounts, and summary only turns
        // both off.
        var complete = data.Pattern == StatementPrintPattern.CompleteDetails;
        var withAccounts = data.Pattern != StatementPrintPattern.SummaryOnly;
        var green = Colors.Green.Darken2;
        var red = Colors.Red.Darken2;

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                // The side-by-side layout needs landscape A4 for its five columns. The stacked
                // table uses portrait A4.
                page.Size(request.Layout == StatementPrintLayout.LeftRight ? PageSizes.A4.Landscape() : PageSizes.A4);
                page.Margin(28);
                page.DefaultTextStyle(t => t.FontFamily(Font).FontSize(9));
                // Mirrors the page content for right-to-left label sets.
                if (request.RightToLeft) page.ContentFromRightToLeft();

                // The header is part of the page template, so it is laid out again on every page
                // the content flows onto.
                page.Header().PaddingBottom(10).BorderBottom(1).BorderColor(Colors.Grey.Medium).PaddingBottom(6).Row(row =>
                {
                    // The logo column is added only when logo bytes exist. Without it, the text
                    // column takes the full header width.
                    if (request.Logo is { Length: > 0 })
                        row.ConstantItem(56).Height(48).AlignMiddle().Image(request.Logo).FitArea();
                    row.RelativeItem().PaddingHorizontal(8).Column(col =>
                    {
                        if (!string.IsNullOrWhiteSpace(request.ShopName))
                            col.Item().Text(request.ShopName).FontSize(12).SemiBold();
                        // With no "Title" label in the request, the kind name is used as the
                        // fallback. Kind names match EnglishDefaults keys, so ShiftClosing prints
                        // as "Shift Closing Report".
                        col.Item().Text(L(request, "Title", tree.Kind.ToString()))
                            .FontSize(15).Bold().FontColor(Colors.Blue.Darken2);
                        if (!string.IsNullOrWhiteSpace(tree.Caption))
                            col.Item().Text(tree.Caption).FontSize(10).SemiBold();
                        // A shift can start and end on the same day, so shift closing prints times
                        // as well as dates. The other branches print dates only.
                        col.Item().Text(tree.Kind == StatementKind.ShiftClosing
                            ? $"{tree.FromDate:yyyy-MM-dd HH:mm} - {tree.ToDate:yyyy-MM-dd HH:mm}"
                            : isPeriod
                                ? $"{L(request, "Period", "Period")} {tree.FromDate:yyyy-MM-dd} - {tree.ToDate:yyyy-MM-dd}"
                                : $"{L(request, "AsOf", "As of")} {tree.ToDate:yyyy-MM-dd}").FontSize(10);
                        // A "Pattern" request label replaces the built-in English pattern name
                        // from PatternName.
                        col.Item().Text(L(request, "Pattern", PatternName(data.Pattern))).FontSize(8).FontColor(Colors.Grey.Darken1);
                    });
                });

                // The side-by-side layout is delegated completely. The six-column table below is
                // used for every other layout value.
                if (request.Layout == StatementPrintLayout.LeftRight)
                    page.Content().Element(c => LeftRightContent(c, data, request));
                else
                    page.Content().Table(table =>
                    {
                        // Every row must add up to exactly six cells, or later cells wrap into the
                        // wrong columns. Row spans five cells before a single amount, or three
                        // cells before debit, credit and a filler.
                        table.ColumnsDefinition(def =>
                        {
                            def.ConstantColumn(62);   // date
                            def.ConstantColumn(70);   // voucher
                            def.RelativeColumn(3);    // narration
                            def.ConstantColumn(66);   // debit
                            def.ConstantColumn(66);   // credit
                            def.ConstantColumn(76);   // amount / balance
                        });

                        // grey group heading
                        var grey = Colors.Grey.Lighten3;

                        // one group: its heading, its account rows, and (full details) each
                        // account's ledger entries below it.
                        foreach (var g in tree.Groups)
                        {
                            // This test must match the one inside RawOrPlain. Row's span and the
                            // number of amount cells RawOrPlain adds have to total six.
                            var hasRaw = g.Debit is not null || g.Credit is not null;                    // raw dr / cr table

                            // Line groups, such as the profit lines, print one bold row and never
                            // list accounts.
                            if (g.IsLine)
                            {
                                // a single bold line: Gross Profit / Net Profit / Net Loss
                                var line = Colors.Grey.Lighten4;
                                // The group key is both the label key and the fallback, so a key
                                // like "GrossProfit" gets its English text from EnglishDefaults.
                                Row(L(request, g.Key, g.Key), true, line, 4, hasRaw);
                                RawOrPlain(g.Amount, g.Debit, g.Credit, true, line);
                                continue;
                            }

                            // A normal group heading is shaded grey, and its amount cells take the
                            // same shade.
                            Row(L(request, g.Key, g.Key), true, grey, 4, hasRaw);
                            RawOrPlain(g.Amount, g.Debit, g.Credit, true, grey);

                            // With summary only, each group stops after its heading row.
                            if (!withAccounts) continue;

                            foreach (var (node, level) in Walk(g.Nodes))
                            {
                                // The lambda binds L to this request, so NodeName can translate
                                // synthetic and per-kind node names.
                                var text = NodeName(tree, node, (key, fallback) => L(request, key, fallback));
                                // When the account has a code, it is prefixed with two spaces
                                // before the name, for example "1100  Cash".
                                var label2 = string.IsNullOrEmpty(node.Code) ? text : node.Code + "  " + text;
                                // Under complete details every account row is shaded light blue,
                                // which separates it from the entry rows below. Otherwise account
                                // rows are unshaded.
                                Color? nodeShade = complete ? Colors.Blue.Lighten5 : null;
                                var nodeHasRaw = node.Debit is not null || node.Credit is not null;
                                // The indent grows by 14 points per level, so level 0 starts at 16
                                // and level 2 at 44. Only top-level accounts are bold, and only
                                // under complete details.
                                Row(label2, complete && level == 0, nodeShade, 16 + level * 14, nodeHasRaw);
                                RawOrPlain(node.Amount, node.Debit, node.Credit, complete && level == 0, nodeShade);

                                // Entries are listed only under complete details, and only for
                                // real leaf accounts.
                                if (!complete || !HasOwnEntries(node)) continue;

                                // A missing key and an empty page are treated alike. The "No
                                // entries" note is indented 12 points deeper than its account and
                                // padded to six cells with a filler.
                                if (!data.Entries.TryGetValue(node.Key, out var entriesPage) || entriesPage.Entries.Count == 0)
                                {
                                    Row(L(request, "NoEntries", "No entries"), false, null, 28 + level * 14, false, Colors.Grey.Darken1);
                                    FillerCell(null);
                                    continue;
                                }

                                // The entry column headings are repeated before each account's
                                // entries rather than once per table.
                                HeaderCell(L(request, "Date", "Date"), false);
                                HeaderCell(L(request, "Voucher", "Voucher"), false);
                                HeaderCell(L(request, "Narration", "Narration"), false);
                                HeaderCell(L(request, "Debit", "Debit"), true);
                                HeaderCell(L(request, "Credit", "Credit"), true);
                                HeaderCell(L(request, "Balance", "Balance"), true);

                                foreach (var e in entriesPage.Entries)
                                {
                                    DataCell(e.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), false);
                                    DataCell(e.VoucherNo, false);
                                    DataCell(e.Narration, false);
                                    // A zero debit or credit is left blank so the nonzero side
                                    // stands out. The running balance is always printed.
                                    DataCell(e.Debit == 0 ? string.Empty : Money(e.Debit), true);
                                    DataCell(e.Credit == 0 ? string.Empty : Money(e.Credit), true);
                                    DataCell(Money(e.Balance), true);
                                }

                                // The entries page may hold only the first entries. When
                                // TotalCount is larger, a red note follows; with 50 of 120 shown
                                // and the default text, it reads "Showing first 50 of 120
                                // entries".
                                if (entriesPage.TotalCount > entriesPage.Entries.Count)
                                {
                                    Row(string.Format(L(request, "ShowingFirst", "Showing first {0} of {1} entries"),
                                        entriesPage.Entries.Count, entriesPage.TotalCount),
                                        false, null, 28 + level * 14, false, red);
                                    FillerCell(null);
                                }
                            }
                        }

                        // Profit & loss and shift closing get no balanced/not-balanced line. Every
                        // other kind ends with one.
                        if (tree.Kind is not (StatementKind.ProfitAndLoss or StatementKind.ShiftClosing))
                        {
                            // separator line across all columns, then the balanced / not-balanced line
                            table.Cell().ColumnSpan(6).BorderBottom(0.75f).BorderColor(Colors.Grey.Darken1).PaddingTop(6);
                            // The wording and the colour both come from tree.IsBalanced: green
                            // when it is true, red when it is false.
                            Row(tree.IsBalanced
                                    ? L(request, "Balanced", "Balanced")
                                    : L(request, "NotBalanced", "Not balanced"),
                                false, null, 4, false, tree.IsBalanced ? green : red);
                            FillerCell(null);
                        }

                        // label cell spanning the columns before the amount(s)
                        void Row(string value, bool bold, Color? background, float indent, bool twoAmounts, Color? color = null)
                        {
                            // The span is 3 when debit and credit follow (three amount-side cells)
                            // and 5 when one amount follows. Either way the row fills six columns.
                            IContainer cell = table.Cell().ColumnSpan((uint)(twoAmounts ? 3 : 5));
                            if (background.HasValue) cell = cell.Background(background.Value);
                            var block = cell.PaddingVertical(3).PaddingLeft(indent).Text(value);
                            if (bold) block.Bold();
                            if (color.HasValue) block.FontColor(color.Value);
                        }

                        void AmountCell(decimal value, bool bold, Color? background)
                        {
                            IContainer cell = table.Cell();
                            if (background.HasValue) cell = cell.Background(background.Value);
                            var block = cell.PaddingVertical(3).AlignRight().Text(Money(value));
                            if (bold) block.Bold();
                        }

                        // An empty cell that only keeps the grid aligned. It takes the row's
                        // background so shading stays continuous.
                        void FillerCell(Color? background)
                        {
                            IContainer cell = table.Cell();
                            if (background.HasValue) cell = cell.Background(background.Value);
                            cell.PaddingVertical(3).Text(string.Empty);
                        }

                        // debit, credit and a filler when the row carries the raw split,
                        // otherwise the single amount
                        void RawOrPlain(decimal amount, decimal? debit, decimal? credit, bool bold, Color? background)
                        {
                            // If either side of the split is present, both amount cells are
                            // printed, with the missing side shown as 0.00. The balance column
                            // then gets a filler.
                            if (debit.HasValue || credit.HasValue)
                            {
                                AmountCell(debit ?? 0, bold, background);
                                AmountCell(credit ?? 0, bold, background);
                                FillerCell(background);
                                return;
                            }
                            AmountCell(amount, bold, background);
                        }

                        // Header and data cells are smaller than the account rows so the ledger
                        // reads as nested under its account.
                        void HeaderCell(string value, bool right)
                        {
                            var cell = table.Cell().Background(Colors.Grey.Lighten4).PaddingVertical(2).PaddingHorizontal(2);
                            (right ? cell.AlignRight() : cell).Text(value).FontSize(7.5f).SemiBold();
                        }

                        void DataCell(string value, bool right)
                        {
                            var cell = table.Cell().BorderBottom(0.25f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(1.5f).PaddingHorizontal(2);
                            (right ? cell.AlignRight() : cell).Text(value).FontSize(7.5f);
                        }
                    });

                // The print time comes from DateTime.Now, so it reflects the rendering machine's
                // local clock.
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text($"{L(request, "Printed", "Printed")}: {DateTime.Now:dd-MMM-yyyy HH:mm}")
                        .FontSize(7).FontColor(Colors.Grey.Darken1);

                    row.RelativeItem().AlignRight().Text(t =>
                    {
                        t.DefaultTextStyle(s => s.FontSize(7).FontColor(Colors.Grey.Darken1));
                        t.Span(L(request, "Page", "Page") + " ");
                        // QuestPDF fills the current page number and the total page count at
                        // layout time, so every page gets its own "Page n / m".
                        t.CurrentPageNumber();
                        t.Span(" / ");
                        t.TotalPages();
                    });
                });
            });
        });
    }

    // ---- two-column layout: LEFT = assets / debits, RIGHT = liabilities, equity / credits ----

    /// <summary>
    /// Both sides aligned pairwise in ONE table: every heading/account/entry row gets the
    /// same row on both sides (split columns would each be sized to their own content and
    /// stop lining up), spacers pad the shorter side, totals share the grand-total row.
    /// </summary>
    private sealed record SideRow(string Text, decimal? Amount, int Indent,
        bool Bold, bool Shade, bool Small = false, bool Red = false);

    /// <summary>
    /// Holds one column of the side-by-side layout. Rows are drawn top to bottom, and Total with
    /// TotalLabel fill that side's half of the shared grand-total row.
    /// </summary>
    private sealed class Side
    {
        public List<SideRow> Rows { get; } = [];
        public decimal Total { get; set; }
        public string TotalLabel { get; set; } = string.Empty;
    }

    /// <summary>
    /// Two-column layout: the left and right sides row by row, their totals, then the
    /// closing lines below the table.
    /// </summary>
    private static void LeftRightContent(IContainer container, StatementPrintDataDto data, StatementPrintRequestDto request)
    {
        var tree = data.Tree;
        // This local L shadows the static one and fixes the request. It is also handed to
        // BuildSides as its label function.
        string L(string key, string fallback) => StatementPdfRenderer.L(request, key, fallback);
        var (left, right) = BuildSides(data, request, L);

        // The loop runs to the longer side's row count. The shorter side is padded with empty
        // cells, so rows on both sides stay level.
        var rows = Math.Max(left.Rows.Count, right.Rows.Count);
        var red = Colors.Red.Darken2;
        var green = Colors.Green.Darken2;

        container.Column(column =>
        {
            column.Item().Table(table =>
            {
                // The five columns are left label, left amount, spine, right label and right
                // amount. Each loop pass emits exactly five cells: two from each Value call and
                // one for the spine.
                table.ColumnsDefinition(def =>
                {
                    def.RelativeColumn();
                    def.ConstantColumn(78);
                    def.ConstantColumn(14);   // spine
                    def.RelativeColumn();
                    def.ConstantColumn(78);
                });

                for (var i = 0; i < rows; i++)
                {
                    void Value(SideRow? row)
                    {
                        IContainer cell = table.Cell();
                        IContainer amount = table.Cell();
                        // Past the end of a side, Value still emits two empty cells, otherwise the
                        // right side would shift into the left's columns.
                        if (row is null) { cell.Text(string.Empty); amount.Text(string.Empty); return; }
                        if (row.Shade) { cell = cell.Background(Colors.Grey.Lighten3); amount = amount.Background(Colors.Grey.Lighten3); }
                        // Small rows are entry lines and notes. They get a smaller font and
                        // tighter padding than headings and accounts.
                        var size = row.Small ? 7.5f : 9f;
                        // The indent is 4 points plus 10 per indent unit, so an entry at indent 2
                        // starts 24 points in.
                        var text = cell.PaddingVertical(row.Small ? 1.5f : 3f).PaddingLeft(4 + row.Indent * 10)
                            .Text(row.Text).FontSize(size);
                        if (row.Bold) text.Bold();
                        if (row.Red) text.FontColor(red);
                        // Rows with no amount, such as "No entries" and truncation notes, leave
                        // the amount cell empty.
                        if (row.Amount is { } a)
                        {
                            var t = amount.PaddingVertical(row.Small ? 1.5f : 3f).PaddingRight(4).AlignRight()
                                .Text(Money(a)).FontSize(size);
                            if (row.Bold) t.Bold();
                        }
                        else amount.Text(string.Empty);
                    }

                    Value(i < left.Rows.Count ? left.Rows[i] : null);
                    table.Cell().Text(string.Empty);   // centre spine
                    Value(i < right.Rows.Count ? right.Rows[i] : null);
                }

                // grand totals (Total Assets / Total Liabilities & Equity, Trial Total, net)
                void Total(Side side)
                {
                    var cell = table.Cell().BorderTop(1).BorderBottom(1).BorderColor(Colors.Grey.Darken1)
                        .PaddingVertical(3).PaddingLeft(4);
                    cell.Text(side.TotalLabel).Bold();
                    var amount = table.Cell().BorderTop(1).BorderBottom(1).BorderColor(Colors.Grey.Darken1)
                        .PaddingVertical(3).PaddingRight(4).AlignRight();
                    amount.Text(Money(side.Total)).Bold();
                }
                // Both totals share one table row, with an empty spine cell between them, so they
                // line up horizontally.
                Total(left);
                table.Cell().Text(string.Empty);
                Total(right);
            });

            // shift closing's counted cash and variance, then the balanced / not-balanced line
            {
                // Counted cash and the variance are printed below the table rather than on either
                // side. They appear for any kind whose tree has groups with these keys.
                string[] keys = ["ShCounted", "ShVariance"];
                foreach (var key in keys)
                {
                    var group = tree.Groups.FirstOrDefault(g => g.Key == key);
                    if (group is not null)
                        column.Item().PaddingTop(4).PaddingLeft(4)
                            .Text(L(group.Key, group.Key) + ": " + Money(group.Amount)).Bold();
                }
                // Uses the same kind test as the stacked layout, so both layouts show the
                // balanced/not-balanced line for the same kinds.
                if (tree.Kind is not (StatementKind.ProfitAndLoss or StatementKind.ShiftClosing))
                    column.Item().PaddingTop(6).PaddingLeft(4)
                        .Text(tree.IsBalanced ? L("Balanced", "Balanced") : L("NotBalanced", "Not balanced"))
                        .FontColor(tree.IsBalanced ? green : red);
            }
        });
    }

    /// <summary>
    /// The two sides of the two-column layout, read off the fixed group keys of each
    /// statement kind.
    /// </summary>
    private static (Side Left, Side Right) BuildSides(StatementPrintDataDto data, StatementPrintRequestDto request, Func<string, string, string> lab)
    {
        var tree = data.Tree;
        var withAccounts = data.Pattern != StatementPrintPattern.SummaryOnly;
        var complete = data.Pattern == StatementPrintPattern.CompleteDetails;
        var left = new Side();
        var right = new Side();
        // "Total" is the default label for both sides. Balance sheet replaces both labels, and
        // profit & loss, cash flow and shift closing keep the default.
        left.TotalLabel = right.TotalLabel = lab("Total", "Total");
        // Find returns the first group with the given key, or null if there is none. The ! uses
        // below therefore require those groups to be present for their kind.
        StatementGroupDto? Find(string key) => tree.Groups.FirstOrDefault(g => g.Key == key);

        switch (tree.Kind)
        {
            case StatementKind.BalanceSheet:
                // left: assets; right: liabilities then equity; grand total = total assets vs
                // liabilities + equity (the two sides can differ when not balanced)
                AddGroup(left, Find("Assets")!);
                AddGroup(right, Find("Liabilities")!);
                AddGroup(right, Find("Equity")!);
                left.TotalLabel = lab("TotalAssets", "Total Assets");
                left.Total = Find("Assets")!.Amount;
                right.TotalLabel = lab("TotalLiabilitiesAndEquity", "Total Liabilities & Equity");
                // An explicit TotalLiabilitiesAndEquity group takes precedence. Without one, the
                // amount is the sum of the two groups, for example liabilities 400 plus equity 600
                // gives 1000.
                right.Total = Find("TotalLiabilitiesAndEquity")?.Amount
                    ?? Find("Liabilities")!.Amount + Find("Equity")!.Amount;
                break;

            case StatementKind.TrialBalance:
                // grouped by asset/liability/equity/income/expense, debit and credit raw side
                // by side; LEFT holds the debit groups, RIGHT the credit groups
                foreach (var group in tree.Groups.Where(g => !g.IsLine))
                {
                    // Only top-level nodes are checked. A group with both positive debits and
                    // positive credits is listed on both sides, each side with its own heading
                    // amount and only the nodes that have a positive value on that side.
                    if (group.Nodes.Any(n => (n.Debit ?? 0) > 0))
                        AddGroup(left, group, group.Debit, n => n.Debit ?? 0, n => (n.Debit ?? 0) > 0);
                    if (group.Nodes.Any(n => (n.Credit ?? 0) > 0))
                        AddGroup(right, group, group.Credit, n => n.Credit ?? 0, n => (n.Credit ?? 0) > 0, flip: true);
                }
                // Side totals come from the TrialTotal group's debit and credit. A missing group,
                // or a null side, gives 0.
                var total = Find("TrialTotal");
                left.Total = total?.Debit ?? 0;
                right.Total = total?.Credit ?? 0;
                break;

            case StatementKind.ProfitAndLoss:
                // left: COGS, opex and the profit; right: revenue and the loss; the sides
                // balance because each carries its own half of the net result
                {
                    // A missing NetProfit group counts as zero net. AddLine then adds nothing,
                    // because both its group and label are null.
                    var net = Find("NetProfit")?.Amount ?? 0;
                    AddGroup(left, Find("Cogs")!);
                    AddGroup(left, Find("OpEx")!);
                    AddGroup(right, Find("Revenue")!);
                    // A profit is shown as a left-side line. A loss becomes a right-side "NET
                    // LOSS" line with the sign flipped, so -250 prints as 250.00.
                    if (net >= 0)
                        AddLine(left, Find("NetProfit"));
                    else
                        AddLine(right, null, -net, lab("NetLoss", "NET LOSS"));
                    // Cogs 600, opex 300 and revenue 1000 give a net of 100. The left side is then
                    // 600 + 300 + 100 = 1000, and the right side is 1000 + 0 = 1000.
                    left.Total = Find("Cogs")!.Amount + Find("OpEx")!.Amount + Math.Max(net, 0);
                    right.Total = Find("Revenue")!.Amount + Math.Max(-net, 0);
                }
                break;

            case StatementKind.CashFlow:
                // left = opening cash plus inflows; right = outflows plus closing cash
                {
                    var opening = Find("CfOpening");
                    var closing = Find("CfClosing");
                    // A missing operating group gives an empty node list, so only the opening and
                    // closing lines remain.
                    var operating = Find("CfOperating")?.Nodes ?? [];
                    AddLine(left, opening);
                    // Zero and positive operating nodes count as inflows on the left. Negative
                    // nodes go on the right with their sign flipped.
                    foreach (var n in operating.Where(n => n.Amount >= 0))
                    {
                        // Top-level operating nodes sit at indent 0 and are bold only under
                        // complete details. Their entries start at indent 1.
                        left.Rows.Add(new SideRow(NodeName(tree, n, lab), n.Amount, 0, complete, false));
                        AddNodeAccounts(left, n, 1, flip: false);
                    }
                    foreach (var n in operating.Where(n => n.Amount < 0))
                    {
                        right.Rows.Add(new SideRow(NodeName(tree, n, lab), -n.Amount, 0, complete, false));
                        AddNodeAccounts(right, n, 1, flip: true);
                    }
                    AddLine(right, closing);
                    // Opening 500 plus inflows 300 makes the left side 800. An outflow node of
                    // -200 plus closing 600 makes the right side 800.
                    left.Total = (opening?.Amount ?? 0) + operating.Where(n => n.Amount >= 0).Sum(n => n.Amount);
                    right.Total = operating.Where(n => n.Amount < 0).Sum(n => -n.Amount) + (closing?.Amount ?? 0);
                }
                break;

            case StatementKind.ShiftClosing:
                // left: opening cash plus the shift's cash in; right: cash out plus the
                // expected cash (opening + in - out)
                {
                    var opening = Find("ShOpening");
                    var cashIn = Find("ShCashIn")!;
                    var cashOut = Find("ShCashOut")!;
                    var expected = Find("ShExpected")!;
                    AddLine(left, opening);
                    AddGroup(left, cashIn);
                    AddGroup(right, cashOut);
                    AddLine(right, expected);
                    // Opening 100 plus cash in 900 makes the left side 1000. Cash out 200 plus
                    // expected 800 makes the right side 1000. Opening is optional and counts as 0
                    // if missing.
                    left.Total = (opening?.Amount ?? 0) + cashIn.Amount;
                    right.Total = cashOut.Amount + expected.Amount;
                }
                break;

            case StatementKind.DayBook:
                // right: opening cash and the receipts; left: the payments and the closing cash
                {
                    var payments = Find("DbPayments")!;
                    var receipts = Find("DbReceipts")!;
                    var opening = Find("DbOpening");
                    var closing = Find("DbClosing");

                    // Day book puts receipts and the brought-forward cash on the right, and
                    // payments and the carried-forward cash on the left.
                    AddLine(right, opening);
                    AddDayBookSide(right, receipts);
                    AddDayBookSide(left, payments);
                    AddLine(left, closing);

                    left.TotalLabel = lab("Total", "Total");
                    // A missing opening or closing line counts as 0 in its side's total.
                    left.Total = payments.Amount + (closing?.Amount ?? 0);
                    right.Total = receipts.Amount + (opening?.Amount ?? 0);
                }
                break;
        }

        // The helpers below are local functions, so they can be declared after the return and
        // still read tree, data, complete and withAccounts.
        return (left, right);

        // A group's heading and, unless summary only, its account rows (and their entries
        // with full details).
        void AddGroup(Side side, StatementGroupDto group, decimal? amountOverride = null,
            Func<StatementNodeDto, decimal>? nodeAmount = null, Func<StatementNodeDto, bool>? include = null, bool flip = false)
        {
            // The heading is always added, even under summary only. amountOverride lets trial
            // balance show the group's debit or credit in place of its net amount.
            side.Rows.Add(new SideRow(lab(group.Key, group.Key), amountOverride ?? group.Amount, 0, true, true));
            if (!withAccounts) return;
            foreach (var (node, level) in Walk(group.Nodes).Where(n => include?.Invoke(n.Node) ?? true))
            {
                // Account rows are indented one unit deeper than the heading per level, and their
                // entries one unit deeper still.
                side.Rows.Add(new SideRow(NodeLabel(node), nodeAmount?.Invoke(node) ?? node.Amount, 1 + level, complete && level == 0, false));
                AddNodeAccounts(side, node, 2 + level, flip);
            }
        }

        void AddNodeAccounts(Side side, StatementNodeDto node, int indent, bool flip)
        {
            // The same gate as in the stacked table: complete details only, and real leaf accounts
            // only.
            if (!complete || !HasOwnEntries(node)) return;
            if (!data.Entries.TryGetValue(node.Key, out var page) || page.Entries.Count == 0)
            {
                // The note is a small row with no amount, placed at the entries' indent.
                side.Rows.Add(new SideRow(lab("NoEntries", "No entries"), null, indent, false, false, true) { Red = false });
                return;
            }
            // Entries carry running balances, so each entry's own amount is its balance minus the
            // previous balance, starting from 0. Balances 100, 160 and 130 give amounts 100, 60
            // and -30.
            decimal prev = 0;
            foreach (var e in page.Entries)
            {
                var amount = e.Balance - prev;
                prev = e.Balance;
                // flip negates each derived amount for the sides that request it.
                side.Rows.Add(new SideRow($"{e.Date:yyyy-MM-dd}  {e.VoucherNo}  {e.Narration}", flip ? -amount : amount, indent, false, false, true));
            }
            // The red truncation note follows the listed entries.
            if (page.TotalCount > page.Entries.Count)
                side.Rows.Add(new SideRow(string.Format(lab("ShowingFirst", "Showing first {0} of {1} entries"),
                    page.Entries.Count, page.TotalCount), null, indent, false, false, true, true));
        }

        string NodeLabel(StatementNodeDto node)
        {
            var text = NodeName(tree, node, lab);
            return string.IsNullOrEmpty(node.Code) ? text : node.Code + "  " + text;
        }

        // A single bold shaded line: a group's own amount, or a labelled amount of its own.
        void AddLine(Side side, StatementGroupDto? group, decimal? amount = null, string? label = null)
        {
            // With neither a group nor a label there is nothing to show, so an optional group such
            // as an opening line simply leaves no row.
            if (group is null && label is null) return;
            // An explicit label takes precedence over the group key, and an explicit amount over
            // the group's own amount.
            side.Rows.Add(new SideRow(label ?? lab(group!.Key, group.Key), amount ?? group!.Amount, 0, true, true));
        }

        // One day-book section: its heading, then the accounts or (full details) every
        // posting sorted by date and voucher.
        void AddDayBookSide(Side side, StatementGroupDto group)
        {
            side.Rows.Add(new SideRow(lab(group.Key, group.Key), group.Amount, 0, true, true));
            if (!withAccounts) return;
            // Without complete details, only the top-level nodes are listed, at indent 1. Nested
            // accounts are not walked.
            if (!complete)
            {
                foreach (var node in group.Nodes)
                    side.Rows.Add(new SideRow(NodeLabel(node), node.Amount, 1, false, false));
                return;
            }
            // per account, per voucher posting that hit that account
            var lines = new List<(DateTime Date, string Voucher, string Text, decimal Amount)>();
            foreach (var node in group.Nodes)
            {
                // Accounts with no entries page are skipped without a note, unlike
                // AddNodeAccounts.
                if (!data.Entries.TryGetValue(node.Key, out var page)) continue;
                decimal prev = 0;
                foreach (var e in page.Entries)
                {
                    // Amounts are derived from running balances exactly as in AddNodeAccounts, so
                    // the first entry carries its whole balance.
                    var amount = e.Balance - prev;
                    prev = e.Balance;
                    // The account name prefixes the narration, so postings from different accounts
                    // stay identifiable once they are merged.
                    lines.Add((e.Date, e.VoucherNo, string.IsNullOrWhiteSpace(e.Narration) ? node.Name : node.Name + " - " + e.Narration, amount));
                }
                // Truncation notes are added as each account is read, so they appear above the
                // merged posting lines.
                if (page.TotalCount > page.Entries.Count)
                    side.Rows.Add(new SideRow(node.Name + ": " + string.Format(lab("ShowingFirst", "Showing first {0} of {1} entries"),
                        page.Entries.Count, page.TotalCount), null, 1, false, false, true, true));
            }
            // Postings from all accounts are sorted by date, then by voucher with ordinal
            // comparison. OrderBy is stable, so ties keep the order in which the accounts were
            // read.
            foreach (var (date, voucher, text, amount) in lines.OrderBy(l => l.Date).ThenBy(l => l.Voucher, StringComparer.Ordinal))
                side.Rows.Add(new SideRow(voucher + "  " + text, amount, 1, false, false, true));
        }
    }

    /// <summary>
    /// The default arm covers CompleteDetails and any other pattern value.
    /// </summary>
    private static string PatternName(StatementPrintPattern p) => p switch
    {
        StatementPrintPattern.SummaryOnly => "Summary only",
        StatementPrintPattern.WithAccounts => "Summary with account-wise sums",
        _ => "Complete details",
    };

    /// <summary>
    /// The display name of a node: the synthetic keys (empty = retained earnings,
    /// "z:other" = unallocated) and the cash-flow / shift-closing lines get a translated label.
    /// </summary>
    private static string NodeName(StatementTreeDto tree, StatementNodeDto node, Func<string, string, string> label)
    {
        // Synthetic nodes keep node.Name as their fallback, so without a request label they show
        // their own name.
        if (node.Key.Length == 0)
            return label("RetainedEarnings", node.Name);
        if (node.Key == "z:other")
            return label("Unallocated", node.Name);
        // Only the key gets the prefix; the fallback stays node.Name. A cash-flow node without a
        // request label therefore shows its plain name, not an EnglishDefaults text.
        if (tree.Kind == StatementKind.CashFlow)
            return label("Cf" + node.Name, node.Name);
        if (tree.Kind == StatementKind.ShiftClosing)
            return label((node.Key[0] == 'm' ? "ShMode" : "Sh") + node.Name, node.Name);
        return node.Name;
    }
}
