using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class FinancialReportService : IFinancialReportService
{
    private readonly RetailPosDbContext _db;

    public FinancialReportService(RetailPosDbContext db)
    {
        _db = db;
    }

#if LEGACY_DUPLICATE // repeats GetTrialBalanceAsync/GetProfitAndLossAsync of FinancialReportService.TrialBalance.cs/FinancialReportService.ProfitAndLoss.cs, which read the journal of this model
    public async Task<ProfitAndLossDto> GetProfitAndLossAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // AcMode 1 is a debit and 2 is a credit; rows with AcMode 0 or below are never counted.
        // Both dates are inclusive and are sent as parameters. Group types other than the four
        // named map to 0 and are filtered out.
        var result = await _db.Database.SqlQuery<PlRow>(
            $"""
            SELECT
                [Type],
                [Code],
                [Name],
                [Mapped].[DisplayOrder],
                SUM(CASE WHEN [EntrySide] = 1 THEN [Amount] ELSE 0 END) AS [Debit],
                SUM(CASE WHEN [EntrySide] = 2 THEN [Amount] ELSE 0 END) AS [Credit]
            FROM (
                SELECT [AcBook] AS [TaxBook],
                       [AcLadger] AS [LadgerId],
                       [AcMode] AS [EntrySide],
                       [AcAmount] AS [Amount],
                       [AcYMD] AS [YMD]
                FROM [Ac_Data]
                WHERE [AcMode] > 0
            ) AS [Posted]
            INNER JOIN [Setup_Ledgers] AS [Ledgers]
                ON [Ledgers].[LadgerId] = [Posted].[LadgerId]
            INNER JOIN [Setup_Ledger_Groups] AS [Grp]
                ON [Grp].[LadgerGroupId] = [Ledgers].[LedgerGroupId]
            INNER JOIN [Accounts_Ledger_Group_Types] AS [Classification]
                ON [Classification].[LadgerGroupTypeId] = [Grp].[LadgerGroupTypeId]
            CROSS APPLY (
                SELECT CASE [Classification].[LadgerGroupTypeName]
                           WHEN 'Assets' THEN 1
                           WHEN 'Liability' THEN 2
                           WHEN 'Income' THEN 3
                           WHEN 'Expense' THEN 4
                           ELSE 0
                       END AS [Type],
                       [Grp].[GroupCode] AS [Code],
                       [Grp].[LadgerGroupName] AS [Name],
                       [Classification].[DisplayOrder] AS [DisplayOrder]
            ) AS [Mapped]
            WHERE [Posted].[YMD] >= {fromDate} AND [Posted].[YMD] <= {toDate}
              AND [Mapped].[Type] > 0
            GROUP BY [Type], [Code], [Name], [Mapped].[DisplayOrder]
            """).ToListAsync(ct);

        return BuildProfitAndLoss(fromDate, toDate, result);
    }
#endif

    public async Task<BalanceSheetDto> GetBalanceSheetAsync(DateTime asOfDate, CancellationToken ct = default)
    {
        var core = await GetBalanceSheetCoreAsync(asOfDate, ct);

        return new BalanceSheetDto(
            asOfDate,
            core.Assets.Select(ToAccountLine).ToList(),
            core.TotalAssets,
            core.Liabilities.Select(ToAccountLine).ToList(),
            core.TotalLiabilities,
            core.Equity.Select(ToAccountLine).ToList(),
            core.RetainedEarnings,
            core.TotalEquity,
            core.IsBalanced);
    }

