using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>Kind of one row of the flattened statement tree.</summary>
public enum StatementRowKind
{
    Group,        // A, L, E, Income, Expenses, Revenue, Cost of goods sold, Gross profit, P&L equation
    Account,      // one ledger head
    EntriesHeader, // Date | Voucher / Code | Narration | Debit | Credit | Balance
    Entry,
    Footer,       // Showing the first X of Y entries, with [Load 100 more]
    Line          // standalone total row: Trial total, Total liabilities and equity, closing balance
}

public partial class StatementRow : ObservableObject
{
    private readonly StatementTreeViewModel _owner;
    private readonly bool _rtl;

    public StatementRow(StatementTreeViewModel owner, StatementRowKind kind, int depth, string label, bool rtl)
    {
        _owner = owner;
        Kind = kind;
        Depth = depth;
        Label = label;
        _rtl = rtl;
    }

    public StatementRowKind Kind { get; }
    public int Depth { get; }

    public string Label { get; set; }

    // The single balance; HasTwoAmounts shows a Debit | Credit pair instead.
    public decimal Amount { get; set; }
    public bool HasTwoAmounts { get; set; }

    public string Code { get; set; } = string.Empty;

    // Entry columns — Date | Voucher, Code | Narration, Debit, Credit, Balance.
    // Amounts are pre-formatted: the viewer binds these, not the raw decimals.
    public string DateText { get; set; } = string.Empty;
    public string Voucher { get; set; } = string.Empty;
    public string DebitText { get; set; } = string.Empty;
    public string CreditText { get; set; } = string.Empty;
    public string BalanceText { get; set; } = string.Empty;

    // The server key of the node; its entries are paged by this key.
    public string NodeKey { get; set; } = string.Empty;

    public bool IsLine => Kind == StatementRowKind.Line;
    /// <summary>
    /// The entry indent is one step deeper than the row's depth. Example: depth 2 gives a left
    /// margin of 66.
    /// </summary>
    public Thickness EntryMargin => new(22 * Depth + 22, 0, 8, 0);

    public List<StatementRow> Children { get; } = [];
    public StatementRow? Parent { get; set; }

    public bool HasParties { get; set; }

    // Entries are never preloaded; they load on the first expand of the account.
    public bool EntriesLoaded { get; set; }
    public int LoadedEntries { get; set; }
    public int TotalEntries { get; set; }
    public bool HasMoreEntries => LoadedEntries < TotalEntries;

    // State.
    [ObservableProperty] private bool isExpandable;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ChevronAngle))] private bool isExpanded;
    [ObservableProperty] private bool isLoading;

    /// <summary>
    /// Collapsed chevrons point toward the reading direction: -90 left to right, 90 right to left.
    /// </summary>
    public double ChevronAngle => IsExpanded ? 0 : _rtl ? 90 : -90;
    public double IndentWidth => Depth * 22;

    public bool IsGroup => Kind == StatementRowKind.Group;
    public bool IsAccount => Kind == StatementRowKind.Account;
    public bool IsEntry => Kind == StatementRowKind.Entry;
    public bool IsEntriesHeader => Kind == StatementRowKind.EntriesHeader;
    public bool IsFooter => Kind == StatementRowKind.Footer;
    public bool IsAmountRow => Kind is StatementRowKind.Group or StatementRowKind.Account or StatementRowKind.Line;
    public bool ShowSingleAmount => IsAmountRow && !HasTwoAmounts;
    public bool ShowTwoAmounts => IsAmountRow && HasTwoAmounts;

    // Only a footer with entries still to load shows [Load 100 more].
    public bool ShowLoadMore => IsFooter && HasMoreEntries;

    [RelayCommand] private Task ToggleAsync() => _owner.ToggleAsync(this);
    [RelayCommand] private Task LoadMoreAsync()
        => _owner.LoadMoreAsync(Parent!);
}

/// <summary>Owns one statement's lazily expanded tree of rows.</summary>
public partial class StatementTreeViewModel : ObservableObject
{
    /// <summary>Entries fetched per page; [Load 100 more] adds this many.</summary>
    public const int PageSize = 100;

