/*
 * Builds the Balance Sheet and Cash Flow statement trees, serves paged entries behind a single
 * statement node, and assembles and renders print data. A tree is a list of groups, each holding
 * nodes, and each node key is a one-letter prefix, a colon and an ID or name.
 * GetStatementEntriesAsync reads that prefix to pick a query. Print data takes the tree from
 * GetStatementTreeAsync and, for the detailed pattern, fetches entries for each qualifying leaf
 * through GetStatementEntriesAsync, keyed by node key.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Services.Reports;

namespace RetailPOS.Infrastructure.Services;

public partial class FinancialReportService : IFinancialReportService
{
    /// <summary>
    /// Balance Sheet as of one date, with one group per section plus a combined
    /// liabilities-and-equity total.
    /// </summary>
    private async Task<StatementTreeDto> BalanceSheetTreeAsync(
        DateTime asOfDate, CancellationToken ct)
    {
        var core = await GetBalanceSheetCoreAsync(asOfDate, ct);

        // The list is extended below, so it must be the mutable list returned here rather than a
        // copy.
        var equityNodes = await AccountNodesAsync(core.Equity);

        // Retained earnings is folded into Equity as one extra node.
        equityNodes.Add(new StatementNodeDto(
            string.Empty, string.Empty, "Retained Earnings", core.RetainedEarnings, null, null, 0, null));

        // The last group carries no nodes and is flagged like the cash opening and closing rows;
        // with liabilities 400 and equity 600 its amount is 1000.
        var groups = new List<StatementGroupDto>
        {
            new("Assets", core.TotalAssets, null, null, false, (await AccountNodesAsync(core.Assets))),
            new("Liabilities", core.TotalLiabilities, null, null, false, (await AccountNodesAsync(core.Liabilities))),
            new("Equity", core.TotalEquity, null, null, false, equityNodes),
            new("TotalLiabilitiesAndEquity", core.TotalLiabilities + core.TotalEquity, null, null, true, []),
        };

        // A balance sheet is a point in time, so both period bounds are the as-of date.
        return new StatementTreeDto(
            StatementKind.BalanceSheet, asOfDate, asOfDate, groups, core.IsBalanced, null);
    }

    /// <summary>Cash Flow: opening balance, one operating node per category with movements, closing balance.</summary>
    private async Task<StatementTreeDto> CashFlowTreeAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct)
    {
        var core = await LoadCashFlowCoreAsync(fromDate, toDate, ct);

        // Categories follow CashFlowCategories order and empty ones are dropped; each key "c:"
        // plus the name routes back to the cash entries query.
        var operatingNodes = CashFlowCategories
            .Select(c => (Category: c, Moves: core.Moves.Where(m => m.Category == c).ToList()))
            .Where(x => x.Moves.Count > 0)
            .Select(x => new StatementNodeDto("c:" + x.Category, string.Empty, x.Category,
                x.Moves.Sum(m => m.Movement), null, null, x.Moves.Count, null))
            .ToList();

        // Sums every move, so a move whose category is missing from CashFlowCategories counts here
        // without appearing under any node.
        var operating = core.Moves.Sum(m => m.Movement);

        var groups = new List<StatementGroupDto>
        {
            new("CfOpening", core.Opening, null, null, true, []),
            new("CfOperating", operating, null, null, false, operatingNodes),
            new("CfClosing", core.Closing, null, null, true, []),
        };

        return new StatementTreeDto(StatementKind.CashFlow, fromDate, toDate, groups,
            core.Reconciles, null);
    }

    /// <summary>
    /// One page of the entries behind a statement node. The node key's prefix
    /// (a:/x:/k:/m:/c:/s:/u:/p:/r:) selects the query; an unknown or malformed key
    /// yields an empty page.
    /// </summary>
    public async Task<StatementEntriesPageDto> GetStatementEntriesAsync(
        StatementKind kind, string nodeKey, DateTime fromDate, DateTime toDate,
        int skip, int take, int scopeId = 0, CancellationToken ct = default)
    {
        // Negative skip becomes 0; take is forced into 1 to 5000, so 0 becomes 1 and 10000 becomes
        // 5000.
        skip = Math.Max(0, skip);
        take = Math.Clamp(take, 1, 5000);

        var empty = new StatementEntriesPageDto(nodeKey, 0, skip, Array.Empty<StatementEntryDto>());
        // The shortest valid key, such as "a:7", is three characters with the colon second.
        if (string.IsNullOrEmpty(nodeKey) || nodeKey.Length < 3 || nodeKey[1] != ':')
            return empty;

        // Cash-flow and shift keys carry a name after the prefix, all others a numeric ID.
        var id = 0;
        var namedKey = nodeKey[0] is 'c' or 'k' or 'm';
        // "a:42" gives ID 42 and "a:x" gives an empty page; named keys leave the ID at 0.
        if (!namedKey && !int.TryParse(nodeKey.AsSpan(2), out id))
            return empty;

        // Account nodes get a start date only for Profit and Loss, otherwise they run up to
        // toDate. Shift keys answer only for ShiftClosing and use scopeId. A null result for s/u
        // becomes the empty page. The second letter of each pair sets the boolean flag.
        return nodeKey[0] switch
        {
            'a' => await GetStatementEntriesPageAsync(id,
                kind == StatementKind.ProfitAndLoss ? (DateTime?)fromDate : null, toDate, skip, take, nodeKey, ct),
            'x' => await GetCategoryStatementEntriesPageAsync(id, fromDate, toDate, skip, take, nodeKey, ct),
            'k' or 'm' => kind == StatementKind.ShiftClosing
                ? await ShiftEntriesAsync(nodeKey, scopeId, skip, take, ct)
                : empty,
            'c' => await GetCashStatementEntriesAsync(nodeKey.Substring(2), fromDate, toDate, skip, take, nodeKey, ct),
            's' or 'u' => await GetStatementEntriesPageAsync(nodeKey, id, nodeKey[0] == 'u', toDate, skip, take, ct) ?? empty,
            'p' or 'r' => await LoadStatementEntriesPageCoreAsync(id, nodeKey[0] == 'r', toDate, skip, take, nodeKey, ct),
            _ => empty,
        };
    }

    /// <summary>
    /// Print data for a statement: the tree, plus for the detailed pattern the entries
    /// of every leaf node that has any (party nodes always).
    /// </summary>
    public async Task<StatementPrintDataDto> GetStatementPrintDataAsync(
        StatementKind kind, DateTime fromDate, DateTime toDate, StatementPrintPattern pattern,
        int scopeId = 0, CancellationToken ct = default)
    {
        var tree = await GetStatementTreeAsync(kind, fromDate, toDate, scopeId, ct);
        var entries = new Dictionary<string, StatementEntriesPageDto>();

        // Other patterns return the tree with an empty entries map.
        if (pattern == StatementPrintPattern.CompleteDetails)
        {
            // Each top node is replaced by its direct children when it has any, one level deep.
            // Keyless nodes such as Retained Earnings and the unallocated node are skipped, and
            // s/u nodes are kept even with a zero count.
            var leaves = tree.Groups
                .SelectMany(g => g.Nodes)
                .SelectMany(Leaves)
                .Where(n => n.Key.Length > 0 && n.Key != UnallocatedKey
                    && (n.EntryCount > 0 || n.Key[0] is 's' or 'u'));

            // Fetched one after another with a fixed page of 2000; a repeated key keeps the last
            // page.
            foreach (var node in leaves)
                entries[node.Key] = await GetStatementEntriesAsync(kind, node.Key, fromDate, toDate, 0, 2000, scopeId, ct);
        }

        return new StatementPrintDataDto(pattern, tree, entries);
    }

    /// <summary>A node's children, or the node itself when it has none.</summary>
    private static IEnumerable<StatementNodeDto> Leaves(StatementNodeDto node)
        => node.Children is { Count: > 0 } children ? children : new[] { node };

    /// <summary>Renders the statement PDF.</summary>
    public byte[] RenderStatementPdf(StatementPrintDataDto data, StatementPrintRequestDto request)
        => StatementPdfRenderer.RenderPdf(data, request);

    /// <summary>Rasterized page images of the statement.</summary>
    public IReadOnlyList<byte[]> RenderStatementPreview(StatementPrintDataDto data, StatementPrintRequestDto request)
        => StatementPdfRenderer.RenderImages(data, request);

    private static readonly string[] ShiftCashInNodes = { "Sales", "Receipts" };

    private static readonly string[] ShiftCashOutNodes = { "Refunds", "Purchases", "SupplierPayments", "Expenses", "Salaries" };

    /// <summary>Operating group of the Cash Flow, in row order.</summary>
    private static readonly string[] CashFlowCategories = { "Customers", "SalesDirect", "Suppliers", "Salaries", "Expenses", "Other" };

    /// <summary>
    /// Drops the entry count and keeps code, name and balance.
    /// </summary>
    private static RetailPOS.Application.DTOs.AccountBalanceLineDto ToAccountLine(BalanceSheetAccountRow r)
        => new(r.Account.Code, r.Account.Name, r.Balance);

    /// <summary>
    /// One account with its balance and the number of entries behind it.
    /// </summary>
    private sealed record BalanceSheetAccountRow(RetailPOS.Domain.Entities.Account Account, decimal Balance, int EntryCount);

    /// <summary>
    /// Section rows and totals shared by the balance sheet tree; IsBalanced is passed on to the
    /// tree as its balance check.
    /// </summary>
    private sealed record BalanceSheetCore(
        List<BalanceSheetAccountRow> Assets,
        List<BalanceSheetAccountRow> Liabilities,
        List<BalanceSheetAccountRow> Equity,
        decimal RetainedEarnings,
        decimal TotalAssets,
        decimal TotalLiabilities,
        decimal TotalEquity,
        bool IsBalanced);
}