#if LEGACY_DUPLICATE // another version of GetBalanceSheetCoreAsync (FinancialReportService.TrialBalance.cs): reads the Ac_Data/Setup_Ledgers ledger, which this model lacks
    private async Task<BalanceSheetCore> LoadBalanceSheetCoreAsync(DateTime asOfDate, CancellationToken ct)
    {
        // The period starts at the beginning of the data, so every posted row up to and including
        // asOfDate counts. Only Assets, Liability and Equity groups survive the Type > 0 filter.
        var result = await _db.Database.SqlQuery<BalanceSheetRow>(
            $"""
            SELECT
                [Type],
                [Code],
                [Name],
                [Mapped].[DisplayOrder],
                SUM(CASE WHEN [EntrySide] = 1 THEN [Amount] ELSE -[Amount] END) AS [SignedChange],
                SUM(CASE WHEN [YMD] < {asOfDate} THEN
                    CASE WHEN [EntrySide] = 1 THEN [Amount] ELSE -[Amount] END
                ELSE 0 END) AS [OpeningSignedChange]
            FROM (
                SELECT [AcBook] AS [TaxBook],
                       [AcLadger] AS [LadgerId],
                       [AcMode] AS [EntrySide],
                       [AcAmount] AS [Amount],
                       [AcYMD] AS [YMD]
                FROM [Ac_Data]
                WHERE [AcMode] > 0
            ) AS [Posted]
            INNER JOIN [Setup_Ledgers] AS [Ledgers]
                ON [Ledgers].[LadgerId] = [Posted].[LadgerId]
            INNER JOIN [Setup_Ledger_Groups] AS [Grp]
                ON [Grp].[LadgerGroupId] = [Ledgers].[LedgerGroupId]
            INNER JOIN [Accounts_Ledger_Group_Types] AS [Classification]
                ON [Classification].[LadgerGroupTypeId] = [Grp].[LadgerGroupTypeId]
            CROSS APPLY (
                SELECT CASE [Classification].[LadgerGroupTypeName]
                           WHEN 'Assets' THEN 1
                           WHEN 'Liability' THEN 2
                           WHEN 'Equity' THEN 3
                           ELSE 0
                       END AS [Type],
                       [Grp].[GroupCode] AS [Code],
                       [Grp].[LadgerGroupName] AS [Name],
                       [Classification].[DisplayOrder] AS [DisplayOrder]
            ) AS [Mapped]
            WHERE [Posted].[YMD] <= {asOfDate}
              AND [Mapped].[Type] > 0
            GROUP BY [Type], [Code], [Name], [Mapped].[DisplayOrder]
            """).ToListAsync(ct);

        var assets = new List<BalanceSheetAccountRow>();
        var liabilities = new List<BalanceSheetAccountRow>();
        var equity = new List<BalanceSheetAccountRow>();
        decimal totalAssets = 0, totalLiabilities = 0, totalEquity = 0;

        // Retained earnings: the P&L net before the fiscal-year start minus what
        // was closed into equity.
        var fyStart = await FiscalYearStartAsync(asOfDate, ct);
        // Both sums are NULL when no row qualifies, so they are coalesced to 0 below. Type 3 here
        // covers Equity, Income and Expense alike, and EquityClosed keeps only the ledger 3 part
        // of it.
        var (plNet, equityClosed) = await _db.Database.SqlQuery<RetainedSplit>(
            $"""
            SELECT
                SUM(CASE WHEN [Mapped].[Type] = 3 THEN
                    CASE WHEN [EntrySide] = 2 THEN [Amount] ELSE -[Amount] END
                ELSE 0 END) AS [PlNet],
                SUM(CASE WHEN [Mapped].[Type] = 3 AND [Posted].[LadgerId] = 3 THEN
                    CASE WHEN [EntrySide] = 2 THEN [Amount] ELSE -[Amount] END
                         ELSE 0 END) AS [EquityClosed]
            FROM (
                SELECT [AcLadger] AS [LadgerId], [AcMode] AS [EntrySide],
                       [AcAmount] AS [Amount], [AcYMD] AS [YMD]
                FROM [Ac_Data]
                WHERE [AcMode] > 0
                  AND [AcYMD] < {fyStart} AND [AcYMD] <= {asOfDate}
                  AND [AcDescription] = ''
            ) AS [Posted]
            INNER JOIN [Setup_Ledgers] AS [Ledgers] ON [Ledgers].[LadgerId] = [Posted].[LadgerId]
            INNER JOIN [Setup_Ledger_Groups] AS [Grp]
                ON [Grp].[LadgerGroupId] = [Ledgers].[LedgerGroupId]
            INNER JOIN [Accounts_Ledger_Group_Types] AS [Classification]
                ON [Classification].[LadgerGroupTypeId] = [Grp].[LadgerGroupTypeId]
            CROSS APPLY (
                SELECT CASE
                    WHEN [Classification].[LadgerGroupTypeName] = 'Equity' THEN 3
                    WHEN [Classification].[LadgerGroupTypeName] IN ('Income', 'Expense') THEN 3
                    ELSE 0 END AS [Type]
            ) AS [Mapped]
            """).FirstAsync(ct);

        var retainedEarnings = (plNet ?? 0m) - (equityClosed ?? 0m);

        foreach (var row in result)
        {
            // SignedChange is debit minus credit. Assets keep that sign, while liabilities and
            // equity are negated so their normal credit balance shows as positive. For example, a
            // 500 credit to a liability gives SignedChange -500 and a liability balance of 500.
            var change = row.SignedChange ?? 0;

            switch (row.Type)
            {
                case 1:
                    assets.Add(new BalanceSheetAccountRow(row.Code, row.Name, change, row.DisplayOrder));
                    totalAssets += change;
                    break;
                case 2:
                    var liabBalance = -change;
                    liabilities.Add(new BalanceSheetAccountRow(row.Code, row.Name, liabBalance, row.DisplayOrder));
                    totalLiabilities += liabBalance;
                    break;
                case 3:
                    var equityBalance = -change;
                    equity.Add(new BalanceSheetAccountRow(row.Code, row.Name, equityBalance, row.DisplayOrder));
                    totalEquity += equityBalance;
                    break;
            }
        }

        // Opening-balance equity: the opening entry (opening book, Ledger 27) credits
        // Inventory etc. and debits Capital; keep the sheet balanced by surfacing the
        // capital brought in when opening the ledger.
        var openingClose = await _db.Database.SqlQuery<decimal?>(
            $"""
            SELECT SUM(CASE WHEN [AcLadger] = 27 THEN [AcAmount] ELSE -[AcAmount] END) AS [Value]
            FROM [Ac_Data]
            WHERE [AcMode] > 0 AND [AcDate] IS NOT NULL AND [AcYMD] <= {asOfDate}
              AND [AcBook] = 'OPENING'
            """)
            .FirstAsync(ct);
        var openingOffset = openingClose ?? 0m;
        if (openingOffset != 0m)
        {
            equity.Add(new BalanceSheetAccountRow(
                FinancialStatementLedgerGroups.OpeningEquityCode,
                FinancialStatementLedgerGroups.OpeningEquityName,
                openingOffset, DisplayOrder: -1));
            totalEquity += openingOffset;
        }

        // Retained earnings are part of equity.
        equity.Add(new BalanceSheetAccountRow("E-RETAINED", "Retained Earnings (Net Profit)", retainedEarnings, DisplayOrder: 999));
        totalEquity += retainedEarnings;

        // The difference is rounded to 2 places, so a gap of 0.004 still counts as balanced while
        // 0.005 does not.
        var isBalanced = Math.Round(totalAssets - totalLiabilities - totalEquity, 2) == 0;
        return new BalanceSheetCore(assets, liabilities, equity, totalAssets, totalLiabilities, totalEquity, retainedEarnings, isBalanced);
    }
#endif