    private readonly IFinancialReportApiClient _api;
    private readonly LocalizationService _loc;
    private readonly Func<Func<Task>, Task> _runExclusive;
    private readonly List<StatementRow> _roots = [];

    public ObservableCollection<StatementRow> Rows { get; } = [];

    public StatementTreeViewModel(
        StatementKind kind, IFinancialReportApiClient api, LocalizationService loc,
        Func<Func<Task>, Task> runExclusive)
    {
        Kind = kind;
        _api = api;
        _loc = loc;
        _runExclusive = runExclusive;
    }

    public StatementKind Kind { get; }
    public int ScopeId { get; set; }
    public StatementTreeDto? Tree { get; private set; }
    public IReadOnlyList<StatementRow> Roots => _roots;

    [ObservableProperty] private DateTime fromDate = DateTime.Today;
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    public event EventHandler? PrintRequested;
    [RelayCommand] private void Print() => PrintRequested?.Invoke(this, EventArgs.Empty);

    public async Task LoadAsync(DateTime from, DateTime to)
    {
        var tree = await _api.GetStatementTreeAsync(Kind, from, to, ScopeId);
        Tree = tree;
        FromDate = from;
        ToDate = to;
        StatusMessage = null;

        // The previous tree is dropped entirely. Every group starts collapsed and is the only
        // visible row.
        _roots.Clear();
        Rows.Clear();
        var rtl = _loc.IsRightToLeft;
        foreach (var g in tree.Groups)
        {
            // A group shows a Debit and Credit pair when either side is present. The missing side
            // shows 0.00.
            var two = g.Debit.HasValue || g.Credit.HasValue;
            var parent = new StatementRow(this, g.IsLine ? StatementRowKind.Line : StatementRowKind.Group,
                0, StatementLabels.Caption(_loc, g.Key, g.Key), rtl)
            {
                Amount = g.Amount,
                HasTwoAmounts = two,
                DebitText = two ? Money(g.Debit) : string.Empty,
                CreditText = two ? Money(g.Credit) : string.Empty,
                IsExpandable = g.Nodes.Count > 0
            };

            foreach (var node in g.Nodes)
            {
                var account = NodeRow(tree.Kind, node, 1, parent, rtl);
                // An account with parties lists them as its children and never pages its own
                // entries.
                if (node.Children is { Count: > 0 } parties)
                {
                    account.HasParties = true;
                    account.IsExpandable = true;
                    foreach (var party in parties)
                        account.Children.Add(NodeRow(tree.Kind, party, 2, account, rtl));
                }

                parent.Children.Add(account);
            }

            _roots.Add(parent);
            Rows.Add(parent);
        }
    }

    /// <summary>Builds an account or party row from a server node.</summary>
    private StatementRow NodeRow(
        StatementKind kind, StatementNodeDto node, int depth, StatementRow parent, bool rtl)
    {
        var two = node.Debit.HasValue || node.Credit.HasValue;
        // Keys of the form "s:…" or "u:…" link to a party and stay expandable.
        var linked = node.Key.Length > 1 && node.Key[0] is 's' or 'u' && node.Key[1] == ':';
        return new StatementRow(this, StatementRowKind.Account, depth, NodeName(kind, node), rtl)
        {
            Code = node.Code,
            Amount = node.Amount,
            NodeKey = node.Key,
            HasTwoAmounts = two,
            DebitText = two ? Money(node.Debit) : string.Empty,
            CreditText = two ? Money(node.Credit) : string.Empty,
            TotalEntries = node.EntryCount,
            IsExpandable = (node.Key.Length > 0 && node.Key != "z:other"
                            && node.EntryCount > 0) || linked,
            Parent = parent
        };
    }

