using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Reports;
using RetailPOS.Client.Wpf.Views.Reports;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>
/// The shift-close screen: loads the cashier's current open shift
/// (<c>GET api/shifts</c> at this terminal), shows the system-side cash movements and the
/// expected closing cash, takes the cashier's counted cash, and closes the shift
/// (<c>POST api/shifts/{id}/close</c>).
/// The variance is <c>ClosingCashCounted − ExpectedClosingCash</c>.
/// </summary>
public partial class CloseShiftViewModel : ObservableObject
{
    private readonly IShiftApiClient _shiftApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private readonly IFinancialReportApiClient _reportApi;
    private readonly ISystemSettingsApiClient _settings;
    private readonly IPumpRoutineApiClient _routine;

    /// <summary>
    /// Serialises every database-touching operation on this screen — the async
    /// initial load, the Shift report loaded alongside it, and Close's own write
    /// chain — so a Close never runs concurrently with a load.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public CloseShiftViewModel(
        IShiftApiClient shiftApi,
        UserSessionService session,
        PermissionContext permissions,
        LocalizationService loc,
        IFinancialReportApiClient reportApi,
        ISystemSettingsApiClient settings,
        IPumpRoutineApiClient? routine = null)
    {
        // Pay-out cash count: a denomination grid whose total fills drawer counted.
        _routine = routine!;
        // The grid is filled only here, so later loads never rebuild it.
        foreach (var value in CashNoteRow.DefaultNotes())
            CashNotes.Add(new CashNoteRow(value, OnNotesChanged));

        _reportApi = reportApi;
        _settings = settings;
        // The period report on this screen is the shift's reading, loaded over the
        // current shift's window. The print button opens the print window with the
        // same filter, so the print is the figures on screen.
        ShiftTree = new StatementTreeViewModel(
            StatementKind.ProfitAndLoss, reportApi, loc, RunExclusiveAsync);
        ShiftTree.PrintRequested += (_, _) => PrintReport();
        _shiftApi = shiftApi;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        // The opened-at caption follows the interface language, so it re-reads itself
        // on a runtime language switch.
        WeakEvents.Language(_loc, this, vm => vm.OnPropertyChanged(nameof(OpenedAtText)));
        // The returned task is discarded, so LoadCoreAsync catches its own failures and reports
        // them on the status line rather than letting them escape.
        _ = RunExclusiveAsync(LoadCoreAsync);
    }

    /// <summary>
    /// Runs <paramref name="operation"/> exclusively: to completion, with no other
    /// load or close in flight (<see cref="_dbGate"/>).
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // The gate holds one slot and SemaphoreSlim does not recognise its owner. An operation
        // running under it that calls RunExclusiveAsync again would wait forever.
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            // Released in finally so that a failed load or close never leaves the gate held and
            // the screen stuck.
            _dbGate.Release();
        }
    }

    /// <summary>
    /// The Shift report — a period reading (P&amp;L statement), loaded over the
    /// current shift's window and scoped to this shift session. Loaded on open.
    /// </summary>
    public StatementTreeViewModel ShiftTree { get; }

    /// <summary>
    /// The instant used to seal the shift — null means now; submitted as
    /// <c>ClosedAtOverride</c> with the close request.
    /// </summary>
    public DateTime? ClosedAtOverride { get; set; }

    [ObservableProperty]
    private int? shiftSessionId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenedAtText))]
    private DateTime openedAt;

    [ObservableProperty]
    private decimal openingCash;

    [ObservableProperty]
    private decimal cashSales;

    [ObservableProperty]
    private decimal cashPurchasesOut;

    [ObservableProperty]
    private decimal cashExpensesOut;

    // Hidden on the screen when zero — most shifts have no drops.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCashDrops))]
    private decimal cashDropsOut;

    [ObservableProperty]
    private decimal expectedClosingCash;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Variance))]
    private decimal closingCashCounted;

    /// <summary>
    /// Money left deliberately in the drawer at close. Must be between 0 and
    /// <see cref="ClosingCashCounted"/>; empty means no cash is retained.
    /// </summary>
    [ObservableProperty]
    private string leftInDrawerText = string.Empty;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirmClose))]
    private bool isBusy;

    [ObservableProperty]
    private bool noOpenShift;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirmClose))]
    private bool isClosed;

    public string OpenedAtText => string.Format(_loc["CloseShift.OpenedAtPrefix"], OpenedAt);

    /// <summary>
    /// Whether the cash-drops row is shown — only when non-zero.
    /// </summary>
    public bool HasCashDrops => CashDropsOut != 0;

    /// <summary>
    /// Counted minus expected — negative (short) when the drawer came up short.
    /// </summary>
    public decimal Variance => ClosingCashCounted - ExpectedClosingCash;

    /// <summary>
    /// Pay-out cash count: the denomination grid. Filled once and never wiped by a
    /// load. Its total feeds <see cref="ClosingCashCounted"/> through
    /// <see cref="OnNotesChanged"/>.
    /// Built (and the defaults added) separately in the constructor.
    /// </summary>
    public ObservableCollection<CashNoteRow> CashNotes { get; } = new();

    /// <summary>The notes the cashier actually counted (a quantity entered);
    /// null when none did.</summary>
    private string? CashCountDetail() => CashNotes.Any(n => n.Count > 0)
        ? string.Join(";", CashNotes.Where(n => n.Count > 0)
            .Select(n => $"{n.Value:0.##}x{n.Count}"))
        : null;

    /// <summary>Total of the counted denominations.</summary>
    public decimal NotesTotal => CashNotes.Sum(n => n.Subtotal);

    /// <summary>Any quantity change re-derives the notes total — and, once the
    /// cashier has started counting, the counted/variance line with it (the
    /// count IS the close count). No quantity entered leaves the manually
    /// typed total untouched: counting notes is optional.</summary>
    private void OnNotesChanged()
    {
        OnPropertyChanged(nameof(NotesTotal));
        // The grid takes over only once some quantity is entered. If every count is set back to
        // zero, ClosingCashCounted keeps its last value and is not reset.
        if (CashNotes.Any(n => n.Count > 0))
            ClosingCashCounted = NotesTotal;
    }

    /// <summary>Whether the Confirm button is enabled: not yet closed and not busy.</summary>
    public bool CanConfirmClose => !IsClosed && !IsBusy;

    /// <summary>
    /// Loads this terminal's open shift (or reports none) and its summary. Runs once on
    /// open and again via Load, which re-loads the summary and clears the counted cash.
    /// </summary>
    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        try
        {
            var shiftSessionId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            if (shiftSessionId is null)
            {
                NoOpenShift = true;
                return;
            }

            NoOpenShift = false;
            var s = await _shiftApi.GetShiftSummaryAsync(shiftSessionId.Value);

            // A non-null ShiftSessionId is what lets Print and Close act; both return silently
            // while it is null.
            ShiftSessionId = s.ShiftSessionId;
            OpenedAt = s.OpenedAt;
            OpeningCash = s.OpeningCash;
            CashSales = s.CashSales;
            CashPurchasesOut = s.CashPurchasesOut;
            CashExpensesOut = s.CashExpensesOut;
            CashDropsOut = s.CashDropsOut;
            ExpectedClosingCash = s.ExpectedClosingCash;
            // Only the counted total is reset here. The note grid is not, so its counts survive a
            // reload until the next quantity change rewrites the total.
            ClosingCashCounted = 0m;

            // The Shift report loads alongside the current shift summary, scoped to
            // this shift session over its window (opened .. now).
            ShiftTree.ScopeId = s.ShiftSessionId;
            // The window ends at the moment of loading, so the figures stay fixed there until the
            // next load or close.
            await ShiftTree.LoadAsync(s.OpenedAt, DateTime.Now);
        }
        catch (Exception ex)
        {
            StatusMessage =
                $"Could not load this shift's summary: {ex.Message} - press Load to try again.";
        }
    }

    /// <summary>Opens the print window for the current shift's reading with
    /// <see cref="ShiftTree"/>'s filter (kind, window, shift-session scope),
    /// so the print is the figures on screen.</summary>
    [RelayCommand]
    private void PrintReport()
    {
        if (ShiftSessionId is not int sessionId)
            return;
        // Either the print or the add permission on Reports is enough.
        if (!_permissions.CanPrint(PermissionModule.Reports)
            && !_permissions.CanAdd(PermissionModule.Reports))
        {
            StatusMessage = "You don't have permission to print this report.";
            return;
        }

        var windowVm = new StatementPrintViewModel(
            StatementKind.ProfitAndLoss,
            _reportApi,
            _settings,
            _loc,
            OpenedAt,
            DateTime.Now,
            RunExclusiveAsync,
            sessionId);
        new StatementPrintWindow(windowVm)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        }.ShowDialog();
    }

    [RelayCommand]
    private Task ConfirmCloseAsync() => RunExclusiveAsync(ConfirmCloseCoreAsync);

    private async Task ConfirmCloseCoreAsync()
    {
        if (ShiftSessionId is not int shiftSessionId)
            return;

        if (!_permissions.CanAdd(PermissionModule.Reports))
        {
            StatusMessage = "You don't have permission to close a shift.";
            return;
        }

        if (ClosingCashCounted < 0m)
        {
            StatusMessage = "Closing cash counted cannot be negative.";
            return;
        }

        // The close asks for confirmation, naming any variance.
        var varianceSummary = Variance != 0m
            ? $"a variance of {CurrencyDisplay.Symbol} {Variance:N2} ({(Variance < 0m ? "short" : "over")})"
            : "no variance";

        // For example, counted 4,950 against expected 5,000 gives a variance of −50, which is
        // shown as short.
        var confirm = AppDialog.Show(
            $"Close this shift with {varianceSummary}? This cannot be undone.",
            "Close Shift", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        // Any answer but Yes, including dismissing the dialog, ends here with nothing sent.
        if (confirm != System.Windows.MessageBoxResult.Yes)
            return;

        // Cash left in the drawer, when stated, must be a valid amount no more than
        // the cash counted.
        decimal? leftInDrawer = null;
        // This is checked after the cashier answers Yes, so a bad entry aborts the close at this
        // point. The text is parsed with the current culture. For example, with 5,000 counted,
        // "6000" or "-1" is rejected.
        if (!string.IsNullOrWhiteSpace(LeftInDrawerText))
        {
            if (!decimal.TryParse(LeftInDrawerText, out var retained) || retained < 0m
                || retained > ClosingCashCounted)
            {
                StatusMessage =
                    "The cash left in the drawer must be a number no more than the cash counted.";
                return;
            }
            leftInDrawer = retained;
        }

        // CanConfirmClose turns false while busy, which blocks a second Confirm during the write.
        IsBusy = true;
        try
        {
            // Only a failure of this call reaches the outer catch and is reported as a failed
            // close. Everything after it is best-effort.
            await _shiftApi.CloseShiftAsync(
                new CloseShiftRequestDto(shiftSessionId, ClosingCashCounted, ClosedAtOverride));

            // Record the cash left in the drawer and the note count detail. Attached
            // best-effort and after the close committed — the close must never fail
            // because the extras did. Only sent when there is something to save, so
            // nothing saved earlier is overwritten with empty values.
            if (_routine is not null
                && (leftInDrawer is not null || CashCountDetail() is not null))
            {
                try
                {
                    // The note detail lists only rows with a count, as value x count joined by
                    // ';'. For example, 3 of 1000 and 2 of 50 give "1000x3;50x2".
                    await _routine.SaveCloseExtrasAsync(shiftSessionId, CashCountDetail(), leftInDrawer);
                }
                catch
                {
                    // best-effort, as documented above
                }
            }

            // The session's open shift is cleared only after the close call has returned.
            _session.ClearOpenShift();
            IsClosed = true;
            StatusMessage = $"Shift closed. Variance: Rs. {Variance:N2}.";

            // If this pump posts its own short (its AutoPost setting is on), the
            // cashier must NOT be asked to record it. If the setting is off, the
            // instruction is added to the status line.
            if (Variance != 0m)
            {
                try
                {
                    var businessType = await _settings.GetValueAsync("Business.Type");
                    // This is an exact, case-sensitive match; a missing setting means the terminal
                    // is not treated as a pump.
                    var isPump = businessType == "PetrolPump";
                    // A missing or unparseable setting counts as off, so the instruction is shown.
                    var autoPost = bool.TryParse(
                        await _settings.GetValueAsync("FuelStation.AutoPostCashVariance"),
                        out var b) && b;

                    // This is appended to the closing status rather than replacing it.
                    if (isPump && !autoPost)
                        StatusMessage += " " + _loc["CloseShift.PostOnAttendantShortages"];
                }
                catch
                {
                    // Best-effort: a settings outage never blocks the close confirmation.
                }
            }

            // Refresh the Shift report now that the shift is sealed. Best-effort: the
            // close already committed, so a failed report reload must not report
            // it as a failure.
            try
            {
                // Now is taken again, so the reloaded window runs to after the close.
                await ShiftTree.LoadAsync(OpenedAt, DateTime.Now);
            }
            catch
            {
                // the close committed regardless
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Close failed: {ex.Message}";
        }
        finally
        {
            // Busy is cleared on every path. After a successful close, IsClosed keeps Confirm
            // disabled.
            IsBusy = false;
        }
    }
}