#if LEGACY_DUPLICATE // repeats GetTrialBalanceAsync/GetProfitAndLossAsync of FinancialReportService.TrialBalance.cs/FinancialReportService.ProfitAndLoss.cs, which read the journal of this model
    public async Task<TrialBalanceDto> GetTrialBalanceAsync(DateTime asOfDate, CancellationToken ct = default)
    {

        var result = await _db.Database.SqlQuery<TrialBalanceRow>(
            $"""
            SELECT l.LedgerName,
                   SUM(CASE WHEN d.AcMode = 1 THEN d.AcAmount ELSE 0 END) AS TotalDebit,
                   SUM(CASE WHEN d.AcMode = 2 THEN d.AcAmount ELSE 0 END) AS TotalCredit,
                   SUM(CASE WHEN d.AcMode = 1 THEN d.AcAmount ELSE 0 END) -
                   SUM(CASE WHEN d.AcMode = 2 THEN d.AcAmount ELSE 0 END) AS NetBalance
            FROM Ac_Data d
            JOIN Setup_Ledgers l ON l.LadgerId = d.AcLadger
            WHERE d.AcMode > 0 AND d.AcYMD <= {asOfDate}
            GROUP BY l.LedgerName
            ORDER BY l.LedgerName
            """).ToListAsync(ct);

        // Per-customer / per-supplier children (as-of net balances).
        var rows = new List<TrialBalanceLineDto>();
        foreach (var row in result)
        {
            // The ledger name is passed as the account code, so children are built only when it
            // equals ReceivableCode or PayableCode. Any other name returns null and keeps the
            // ledger's own totals.
            var children = await PartyChildrenAsync(row.LedgerName, row.NetBalance ?? 0m, asOfDate, true, ct);

            if (children is null)
            {
                rows.Add(new TrialBalanceLineDto(
                    row.LedgerName ?? "(unnamed)",
                    row.TotalDebit ?? 0,
                    row.TotalCredit ?? 0,
                    row.NetBalance ?? 0));
            }
            else
            {
                // When children exist, the line's debit and credit come from the children,
                // including any residual row, so the net ties to NetBalance within the 0.005
                // residual threshold.
                var debit = children.Sum(c => c.Debit ?? 0);
                var credit = children.Sum(c => c.Credit ?? 0);
                rows.Add(new TrialBalanceLineDto(
                    row.LedgerName ?? "(unnamed)",
                    debit,
                    credit,
                    debit - credit,
                    Children: children));
            }
        }

        return new TrialBalanceDto(asOfDate, rows);
    }
#endif

#if LEGACY_DUPLICATE // another version of GetCashFlowStatementAsync (FinancialReportService.Ledger.cs): reads the Ac_Data ledger, which this model lacks
    public async Task<CashFlowStatementDto> GetCashFlowStatementAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {

        // Cash-bearing ledgers: the Cash in Hand group and every ledger whose
        // group sits under the cash parent group.
        var cashLedgerIds = string.Join(",", (await _db.SetupLedgerGroups.AsNoTracking()
            .Where(g => g.LadgerGroupId == FinancialStatementLedgerGroups.CashInHandGroupId
                     || g.UnderLedgerGroupId == FinancialStatementLedgerGroups.CashUnderGroupId)
            .Join(_db.SetupLedgers.AsNoTracking(), g => g.LadgerGroupId, l => l.LedgerGroupId, (g, l) => l.LadgerId)
            .ToListAsync(ct)).Distinct());

        // The id list is spliced into the SQL text, while {0} and {1} remain parameters. An empty
        // list becomes IN (NULL), which matches no row and yields an empty statement instead of a
        // syntax error. Each cash row is paired with the opposite-side, other-ledger rows of the
        // same book, voucher and date, so a voucher with several counterparts counts its cash row
        // once per counterpart. A positive NetFlow means the cash ledger was debited, which is an
        // inflow.
        var result = await _db.Database.SqlQuery<CashFlowRow>(FormattableStringFactory.Create(
            $$"""
            SELECT p.NarrationOrLedgerName MovementName,
                   SUM(CASE WHEN cf.AcMode = 1 THEN cf.AcAmount ELSE -cf.AcAmount END) NetFlow
            FROM (SELECT AcBook, AcVrno, AcLadger, AcMode, AcAmount, AcYMD FROM Ac_Data) cf
            JOIN (SELECT AcBook, AcVrno, AcLadger, AcMode, NarrationOrLedgerName, AcYMD FROM Ac_Data) p
                ON cf.AcBook = p.AcBook AND cf.AcVrno = p.AcVrno AND cf.AcYMD = p.AcYMD
                AND cf.AcMode <> p.AcMode AND p.AcLadger <> cf.AcLadger
            WHERE cf.AcLadger IN ({{(cashLedgerIds.Length == 0 ? "NULL" : cashLedgerIds)}}) AND cf.AcYMD >= {0} AND cf.AcYMD <= {1}
              AND p.AcMode > 0 AND cf.AcMode > 0
            GROUP BY p.NarrationOrLedgerName
            ORDER BY NetFlow DESC
            """, fromDate, toDate)).ToListAsync(ct);

        return new CashFlowStatementDto(
            fromDate,
            toDate,
            result.Select(r => new CashFlowLineDto(r.MovementName ?? "(unspecified)", r.NetFlow ?? 0)).ToList());
    }