    /// <summary>
    /// A missing amount shows as 0.00. Example: 1234.5 gives "1,234.50", with invariant separators
    /// whatever the UI culture.
    /// </summary>
    private static string Money(decimal? v) => (v ?? 0).ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>Retained earnings and the unallocated bucket have fixed captions;
    /// shift and cash-flow heads translate through their label keys; every other
    /// node shows its own name.</summary>
    private string NodeName(StatementKind kind, StatementNodeDto node)
    {
        // An empty key is treated as retained earnings. It is checked before node.Key[0] is read
        // below, which would fail on an empty string.
        if (node.Key.Length == 0) return _loc["UI.RetainedEarnings"];
        if (node.Key == "z:other") return _loc["Stmt.Unallocated"];
        return kind switch
        {
            StatementKind.ShiftClosing => StatementLabels.Caption(
                _loc, (node.Key[0] == 'm' ? "ShMode" : "Sh") + node.Name, node.Name),
            StatementKind.CashFlow => StatementLabels.Caption(_loc, "Cf" + node.Name, node.Name),
            _ => node.Name
        };
    }

    /// <summary>Expands or collapses a row; an account's entries load on its
    /// first expand.</summary>
    public async Task ToggleAsync(StatementRow row)
    {
        // Rows that are not expandable ignore toggles.
        if (!row.IsExpandable) return;
        if (row.IsExpanded) Collapse(row);
        else await ExpandAsync(row);
    }

    private async Task ExpandAsync(StatementRow row)
    {
        if (row.IsExpanded) return;
        // An account without parties loads its first page of entries on the first expand.
        if (row.IsAccount && !row.HasParties && !row.EntriesLoaded && !await LoadEntriesAsync(row, 0))
            return;

        var index = Rows.IndexOf(row);
        // A row whose parent is collapsed is not in Rows. It is not marked expanded, so Rows and
        // IsExpanded stay in step.
        if (index < 0) return;
        row.IsExpanded = true;
        var at = index + 1;
        // Inserts the children and, through Visible, any descendants left expanded from before, in
        // tree order.
        foreach (var child in Visible(row.Children)) Rows.Insert(at++, child);
    }

    private void Collapse(StatementRow row)
    {
        var index = Rows.IndexOf(row);
        if (index >= 0)
            for (int n = Visible(row.Children).Count(), i = 0; i < n; i++) Rows.RemoveAt(index + 1);
        row.IsExpanded = false;
    }

    /// <summary>The children plus, recursively, the children of those that are
    /// expanded.</summary>
    private static IEnumerable<StatementRow> Visible(IEnumerable<StatementRow> children)
    {
        // Depth-first, in the same order in which rows appear in Rows.
        foreach (var child in children)
        {
            yield return child;
            if (child.IsExpanded)
                foreach (var c in Visible(child.Children)) yield return c;
        }
    }

    // ── Entries: one PageSize page per load ─

    /// <summary>Loads one page of entries and the footer; the first page
    /// replaces the children, starting with the entries header.</summary>
    private async Task<bool> LoadEntriesAsync(StatementRow account, int skip)
    {
        account.IsLoading = true;
        IsBusy = true;
        try
        {
            StatementEntriesPageDto? page = null;
            // If the delegate never runs, page stays null and the load reports failure without
            // changing the tree.
            await _runExclusive(async () => page = await _api.GetStatementEntriesAsync(
                Kind, account.NodeKey, FromDate, ToDate, skip, PageSize, ScopeId));
            if (page == null) return false;

            var rtl = _loc.IsRightToLeft;
            // The first page drops any earlier children, so a reload starts again with the header.
            if (skip == 0)
            {
                account.Children.Clear();
                account.Children.Add(new StatementRow(this, StatementRowKind.EntriesHeader,
                    account.Depth + 1, string.Empty, rtl) { Parent = account });
            }
            // Each entry carries its debit, credit and running balance; a zero
            // debit or credit shows blank.
            foreach (var entry in page.Entries)
                account.Children.Add(new StatementRow(this, StatementRowKind.Entry,
                    account.Depth + 1, entry.Narration, rtl)
                {
                    Parent = account,
                    DateText = entry.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Voucher = entry.VoucherNo,
                    DebitText = entry.Debit == 0 ? string.Empty : entry.Debit.ToString("N2", CultureInfo.InvariantCulture),
                    CreditText = entry.Credit == 0 ? string.Empty : entry.Credit.ToString("N2", CultureInfo.InvariantCulture),
                    BalanceText = entry.Balance.ToString("N2", CultureInfo.InvariantCulture)
                });

            account.EntriesLoaded = true;
            // The server total replaces the count from the tree, which can change how many pages
            // remain.
            account.TotalEntries = page.TotalCount;
            // The count comes from the rows actually returned, not PageSize, so a short page still
            // gives a correct HasMoreEntries.
            account.LoadedEntries = skip + page.Entries.Count;
            AddFooter(account);
            StatusMessage = null;
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to load report: " + ex.Message;
            return false;
        }
        finally
        {
            account.IsLoading = false;
            IsBusy = false;
        }
    }

