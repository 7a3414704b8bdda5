/*
 * Drives the owner's financial statements screen. A report-type picker chooses one of five
 * statement trees, each holding its own data, and the date fields set the period used for loading
 * and printing. LoadAsync checks permission and dates, then runs the selected tree's load inside a
 * one-slot semaphore. The same gate is handed as a delegate to every tree and to the print view
 * model, so all their fetches queue behind each other. After each load or type change, the derived
 * title, balance flag and margin properties are raised again so bindings refresh.
 */
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Views.Reports;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>Owner-only financial statements: P&amp;L, Balance Sheet, Trial Balance, Cash Flow, Day Book.</summary>
public partial class FinancialReportsViewModel : ObservableObject
{
    /// <summary>
    /// These strings must match the literals in ShowDateRange and CurrentKind exactly, because any
    /// unmatched entry falls through to Profit &amp; Loss.
    /// </summary>
    public string[] ReportTypes { get; } =
        ["Profit & Loss", "Balance Sheet", "Trial Balance", "Cash Flow Statement", "Day Book"];

    [ObservableProperty] private string selectedReportType = "Profit & Loss";
    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private DateTime asOfDate;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    private readonly IFinancialReportApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly ISystemSettingsApiClient _settings;
    private readonly LocalizationService _loc;
    private bool _reloadPending;
    // Serializes every statement load and print fetch so they never run concurrently.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Switches which date inputs are shown and raises every derived property so the view swaps
    /// trees at once. It then starts a load without awaiting it.
    /// </summary>
    partial void OnSelectedReportTypeChanged(string value)
    {
        OnPropertyChanged(nameof(ShowDateRange));
        OnPropertyChanged(nameof(ShowAsOfDate));
        RaiseCurrentChanged();
        LoadAsync();
    }

    public FinancialReportsViewModel(IFinancialReportApiClient api, PermissionContext permissions,
        ISystemSettingsApiClient settings, LocalizationService loc)
    {
        _api = api;
        _permissions = permissions;
        _settings = settings;
        _loc = loc;
        // Each tree gets RunExclusiveAsync, so its own fetches share the single gate with the
        // loads and prints here.
        ProfitAndLossTree = new StatementTreeViewModel(StatementKind.ProfitAndLoss, api, loc, RunExclusiveAsync);
        BalanceSheetTree = new StatementTreeViewModel(StatementKind.BalanceSheet, api, loc, RunExclusiveAsync);
        TrialBalanceTree = new StatementTreeViewModel(StatementKind.TrialBalance, api, loc, RunExclusiveAsync);
        CashFlowTree = new StatementTreeViewModel(StatementKind.CashFlow, api, loc, RunExclusiveAsync);
        DayBookTree = new StatementTreeViewModel(StatementKind.DayBook, api, loc, RunExclusiveAsync);
        foreach (var tree in new[] { ProfitAndLossTree, BalanceSheetTree, TrialBalanceTree, CashFlowTree, DayBookTree })
            tree.PrintRequested += (_, _) => PrintStatement();

        // Default to the current month, day 1 through today.
        FromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        ToDate = DateTime.Today;
        // Balance Sheet, Trial Balance and Day Book read this single date instead of the range.
        AsOfDate = DateTime.Today;

        // Starts the first load, for Profit & Loss, without awaiting it, so the constructor
        // returns while the load runs.
        LoadAsync();
    }

    public StatementTreeViewModel ProfitAndLossTree { get; }
    public StatementTreeViewModel BalanceSheetTree { get; }
    public StatementTreeViewModel TrialBalanceTree { get; }
    public StatementTreeViewModel CashFlowTree { get; }
    public StatementTreeViewModel DayBookTree { get; }

    public bool ShowDateRange => SelectedReportType is "Profit & Loss" or "Cash Flow Statement";
    public bool ShowAsOfDate => !ShowDateRange;

    public StatementKind CurrentKind => SelectedReportType switch
    {
        "Balance Sheet"        => StatementKind.BalanceSheet,
        "Trial Balance"        => StatementKind.TrialBalance,
        "Cash Flow Statement"  => StatementKind.CashFlow,
        "Day Book"             => StatementKind.DayBook,
        _                      => StatementKind.ProfitAndLoss,
    };

    public StatementTreeViewModel CurrentTree => CurrentKind switch
    {
        StatementKind.BalanceSheet  => BalanceSheetTree,
        StatementKind.TrialBalance  => TrialBalanceTree,
        StatementKind.CashFlow      => CashFlowTree,
        StatementKind.DayBook       => DayBookTree,
        _                           => ProfitAndLossTree,
    };