#endif

    /// <summary>
    /// What each customer still owes, as the customer balances count it: the opening balance and
    /// the unpaid part of each sale, less payments on account and credit returns.
    /// </summary>
    public Task<AgingReportDto> GetReceivablesAgingAsync(DateTime asOfDate, CancellationToken ct = default)
        => LoadAgingAsync(
            isReceivable: true,
            [
                _db.Customers.AsNoTracking().Select(c => new AgingRow(c.Id, DateTime.MinValue, c.OpeningBalance)),
                from s in _db.SalesInvoices.AsNoTracking()
                where s.Status == SalesInvoiceStatus.Completed
                select new AgingRow(s.CustomerId, s.InvoiceDate, s.NetTotal - (s.AmountPaid - s.ChangeGiven)),
                _db.CustomerPayments.AsNoTracking().Select(p => new AgingRow(p.CustomerId, p.PaymentDate, -p.Amount)),
                _db.SalesReturns.AsNoTracking()
                    .Where(r => r.RefundMode == RefundMode.CreditNote && r.ApprovalStatus == ApprovalStatus.Approved)
                    .Select(r => new AgingRow(r.CustomerId, r.ReturnDate, -r.RefundAmount)),
            ],
            asOfDate,
            ct);

    /// <summary>
    /// What is still owed to each supplier, as the supplier balances count it: the opening balance
    /// and the unpaid part of each purchase that is not voided, less payments and credit returns.
    /// </summary>
    public Task<AgingReportDto> GetPayablesAgingAsync(DateTime asOfDate, CancellationToken ct = default)
        => LoadAgingAsync(
            isReceivable: false,
            [
                _db.Suppliers.AsNoTracking().Select(s => new AgingRow(s.Id, DateTime.MinValue, s.OpeningBalance)),
                from b in _db.PurchaseInvoices.AsNoTracking()
                where b.Status != PurchaseInvoiceStatus.Voided
                select new AgingRow(b.SupplierId, b.InvoiceDate, b.TotalAmount - b.PaidAmount),
                _db.SupplierPayments.AsNoTracking().Select(p => new AgingRow(p.SupplierId, p.PaymentDate, -p.Amount)),
                _db.PurchaseReturns.AsNoTracking()
                    .Where(r => r.RefundMode == PurchaseRefundMode.CreditNote && r.ApprovalStatus == ApprovalStatus.Approved)
                    .Select(r => new AgingRow(r.SupplierId, r.ReturnDate, -r.RefundAmount)),
            ],
            asOfDate,
            ct);

    // ---- Statement explorer (hierarchical drill-down) ------------------------

    // Controlling Ledgers for the party drill-down.
    internal const string ReceivableCode = "1100";
    internal const string PayableCode = "2000";
    /// <summary>
    /// The "z:" prefix keeps this key apart from the "c:" and "s:" party keys.
    /// </summary>
    internal const string UnallocatedKey = "z:other";

    // Per-customer / per-supplier children. A residual row reconciles the
    // difference to the account amount so the drill-down ties out.
    private async Task<List<StatementNodeDto>?> PartyChildrenAsync(
        string accountCode, decimal accountAmount, DateTime asOf, bool trialBalance, CancellationToken ct)
    {
        bool receivable = accountCode == ReceivableCode;
        if (!receivable && accountCode != PayableCode) return null;

        var parties = receivable ? await GetCustomerBalancesAsync(asOf, ct) : await GetSupplierBalancesAsync(asOf, ct);
        if (parties.Count == 0) return null;

        // The key is the drill-down key for the party's entry rows, such as "u:5" for a customer. Debit
        // and Credit are filled only for the trial balance, and a negative balance is shown on the
        // credit side.
        // Party balances are counted on the account's normal side (what a supplier is owed is a
        // credit), so payables are negated to the debit-minus-credit sign of the account amount.
        if (!receivable) parties = parties.Select(p => p with { Balance = -p.Balance }).ToList();
        var children = parties.Select(p => new StatementNodeDto(
            Key: (receivable ? "u:" : "s:") + p.Id,
            Code: p.Code,
            Name: p.Name,
            Amount: p.Balance,
            Debit: trialBalance ? (p.Balance > 0 ? p.Balance : 0m) : null,
            Credit: trialBalance ? (p.Balance < 0 ? -p.Balance : 0m) : null,
            EntryCount: 0)).ToList();

        // The residual absorbs whatever the party balances do not explain. For example, an account
        // of 1000.00 with children summing to 990.00 adds a 10.00 unallocated row. Gaps under half
        // a cent are dropped.
        var residual = accountAmount - children.Sum(c => c.Amount);
        if (Math.Abs(residual) >= 0.005m)
            children.Add(trialBalance
                ? new StatementNodeDto(UnallocatedKey, string.Empty, "Other / unallocated", residual,
                    residual > 0 ? residual : 0m, residual < 0 ? -residual : 0m, 0)
                : new StatementNodeDto(UnallocatedKey, string.Empty, "Other / unallocated", residual, null, null, 0));
        return children;
    }

