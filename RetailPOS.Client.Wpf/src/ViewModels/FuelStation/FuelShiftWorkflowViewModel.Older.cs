using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Customers;
using RetailPOS.Client.Wpf.ViewModels.Expenses;
using RetailPOS.Client.Wpf.ViewModels.Suppliers;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// Coordinates the whole fuel shift from opening to closing. The cashier only
/// opens one window and walks through top-to-bottom steps; this view-model
/// owns the current shift session id and requires an open shift before any
/// step past the first.
///
/// Pure orchestration - the individual step screens (TankDip, FuelShiftReading,
/// FuelSettle) still own their own data entry, so the wizard reuses them rather
/// than duplicating their data entry.
public partial class FuelShiftWorkflowViewModel : ObservableObject
{
    // The step list depends on whether Bubble Sheets are enabled:
    //  - Bubble Sheets ON  : separate opening and closing dip steps around the
    //    nozzle readings and credit slips.
    //  - Bubble Sheets OFF : a single per-tank dip step for the shift.
    private static readonly FuelShiftWizardStep[] BubbleSheetFlow =
    {
        FuelShiftWizardStep.StartShift,
        FuelShiftWizardStep.OpeningDip,
        FuelShiftWizardStep.NozzleReadings,
        FuelShiftWizardStep.CreditSlips,
        FuelShiftWizardStep.ClosingDip,
        FuelShiftWizardStep.Payments,
        FuelShiftWizardStep.Expenses,
        FuelShiftWizardStep.Settle,
        FuelShiftWizardStep.Report,
    };

    private static readonly FuelShiftWizardStep[] SimpleFlow =
    {
        FuelShiftWizardStep.StartShift,
        FuelShiftWizardStep.TankDip,
        FuelShiftWizardStep.NozzleReadings,
        FuelShiftWizardStep.CreditSlips,
        FuelShiftWizardStep.Payments,
        FuelShiftWizardStep.Expenses,
        FuelShiftWizardStep.Settle,
        FuelShiftWizardStep.Report,
    };

    private readonly IShiftApiClient _shiftApi;
    private readonly IFuelStationApiClient _fuelApi;
    private readonly IExpenseApiClient _expenseApi;
    private readonly UserSessionService _session;
    private readonly IServiceProvider _serviceProvider;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private readonly FuelWorkflowModeContext _mode;

