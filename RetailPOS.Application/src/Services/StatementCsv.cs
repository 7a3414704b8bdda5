/*
 * Flattens a statement tree into CSV rows: a header block, a nine-column heading, then one section
 * row per group. Unless the pattern is SummaryOnly, every account node follows in depth-first
 * order, and CompleteDetails also adds each node's voucher entries. Every caption goes through
 * Label, which prefers the request's translation over the English fallback.
 */
using System.Globalization;
using System.Text;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Renders a statement as CSV for Excel, mirroring the on-screen HIERARCHY verbatim
/// from the tree in <see cref="StatementPrintDataDto" />: section, a "Code — Name"
/// account key, a compact positive amount — per voucher line only in the COMPLETE
/// DETAILS pattern. It re-aggregates nothing, so the export repeats each section's
/// own total lines and ends with no invented grand total. RFC-4180 quoting; dates
/// and amounts are culture-invariant.
/// </summary>
public static class StatementCsv
{
    public static string Build(StatementPrintDataDto data, StatementPrintRequestDto request)
    {
        var tree = data.Tree;
        var complete = data.Pattern == StatementPrintPattern.CompleteDetails;
        // SummaryOnly shows only section lines; WithAccounts adds account nodes; CompleteDetails also adds
        // voucher entries.
        var detailed = data.Pattern != StatementPrintPattern.SummaryOnly;
        var periodStatement = tree.Kind == StatementKind.ProfitAndLoss
            || tree.Kind == StatementKind.CashFlow;
        var sb = new StringBuilder();

        // Header block.
        void Line(params string[] cells) => sb.AppendLine(string.Join(",", cells.Select(Cell)));
        if (!string.IsNullOrWhiteSpace(request.ShopName)) Line(request.ShopName);
        if (!string.IsNullOrWhiteSpace(tree.Caption)) Line(tree.Caption);
        // Profit and loss and cash flow cover a range, so they print From and To dates; every
        // other kind prints only the As-of ToDate. The title falls back to the enum name.
        Line(Label(request, "Title", tree.Kind.ToString()),
            periodStatement
                ? $"{Label(request, "Period", "Period")} {tree.FromDate:yyyy-MM-dd} - {tree.ToDate:yyyy-MM-dd}"
                : $"{Label(request, "AsOf", "As of")} {tree.ToDate:yyyy-MM-dd}");
        Line();
        Line(Label(request, "Section", "Section"), Label(request, "Code", "Code"),
            Label(request, "Account", "Account"), Label(request, "Date", "Date"),
            Label(request, "Voucher", "Voucher"), Label(request, "Narration", "Narration"),
            Label(request, "Debit", "Debit"), Label(request, "Credit", "Credit"),
            Label(request, "Balance", "Balance"));

        foreach (var group in tree.Groups)
        {
            var section = Label(request, group.Key, group.Key);
            // A group with a fixed Debit or Credit shows its amount on that side and leaves
            // Balance blank; otherwise Amount goes in Balance.
            var fixedSides = group.Debit.HasValue || group.Credit.HasValue;
            Line(section, "", "", "", "", "", Fmt(group.Debit), Fmt(group.Credit),
                fixedSides ? "" : Fmt(group.Amount));

            // A single-line group has no account rows, and SummaryOnly stops at the section row.
            if (group.IsLine) continue;
            if (!detailed) continue;
            foreach (var node in Walk(group.Nodes))
            {
                // An empty key marks the retained-earnings row and z:other the unallocated bucket.
                // Cash-flow and shift-closing names are looked up with a Cf, Sh or ShMode prefix
                // (ShMode when the key starts with m), and each falls back to the node name. The
                // empty-key test comes first, so Key[0] is never read on an empty key.
                var anchor = node.Key.Length == 0
                    ? Label(request, "RetainedEarnings", node.Name)
                    : node.Key == "z:other"
                        ? Label(request, "Unallocated", node.Name)
                        : tree.Kind == StatementKind.CashFlow
                            ? Label(request, "Cf" + node.Name, node.Name)
                        : tree.Kind == StatementKind.ShiftClosing
                            ? Label(request, (node.Key[0] == 'm' ? "ShMode" : "Sh") + node.Name, node.Name)
                            : node.Name;
                var nodeFixed = node.Debit.HasValue || node.Credit.HasValue;
                Line(section, node.Code, anchor, "", "", "",
                    Fmt(node.Debit), Fmt(node.Credit), nodeFixed ? "" : Fmt(node.Amount));
                // Voucher lines appear only in CompleteDetails and only for nodes that have a page
                // in data.Entries.
                if (!complete || !data.Entries.TryGetValue(node.Key, out var page)) continue;
                foreach (var entry in page.Entries)
                    Line(section, node.Code, anchor,
                        entry.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        entry.VoucherNo, entry.Narration,
                        entry.Debit == 0m ? "" : Fmt(entry.Debit),
                        entry.Credit == 0m ? "" : Fmt(entry.Credit),
                        Fmt(entry.Balance));
                // For a truncated page, such as 50 of 120 entries, a note row is added with the
                // counts filled into the label in the Narration column.
                if (page.TotalCount > page.Entries.Count)
                    Line(section, node.Code, anchor, "", "",
                        string.Format(Label(request, "ShowingFirst", "Showing first {0} of {1} entries"), page.Entries.Count, page.TotalCount));
            }
        }

        return sb.ToString();
    }

    // Depth-first, parents before children — the tree, flattened.
    private static IEnumerable<StatementNodeDto> Walk(IEnumerable<StatementNodeDto> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            // A null or empty Children list ends the recursion for that branch.
            if (node.Children == null || node.Children.Count <= 0) continue;
            foreach (var child in Walk(node.Children))
                yield return child;
        }
    }

    private static string Cell(string value) =>
        value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";

    private static string Label(StatementPrintRequestDto request, string key, string fallback)
    {
        // A blank translation counts as missing.
        return request.Labels.TryGetValue(key, out var text) && !string.IsNullOrWhiteSpace(text)
            ? text
            : fallback;
    }

    /// <summary>
    /// Two decimals, no grouping, invariant culture: 1234.5 becomes 1234.50, so an amount never
    /// contains a comma.
    /// </summary>
    internal static string Fmt(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null gives an empty cell rather than 0.00.
    /// </summary>
    internal static string Fmt(decimal? value) => value.HasValue ? Fmt(value.Value) : "";
}