#if LEGACY_DUPLICATE // another version of GetCustomerBalancesAsync (FinancialReportService.CustomerBalances.cs) and GetSupplierBalancesAsync (FinancialReportService.SupplierBalances.cs): reads the Ac_Data ledger
    // A customer's net balance: committed, non-void documents minus the money
    // actually received.
    private Task<List<PartyBalance>> CustomerBalancesAsync(DateTime asOf, CancellationToken ct)
        => _db.Database.SqlQuery<PartyBalance>(
            $"""
            SELECT COALESCE(c.CustomerName, '(Unknown Customer)') AS Name, d.CustomerId AS Id,
                   SUM(d.Contribution) - (SELECT COALESCE(SUM(p.AcAmount), 0) FROM Ac_Data p
                                          WHERE p.AcBook = 'CRECEIPT' AND p.AcInvID = d.CustomerId
                                            AND p.AcLadger = 12 AND p.AcYMD <= {asOf}) AS Balance
            FROM (SELECT InvoiceNo, VrDate, CustomerId, Total Contribution FROM Sales WHERE IsVoid = 0
                  UNION ALL SELECT InvoiceNo, VrDate, CustomerId, -ReturnTotal FROM SalesReturns WHERE IsVoid = 0
                  UNION ALL SELECT InvoiceNo, VrDate, CustomerId, -Total FROM SalesMasters
                             WHERE IsVoid = 0 AND IsDelete = 0 AND Status <> 'Bill') d
            LEFT JOIN Setup_Customers c ON c.CustomerRowId = d.CustomerId
            WHERE d.VrDate <= {asOf}
            GROUP BY c.CustomerName, d.CustomerId
            HAVING ABS(SUM(d.Contribution) - (SELECT COALESCE(SUM(p.AcAmount), 0) FROM Ac_Data p
                                              WHERE p.AcBook = 'CRECEIPT' AND p.AcInvID = d.CustomerId
                                                AND p.AcLadger = 12 AND p.AcYMD <= {asOf})) >= 0.0005
            """).ToListAsync(ct);

    private Task<List<PartyBalance>> SupplierBalancesAsync(DateTime asOf, CancellationToken ct)
        => _db.Database.SqlQuery<PartyBalance>(
            $"""
            SELECT COALESCE(s.SupplierName, '(Unknown Supplier)') AS Name, d.SupplierId AS Id,
                   SUM(d.Contribution) - (SELECT COALESCE(SUM(p.AcAmount), 0) FROM Ac_Data p
                                          WHERE p.AcBook = 'PAYMENT' AND p.AcInvID = d.SupplierId
                                            AND p.AcLadger = 13 AND p.AcYMD <= {asOf}) AS Balance
            FROM (SELECT InvoiceNo, VrDate, SupplierId, Total Contribution FROM PurchaseBills WHERE IsVoid = 0
                  UNION ALL SELECT InvoiceNo, VrDate, SupplierId, -Total FROM PurchaseReturns WHERE IsVoid = 0
                  UNION ALL SELECT InvoiceNo, VrDate, SupplierId, -Total FROM PurchaseMasters
                             WHERE IsVoid = 0 AND IsDelete = 0 AND Status <> 'Bill') d
            LEFT JOIN Setup_Suppliers s ON s.SupplierRowId = d.SupplierId
            WHERE d.VrDate <= {asOf}
            GROUP BY s.SupplierName, d.SupplierId
            HAVING ABS(SUM(d.Contribution) - (SELECT COALESCE(SUM(p.AcAmount), 0) FROM Ac_Data p
                                              WHERE p.AcBook = 'PAYMENT' AND p.AcInvID = d.SupplierId
                                                AND p.AcLadger = 13 AND p.AcYMD <= {asOf})) >= 0.0005
            """).ToListAsync(ct);
#endif