    // Kept so navigation doesn't race the constructor's shift-status fetch.
    // Without this, quickly clicking CONTINUE right after the window opens
    // (the common path when an active shift already exists) can land before
    // RefreshShiftStatusAsync finishes -- ShiftSessionId is still null at
    // that moment and the step guard below ("Open a shift first.") trips
    // a false negative even though a shift really is open.
    private readonly Task _initialLoadTask;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStartShiftStep))]
    [NotifyPropertyChangedFor(nameof(IsTankDipStep))]
    [NotifyPropertyChangedFor(nameof(IsOpeningDipStep))]
    [NotifyPropertyChangedFor(nameof(IsNozzleReadingsStep))]
    [NotifyPropertyChangedFor(nameof(IsCreditSlipsStep))]
    [NotifyPropertyChangedFor(nameof(IsClosingDipStep))]
    [NotifyPropertyChangedFor(nameof(IsPaymentsStep))]
    [NotifyPropertyChangedFor(nameof(IsExpensesStep))]
    [NotifyPropertyChangedFor(nameof(IsSettleStep))]
    [NotifyPropertyChangedFor(nameof(IsReportStep))]
    private FuelShiftWizardStep currentStep;

    [ObservableProperty] private bool noShiftOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShiftOpenText))]
    [NotifyPropertyChangedFor(nameof(ShiftHashText))]
    private int? shiftSessionId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShiftOpenedAtText))]
    private DateTime? shiftOpenedAt;

    /// "Shift <#1234> is open" - shown on every step so a cashier switching between
    /// workstations always knows exactly which shift this screen is acting on.
    public string ShiftOpenText =>
        string.Format(_loc["FuelShift.ShiftIsOpen"], ShiftSessionId);

    public string ShiftOpenedAtText =>
        string.Format(_loc["CloseShift.OpenedAtPrefix"], ShiftOpenedAt);

    public string ShiftHashText =>
        string.Format(_loc["FuelShift.ShiftHash"], ShiftSessionId);
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string openingCashText = string.Empty;

    /// <summary>Child ViewModel for the opening tank dip step. Created on the
    /// first visit and reused afterwards with the current shift's marker.</summary>
    [ObservableProperty] private TankDipViewModel? openingDipVm;

    /// Nozzle-readings/testers screen (FuelShiftReadingViewModel), created on the
    /// first visit and reused afterwards.
    [ObservableProperty] private FuelShiftReadingViewModel? nozzleReadingsVm;

    /// Credit slips screen, created on the first visit and reused afterwards.
    [ObservableProperty] private CreditSlipEntryViewModel? creditSlipsVm;

    [ObservableProperty] private TankDipViewModel? closingDipVm;

    /// Per-tank dips for the active shift; created on the first visit and
    /// reloaded for the shift on every visit.
    [ObservableProperty] private TankShiftDipViewModel? tankShiftDipVm;

    /// Customer payments (CustomerPaymentViewModel) and supplier payments
    /// (SupplierPaymentViewModel) entry, created on the first visit and reused afterwards.
    [ObservableProperty] private Customers.CustomerPaymentViewModel? paymentsCustomerVm;
    [ObservableProperty] private Suppliers.SupplierPaymentViewModel? paymentsSupplierVm;

    /// Expenses entry, created on the first visit and reused afterwards. The report
    /// lists the expenses dated on or after the shift's opening time.
    [ObservableProperty] private Expenses.ExpenseListViewModel? expensesVm;

    [ObservableProperty] private FuelShiftSettleResultDto? settleResult;

    /// "Cash" | "Card" | "Bank" | "Wallet" - how this shift's money settle is paid/collected.
    public System.Collections.ObjectModel.ObservableCollection<string> CashPaymentModeOptions { get; }
        = new(new[] { "Cash", "Card", "Bank", "Wallet" });

    [ObservableProperty] private string selectedCashPaymentMode = "Cash";

    /// The accounts the day's card/bank/wallet takings go to - loaded from the
    /// account master when the Settle step is shown.
    public Client.Wpf.ViewModels.Shared.BankAccountChoice CardAccount { get; } = new();
    public Client.Wpf.ViewModels.Shared.BankAccountChoice BankAccount { get; } = new();
    public Client.Wpf.ViewModels.Shared.BankAccountChoice WalletAccount { get; } = new();

    /// Card/Bank/Wallet takings totals toward the settle; blank means none.
    [ObservableProperty] private string cardTakingsText = string.Empty;
    [ObservableProperty] private string bankTakingsText = string.Empty;
    [ObservableProperty] private string walletTakingsText = string.Empty;
    [ObservableProperty] private decimal cashDropsTotal;

    /// A summary of everything at the end, once the shift is settled and closed.
    [ObservableProperty] private ShiftSummaryDto? shiftSummary;
    [ObservableProperty] private NozzleCreditSaleShiftSummaryDto? creditSlipSummary;
    public ObservableCollection<TankDipReadingDto> OpeningDipReport { get; } = new();
    public ObservableCollection<TankDipReadingDto> ClosingDipReport { get; } = new();
    public ObservableCollection<NozzleShiftReadingDto> NozzleReadingsReport { get; } = new();
    public ObservableCollection<ExpenseListItemDto> ShiftExpensesReport { get; } = new();

    public ObservableCollection<FuelShiftStepItem> Steps { get; } = new();

    [ObservableProperty] private string statusMessage = string.Empty;

    public FuelShiftWorkflowViewModel(
        IShiftApiClient shiftApi,
        IFuelStationApiClient fuelApi,
        IExpenseApiClient expenseApi,
        UserSessionService session,
        IServiceProvider serviceProvider,
        PermissionContext permissions,
        LocalizationService loc,
        FuelWorkflowModeContext mode)
    {
        _shiftApi = shiftApi;
        _fuelApi = fuelApi;
        _expenseApi = expenseApi;
        _session = session;
        _serviceProvider = serviceProvider;
        _permissions = permissions;
        _loc = loc;
        _mode = mode;
        RebuildSteps();
        // On a language switch, the text properties built from localized formats are re-raised and
        // the step list is rebuilt to relabel each step.
        WeakEvents.Language(_loc, this, static vm =>
        {
            vm.OnPropertyChanged(nameof(ShiftOpenText));
            vm.OnPropertyChanged(nameof(ShiftOpenedAtText));
            vm.OnPropertyChanged(nameof(ShiftHashText));
            vm.RebuildSteps();
        });
        WeakEvents.FuelMode(_mode, this, static vm => vm.OnFlowModeChanged());
        _initialLoadTask = RefreshShiftStatusAsync();
    }

    /// Loads the accounts behind Card/Bank/Wallet takings so the settle can carry
    /// an account id for each non-cash tender, and the shift's cash drops total.
    /// Failure to load the cash movements is treated as "0 drops" rather than an error.
    private async Task LoadSettleStepAsync()
    {
        var accounting = _serviceProvider.GetRequiredService<IAccountingApiClient>();

        foreach (var (choice, mode) in new[]
        {
            (CardAccount, "Card"), (BankAccount, "Bank"), (WalletAccount, "Wallet"),
        })
        {
            await choice.LoadAsync(accounting);
            choice.SetMode(mode);
        }

        try
        {
            if (ShiftSessionId is { } shiftId)
            {
                var movements = await _serviceProvider.GetRequiredService<IPumpOperationsApiClient>()
                    .GetCashMovementsAsync(shiftId);
                // Sum of all movement amounts for the shift; for example drops of 1000 and 500
                // give 1500.
                CashDropsTotal = movements.Sum(m => m.Amount);
            }
        }
        catch
        {
            CashDropsTotal = 0;
        }
    }

    private List<PaymentPartDto>? ReadNonCashTakings()
    {
        var parts = new List<PaymentPartDto>();
        foreach (var (text, paymentModeName, account) in new[]
        {
            (CardTakingsText, "Card", CardAccount),
            (BankTakingsText, "Bank", BankAccount),
            (WalletTakingsText, "Wallet", WalletAccount),
        })
        {
            // A blank field means no takings for that tender; zero is accepted but adds no part,
            // and negative or unparsable text rejects the whole settle.
            if (string.IsNullOrWhiteSpace(text)) continue;
            if (!decimal.TryParse(text, out var amount) || amount < 0)
            {
                StatusMessage = _loc["FuelShift.InvalidTakings"];
                return null;
            }
            // Each part carries the account chosen for its tender; cash is not included here
            // because it is sent separately as SelectedCashPaymentMode.
            if (amount > 0) parts.Add(new PaymentPartDto(paymentModeName, amount, null, account.IdFor(paymentModeName)));
        }
        return parts;
    }

    /// Whether each step is the current one; re-raised on every CurrentStep change.
    public bool IsStartShiftStep => CurrentStep == FuelShiftWizardStep.StartShift;
    public bool IsOpeningDipStep => CurrentStep == FuelShiftWizardStep.OpeningDip;
    public bool IsTankDipStep => CurrentStep == FuelShiftWizardStep.TankDip;
    public bool IsNozzleReadingsStep => CurrentStep == FuelShiftWizardStep.NozzleReadings;
    public bool IsCreditSlipsStep => CurrentStep == FuelShiftWizardStep.CreditSlips;
    public bool IsClosingDipStep => CurrentStep == FuelShiftWizardStep.ClosingDip;
    public bool IsPaymentsStep => CurrentStep == FuelShiftWizardStep.Payments;
    public bool IsExpensesStep => CurrentStep == FuelShiftWizardStep.Expenses;
    public bool IsSettleStep => CurrentStep == FuelShiftWizardStep.Settle;
    public bool IsReportStep => CurrentStep == FuelShiftWizardStep.Report;

    partial void OnCurrentStepChanged(FuelShiftWizardStep value)
    {
        // Keeps the step list's highlight in sync with the step shown.
        foreach (var item in Steps)
            item.IsCurrent = item.Step == value;
    }

    /// Looks for a shift already open on this terminal so the wizard continues
    /// it instead of always starting a fresh shift.
    private async Task RefreshShiftStatusAsync()
    {
        IsBusy = true;
        try
        {
            var existingId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            // Null means no open shift on this terminal; NoShiftOpen mirrors that so the start
            // step can offer opening one.
            ShiftSessionId = existingId;
            NoShiftOpen = existingId is null;

            if (existingId is not null)
            {
                var summary = await _shiftApi.GetShiftSummaryAsync(existingId.Value);
                ShiftOpenedAt = summary.OpenedAt;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not check shift status: " + DescribeException(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenShiftAsync()
    {
        // Opening cash must parse as a decimal and be zero or more; for example "0" is accepted
        // and "-5" is rejected.
        if (!decimal.TryParse(OpeningCashText, out var opening) || opening < 0)
        {
            StatusMessage = "Enter a valid opening cash amount.";
            return;
        }

        IsBusy = true;
        try
        {
            var request = new OpenShiftRequestDto(
                _session.TerminalId,
                _session.UserId ?? 1,
                opening);
            var sessionId = await _shiftApi.OpenShiftAsync(request);
            ShiftSessionId = sessionId;
            NoShiftOpen = false;
            // Re-reads the summary so the opened-at time comes from the server, which
            // BuildReportAsync uses to filter expenses and the tank dip step uses to load
            // readings.
            var summary = await _shiftApi.GetShiftSummaryAsync(sessionId);
            ShiftOpenedAt = summary.OpenedAt;
            StatusMessage = "Shift opened.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open shift: " + DescribeException(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void EnsureOpeningDipVmReady()
    {
        // The marker ties the dip reading to this shift; BuildReportAsync finds the opening dip by
        // searching tank history notes for exactly this text, so the two formats must stay
        // identical.
        string marker = $"[Shift #{ShiftSessionId} - Opening]";
        if (OpeningDipVm is null)
        {
            var vm = _serviceProvider.GetRequiredService<TankDipViewModel>();
            vm.Notes = marker;
            // If the child screen clears Notes to null (for example after saving), the current
            // shift's marker is put back so the next reading is still tagged to that shift.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(TankDipViewModel.Notes) && vm.Notes == null)
                    vm.Notes = $"[Shift #{ShiftSessionId} - Opening]";
            };
            OpeningDipVm = vm;
        }
        else
        {
            // Reset on every visit so a reused screen carries the current shift id rather than a
            // previous one.
            OpeningDipVm.Notes = marker;
        }
    }

    private void EnsureClosingDipVmReady()
    {
        // Must match closingTag in BuildReportAsync, which locates the closing dip by this text in
        // the notes.
        string marker = $"[Shift #{ShiftSessionId} - Closing]";
        if (ClosingDipVm is null)
        {
            var vm = _serviceProvider.GetRequiredService<TankDipViewModel>();
            vm.Notes = marker;
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(TankDipViewModel.Notes) && vm.Notes == null)
                    vm.Notes = $"[Shift #{ShiftSessionId} - Closing]";
            };
            ClosingDipVm = vm;
        }
        else
        {
            ClosingDipVm.Notes = marker;
        }
    }

    /// The mode's full step list in order - see BubbleSheetFlow/SimpleFlow.
    private FuelShiftWizardStep[] Flow =>
        _mode.BubbleSheetsEnabled ? BubbleSheetFlow : SimpleFlow;

    private void RebuildSteps()
    {
        Steps.Clear();
        var flow = Flow;
        for (var i = 0; i < flow.Length; i++)
        {
            // Labels are numbered from 1 in flow order, for example "3. " followed by the nozzle
            // step name in both flows.
            Steps.Add(new FuelShiftStepItem(flow[i], $"{i + 1}. {StepName(flow[i])}")
            {
                IsCurrent = flow[i] == CurrentStep,
            });
        }
    }

    private string StepName(FuelShiftWizardStep step) => step switch
    {
        FuelShiftWizardStep.StartShift => _loc["FuelShift.StepName.Start"],
        FuelShiftWizardStep.OpeningDip => _loc["FuelShift.StepName.OpeningDip"],
        FuelShiftWizardStep.TankDip => _loc["FuelShift.StepName.Tanks"],
        FuelShiftWizardStep.NozzleReadings => _loc["FuelShift.StepName.Nozzles"],
        FuelShiftWizardStep.CreditSlips => _loc["FuelShift.StepName.CreditSlips"],
        FuelShiftWizardStep.ClosingDip => _loc["FuelShift.StepName.ClosingDip"],
        FuelShiftWizardStep.Payments => _loc["FuelShift.StepName.Payments"],
        FuelShiftWizardStep.Expenses => _loc["FuelShift.StepName.Expenses"],
        FuelShiftWizardStep.Settle => _loc["FuelShift.StepName.Settle"],
        _ => _loc["FuelShift.StepName.Report"],
    };

    private FuelShiftWizardStep Normalize(FuelShiftWizardStep step)
    {
        // Steps from the other mode's flow are mapped to their counterpart, so switching Bubble
        // Sheets on or off mid-shift keeps the cashier on the equivalent dip step (OpeningDip or
        // ClosingDip -> TankDip, TankDip -> OpeningDip).
        if (Flow.Contains(step)) return step;
        return step switch
        {
            FuelShiftWizardStep.OpeningDip or FuelShiftWizardStep.ClosingDip => FuelShiftWizardStep.TankDip,
            FuelShiftWizardStep.TankDip => FuelShiftWizardStep.OpeningDip,
            _ => step,
        };
    }

    private void OnFlowModeChanged()
    {
        RebuildSteps();
        var normalized = Normalize(CurrentStep);
        // Fire-and-forget because this runs from a mode-change event; the jump still waits for the
        // initial shift load and re-checks that a shift is open.
        if (normalized != CurrentStep) _ = JumpToStepAsync(normalized);
    }

    [RelayCommand]
    private async Task ContinueAsync()
    {
        switch (CurrentStep)
        {
            case FuelShiftWizardStep.StartShift when !ShiftSessionId.HasValue:
                StatusMessage = "Open a shift first.";
                return;
            case FuelShiftWizardStep.OpeningDip when OpeningDipVm?.IsBusy is true:
            // Leaving while a child screen is saving could lose its pending entry, so Continue is
            // refused until it finishes.
            case FuelShiftWizardStep.ClosingDip when ClosingDipVm?.IsBusy is true:
                StatusMessage = "Please wait for the dip reading to finish saving.";
                return;
            case FuelShiftWizardStep.TankDip when TankShiftDipVm?.IsBusy is true:
                StatusMessage = "Please wait for the tank readings to finish saving.";
                return;
            case FuelShiftWizardStep.NozzleReadings when NozzleReadingsVm?.IsBusy is true:
                StatusMessage = "Please wait, still loading/saving nozzle readings.";
                return;
            case FuelShiftWizardStep.CreditSlips when CreditSlipsVm?.IsBusy is true:
                StatusMessage = "Please wait, still saving credit slip entries.";
                return;
            case FuelShiftWizardStep.Payments when PaymentsCustomerVm?.IsBusy is true
                || PaymentsSupplierVm?.IsBusy is true:
                StatusMessage = "Please wait for the payment entry to finish saving.";
                return;
            case FuelShiftWizardStep.Expenses when ExpensesVm?.IsBusy is true:
                StatusMessage = "Please wait for the expense entry to finish saving.";
                return;
        }

        // Confirm rather than hard-block when leaving nozzle readings with unsaved
        // typed values: navigating away with unsaved values isn't always a mistake.
        if (CurrentStep == FuelShiftWizardStep.NozzleReadings)
        {
            var unsaved = NozzleReadingsVm?.UnsavedReadings;
            // Only a Yes answer proceeds; the dialog defaults to No so that pressing Enter keeps
            // the cashier on the readings.
            if (unsaved is { Count: > 0 })
            {
                var answer = AppDialog.Show(
                    string.Format(_loc["FuelShift.UnsavedReadings"], string.Join("\n", unsaved)),
                    _loc["FuelShift.UnsavedReadingsTitle"],
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    defaultResult: System.Windows.MessageBoxResult.No);
                if (answer != System.Windows.MessageBoxResult.Yes) return;
            }
        }

        var flow = Flow;
        // CurrentStep is normalized first so a step left over from the other flow still finds its
        // position; index -1 or the last step (Report) means there is nothing to advance to.
        var index = Array.IndexOf(flow, Normalize(CurrentStep));
        if (index < 0 || index >= flow.Length - 1) return;
        await JumpToStepAsync(flow[index + 1]);
    }

    [RelayCommand]
    private async Task SettleShiftAsync()
    {
        if (ShiftSessionId is null) return;
        if (!_permissions.CanAdd(PermissionModule.Sale))
        {
            StatusMessage = "You don't have permission to settle fuel sales.";
            return;
        }
        // Returns null after setting StatusMessage when any takings field is invalid, so settle is
        // abandoned before any request is sent.
        var nonCashTakings = ReadNonCashTakings();
        if (nonCashTakings is null) return; // error already shown

        IsBusy = true;
        try
        {
            var result = await _fuelApi.SettleFuelShiftAsync(
                ShiftSessionId.Value,
                _session.UserId ?? 1,
                SelectedCashPaymentMode,
                nonCashTakings: nonCashTakings);
            SettleResult = result;
            // Cleared only on success so a failed settle keeps the entered amounts for a retry.
            CardTakingsText = BankTakingsText = WalletTakingsText = string.Empty;

            StatusMessage = $"Settled {SettleResult.Groups.Count} invoice(s): " +
                            $"{SettleResult.TotalLitersSold:N2} L, {CurrencyDisplay.Symbol} {SettleResult.TotalSaleAmount:N2} total.";
            if (SettleResult.LowStockWarnings.Count > 0)
                StatusMessage += " ⚠ " + string.Join(" ", SettleResult.LowStockWarnings);

            await BuildReportAsync();
            // Set directly instead of through JumpToStepAsync because the report was just built on
            // the line above.
            CurrentStep = FuelShiftWizardStep.Report;
        }
        catch (Exception ex)
        {
            StatusMessage = "Settle failed: " + DescribeException(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// Assembles the shift report - shift totals, nozzle readings, credit slips,
    /// both dip readings per tank, and the expenses since the shift opened.
    private async Task BuildReportAsync()
    {
        if (ShiftSessionId is null) return;
        var id = ShiftSessionId.Value;

        var summary = await _shiftApi.GetShiftSummaryAsync(id);
        ShiftSummary = summary;

        NozzleReadingsReport.Clear();
        var nozzleReadings = await _fuelApi.GetFuelShiftReadingsAsync(id);
        foreach (var reading in nozzleReadings)
            NozzleReadingsReport.Add(reading);

        var creditSlipSummary = await _fuelApi.GetNozzleCreditSalesForShiftAsync(id);
        CreditSlipSummary = creditSlipSummary;

        OpeningDipReport.Clear();
        ClosingDipReport.Clear();
        // These tags must match the markers written in EnsureOpeningDipVmReady and
        // EnsureClosingDipVmReady. Only the first matching history entry per tank is reported, and
        // a tank with no tagged dip is left out of that list.
        var openingTag = $"[Shift #{id} - Opening]";
        var closingTag = $"[Shift #{id} - Closing]";

        var tanks = await _fuelApi.GetTanksAsync();
        foreach (var tank in tanks)
        {
            var history = await _fuelApi.GetTankDipHistoryAsync(tank.Id);
            var opening = history.FirstOrDefault(h => h.Notes?.Contains(openingTag) == true);
            var closing = history.FirstOrDefault(h => h.Notes?.Contains(closingTag) == true);
            if (opening is not null) OpeningDipReport.Add(opening);
            if (closing is not null) ClosingDipReport.Add(closing);
        }

        ShiftExpensesReport.Clear();
        // Expenses are chosen by date rather than by shift id: only the 500 most recent are
        // fetched, then those dated on or after the opening time are kept. Without an opening
        // time, the list stays empty.
        if (ShiftOpenedAt.HasValue)
        {
            var recent = await _expenseApi.GetRecentAsync(500);
            foreach (var exp in recent.Where(e => e.ExpenseDate >= ShiftOpenedAt.Value))
                ShiftExpensesReport.Add(exp);
        }
    }

    /// Lets the window jump straight to any individual step instead of only ever
    /// starting at step 1. Loads each step's data on demand.
    public async Task JumpToStepAsync(FuelShiftWizardStep step)
    {
        // Waits for the constructor's shift-status lookup so the open-shift check below sees the
        // real ShiftSessionId.
        await _initialLoadTask;

        step = Normalize(step);

        // Every step except StartShift acts on a shift id, so with no open shift the wizard is
        // sent back to the first step.
        if (ShiftSessionId is null && step != FuelShiftWizardStep.StartShift)
        {
            StatusMessage = "Open a shift first.";
            CurrentStep = FuelShiftWizardStep.StartShift;
            return;
        }

        switch (step)
        {
            case FuelShiftWizardStep.OpeningDip:
                EnsureOpeningDipVmReady();
                break;
            case FuelShiftWizardStep.TankDip:
                TankShiftDipVm ??= _serviceProvider.GetRequiredService<TankShiftDipViewModel>();
                // The opening time bounds which dips belong to this shift; if it failed to load,
                // the current time is used instead.
                await TankShiftDipVm.LoadAsync(ShiftSessionId!.Value, ShiftOpenedAt ?? DateTime.Now);
                break;
            case FuelShiftWizardStep.NozzleReadings:
                NozzleReadingsVm ??= _serviceProvider.GetRequiredService<FuelShiftReadingViewModel>();
                break;
            case FuelShiftWizardStep.CreditSlips:
                CreditSlipsVm ??= _serviceProvider.GetRequiredService<CreditSlipEntryViewModel>();
                break;
            case FuelShiftWizardStep.ClosingDip:
                EnsureClosingDipVmReady();
                break;
            case FuelShiftWizardStep.Payments:
                if (PaymentsCustomerVm is null)
                {
                    var customerVm = _serviceProvider.GetRequiredService<Customers.CustomerPaymentViewModel>();
                    PaymentsCustomerVm = customerVm;
                    // Awaited only on first creation so the payment screens have their lists
                    // loaded before they are shown.
                    await customerVm.InitialLoadTask;
                }
                if (PaymentsSupplierVm is null)
                {
                    var supplierVm = _serviceProvider.GetRequiredService<Suppliers.SupplierPaymentViewModel>();
                    PaymentsSupplierVm = supplierVm;
                    await supplierVm.InitialLoadTask;
                }
                break;
            case FuelShiftWizardStep.Expenses:
                ExpensesVm ??= _serviceProvider.GetRequiredService<Expenses.ExpenseListViewModel>();
                break;
            case FuelShiftWizardStep.Settle:
                await LoadSettleStepAsync();
                break;
            case FuelShiftWizardStep.Report:
                await BuildReportAsync();
                break;
        }

        CurrentStep = step;
    }

    [RelayCommand]
    private void GoBack()
    {
        var flow = Flow;
        var index = Array.IndexOf(flow, Normalize(CurrentStep));
        // Index 0 (StartShift) or -1 (not in the flow) leaves the step unchanged.
        if (index > 0) _ = JumpToStepAsync(flow[index - 1]);
    }

    private static string DescribeException(Exception ex)
    {
        // Collects the whole inner-exception chain, for example "outer -> inner", so the root
        // cause is shown in the status line.
        var messages = new List<string>();
        var current = ex;
        while (current is not null)
        {
            messages.Add(current.Message);
            current = current.InnerException;
        }
        return string.Join(" -> ", messages);
    }
}