    private void AddFooter(StatementRow account)
    {
        // A footer only while entries remain, always the account's last child.
        if (!account.HasMoreEntries) return;
        // The footer is given its own copy of the counts so that ShowLoadMore works on the footer
        // itself.
        account.Children.Add(new StatementRow(this, StatementRowKind.Footer, account.Depth + 1,
            string.Format(_loc["BalSheet.ShowingFirst"], account.LoadedEntries.ToString("N0"),
                account.TotalEntries.ToString("N0")), _loc.IsRightToLeft)
        {
            Parent = account,
            LoadedEntries = account.LoadedEntries,
            TotalEntries = account.TotalEntries
        });
    }

    /// <summary>[Load 100 more]: fetch the next batch, cut the old footer out,
    /// file the new entries in its place, add a new one at the end. Every
    /// existing row keeps the instance the UI already holds.</summary>
    public async Task LoadMoreAsync(StatementRow account)
    {
        if (!account.HasMoreEntries) return;
        // Taken while the old footer is still in Rows. It is -1 when the account is collapsed, and
        // then Rows is left alone because the rows appear on the next expand.
        var old = Rows.IndexOf(account.Children.LastOrDefault(c => c.IsFooter));
        // Counted before the old footer is removed: the index where this load's new rows begin in
        // Children. Example: a header, 100 entries and a footer give 101.
        var before = account.Children.Count - (account.Children.LastOrDefault(c => c.IsFooter) is null ? 0 : 1);
        var footer = account.Children.LastOrDefault(c => c.IsFooter);
        if (footer != null) account.Children.Remove(footer);

        // The skip is the count already loaded. Example: 100 loaded out of 250 fetches entries 101
        // to 200.
        if (!await LoadEntriesAsync(account, account.LoadedEntries))
        {
            // On failure the old footer goes back as the last child, so [Load 100 more] can be
            // retried with the same counts.
            if (footer != null) account.Children.Add(footer);
            return;
        }

        if (old >= 0)
        {
            // The new rows take the old footer's place. Rows already shown keep their instances
            // and positions.
            Rows.RemoveAt(old);
            var at = old;
            // This copies only the rows added by this load, ending with the new footer when one
            // was added.
            for (var i = before; i < account.Children.Count; i++) Rows.Insert(at++, account.Children[i]);
        }
    }

    [RelayCommand]
    private async Task ExpandAllAsync()
    {
        // This goes two levels deep: groups, then their accounts. Each account without parties
        // fetches its first page, one after another.
        foreach (var group in _roots)
        {
            if (group.IsExpandable && !group.IsExpanded) await ExpandAsync(group);
            // ToList takes a snapshot, because expanding an account can replace its children.
            foreach (var account in group.Children.Where(a => a.IsExpandable && !a.IsExpanded).ToList())
                await ExpandAsync(account);
        }
    }

    [RelayCommand]
    private void CollapseAll()
    {
        foreach (var group in _roots)
        {
            // Accounts are collapsed before their group, so every level is left with IsExpanded
            // false.
            foreach (var account in group.Children.Where(a => a.IsExpanded).ToList()) Collapse(account);
            if (group.IsExpanded) Collapse(group);
        }
    }
}