#if LEGACY_DUPLICATE // another version of GetStatementEntriesPageAsync (FinancialReportService.PartyEntries.cs): reads the Ac_Data ledger
    // Entry rows behind one party: its source documents and the money posted
    // against it, or the control-ledger rows no document accounts for.
    private async Task<StatementEntriesPageDto> PartyEntriesAsync(
        string key, int partyId, bool customer, DateTime asOf, int skip, int take, CancellationToken ct)
    {
        var controlLedger = customer ? 12 : 13;
        var children = new List<StatementEntryDto>();
        int count;

        if (customer)
        {
            // Placeholders: {0} asOf, {1} control ledger, {2} party id, {3} skip, {4} take. The
            // text is constant, so concatenating it keeps every value a parameter. NOT EXISTS
            // hides documents already posted to the control ledger under the same book, voucher
            // and date.
            const string baseSql = """
                FROM (SELECT InvoiceNo, VrDate, CustomerId, Total, 'SALE' V FROM Sales WHERE IsVoid = 0
                      UNION ALL SELECT InvoiceNo, VrDate, CustomerId, ReturnTotal, 'RETURN' FROM SalesReturns WHERE IsVoid = 0
                      UNION ALL SELECT InvoiceNo, VrDate, CustomerId, Total, 'ORDER' FROM SalesMasters
                                WHERE IsVoid = 0 AND IsDelete = 0 AND Status <> 'Bill') d
                LEFT JOIN Setup_Customers c ON c.CustomerRowId = d.CustomerId
                WHERE d.VrDate <= {0} AND d.CustomerId = {2}
                  AND NOT EXISTS (SELECT 1 FROM Ac_Data p WHERE p.AcLadger = {1} AND p.AcBook = d.V
                                    AND p.AcVrno = d.InvoiceNo AND p.AcYMD = d.VrDate)
                """;
            count = await _db.Database.SqlQuery<int>(
                FormattableStringFactory.Create("SELECT COUNT(*) AS Value " + baseSql, asOf, controlLedger, partyId)).FirstAsync(ct);
            if (count > 0)
            {
                // The window sum runs over the whole filtered set before OFFSET is applied, so
                // Running carries across pages. Returns reduce the running balance.
                var page = await _db.Database.SqlQuery<StatementEntryDto>(FormattableStringFactory.Create(
                    """
                    SELECT d.VrDate HappenedOn, d.InvoiceNo Voucher,
                           COALESCE(c.CustomerName, '') +
                               CASE WHEN d.V = 'RETURN' THEN ' (Sales Return)'
                                    WHEN d.V = 'ORDER' THEN ' (Sales Order)' ELSE '' END Narration,
                           CASE WHEN d.V = 'RETURN' THEN 0 ELSE d.Total END Debit,
                           CASE WHEN d.V = 'RETURN' THEN d.Total ELSE 0 END Credit,
                           SUM(CASE WHEN d.V = 'RETURN' THEN -d.Total ELSE d.Total END)
                               OVER (ORDER BY d.VrDate, d.InvoiceNo) Running
                    """ + " " + baseSql + " ORDER BY d.VrDate, d.InvoiceNo OFFSET {3} ROWS FETCH NEXT {4} ROWS ONLY",
                    asOf, controlLedger, partyId, skip, take)).ToListAsync(ct);
                children.AddRange(page);
            }
        }
        else
        {
            const string baseSql = """
                FROM (SELECT InvoiceNo, VrDate, SupplierId, Total, 'PURCHASE' V FROM PurchaseBills WHERE IsVoid = 0
                      UNION ALL SELECT InvoiceNo, VrDate, SupplierId, Total, 'PRETURN' FROM PurchaseReturns WHERE IsVoid = 0
                      UNION ALL SELECT InvoiceNo, VrDate, SupplierId, Total, 'ORDER' FROM PurchaseMasters
                                WHERE IsVoid = 0 AND IsDelete = 0 AND Status <> 'Bill') d
                LEFT JOIN Setup_Suppliers s ON s.SupplierRowId = d.SupplierId
                WHERE d.VrDate <= {0} AND d.SupplierId = {2}
                  AND NOT EXISTS (SELECT 1 FROM Ac_Data p WHERE p.AcLadger = {1} AND p.AcBook = d.V
                                    AND p.AcVrno = d.InvoiceNo AND p.AcYMD = d.VrDate)
                """;
            count = await _db.Database.SqlQuery<int>(
                FormattableStringFactory.Create("SELECT COUNT(*) AS Value " + baseSql, asOf, controlLedger, partyId)).FirstAsync(ct);
            if (count > 0)
            {
                // For suppliers, purchase returns go on the debit side and reduce the running
                // balance, while bills and orders go on the credit side.
                var page = await _db.Database.SqlQuery<StatementEntryDto>(FormattableStringFactory.Create(
                    """
                    SELECT d.VrDate HappenedOn, d.InvoiceNo Voucher,
                           COALESCE(s.SupplierName, '') +
                               CASE WHEN d.V = 'PRETURN' THEN ' (Purchase Return)'
                                    WHEN d.V = 'ORDER' THEN ' (Purchase Order)' ELSE '' END Narration,
                           CASE WHEN d.V = 'PRETURN' THEN d.Total ELSE 0 END Debit,
                           CASE WHEN d.V = 'PRETURN' THEN 0 ELSE d.Total END Credit,
                           SUM(CASE WHEN d.V = 'PRETURN' THEN -d.Total ELSE d.Total END)
                               OVER (ORDER BY d.VrDate, d.InvoiceNo) Running
                    """ + " " + baseSql + " ORDER BY d.VrDate, d.InvoiceNo OFFSET {3} ROWS FETCH NEXT {4} ROWS ONLY",
                    asOf, controlLedger, partyId, skip, take)).ToListAsync(ct);
                children.AddRange(page);
            }
        }

        // The unallocated key lists control-ledger rows that match no live document of any kind.
        // Here count is assigned rather than added, replacing the document count.
        if (key == UnallocatedKey)
        {
            var page = await _db.Database.SqlQuery<StatementEntryDto>(
                $"""
                SELECT aa.AcYMD HappenedOn, aa.AcVrno Voucher, aa.NarrationOrLedgerName Narration,
                       CASE WHEN aa.AcMode = 1 THEN aa.AcAmount ELSE 0 END Debit,
                       CASE WHEN aa.AcMode = 2 THEN aa.AcAmount ELSE 0 END Credit,
                       SUM(CASE WHEN aa.AcMode = 1 THEN aa.AcAmount ELSE -aa.AcAmount END)
                           OVER (ORDER BY aa.AcYMD, aa.AcBook, aa.AcVrno, aa.AcMode) Running
                FROM Ac_Data aa
                WHERE aa.AcLadger = {controlLedger} AND aa.AcYMD <= {asOf}
                  AND NOT EXISTS (SELECT 1 FROM Sales WHERE IsVoid = 0 AND InvoiceNo = aa.AcVrno AND VrDate = aa.AcYMD)
                  AND NOT EXISTS (SELECT 1 FROM SalesReturns WHERE IsVoid = 0 AND InvoiceNo = aa.AcVrno AND VrDate = aa.AcYMD)
                  AND NOT EXISTS (SELECT 1 FROM SalesMasters WHERE IsVoid = 0 AND IsDelete = 0
                                    AND Status <> 'Bill' AND InvoiceNo = aa.AcVrno AND VrDate = aa.AcYMD)
                  AND NOT EXISTS (SELECT 1 FROM PurchaseBills WHERE IsVoid = 0 AND InvoiceNo = aa.AcVrno AND VrDate = aa.AcYMD)
                  AND NOT EXISTS (SELECT 1 FROM PurchaseReturns WHERE IsVoid = 0 AND InvoiceNo = aa.AcVrno AND VrDate = aa.AcYMD)
                  AND NOT EXISTS (SELECT 1 FROM PurchaseMasters WHERE IsVoid = 0 AND IsDelete = 0
                                    AND Status <> 'Bill' AND InvoiceNo = aa.AcVrno AND VrDate = aa.AcYMD)
                ORDER BY aa.AcYMD, aa.AcBook, aa.AcVrno, aa.AcMode OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY
                """).ToListAsync(ct);
            children.AddRange(page);
            count = await _db.Database.SqlQuery<int>(
                $"""
                SELECT COUNT(*) AS Value
                FROM Ac_Data aa
                WHERE aa.AcLadger = {controlLedger} AND aa.AcYMD <= {asOf}
                  AND NOT EXISTS (SELECT 1 FROM Sales WHERE IsVoid = 0 AND InvoiceNo = aa.AcVrno AND VrDate = aa.AcYMD)
                  AND NOT EXISTS (SELECT 1 FROM SalesReturns WHERE IsVoid = 0 AND InvoiceNo = aa.AcVrno AND VrDate = aa.AcYMD)
                  AND NOT EXISTS (SELECT 1 FROM SalesMasters WHERE IsVoid = 0 AND IsDelete = 0
                                    AND Status <> 'Bill' AND InvoiceNo = aa.AcVrno AND VrDate = aa.AcYMD)
                  AND NOT EXISTS (SELECT 1 FROM PurchaseBills WHERE IsVoid = 0 AND InvoiceNo = aa.AcVrno AND VrDate = aa.AcYMD)
                  AND NOT EXISTS (SELECT 1 FROM PurchaseReturns WHERE IsVoid = 0 AND InvoiceNo = aa.AcVrno AND VrDate = aa.AcYMD)
                  AND NOT EXISTS (SELECT 1 FROM PurchaseMasters WHERE IsVoid = 0 AND IsDelete = 0
                                    AND Status <> 'Bill' AND InvoiceNo = aa.AcVrno AND VrDate = aa.AcYMD)
                """).FirstAsync(ct);
        }
        else
        {
            // Money receipts / payment vouchers / settlements against this party.
            const string baseSql = "FROM Ac_Data p WHERE p.AcLadger = {1} AND p.AcInvID = {2} AND p.AcYMD <= {0} AND p.AcBook NOT IN ('OPENING', 'YEARCLOSE')";
            // The receipt count is added to the document count, and the same skip and take are
            // applied to each query separately, so one page can hold up to twice take rows.
            count += await _db.Database.SqlQuery<int>(
                FormattableStringFactory.Create("SELECT COUNT(*) AS Value " + baseSql, asOf, controlLedger, partyId)).FirstAsync(ct);
            if (customer)
            {
                // Customer money shows on the credit side with a falling running sum, as does supplier
                // money below. Opening and year-close books are
                // excluded.
                children.AddRange(await _db.Database.SqlQuery<StatementEntryDto>(
                    $"""
                    SELECT p.AcYMD HappenedOn, p.AcVrno Voucher, p.NarrationOrLedgerName Narration,
                           0 Debit, p.AcAmount Credit,
                           SUM(-p.AcAmount) OVER (ORDER BY p.AcYMD, p.AcBook, p.AcVrno) Running
                    FROM Ac_Data p WHERE p.AcLadger = 12 AND p.AcInvID = {partyId} AND p.AcYMD <= {asOf}
                      AND p.AcBook NOT IN ('OPENING', 'YEARCLOSE')
                    ORDER BY p.AcYMD, p.AcBook, p.AcVrno OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY
                    """).ToListAsync(ct));
            }
            else
            {
                children.AddRange(await _db.Database.SqlQuery<StatementEntryDto>(
                    $"""
                    SELECT p.AcYMD HappenedOn, p.AcVrno Voucher, p.NarrationOrLedgerName Narration,
                           0 Debit, p.AcAmount Credit,
                           SUM(-p.AcAmount) OVER (ORDER BY p.AcYMD, p.AcBook, p.AcVrno) Running
                    FROM Ac_Data p WHERE p.AcLadger = 13 AND p.AcInvID = {partyId} AND p.AcYMD <= {asOf}
                      AND p.AcBook NOT IN ('OPENING', 'YEARCLOSE')
                    ORDER BY p.AcYMD, p.AcBook, p.AcVrno OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY
                    """).ToListAsync(ct));
            }
        }

        return new StatementEntriesPageDto(key, count, skip, children);
    }
