using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Reports;
using RetailPOS.Client.Wpf.Views.Reports;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;
using System.Threading;
using StatementKind = RetailPOS.Application.DTOs.StatementKind;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>
/// Close Shift screen: reviews the current shift's
/// expected cash and closes it with the cash the cashier counted.
/// </summary>
public partial class CloseShiftViewModel : ObservableObject
{
    private readonly IShiftApiClient _shiftApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private readonly IFinancialReportApiClient _reportApi;
    private readonly ISystemSettingsApiClient _settings;

    // Serializes every use of the shared scoped DbContext.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public CloseShiftViewModel(IShiftApiClient shiftApi, UserSessionService session,
        PermissionContext permissions, LocalizationService loc,
        IFinancialReportApiClient reportApi, ISystemSettingsApiClient settings)
    {
        _reportApi = reportApi;
        _settings = settings;
        // The tree gets RunExclusiveAsync so its own report loads share this screen's gate.
        ShiftTree = new StatementTreeViewModel(StatementKind.CloseShift, reportApi, loc, RunExclusiveAsync);
        ShiftTree.PrintRequested += (_, _) => PrintReport();
        _shiftApi = shiftApi;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        RetailPOS.Client.Wpf.Services.WeakEvents.Language(_loc, this, static vm => vm.OnPropertyChanged(nameof(OpenedAtText)));
        // Load this cashier's open shift as soon as the screen opens.
        RunExclusiveAsync(LoadCoreAsync);
    }

    /// <summary>
    /// Runs an operation under the screen's DB gate. Lets the
    /// whole load -> close flow hold the gate continuously (load and close are separate awaits,
    /// so a gate held only per async method would release between them).
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // The gate admits one operation at a time, so a Load pressed during a close waits for the
        // close to finish instead of running beside it.
        await _dbGate.WaitAsync();
        try
        {
            // The statement tree and the print window are handed this same method, so their reads
            // queue behind a load or close rather than running concurrently with them.
            await operation();
        }
        finally
        {
            _dbGate.Release();
        }
    }

    public StatementTreeViewModel ShiftTree { get; }

    [ObservableProperty] private int? shiftSessionId;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OpenedAtText))] private DateTime openedAt;
    [ObservableProperty] private decimal openingCash;
    [ObservableProperty] private decimal cashSales;
    [ObservableProperty] private decimal cashPurchasesOut;
    [ObservableProperty] private decimal cashExpensesOut;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCashDrops))] private decimal cashDropsOut;
    [ObservableProperty] private decimal expectedClosingCash;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Variance))] private decimal closingCashCounted;
    [ObservableProperty] private string statusMessage;

    /// <summary>True while a close is against the DB, so the close button is disabled.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirmClose))]
    private bool isBusy;

    /// <summary>True when this terminal has no open shift.</summary>
    [ObservableProperty] private bool noOpenShift;

    /// <summary>True once the shift has been closed and the counted cash confirmed.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirmClose))]
    private bool isClosed;

    /// <summary>
    /// The prefix is a format string whose placeholder takes OpenedAt; the language hook re-raises
    /// this text when the language changes.
    /// </summary>
    public string OpenedAtText => string.Format(_loc["CloseShift.OpenedAtPrefix"], OpenedAt);
    public bool HasCashDrops => CashDropsOut != 0m;

    public decimal Variance => ClosingCashCounted - ExpectedClosingCash;

    // False once closed (no second close) or while a close is running.
    public bool CanConfirmClose => !IsClosed && !IsBusy;

    /// <summary>Re-reads this terminal's open shift - also the "Load" action.</summary>
    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        try
        {
            var shiftId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            // With no open shift, the figures from any earlier load stay in place; only
            // NoOpenShift changes.
            if (shiftId is null)
            {
                NoOpenShift = true;
                return;
            }

            NoOpenShift = false;
            var s = await _shiftApi.GetShiftSummaryAsync(shiftId.Value);
            ShiftSessionId = s.ShiftSessionId;
            OpenedAt = s.OpenedAt;
            OpeningCash = s.OpeningCash;
            CashSales = s.CashSales;
            CashPurchasesOut = s.CashPurchasesOut;
            CashExpensesOut = s.CashExpensesOut;
            CashDropsOut = s.CashDropsOut;
            ExpectedClosingCash = s.ExpectedClosingCash;
            // Pre-fill so a straight confirm means "closed to the rupee, no variance";
            // the cashier retypes the figure only to record a short or over.
            ClosingCashCounted = s.ExpectedClosingCash;
            // The scope is set before the load so the tree queries this shift and not a previous
            // one.
            ShiftTree.ScopeId = s.ShiftSessionId;
            // DTO carries no computed end; the open session runs to now.
            await ShiftTree.LoadAsync(s.OpenedAt, DateTime.Now);
        }
        catch (Exception ex)
        {
            // Load errors are reported, not rethrown, so the fire-and-forget load in the
            // constructor never surfaces an unobserved exception.
            StatusMessage = $"Could not load this shift's summary: {ex.Message} - press Load to try again.";
        }
    }

    /// <summary>Opens the print preview for the open shift's complete statement.</summary>
    [RelayCommand]
    private void PrintReport()
    {
        // Nothing to print until a shift has been loaded.
        if (ShiftSessionId is null)
        {
            return;
        }

        // Printing is allowed with either print or add rights on the report module; closing below
        // requires add rights.
        if (!_permissions.CanPrint(PermissionModule.ReportBuilder)
            && !_permissions.CanAdd(PermissionModule.ReportBuilder))
        {
            StatusMessage = "You don't have permission to print this report.";
            return;
        }

        var win = new StatementPrintWindow(new StatementPrintViewModel(
            StatementKind.CloseShift, _reportApi, _settings, _loc,
            OpenedAt, DateTime.Now, RunExclusiveAsync, ShiftSessionId.Value))
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        win.ShowDialog();
    }

    [RelayCommand]
    private Task ConfirmCloseAsync() => RunExclusiveAsync(ConfirmCloseCoreAsync);

    private async Task ConfirmCloseCoreAsync()
    {
        // Without a loaded shift there is nothing to close; the command exits silently.
        if (ShiftSessionId is null)
        {
            return;
        }
        if (!_permissions.CanAdd(PermissionModule.ReportBuilder))
        {
            StatusMessage = "You don't have permission to close a shift.";
            return;
        }
        // Zero is accepted; only a negative count is refused.
        if (ClosingCashCounted < 0)
        {
            StatusMessage = "Closing cash counted cannot be negative.";
            return;
        }

        // The prompt states the variance with its sign word: e.g. counted 950.00 against expected
        // 1,000.00 gives -50.00, read as short; counted 1,020.00 gives +20.00, over.
        var variance = Variance == 0m
            ? "no variance"
            : $"a variance of {CurrencyDisplay.Symbol} {Variance:N2} ({(Variance < 0m ? "short" : "over")})";

        // Any answer other than Yes, including closing the dialog, leaves the shift open and
        // changes nothing.
        if (AppDialog.Show("Close this shift with " + variance + "? This cannot be undone.",
                "Close Shift", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // IsBusy feeds CanConfirmClose, so the confirm button stays disabled from here until the
        // finally block, whether the close succeeds or throws.
        IsBusy = true;
        try
        {
            await _shiftApi.CloseShiftAsync(new CloseShiftRequestDto(ShiftSessionId.Value, ClosingCashCounted));
            // Cleared only after the server call returns; if CloseShiftAsync throws, the session
            // still holds the open shift and the cashier can retry.
            _session.ClearOpenShift();
            IsClosed = true;
            // Variance is read after the close, and the counted and expected figures are not
            // changed here, so this is the same figure shown in the prompt.
            StatusMessage = "Shift closed. Variance: Rs. " + Variance.ToString("N2") + ".";

            // Refresh the statement so it reflects the close right away.
            try { await ShiftTree.LoadAsync(OpenedAt, DateTime.Now); } catch { /* summary unchanged */ }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Close failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