/// <summary>Maps the statement group, head and line keys to their localization
/// keys. Account and party names are data, never keys.</summary>
public static class StatementLabels
{
    private static readonly Dictionary<string, string> Keys = new()
    {
        ["Assets"] = "UI.ASSETS",
        ["Liabilities"] = "UI.LIABILITIES",
        ["Equity"] = "UI.EQUITY",
        ["TotalLiabilitiesAndEquity"] = "BalSheet.TotalLiabilitiesAndEquity",
        ["tbAsset"] = "UI.ASSETS",
        ["tbLiability"] = "UI.LIABILITIES",
        ["tbEquity"] = "UI.EQUITY",
        ["tbIncome"] = "Stmt.Income",
        ["tbExpense"] = "Stmt.Expenses",
        ["TrialTotal"] = "Stmt.Total",
        ["Revenue"] = "UI.Revenue",
        ["Cogs"] = "UI.CostOfGoodsSold",
        ["GrossProfit"] = "UI.GROSSPROFIT",
        ["OpEx"] = "UI.TotalOperatingExpenses",
        ["NetProfit"] = "UI.NETPROFIT",
        ["CfOpening"] = "UI.OpeningCashBankBalance",
        ["CfOperating"] = "UI.CashFlowFromOperatingActivities",
        ["CfClosing"] = "UI.ClosingCashBankBalance",
        ["CfCustomers"] = "UI.CashReceivedFromCustomers",
        ["CfSalesDirect"] = "UI.CashSalesDirect",
        ["CfSuppliers"] = "UI.CashPaidToSuppliers",
        ["CfSalaries"] = "UI.CashPaidForSalaries",
        ["CfExpenses"] = "UI.CashPaidForExpenses",
        ["CfOther"] = "UI.OtherCashMovements",
        ["RetainedEarnings"] = "UI.RetainedEarnings",
        ["Unallocated"] = "Stmt.Unallocated",
        ["ShOpening"] = "Shift.Opening",
        ["ShCashIn"] = "Shift.CashIn",
        ["ShCashOut"] = "Shift.CashOut",
        ["ShExpected"] = "Shift.Expected",
        ["ShCounted"] = "Shift.Counted",
        ["ShVariance"] = "Shift.Variance",
        ["ShSalesByMode"] = "Shift.SalesByMode",
        ["ShSales"] = "Shift.Sales",
        ["ShReceipts"] = "Shift.Receipts",
        ["ShRefunds"] = "Shift.Refunds",
        ["ShPurchases"] = "Shift.Purchases",
        ["ShSupplierPayments"] = "Shift.SupplierPayments",
        ["ShExpenses"] = "Shift.Expenses",
        ["ShSalaries"] = "Shift.Salaries",
        ["ShCashDrops"] = "FuelShift.CashDropsOut",
        ["ShModeCash"] = "Shift.Mode.Cash",
        ["ShModeCard"] = "Shift.Mode.Card",
        ["ShModeBank"] = "Shift.Mode.Bank",
        ["ShModeWallet"] = "Shift.Mode.Wallet",
        ["ShModeCredit"] = "Shift.Mode.Credit",
        ["ShModeSplit"] = "Shift.Mode.Split",
        ["ShModeUpiQr"] = "Shift.Mode.UpiQr",
        ["ShModeCheque"] = "Shift.Mode.Cheque",
        ["DbOpening"] = "Stmt.DbOpening",
        ["DbReceipts"] = "Stmt.DbReceipts",
        ["DbPayments"] = "Stmt.DbPayments",
        ["DbClosing"] = "Stmt.DbClosing"
    };

    /// <summary>Every statement key that has a caption.</summary>
    public static IEnumerable<string> AllKeys => Keys.Keys;

    public static string Caption(LocalizationService loc, string key, string fallback)
        => Keys.TryGetValue(key, out var resx) ? loc[resx] : fallback;

    /// <summary>The localized title of each statement kind.</summary>
    public static string Title(LocalizationService loc, StatementKind kind) => loc[kind switch
    {
        StatementKind.BalanceSheet => "UI.BalanceSheet",
        StatementKind.TrialBalance => "UI.TrialBalance",
        StatementKind.ProfitAndLoss => "UI.ProfitAndLossStatement",
        StatementKind.DayBook => "Stmt.DayBook",
        StatementKind.ShiftClosing => "Shift.Report",
        _ => "UI.CashFlowStatementDirectMethod"
    }];
}