#endif

    // ---- Shift Closing (period = the shift session's open → close) ------------

#if LEGACY_DUPLICATE // another version of GetShiftDocsAsync (FinancialReportService.ShiftDocs.cs): reads the Ac_Data ledger
    // Every Ac_Data row stamped with the shift, each classified by the document
    // type it originates from plus its signed effect.
    private async Task<ShiftDocs> LoadShiftDocsAsync(int shiftId, CancellationToken ct)
    {
        // FirstAsync throws when the shift does not exist. An open shift has no ClosedAt, so its
        // window ends at the current time.
        var shift = await _db.ShiftSessions.AsNoTracking().FirstAsync(s => s.ShiftSessionId == shiftId, ct);
        var end = shift.ClosedAt ?? DateTime.Now;

        var cashRows = new List<ShiftDoc>();
        var amountRows = new List<ShiftDoc>();

        const string ShiftViewSql =
            """
            SELECT a.AcBook, a.AcVrno, a.AcYMD, a.AcLadger, a.AcMode, a.AcAmount, a.NarrationOrLedgerName, g.LadgerGroupId GroupId, g.GroupCode
            FROM Ac_Data a
            JOIN Setup_Ledgers l ON l.LadgerId = a.AcLadger
            JOIN Setup_Ledger_Groups g ON g.LadgerGroupId = l.LedgerGroupId
            WHERE a.ShiftSessionId = {0}
            """;
        var shiftRows = await _db.Database.SqlQuery<ShiftViewRow>(FormattableStringFactory.Create(ShiftViewSql, shiftId)).ToListAsync(ct);

        foreach (var r in shiftRows)
        {
            // Purchase returns share the PURCHASE book and are told apart only by an ordinal,
            // case-sensitive narration match. Books with no mapping are skipped.
            var docType = r.AcBook switch
            {
                "SALE" => "Sales", "RETURN" => "SalesReturns", "SO" => "SalesOrders",
                "SMRETURN" => "SalesManReturns",
                "PURCHASE" => r.NarrationOrLedgerName?.Contains("PU Return", StringComparison.Ordinal) == true ? "PurchaseReturns" : "PurchaseBills",
                "PORDER" => "PurchaseOrders", "RECEIPT" => "MoneyReceipt", "PAYMENT" => "PaymentVoucher",
                "CREDIT" => "CustomerRefunds", "DEBIT" => "SupplierPayments", "ACPURCHASE" => "PurchaseVoucher",
                "EXPENSE" => "Expenses",
                _ when r.AcBook.StartsWith("NV", StringComparison.Ordinal) => "NV",
                _ when r.AcBook.StartsWith("SHIFT", StringComparison.Ordinal) => "ShiftClosing",
                _ => null,
            };
            if (docType is null) continue;

            // Group code "4" is cash, and codes "1" and "8" are ignored. A cash debit counts as a
            // positive effect, while for other ledgers a credit counts as positive, so both lists
            // read as money coming in.
            var isCash = r.GroupCode == "4";
            var isAmount = !isCash && r.GroupCode is not ("1" or "8");
            if (!isCash && !isAmount) continue;

            var effect = isCash
                ? (r.AcMode == (int)LedgerPosting.Debit ? r.AcAmount : -r.AcAmount)
                : (r.AcMode == (int)LedgerPosting.Debit ? -r.AcAmount : r.AcAmount);
            var doc = new ShiftDoc(docType, r.AcVrno, r.AcYMD, r.NarrationOrLedgerName ?? "", effect);
            (isCash ? cashRows : amountRows).Add(doc);
        }

        return new ShiftDocs(shift, end, cashRows, amountRows);
    }