    public string CurrentTitle => StatementLabels.Title(_loc, CurrentKind);
    /// <summary>
    /// Profit &amp; Loss never shows the flag, and no other statement shows it until its tree has
    /// data.
    /// </summary>
    public bool ShowBalanceFlag => CurrentKind != StatementKind.ProfitAndLoss && CurrentTree.Tree != null;
    /// <summary>
    /// With no data yet this reports balanced, so no warning appears.
    /// </summary>
    public bool IsBalanced => CurrentTree.Tree?.IsBalanced ?? true;
    /// <summary>
    /// Each statement has its own success text. The failure text is the cash message for Cash Flow
    /// and the balance-sheet message for every other kind.
    /// </summary>
    public string? BalanceFlagText => CurrentTree.Tree == null ? string.Empty
        : IsBalanced ? _loc[CurrentKind switch { StatementKind.TrialBalance => "Stmt.TrialBalancedOk", StatementKind.CashFlow => "Stmt.CashReconciles", StatementKind.DayBook => "Stmt.DayBookBalanced", _ => "BalSheet.BalancedOk" }]
        : _loc[CurrentKind == StatementKind.CashFlow ? "Stmt.CashNotReconciled" : "BalSheet.NotBalanced"];

    /// <summary>
    /// Gross/net margin summary line under the P&amp;L total.
    /// Null for non-P&amp;L report types / no data yet.
    /// </summary>
    public string? MarginsText
    {
        get
        {
            if (CurrentKind != StatementKind.ProfitAndLoss || ProfitAndLossTree.Tree is not { } tree)
                return null;
            // Group amounts are looked up by key, and a missing group counts as zero. For example,
            // Revenue 200 and GrossProfit 50 give 50 / 200 * 100 = 25.0%, while zero revenue gives
            // "0.0%" instead of dividing by zero.
            var revenue = Amount("Revenue");
            decimal Amount(string key) => tree.Groups.FirstOrDefault(g => g.Key == key)?.Amount ?? 0;
            string Pct(decimal profit) => revenue == 0 ? "0.0%" : (profit / revenue * 100m).ToString("N1", CultureInfo.InvariantCulture) + "%";
            return $"{_loc["UI.GrossMargin"]}: {Pct(Amount("GrossProfit"))}    {_loc["UI.NetMargin"]}: {Pct(Amount("NetProfit"))}";
        }
    }

    /// <summary>
    /// The derived getters raise no change notifications themselves, so this must run whenever the
    /// selected type or the current tree's data changes.
    /// </summary>
    private void RaiseCurrentChanged()
    {
        OnPropertyChanged(nameof(CurrentKind));
        OnPropertyChanged(nameof(CurrentTree));
        OnPropertyChanged(nameof(CurrentTitle));
        OnPropertyChanged(nameof(ShowBalanceFlag));
        OnPropertyChanged(nameof(IsBalanced));
        OnPropertyChanged(nameof(BalanceFlagText));
        OnPropertyChanged(nameof(MarginsText));
    }

    /// <summary>
    /// The release sits in finally so the gate stays usable even when the work throws.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> work)
    {
        await _gate.WaitAsync();
        try { await work(); }
        finally { _gate.Release(); }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Coalesce overlapping requests instead of dropping them: a request made while a load
        // is running is replayed once that load finishes.
        if (IsBusy) { _reloadPending = true; return; }
        // These checks run before IsBusy is set, so a replayed request is checked again and may
        // end with a message instead of a load.
        if (!_permissions.CanView(PermissionModule.FinancialStatements))
        {
            StatusMessage = "You don't have permission to view financial statements.";
            return;
        }
        if (ShowDateRange && FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            return;
        }

        StatusMessage = null;
        IsBusy = true;
        try
        {
            // Exceptions from the tree load become the status text, and IsBusy is cleared either
            // way.
            await RunExclusiveAsync(LoadReportCoreAsync);
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to load report: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
        // However many requests arrived during the load, only one replay runs, and it reads the
        // selection and dates as they are at that moment.
        if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
    }

    private async Task LoadReportCoreAsync()
    {
        // The tree is captured before awaiting, so the result lands in the tree that was current
        // when the load began.
        var tree = CurrentTree;
        if (ShowDateRange)
            await tree.LoadAsync(FromDate, ToDate);
        else
            await tree.LoadAsync(AsOfDate, AsOfDate);
        // Raised after loading so the flag and margins reflect the new tree data.
        RaiseCurrentChanged();
    }

    [RelayCommand]
    private void PrintStatement()
    {
        if (!_permissions.CanPrint(PermissionModule.FinancialStatements))
        {
            StatusMessage = "You don't have permission to print this report.";
            return;
        }
        // Follows the same period rule as loading: range statements print From to To, and the
        // others use AsOfDate as both ends.
        var (from, to) = ShowDateRange ? (FromDate, ToDate) : (AsOfDate, AsOfDate);
        var vm = new StatementPrintViewModel(CurrentKind, _api, _settings, _loc, from, to, RunExclusiveAsync);
        var window = new StatementPrintWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow };
        window.ShowDialog();
    }
}