#endif

    private async Task<StatementTreeDto> ShiftClosingTreeAsync(int shiftId, CancellationToken ct)
    {
        var docs = await GetShiftDocsAsync(shiftId, ct);
        var shift = docs.Shift;

        // Expected cash is opening plus inflows minus outflows. For example, 100 + 250 - 40 = 310.
        var cashIn = ShiftCashInNodes.Select(k => ShiftModeNode(k, docs)).ToList();
        var cashOut = ShiftCashOutNodes.Select(k => ShiftModeNode(k, docs)).ToList();
        // The cash drops node is appended only when the shift has drops.
        if (docs.Cash["CashDrops"].Count > 0) cashOut.Add(ShiftModeNode("CashDrops", docs));
        var expected = shift.OpeningCash + cashIn.Sum(n => n.Amount) - cashOut.Sum(n => n.Amount);

        var groups = new List<StatementGroupDto>
        {
            new("ShOpening", shift.OpeningCash, null, null, true, Array.Empty<StatementNodeDto>()),
            new("ShCashIn", cashIn.Sum(n => n.Amount), null, null, false, cashIn),
            new("ShCashOut", cashOut.Sum(n => n.Amount), null, null, false, cashOut),
            new("ShExpected", expected, null, null, true, Array.Empty<StatementNodeDto>()),
        };
        // Counted and variance appear only for a closed shift with a counted amount. A positive
        // variance means more cash was counted than expected.
        if (shift.Status == ShiftStatus.Closed && shift.ClosingCashCounted is { } counted)
        {
            groups.Add(new("ShCounted", counted, null, null, true, Array.Empty<StatementNodeDto>()));
            groups.Add(new("ShVariance", counted - expected, null, null, true, Array.Empty<StatementNodeDto>()));
        }

        var modes = docs.ByMode.OrderBy(m => m.Key)
            .Select(m => new StatementNodeDto("m:" + m.Key, string.Empty, m.Key, m.Value.Sum(d => d.Amount), null, null, m.Value.Count))
            .ToList();
        groups.Add(new("ShSalesByMode", modes.Sum(m => m.Amount), null, null, false, modes));

        // A closed shift balances when its committed expected cash matches the
        // recomputed one.
        var balanced = shift.Status != ShiftStatus.Closed
            || shift.ClosingCashExpected is not { } committed
            || Math.Abs(committed - expected) < 0.01m;

        return new StatementTreeDto(StatementKind.ShiftClosing, shift.OpenedAt, docs.WindowEnd, groups, balanced, docs.Caption);
    }

    private async Task<StatementEntriesPageDto> ShiftEntriesAsync(string key, int shiftId, int skip, int take, CancellationToken ct)
    {
        var docs = await GetShiftDocsAsync(shiftId, ct);
        // Keys carry a one-character prefix and a separator, so "m:Cash" gives the name "Cash". A
        // key shorter than two characters throws.
        var name = key[2..];
        var source = key[0] == 'm'
            ? docs.ByMode.GetValueOrDefault(name)
            : docs.Cash.GetValueOrDefault(name);
        if (source is null)
            return new StatementEntriesPageDto(key, 0, skip, Array.Empty<StatementEntryDto>());

        // Cash inflows render on the Debit side, everything else on the Credit
        // side; Happened On is the voucher date.
        bool inflow = key[0] == 'm' || ShiftCashInNodes.Contains(name);
        // The voucher tie-break is ordinal, so pages come in a stable order. Running starts from
        // the sum of the skipped rows, so a later page continues the earlier total.
        var ordered = source.OrderBy(d => d.Date).ThenBy(d => d.Voucher, StringComparer.Ordinal).ToList();
        var preceding = ordered.Take(skip).Sum(d => d.Amount);
        var list = new List<StatementEntryDto>();
        foreach (var d in ordered.Skip(skip).Take(take))
        {
            preceding += d.Amount;
            list.Add(new StatementEntryDto(d.Date, d.Voucher, d.Narration,
                inflow ? d.Amount : 0, inflow ? 0 : d.Amount, preceding));
        }
        return new StatementEntriesPageDto(key, ordered.Count, skip, list);
    }

    // ---- Statement explorer (hierarchical drill-down) ------------------------

    // The financial reports decomposed into expandable nodes, each account
    // exposing its source documents and the entry rows behind them.
    public async Task<StatementTreeDto> GetStatementTreeAsync(
        StatementKind kind, DateTime fromDate, DateTime toDate, int scopeId = 0, CancellationToken ct = default)
        => kind switch
        {
            StatementKind.BalanceSheet => await BalanceSheetTreeAsync(toDate, ct),
            StatementKind.TrialBalance => await GetTrialBalanceTreeAsync(toDate, ct),
            StatementKind.ProfitAndLoss => await ProfitAndLossTreeAsync(fromDate, toDate, ct),
            StatementKind.CashFlow => await CashFlowTreeAsync(fromDate, toDate, ct),
            StatementKind.DayBook => await DayBookTreeAsync(toDate, ct),
            StatementKind.ShiftClosing => await ShiftClosingTreeAsync(scopeId, ct),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

}
