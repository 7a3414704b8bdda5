/*
 * Runs a step-by-step fuel attendant shift wizard. Its step list comes from one of two fixed
 * walks, chosen by whether bubble sheets are enabled in the shared mode context, and the list is
 * rebuilt when that mode or the language changes. The constructor starts a load that finds the
 * terminal's open shift, its operational date and the attendant list. JumpToStepAsync awaits that
 * load, then resolves each step's child view model from the service provider on first use and
 * pushes the operational-date defaults into the children that exist. ContinueAsync and GoBack move
 * through the walk, and ContinueAsync first stops on busy children or unsaved entries.
 * SettleShiftAsync parses the non-cash takings, calls the settle API and builds the report; the
 * shift id is the shared state every step reads.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.ViewModels.Expenses;
using RetailPOS.Client.Wpf.ViewModels.Sales;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// The fuel-attendant shift wizard: open the shift & capture opening dips, enter
/// nozzle meter readings and credit slips, close and capture closing dips,
/// non-cash takings, then settle to create the fuel sales invoices end to end.
/// </summary>
public partial class FuelShiftWorkflowViewModel : ObservableObject
{
    private readonly IShiftApiClient _shiftApi;
    private readonly IFuelStationApiClient _fuelApi;
    private readonly IExpenseApiClient _expenseApi;
    private readonly UserSessionService _session;
    /// <summary>
    /// Child step view models and the optional API clients are resolved from this provider at the
    /// point of use rather than injected here.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private readonly FuelWorkflowModeContext _mode;
    /// <summary>
    /// Started once in the constructor and never restarted. JumpToStepAsync awaits it, so a jump
    /// made right after construction sees the real ShiftSessionId instead of the initial null.
    /// </summary>
    private readonly Task _initialLoadTask;

    // Steps that only make sense with bubble sheets (they carry the opening
    // and closing dips, which simple mode doesn't use) are left out of the
    // walk, but not off the page - see Flow below about mode switching.
    private static readonly FuelShiftWizardStep[] BubbleSheetFlow =
    {
        FuelShiftWizardStep.StartShift,
        FuelShiftWizardStep.OpeningDip,
        FuelShiftWizardStep.NozzleReadings,
        FuelShiftWizardStep.CreditSlips,
        FuelShiftWizardStep.ClosingDip,
        FuelShiftWizardStep.Receipts,
        FuelShiftWizardStep.Payments,
        FuelShiftWizardStep.Expenses,
        FuelShiftWizardStep.Settle,
        FuelShiftWizardStep.Report,
        FuelShiftWizardStep.CloseShift,
    };

    /// <summary>
    /// Simple mode has the single TankDip step in second place instead of the opening and closing
    /// dips. Positions match the bubble-sheet walk up to CreditSlips and differ by one after it:
    /// Receipts is strip item 5 here and item 6 there.
    /// </summary>
    private static readonly FuelShiftWizardStep[] SimpleFlow =
    {
        FuelShiftWizardStep.StartShift,
        FuelShiftWizardStep.TankDip,
        FuelShiftWizardStep.NozzleReadings,
        FuelShiftWizardStep.CreditSlips,
        FuelShiftWizardStep.Receipts,
        FuelShiftWizardStep.Payments,
        FuelShiftWizardStep.Expenses,
        FuelShiftWizardStep.Settle,
        FuelShiftWizardStep.Report,
        FuelShiftWizardStep.CloseShift,
    };

    /// <summary>
    /// Key of the system setting that holds the opening checklist as newline-separated items.
    /// LoadRoutineAsync falls back to five localized default items when the setting is blank or the
    /// settings client is absent.
    /// </summary>
    public const string ChecklistSetting = "FuelStation.OpenChecklist";

    /// <summary>
    /// The generated CurrentStep property re-announces each Is...Step flag on change, so views
    /// bound to those flags swap the visible step panel. OnCurrentStepChanged then moves the
    /// highlight in Steps.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStartShiftStep))]
    [NotifyPropertyChangedFor(nameof(IsOpeningDipStep))]
    [NotifyPropertyChangedFor(nameof(IsTankDipStep))]
    [NotifyPropertyChangedFor(nameof(IsNozzleReadingsStep))]
    [NotifyPropertyChangedFor(nameof(IsCreditSlipsStep))]
    [NotifyPropertyChangedFor(nameof(IsClosingDipStep))]
    [NotifyPropertyChangedFor(nameof(IsReceiptsStep))]
    [NotifyPropertyChangedFor(nameof(IsPaymentsStep))]
    [NotifyPropertyChangedFor(nameof(IsExpensesStep))]
    [NotifyPropertyChangedFor(nameof(IsSettleStep))]
    [NotifyPropertyChangedFor(nameof(IsReportStep))]
    [NotifyPropertyChangedFor(nameof(IsCloseShiftStep))]
    private FuelShiftWizardStep currentStep;
    /// <summary>
    /// Set from whether RefreshShiftStatusAsync found an open shift for the terminal, and cleared
    /// by OpenShiftAsync. LoadRoutineAsync uses it to choose between prefilling opening cash and
    /// loading the checklist.
    /// </summary>
    [ObservableProperty] private bool noShiftOpen;
    /// <summary>
    /// Null until an open shift is found or opened. Most steps and commands return early, or
    /// redirect to StartShift, while it is null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShiftOpenText))]
    [NotifyPropertyChangedFor(nameof(ShiftHashText))]
    [NotifyPropertyChangedFor(nameof(OldShiftWarning))]
    private int? shiftSessionId;
    /// <summary>
    /// Taken from the shift summary's OpenedAt. It is compared with today for the old-shift warning
    /// and is the lower bound of the report's expense window.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShiftOpenedAtText))]
    [NotifyPropertyChangedFor(nameof(OldShiftWarning))]
    [NotifyPropertyChangedFor(nameof(IsOldShift))]
    private DateTime? shiftOpenedAt;
    /// <summary>
    /// Blank means zero opening cash; any other text must parse as a non-negative decimal in
    /// OpenShiftAsync.
    /// </summary>
    [ObservableProperty] private string openingCashText = string.Empty;
    /// <summary>
    /// Typed end time for a shift opened on an earlier day, read by TryReadShiftEnd.
    /// ApplyOperationalDefaults fills it from the operational closing time in yyyy-MM-dd HH:mm
    /// form.
    /// </summary>
    [ObservableProperty] private string shiftEndedAtText = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;
    /// <summary>
    /// Set around the shift-level API work and cleared in finally. ContinueAsync checks the
    /// children's own IsBusy flags, not this one.
    /// </summary>
    [ObservableProperty] private bool isBusy;

    /// <summary>VMs for the bubble-sheet steps only.</summary>
    [ObservableProperty] private TankDipViewModel? openingDipVm;
    /// <summary>
    /// Created on the first visit to NozzleReadings and reused after that, so the same instance is
    /// kept while the cashier moves between steps.
    /// </summary>
    [ObservableProperty] private FuelShiftReadingViewModel? nozzleReadingsVm;
    [ObservableProperty] private CreditSlipEntryViewModel? creditSlipsVm;
    [ObservableProperty] private TankDipViewModel? closingDipVm;

    /// <summary>
    /// Simple-mode tank screen. It is reloaded for the current shift and opening time on every
    /// visit, while the dip screens are only retagged.
    /// </summary>
    [ObservableProperty] private TankShiftDipViewModel? tankShiftDipVm;
    [ObservableProperty] private ReceiptEntryViewModel? receiptsVm;
    [ObservableProperty] private PaymentEntryViewModel? paymentsVm;
    [ObservableProperty] private ExpenseListViewModel? expensesVm;
    /// <summary>
    /// Result of the last successful settle. Its group count, litres, sale total and low-stock
    /// warnings make up the status line.
    /// </summary>
    [ObservableProperty] private FuelShiftSettleResultDto? settleResult;
    [ObservableProperty] private ShiftSummaryDto? shiftSummary;
    [ObservableProperty] private NozzleCreditSaleShiftSummaryDto? creditSlipSummary;
    /// <summary>
    /// Close step screen. ClosedAtOverride is set on every visit from the typed shift end, and is
    /// null for a live shift or a blank field.
    /// </summary>
    [ObservableProperty] private CloseShiftViewModel? closeShiftVm;
    /// <summary>
    /// Operational date record of the open shift, or null when there is no shift or the lookup
    /// fails. Its IsLive flag decides whether ApplyOperationalDefaults uses the current time or the
    /// record's opening, closing and entry times.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOperational))]
    [NotifyPropertyChangedFor(nameof(OperationalText))]
    [NotifyPropertyChangedFor(nameof(OldShiftWarning))]
    [NotifyPropertyChangedFor(nameof(IsOldShift))]
    private ShiftOperationalDto? operational;
    /// <summary>
    /// Changing the attendant re-evaluates NeedsAttendantPin, which is true when someone other than
    /// the signed-in user is picked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsAttendantPin))]
    private UserListItemDto? selectedAttendant;
    [ObservableProperty] private bool showChecklist;
    [ObservableProperty] private string? checklistSavedText;
    /// <summary>
    /// Payment mode sent with the settle call for the cash portion, chosen from
    /// CashPaymentModeOptions.
    /// </summary>
    [ObservableProperty] private string selectedCashPaymentMode = "Cash";
    public ObservableCollection<string> CashPaymentModeOptions { get; } =
        new(new[] { "Cash", "Card", "Bank", "Wallet" });

    /// <summary>
    /// Non-cash takings, as amount plus an actual account to credit per mode
    /// (bank/wallet accounts are live dropdowns; card is one account). Any
    /// amount left blank is ignored. Cash needs no account - it fills the
    /// drawer.
    /// </summary>
    [ObservableProperty] private string cardTakingsText = string.Empty;
    /// <summary>
    /// Each account choice is loaded and set to its mode when the settle step opens. IdFor(mode)
    /// then supplies the MoneyAccountId for that mode's amount.
    /// </summary>
    public BankAccountChoice CardAccount { get; } = new();
    [ObservableProperty] private string bankTakingsText = string.Empty;
    public BankAccountChoice BankAccount { get; } = new();
    [ObservableProperty] private string walletTakingsText = string.Empty;
    public BankAccountChoice WalletAccount { get; } = new();

    /// <summary>More than one POS machine in the shift: each extra takings row
    /// adds its own amount + machine account to the settlement's payments on
    /// top of CardAccount's.</summary>
    public ObservableCollection<ExtraTakingRow> ExtraCardRows { get; } = new();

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
        // Built before either event handler is attached, so Steps is filled from construction
        // onward.
        RebuildSteps();
        // The language handler re-raises the three formatted shift texts and rebuilds the step
        // strip so the labels follow the new language. The mode handler rebuilds the strip and
        // moves off a step that the new walk lacks.
        WeakEvents.Language(_loc, this, vm =>
        {
            vm.OnPropertyChanged(nameof(ShiftOpenText));
            vm.OnPropertyChanged(nameof(ShiftOpenedAtText));
            vm.OnPropertyChanged(nameof(ShiftHashText));
            vm.RebuildSteps();
        });
        WeakEvents.FuelMode(_mode, this, vm => vm.OnFlowModeChanged());
        // Kept so JumpToStepAsync can wait for it. RefreshShiftStatusAsync catches its own API
        // errors and reports them in StatusMessage.
        _initialLoadTask = InitialLoadAsync();
    }

    /// <summary>
    /// Recomputed when ShiftSessionId changes or the language switches. A null id formats as empty
    /// text.
    /// </summary>
    public string ShiftOpenText => string.Format(_loc["FuelShift.ShiftIsOpen"], ShiftSessionId);

    public string ShiftOpenedAtText => string.Format(_loc["CloseShift.OpenedAtPrefix"], ShiftOpenedAt);

    public string ShiftHashText => string.Format(_loc["FuelShift.ShiftHash"], ShiftSessionId);

    /// <summary>
    /// True exactly when OldShiftWarning produces text, which means an open shift that was opened
    /// before today.
    /// </summary>
    public bool IsOldShift => OldShiftWarning is not null;

    /// <summary>
    /// For a shift opened on a previous day, reads the typed shift end time;
    /// otherwise (or when left blank) the end time stays unset.
    /// </summary>
    private bool TryReadShiftEnd(out DateTime? endedAt)
    {
        // Returns false only when an old shift has non-blank end text that fails to parse, and
        // sets the status first. A live shift or a blank field yields true with null, which
        // callers treat as no override.
        endedAt = null;
        if (!IsOldShift || string.IsNullOrWhiteSpace(ShiftEndedAtText))
            return true;
        // Uses TankDryOutCountViewModel's time parser, so this field accepts the same formats as
        // that screen.
        if (!TankDryOutCountViewModel.TryParseTime(ShiftEndedAtText, out var parsed))
        {
            StatusMessage = _loc["Common.BadDateTime"];
            return false;
        }
        endedAt = parsed;
        return true;
    }

    [RelayCommand]
    private async Task AddCardRowAsync()
    {
        // Each extra POS row gets its own account list loaded and set to Card mode before it is
        // added, so its IdFor("Card") is ready at settle time.
        var row = new ExtraTakingRow();
        await row.Account.LoadAsync(_serviceProvider.GetRequiredService<IAccountingApiClient>());
        row.Account.SetMode("Card");
        ExtraCardRows.Add(row);
    }

    [RelayCommand]
    private void RemoveCardRow(ExtraTakingRow row)
    {
        // A null row parameter from the view is ignored.
        if (row != null)
            ExtraCardRows.Remove(row);
    }

    /// <summary>
    /// Opens the settle step: loads the card, bank and wallet account
    /// dropdowns, pulls the shift's cash drops total and lists the nozzles
    /// still missing a closing reading.
    /// </summary>
    private async Task LoadSettleStepAsync()
    {
        // The three choices load one after another against the same accounting client. A failure
        // here leaves this method, unlike the cash drop and unclosed-nozzle lookups below, which
        // catch their own errors.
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
            // The cash drops total is the sum of every cash movement of the shift, and any failure
            // shows zero instead of blocking the step. With no shift id, the previous total is
            // kept.
            if (ShiftSessionId is { } shiftId)
                CashDropsTotal = (await _serviceProvider.GetRequiredService<IPumpOperationsApiClient>()
                    .GetCashMovementsAsync(shiftId)).Sum(m => m.Amount);
        }
        catch { CashDropsTotal = 0m; }
        await LoadUnclosedNozzlesAsync();
    }
    /// <summary>
    /// Shown on the settle step and written only by LoadSettleStepAsync.
    /// </summary>
    [ObservableProperty] private decimal cashDropsTotal;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnclosedNozzles))]
    private string? unclosedNozzlesText;

    public bool HasUnclosedNozzles => !string.IsNullOrEmpty(UnclosedNozzlesText);

    /// <summary>
    /// Nozzles with an opening but no closing reading that aren't settled yet -
    /// shown as a warning on the settle step.
    /// </summary>
    private async Task LoadUnclosedNozzlesAsync()
    {
        try
        {
            // A row counts as unclosed when it has no closing reading and no sales invoice. Rows
            // already settled are left out even when their closing reading is missing.
            _unclosed = ShiftSessionId is { } shiftId
                // Entered-but-not-settled rows only.
                ? (await _fuelApi.GetFuelShiftReadingsAsync(shiftId))
                    .Where(r => r.ClosingReading == null && r.SalesInvoiceId == null).ToList()
                : new List<NozzleShiftReadingDto>();
            // For example, two rows become "P1 / 2 (1,234.50), P3 / 1 (880.00)" inside the
            // localized message. An empty list clears the text, and HasUnclosedNozzles then hides
            // the warning.
            UnclosedNozzlesText = _unclosed.Count == 0
                ? null
                : string.Format(_loc["FuelShift.UnclosedNozzles"],
                    string.Join(", ", _unclosed.Select(r => $"{r.PumpName} / {r.NozzleNumber} ({r.OpeningReading:N2})")));
        }
        catch { UnclosedNozzlesText = null; }
    }

    /// <summary>
    /// Last loaded unclosed readings, kept between loading the settle step and the mark-unused
    /// command.
    /// </summary>
    private List<NozzleShiftReadingDto> _unclosed = new();

    /// <summary>
    /// Some nozzles legitimately didn't move this shift. Saving the opening
    /// reading as the closing one marks them entered with nothing sold.
    /// </summary>
    [RelayCommand]
    private async Task MarkUnclosedAsUnusedAsync()
    {
        // Requires add rights on the fuel shift module. Closing readings are saved one call at a
        // time, so a failure partway through leaves the earlier nozzles marked and skips the
        // reload.
        if (_unclosed.Count == 0) return;
        if (!_permissions.CanAdd(PermissionModule.FuelShift))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            // A closing reading equal to the opening reading means zero litres moved for that
            // nozzle, with no credit vehicle attached.
            foreach (var r in _unclosed)
                await _fuelApi.SaveClosingReadingAsync(r.Id, new SaveClosingReadingDto(
                    ClosingReading: r.OpeningReading, CreditVehicleId: null));
            // The count is read before the reload replaces _unclosed.
            StatusMessage = string.Format(_loc["FuelShift.MarkedUnused"], _unclosed.Count);
            await LoadUnclosedNozzlesAsync();
        }
        catch (Exception ex) { StatusMessage = UserMessage.From(ex); }
    }

    /// <summary>
    /// Returns the non-cash payment parts, or null after setting a status when any non-blank amount
    /// fails to parse or is negative; blanks are skipped and zeros dropped. The three fixed rows
    /// come first, then one Card part per extra row. For example, card 1500, bank blank, wallet 0
    /// and one extra card row of 200 give two Card parts, 1500 and 200, each with its own account
    /// id.
    /// </summary>
    private List<PaymentPartDto>? ReadNonCashTakings()
    {
        var parts = new List<PaymentPartDto>();
        foreach (var (text, mode, account) in new[]
        {
            (CardTakingsText, "Card", CardAccount),
            (BankTakingsText, "Bank", BankAccount),
            (WalletTakingsText, "Wallet", WalletAccount),
        }.Concat(ExtraCardRows.Select(r => (r.AmountText, "Card", r.Account))))
        {
            if (string.IsNullOrWhiteSpace(text))
                continue;
            // decimal.TryParse without a format provider uses the current culture, so the
            // machine's settings decide the group and decimal separators.
            if (!decimal.TryParse(text, out var amount) || amount < 0m)
            {
                StatusMessage = _loc["FuelShift.InvalidTakings"];
                return null;
            }
            if (amount > 0m)
                parts.Add(new PaymentPartDto(mode, amount, MoneyAccountId: account.IdFor(mode)));
        }
        return parts;
    }

    public bool IsStartShiftStep => CurrentStep == FuelShiftWizardStep.StartShift;
    public bool IsOpeningDipStep => CurrentStep == FuelShiftWizardStep.OpeningDip;
    public bool IsTankDipStep => CurrentStep == FuelShiftWizardStep.TankDip;
    public bool IsNozzleReadingsStep => CurrentStep == FuelShiftWizardStep.NozzleReadings;
    public bool IsCreditSlipsStep => CurrentStep == FuelShiftWizardStep.CreditSlips;
    public bool IsClosingDipStep => CurrentStep == FuelShiftWizardStep.ClosingDip;
    public bool IsReceiptsStep => CurrentStep == FuelShiftWizardStep.Receipts;
    public bool IsPaymentsStep => CurrentStep == FuelShiftWizardStep.Payments;
    public bool IsExpensesStep => CurrentStep == FuelShiftWizardStep.Expenses;
    public bool IsSettleStep => CurrentStep == FuelShiftWizardStep.Settle;
    public bool IsReportStep => CurrentStep == FuelShiftWizardStep.Report;
    public bool IsCloseShiftStep => CurrentStep == FuelShiftWizardStep.CloseShift;

    /// <summary>
    /// Keeps at most one item in Steps flagged current. A step that is absent from the walk flags
    /// none.
    /// </summary>
    partial void OnCurrentStepChanged(FuelShiftWizardStep value)
    {
        foreach (var item in Steps)
            item.IsCurrent = item.Step == value;
    }

    /// <summary>
    /// Warning shown when the open shift was opened on a previous calendar
    /// day; once a past operational date is set, it points at that date
    /// instead.
    /// </summary>
    public string? OldShiftWarning
    {
        get
        {
            // There is no warning without an open shift that has a known opening time, or when it
            // opened today or later. The comparison uses calendar dates, so a shift opened at
            // 23:50 warns once midnight has passed.
            if (ShiftSessionId is null || ShiftOpenedAt is not { } opened
                || opened.Date >= DateTime.Today)
                return null;
            var op = Operational;
            // A live or missing operational record gives the generic old-shift text with the
            // opening time. A past operational date gives the hint naming that date instead.
            return op is null || op.IsLive
                ? string.Format(_loc["FuelShift.OldShiftWarning"], opened)
                : string.Format(_loc["FuelShift.OperationalEndHint"], op.OperationalDate);
        }
    }

    /// <summary>
    /// Shift status loads first, then the pump setup checklist.
    /// </summary>
    private async Task InitialLoadAsync()
    {
        await RefreshShiftStatusAsync();
        await LoadSetupChecklistAsync();
    }

    // --- Pump setup checklist --------------------------------------------

    public ObservableCollection<SetupCheckRow> SetupChecklist { get; } = new();

    /// <summary>
    /// Raised by hand after loading, because changes to SetupChecklist do not notify this property.
    /// </summary>
    public bool HasSetupGaps => SetupChecklist.Any(r => !r.Done);

    private async Task LoadSetupChecklistAsync()
    {
        try
        {
            // Without the optional pump operations client the method returns early and leaves the
            // list untouched.
            if (_serviceProvider.GetService<IPumpOperationsApiClient>() is not { } pumpOps)
                return;
            SetupChecklist.Clear();
            // Each row's label comes from a resource key built from the item's key with an Ok or
            // Missing prefix depending on Done, and Detail is formatted into it. Any failure
            // empties the list, which also clears HasSetupGaps.
            foreach (var item in await pumpOps.GetSetupChecklistAsync())
                SetupChecklist.Add(new SetupCheckRow(item.Key, item.Done,
                    string.Format(_loc[(item.Done ? "PumpSetup.Ok." : "PumpSetup.Missing.") + item.Key], item.Detail)));
        }
        catch { SetupChecklist.Clear(); }
        OnPropertyChanged(nameof(HasSetupGaps));
    }

    [RelayCommand]
    private void OpenSetup(string? key)
    {
        // Maps a checklist row key to a setup page opened in a new scope; Nozzles and Meters share
        // one page. An unknown or null key, or a missing navigation service, does nothing.
        if (_serviceProvider.GetService<IShellNavigationService>() is not { } nav || key is null) return;
        // The null arm is cast to a nullable tuple so that the switch has one nullable result
        // type.
        var page = key switch
        {
            "Tanks" => (nav.CreateInNewScope<TankSetupViewModel>(), _loc["Nav.Pump.TankSetup"]),
            "Stock" => (nav.CreateInNewScope<TankDryOutCountViewModel>(), _loc["Nav.TankDryOutCount"]),
            "Pumps" => (nav.CreateInNewScope<PumpSetupViewModel>(), _loc["Nav.Pump.PumpSetup"]),
            "Nozzles" or "Meters" => (nav.CreateInNewScope<NozzleSetupViewModel>(), _loc["Nav.Pump.NozzleSetup"]),
            "Prices" => (nav.CreateInNewScope<FuelPriceViewModel>(), _loc["Nav.Pump.FuelPrice"]),
            _ => ((object, string)?)null,
        };
        if (page is { } p)
            nav.ShowViewModel(p.Item1, p.Item2);
    }

    /// <summary>
    /// Order matters. The shift id and NoShiftOpen come first because LoadRoutineAsync branches on
    /// NoShiftOpen. LoadOperationalAsync runs last because it needs ShiftSessionId to choose
    /// between the shift's record and the next suggested slot.
    /// </summary>
    private async Task RefreshShiftStatusAsync()
    {
        IsBusy = true;
        try
        {
            var openId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            ShiftSessionId = openId;
            NoShiftOpen = openId is null;
            await LoadRoutineAsync();
            if (openId is not null)
            {
                var summary = await _shiftApi.GetShiftSummaryAsync(openId.Value);
                ShiftOpenedAt = summary.OpenedAt;
            }
            await LoadOperationalAsync();
        }
        catch (Exception ex)
        {
            // Any failure, from the id lookup through the operational load, ends here, and values
            // assigned before it are kept.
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
        // Blank opening cash means 0. The shift user is resolved before IsBusy is set, so a wrong
        // PIN returns without touching the busy flag.
        var cash = 0m;
        if (!string.IsNullOrWhiteSpace(OpeningCashText)
            && (!decimal.TryParse(OpeningCashText, out cash) || cash < 0m))
        {
            StatusMessage = "Enter a valid opening cash amount.";
            return;
        }
        var (ok, shiftUserId) = await ResolveShiftUserAsync();
        if (!ok)
            return;
        IsBusy = true;
        try
        {
            // The request carries the terminal, the resolved user and the cash. The returned id is
            // adopted at once, so the operational save and routine load below target the new
            // shift.
            var newId = await _shiftApi.OpenShiftAsync(new OpenShiftRequestDto(_session.TerminalId, shiftUserId, cash));
            ShiftSessionId = newId;
            NoShiftOpen = false;
            var summary = await _shiftApi.GetShiftSummaryAsync(newId);
            ShiftOpenedAt = summary.OpenedAt;
            StatusMessage = "Shift opened.";
            // The operational date is saved right after opening. If that save fails, the shift
            // stays open and its error replaces "Shift opened." in the status.
            if (await SaveOperationalAsync(newId))
                StatusMessage = string.Format(_loc["FuelShift.OperationalSaved"],
                    Operational!.OperationalDate, Operational.ShiftNo);
            // Reloaded after the open: with NoShiftOpen now false, it loads the new shift's
            // checklist instead of the cash prefill.
            await LoadRoutineAsync();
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

    /// <summary>
    /// Bubble-sheet dip screens are created once and tagged with the shift,
    /// so the report can find this shift's opening and closing dips; the tag
    /// is put back whenever the notes are cleared.
    /// </summary>
    private void EnsureOpeningDipVmReady()
    {
        // The tag holds the current shift id and is reapplied on every visit, so a screen created
        // earlier is retagged after another shift is opened.
        var tag = $"[Shift #{ShiftSessionId} - Opening]";
        if (OpeningDipVm is null)
        {
            var vm = _serviceProvider.GetRequiredService<TankDipViewModel>();
            vm.Notes = tag;
            // Clearing Notes to null puts the tag back, because BuildReportAsync finds this
            // shift's dips by searching their notes for this exact text. The handler reads
            // ShiftSessionId when it fires, not when it was attached.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(TankDipViewModel.Notes) && vm.Notes is null)
                    vm.Notes = $"[Shift #{ShiftSessionId} - Opening]";
            };
            OpeningDipVm = vm;
        }
        else
        {
            OpeningDipVm.Notes = tag;
        }
    }

    private void EnsureClosingDipVmReady()
    {
        // Same pattern as EnsureOpeningDipVmReady, with the Closing tag that BuildReportAsync
        // searches for to fill ClosingDipReport.
        var tag = $"[Shift #{ShiftSessionId} - Closing]";
        if (ClosingDipVm is null)
        {
            var vm = _serviceProvider.GetRequiredService<TankDipViewModel>();
            vm.Notes = tag;
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(TankDipViewModel.Notes) && vm.Notes is null)
                    vm.Notes = $"[Shift #{ShiftSessionId} - Closing]";
            };
            ClosingDipVm = vm;
        }
        else
        {
            ClosingDipVm.Notes = tag;
        }
    }

    /// <summary>
    /// Step strip bound by the view. Labels are numbered from 1 in walk order, so the nozzle step
    /// reads "3. " in both walks.
    /// </summary>
    public ObservableCollection<FuelShiftStepItem> Steps { get; } = new();

    /// <summary>
    /// Read live from the shared mode context, so every caller sees the walk for the current mode.
    /// </summary>
    private FuelShiftWizardStep[] Flow
        => _mode.BubbleSheetsEnabled ? BubbleSheetFlow : SimpleFlow;

    /// <summary>
    /// Clears and refills the strip instead of editing it in place, because both the walk and the
    /// localized labels may have changed.
    /// </summary>
    private void RebuildSteps()
    {
        Steps.Clear();
        var flow = Flow;
        for (var i = 0; i < flow.Length; i++)
        {
            Steps.Add(new FuelShiftStepItem(flow[i], $"{i + 1}. {StepName(flow[i])}")
            {
                IsCurrent = flow[i] == CurrentStep,
            });
        }
    }

    /// <summary>
    /// Any step without its own arm, Report included, gets the Report label.
    /// </summary>
    private string StepName(FuelShiftWizardStep step) => step switch
    {
        FuelShiftWizardStep.StartShift => _loc["FuelShift.StepName.Start"],
        FuelShiftWizardStep.OpeningDip => _loc["FuelShift.StepName.OpeningDip"],
        FuelShiftWizardStep.TankDip => _loc["FuelShift.StepName.Tanks"],
        FuelShiftWizardStep.NozzleReadings => _loc["FuelShift.StepName.Nozzles"],
        FuelShiftWizardStep.CreditSlips => _loc["FuelShift.StepName.CreditSlips"],
        FuelShiftWizardStep.ClosingDip => _loc["FuelShift.StepName.ClosingDip"],
        FuelShiftWizardStep.Receipts => _loc["FuelShift.StepName.Receipts"],
        FuelShiftWizardStep.Payments => _loc["FuelShift.StepName.Payments"],
        FuelShiftWizardStep.Expenses => _loc["FuelShift.StepName.Expenses"],
        FuelShiftWizardStep.Settle => _loc["FuelShift.StepName.Settle"],
        FuelShiftWizardStep.CloseShift => _loc["FuelShift.StepName.CloseShift"],
        _ => _loc["FuelShift.StepName.Report"],
    };

    /// <summary>
    /// For example, sitting on ClosingDip when bubble sheets are turned off maps to TankDip, so
    /// ContinueAsync advances from the simple walk's second step instead of failing the index
    /// lookup. TankDip in bubble mode maps to OpeningDip.
    /// </summary>
    private FuelShiftWizardStep Normalize(FuelShiftWizardStep step)
    {
        if (Array.Exists(Flow, s => s == step))
            return step;
        // A step missing from the current walk maps to its counterpart:
        // either dip step stands for the tank step, the tank step for the
        // opening dip.
        return step switch
        {
            FuelShiftWizardStep.OpeningDip or FuelShiftWizardStep.ClosingDip => FuelShiftWizardStep.TankDip,
            FuelShiftWizardStep.TankDip => FuelShiftWizardStep.OpeningDip,
            _ => step,
        };
    }

    /// <summary>
    /// Mode was switched mid-shift: rebuild the step strip for the new walk,
    /// and if the step being sat on no longer exists, move to its counterpart.
    /// </summary>
    private void OnFlowModeChanged()
    {
        // The strip is rebuilt first so it matches the new walk. The jump is not awaited, so it
        // completes after this handler returns.
        RebuildSteps();
        var normalized = Normalize(CurrentStep);
        if (normalized != CurrentStep)
            _ = JumpToStepAsync(normalized);
    }

    [RelayCommand]
    private async Task ContinueAsync()
    {
        // Continuing from StartShift requires an open shift.
        if (CurrentStep == FuelShiftWizardStep.StartShift && ShiftSessionId is null)
        {
            StatusMessage = "Open a shift first.";
            return;
        }
        // Each case checks only the current step's child screen, and a child that has not been
        // created never counts as busy.
        switch (CurrentStep)
        {
            case FuelShiftWizardStep.OpeningDip
                when OpeningDipVm is { IsBusy: true }:
                StatusMessage = "Please wait for the dip reading to finish saving.";
                return;
            case FuelShiftWizardStep.ClosingDip
                when ClosingDipVm is { IsBusy: true }:
                StatusMessage = "Please wait for the dip reading to finish saving.";
                return;
            case FuelShiftWizardStep.TankDip
                when TankShiftDipVm is { IsBusy: true }:
                StatusMessage = "Please wait for the tank readings to finish saving.";
                return;
            case FuelShiftWizardStep.NozzleReadings
                when NozzleReadingsVm is { IsBusy: true }:
                StatusMessage = "Please wait, still loading/saving nozzle readings.";
                return;
            case FuelShiftWizardStep.CreditSlips
                when CreditSlipsVm is { IsBusy: true }:
                StatusMessage = "Please wait, still saving credit slip entries.";
                return;
            case FuelShiftWizardStep.Receipts
                when ReceiptsVm is { IsBusy: true }:
                StatusMessage = "Please wait for the receipt entry to finish saving.";
                return;
            case FuelShiftWizardStep.Payments
                when PaymentsVm is { IsBusy: true }:
                StatusMessage = "Please wait for the payment entry to finish saving.";
                return;
            case FuelShiftWizardStep.Expenses
                when ExpensesVm is { IsBusy: true }:
                StatusMessage = "Please wait for the expense entry to finish saving.";
                return;
        }

        // Cashiers type a reading and forget it isn't saved yet: confirm
        // before walking out with unsaved rows.
        if (CurrentStep == FuelShiftWizardStep.NozzleReadings
            && NozzleReadingsVm?.UnsavedReadings is { Count: > 0 } unsaved)
        {
            // No is the default button, so pressing Enter keeps the cashier on the step. Only an
            // explicit Yes leaves with the readings unsaved.
            if (AppDialog.Show(
                    string.Format(_loc["FuelShift.UnsavedReadings"], string.Join("\n", unsaved)),
                    _loc["FuelShift.UnsavedReadingsTitle"],
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                != MessageBoxResult.Yes)
                return;
        }

        // Typed tank dips: offer to save them, and stay if any fail to save.
        if (CurrentStep == FuelShiftWizardStep.TankDip
            && TankShiftDipVm is { } tanks
            && tanks.Rows.Any(r => r.HasAnyInput))
        {
            // Here Yes is the default and means save everything; No stays on the step without
            // saving.
            if (AppDialog.Show(
                    _loc["FuelShift.UnsavedDips"],
                    _loc["FuelShift.UnsavedDipsTitle"],
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes)
                != MessageBoxResult.Yes)
                return;
            // Rows that still hold input after the save are the ones that failed, so the wizard
            // stays on the step.
            await tanks.SaveAllCommand.ExecuteAsync(null);
            if (tanks.Rows.Any(r => r.HasAnyInput))
                return; // something failed to save - stay, the status line says why
        }
        // Any entry still in Entries counts as unsaved. After saving, a list that is not empty
        // keeps the cashier on this step.
        if (CurrentStep == FuelShiftWizardStep.CreditSlips
            && CreditSlipsVm is { } slips
            && slips.Entries is { Count: > 0 })
        {
            // Unsaved credit slips: prompt to save, then stay until they
            // have actually been saved.
            if (AppDialog.Show(
                    string.Format(_loc["FuelShift.UnsavedSlips"], slips.Entries.Count),
                    _loc["FuelShift.UnsavedSlipsTitle"],
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes)
                != MessageBoxResult.Yes)
                return;
            await slips.SaveAllCommand.ExecuteAsync(null);
            if (slips.Entries.Count > 0)
                return;
        }

        // The next step is looked up in the current walk after normalizing, so a step from the
        // other mode advances from its counterpart. CloseShift, the last step, has no next step
        // and nothing happens.
        var flow = Flow;
        var index = Array.IndexOf(flow, Normalize(CurrentStep));
        if (index < 0 || index >= flow.Length - 1)
            return;
        await JumpToStepAsync(flow[index + 1]);
    }

    [RelayCommand]
    private async Task SettleShiftAsync()
    {
        // Either add right, on sales or on fuel shifts, is enough to settle. Invalid takings,
        // checked first, or an end time that does not parse for an old shift stop the settle
        // before any call is made.
        if (ShiftSessionId is null)
            return;
        if (!_permissions.CanAdd(PermissionModule.Sales)
            && !_permissions.CanAdd(PermissionModule.FuelShift))
        {
            StatusMessage = "You don't have permission to settle fuel sales.";
            return;
        }
        var takingsParts = ReadNonCashTakings();
        if (takingsParts is null)
            return;
        if (!TryReadShiftEnd(out var endedAt))
            return;
        IsBusy = true;
        try
        {
            var result = await _fuelApi.SettleFuelShiftAsync(
                ShiftSessionId.Value, _session.UserId ?? 1, SelectedCashPaymentMode, nonCashParts: takingsParts);
            SettleResult = result;
            // Takings inputs and extra card rows are cleared only after a successful settle, so a
            // failed call leaves them in place for a retry.
            CardTakingsText = BankTakingsText = WalletTakingsText = string.Empty;
            ExtraCardRows.Clear();
            // Example status: "Settled 2 invoice(s): 1,250.00 L, <symbol> 345,000.00 total.", with
            // any low-stock warnings appended after a warning sign.
            StatusMessage = $"Settled {SettleResult.Groups.Count} invoice(s): {SettleResult.TotalLitersSold:N2} L, {CurrencyDisplay.Symbol} {SettleResult.TotalSaleAmount:N2} total.";
            if (SettleResult.LowStockWarnings.Count > 0)
                StatusMessage += " ⚠ " + string.Join(" ", SettleResult.LowStockWarnings);
            await BuildReportAsync();
            // Set directly rather than through JumpToStepAsync, so the report just built is not
            // built a second time.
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

    public ObservableCollection<TankDipReadingDto> OpeningDipReport { get; } = new();
    public ObservableCollection<TankDipReadingDto> ClosingDipReport { get; } = new();
    public ObservableCollection<NozzleShiftReadingDto> NozzleReadingsReport { get; } = new();
    public ObservableCollection<ExpenseListItemDto> ShiftExpensesReport { get; } = new();

    /// <summary>
    /// Gathers the report data for the shift: summary, nozzle readings,
    /// credit slips, the shift's tagged opening/closing dips and its expenses.
    /// </summary>
    private async Task BuildReportAsync()
    {
        // Makes one dip history call per tank. From each history it takes the first entry whose
        // notes contain the shift's tag, so when several dips carry the same tag, only the first
        // in history order appears.
        if (ShiftSessionId is null)
            return;
        var id = ShiftSessionId.Value;
        var summary = await _shiftApi.GetShiftSummaryAsync(id);
        ShiftSummary = summary;
        NozzleReadingsReport.Clear();
        foreach (var r in await _fuelApi.GetFuelShiftReadingsAsync(id))
            NozzleReadingsReport.Add(r);

        CreditSlipSummary = await _fuelApi.GetNozzleCreditSalesForShiftAsync(id);

        OpeningDipReport.Clear();
        ClosingDipReport.Clear();
        var openingTag = $"[Shift #{id} - Opening]";
        var closingTag = $"[Shift #{id} - Closing]";
        foreach (var tank in await _fuelApi.GetTanksAsync())
        {
            var history = await _fuelApi.GetTankDipHistoryAsync(tank.Id);
            var opening = history.FirstOrDefault(h => h.Notes?.Contains(openingTag) == true);
            var closing = history.FirstOrDefault(h => h.Notes?.Contains(closingTag) == true);
            if (opening is not null) OpeningDipReport.Add(opening);
            if (closing is not null) ClosingDipReport.Add(closing);
        }

        ShiftExpensesReport.Clear();
        if (ShiftOpenedAt is not null)
        {
            // Expenses come from a single GetRecentAsync(500) call and are filtered here by date.
            // For example, a past record closing at 22:00 limits the window to expenses between
            // the shift's opening time and 22:00, while a live shift has no upper bound.
            var all = await _expenseApi.GetRecentAsync(500);
            // Bounded by the operational closing time when the shift belongs
            // to a past date; open-ended otherwise.
            var op = Operational;
            var windowEnd = op is { IsLive: false } ? op.ClosingAt : DateTime.MaxValue;
            foreach (var e in all.Where(e => e.ExpenseDate >= ShiftOpenedAt.Value && e.ExpenseDate <= windowEnd))
                ShiftExpensesReport.Add(e);
        }
    }

    /// <summary>
    /// Moves the wizard to a step, creating or refreshing that step's screen
    /// first.
    /// </summary>
    public async Task JumpToStepAsync(FuelShiftWizardStep step)
    {
        // Wait for the constructor's shift load before deciding that no
        // shift is open.
        await _initialLoadTask;
        // The step is normalized first, so a caller may ask for a step from either walk. Without a
        // shift, every step except StartShift redirects there.
        step = Normalize(step);
        if (ShiftSessionId is null && step != FuelShiftWizardStep.StartShift)
        {
            StatusMessage = "Open a shift first.";
            CurrentStep = FuelShiftWizardStep.StartShift;
            return;
        }
        // Each case prepares its screen before CurrentStep changes, so the view is not switched to
        // a step before its screen is ready.
        switch (step)
        {
            case FuelShiftWizardStep.OpeningDip:
                EnsureOpeningDipVmReady();
                break;
            case FuelShiftWizardStep.TankDip:
                TankShiftDipVm ??= _serviceProvider.GetRequiredService<TankShiftDipViewModel>();
                // Reloaded on every visit for the shift and its opening time, falling back to now.
                // For an old shift, an empty closing time is filled from the typed shift end.
                await TankShiftDipVm.LoadAsync(ShiftSessionId!.Value, ShiftOpenedAt ?? DateTime.Now);
                if (IsOldShift && string.IsNullOrWhiteSpace(TankShiftDipVm.ClosingDipTimeText))
                    TankShiftDipVm.ClosingDipTimeText = ShiftEndedAtText;
                break;
            case FuelShiftWizardStep.NozzleReadings:
                NozzleReadingsVm ??= _serviceProvider.GetRequiredService<FuelShiftReadingViewModel>();
                break;
            case FuelShiftWizardStep.CreditSlips:
                // The first visit only creates the credit slip screen; later visits refresh its
                // saved entries.
                if (CreditSlipsVm is null)
                    CreditSlipsVm = _serviceProvider.GetRequiredService<CreditSlipEntryViewModel>();
                else
                    await CreditSlipsVm.RefreshSavedAsync();
                break;
            case FuelShiftWizardStep.ClosingDip:
                EnsureClosingDipVmReady();
                break;
            case FuelShiftWizardStep.Receipts:
                // Receipts and payments await the new screen's own initial load only when it is
                // first created; later visits reuse it as it is.
                if (ReceiptsVm is null)
                {
                    var r = _serviceProvider.GetRequiredService<ReceiptEntryViewModel>();
                    ReceiptsVm = r;
                    await r.InitialLoadTask;
                }
                break;
            case FuelShiftWizardStep.Payments:
                if (PaymentsVm is null)
                {
                    var p = _serviceProvider.GetRequiredService<PaymentEntryViewModel>();
                    PaymentsVm = p;
                    await p.InitialLoadTask;
                }
                break;
            case FuelShiftWizardStep.Expenses:
                ExpensesVm ??= _serviceProvider.GetRequiredService<ExpenseListViewModel>();
                break;
            case FuelShiftWizardStep.Settle:
                await LoadSettleStepAsync();
                break;
            case FuelShiftWizardStep.Report:
                await BuildReportAsync();
                break;
            // An end time that fails to parse keeps the wizard on its current step with the status
            // set. Otherwise the close screen is created or reloaded and given the end time, which
            // is null for a live shift or a blank field.
            case FuelShiftWizardStep.CloseShift:
                if (!TryReadShiftEnd(out var closeAt))
                    return;
                if (CloseShiftVm is null)
                    CloseShiftVm = _serviceProvider.GetRequiredService<CloseShiftViewModel>();
                else
                    await CloseShiftVm.LoadCommand.ExecuteAsync(null);
                CloseShiftVm.ClosedAtOverride = closeAt;
                break;
        }
        // Defaults are applied after the step's screen exists, so a screen created on this jump
        // receives the operational dates straight away.
        ApplyOperationalDefaults();
        CurrentStep = step;
    }

    [RelayCommand]
    private void GoBack()
    {
        // Going back follows the current walk from the normalized step, so after a mode switch it
        // moves to the previous step of the new walk.
        var flow = Flow;
        var index = Array.IndexOf(flow, Normalize(CurrentStep));
        // Going back runs no busy or unsaved checks. The earlier step's screen is made ready as on
        // any jump, so a step never visited is not shown empty. Step 0 stays where it is.
        if (index > 0)
            _ = JumpToStepAsync(flow[index - 1]);
    }

    private static string DescribeException(Exception ex) => UserMessage.From(ex);

    /// <summary>
    /// Shift numbers offered for the operational record, one to six.
    /// </summary>
    public int[] ShiftNoOptions { get; } = { 1, 2, 3, 4, 5, 6 };

    /// <summary>
    /// Editable operational inputs. They are filled from the shift's record or the next suggested
    /// slot, and SaveOperationalAsync sends them.
    /// </summary>
    [ObservableProperty] private DateTime? operationalDate = DateTime.Today;
    [ObservableProperty] private int operationalShiftNo = 1;
    [ObservableProperty] private int shiftsPerDay = 1;

    public bool HasOperational => Operational is not null;

    /// <summary>
    /// Live and past records use different localized formats, each given the shift number, shifts
    /// per day, operational date and entry time in that order.
    /// </summary>
    public string OperationalText => Operational is { } op
        ? string.Format(_loc[op.IsLive ? "FuelShift.OperationalLive" : "FuelShift.OperationalPast"],
            op.ShiftNo, op.ShiftsPerDay, op.OperationalDate, op.EntryAt)
        : _loc["FuelShift.NoOperationalDate"];

    // Suggests the next operational date and shift number for a new shift;
    // falls back to today.
    private async Task LoadNextOperationalSlotAsync()
    {
        // A failed suggestion only resets the date to today and leaves the shift number and shifts
        // per day as they were.
        try
        {
            var next = await _fuelApi.GetNextOperationalSlotAsync();
            OperationalDate = next.OperationalDate;
            OperationalShiftNo = next.ShiftNo;
            ShiftsPerDay = next.ShiftsPerDay;
        }
        catch { OperationalDate = DateTime.Today; }
    }

    /// <summary>
    /// With no shift, Operational is cleared and the next slot is suggested. With a shift, a
    /// missing or failing record falls back to the same suggestion, while a found record is copied
    /// into the inputs and pushed to the step screens.
    /// </summary>
    private async Task LoadOperationalAsync()
    {
        int shiftId;
        if (ShiftSessionId is int id) shiftId = id;
        else { Operational = null; await LoadNextOperationalSlotAsync(); return; }
        try { Operational = await _fuelApi.GetShiftOperationalAsync(shiftId); }
        catch { Operational = null; }
        if (Operational is { } op)
        {
            OperationalDate = op.OperationalDate;
            OperationalShiftNo = op.ShiftNo;
            ShiftsPerDay = op.ShiftsPerDay;
            ApplyOperationalDefaults();
        }
        else
        {
            await LoadNextOperationalSlotAsync();
        }
    }

    private async Task<bool> SaveOperationalAsync(int shiftId)
    {
        // Requires a date. On success, the shift's opening time is re-read from the summary so the
        // old-shift checks use the server's value, and defaults are forced over fields the cashier
        // already filled.
        if (OperationalDate is not DateTime date)
        {
            StatusMessage = _loc["FuelShift.PickOperationalDate"];
            return false;
        }
        try
        {
            Operational = await _fuelApi.SetShiftOperationalDateAsync(shiftId, date, OperationalShiftNo, ShiftsPerDay);
            // The opening date is now settled - the other steps take their
            // defaults from it. Closing/settle times stay independent so the
            // shift can be closed and settled later than the day it belongs to.
            var summary = await _shiftApi.GetShiftSummaryAsync(shiftId);
            ShiftOpenedAt = summary.OpenedAt;
            ApplyOperationalDefaults(force: true);
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = DescribeException(ex);
            return false;
        }
    }

    [RelayCommand]
    private async Task ApplyOperationalDateAsync()
    {
        // Requires edit rights on fuel shifts. SaveOperationalAsync reports its own failures, so
        // only a success sets the confirmation here.
        if (ShiftSessionId is not int shiftId)
            return;
        if (!_permissions.CanEdit(PermissionModule.FuelShift))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        IsBusy = true;
        try
        {
            if (await SaveOperationalAsync(shiftId))
                StatusMessage = string.Format(_loc["FuelShift.OperationalSaved"],
                    Operational!.OperationalDate, Operational.ShiftNo);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Defaults the dates the cashier would otherwise retype once an
    /// operational date is set. For a past date, the shift end and the tank
    /// closing time take the operational closing time, the dip screens its
    /// opening/closing times, and receipts, payments and expenses its entry
    /// time; a live shift keeps the current time. Fields already filled in
    /// are kept unless forced.
    /// </summary>
    private void ApplyOperationalDefaults(bool force = false)
    {
        // Does nothing without an operational record. Each child screen is updated only if it
        // already exists, which is why JumpToStepAsync calls this again after building a screen.
        if (Operational is not { } o) return;

        if (!o.IsLive)
        {
            // For a past record, the end text takes the closing time in invariant yyyy-MM-dd HH:mm
            // form when blank or forced. A live record only clears the field when forced.
            if (force || string.IsNullOrWhiteSpace(ShiftEndedAtText))
                ShiftEndedAtText = o.ClosingAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }
        if (o.IsLive && force)
            ShiftEndedAtText = string.Empty; // variable until the cashier closes and enters when

        if (OpeningDipVm is { } opening)
        {
            // DefaultDipDate is a function, so for a live shift it returns the time when it is
            // called, not the time these defaults were applied. DipDate itself is overwritten only
            // when no existing dip is being edited.
            opening.DefaultDipDate = () => o.IsLive ? DateTime.Now : o.OpeningAt;
            if (opening.EditingDipId is null)
                opening.DipDate = o.IsLive ? DateTime.Now : o.OpeningAt;
        }
        if (ClosingDipVm is { } closing)
        {
            closing.DefaultDipDate = () => o.IsLive ? DateTime.Now : o.ClosingAt;
            if (closing.EditingDipId is null)
                closing.DipDate = o.IsLive ? DateTime.Now : o.ClosingAt;
        }
        // The tank closing time follows the shift end text only for a past record, and only when
        // it is blank or forced.
        if (TankShiftDipVm is { } tanks && !o.IsLive)
            if (force || string.IsNullOrWhiteSpace(tanks.ClosingDipTimeText))
                tanks.ClosingDipTimeText = ShiftEndedAtText;
        CreditSlipsVm?.UseOperationalDate(o.OperationalDate);
        // Receipts and payments get the record's entry time for a past date, and a null override
        // for a live one.
        if (ReceiptsVm is { } receipts)
            receipts.EntryDateOverride = o.IsLive ? null : o.EntryAt;
        if (PaymentsVm is { } payments)
            payments.EntryDateOverride = o.IsLive ? null : o.EntryAt;
        if (ExpensesVm is { } expenses)
        {
            // The entered date is overwritten only when the shift's default date changes or on
            // force. For example, a cashier's edit to ExpenseDate survives a later call that
            // brings the same default date.
            var when = o.IsLive ? DateTime.Today : o.EntryAt;
            // Track the shift's own default and only override the entered
            // date when that default itself changed.
            var changed = expenses.DefaultExpenseDate?.Date != when.Date;
            expenses.DefaultExpenseDate = when;
            if (changed || force)
                expenses.ExpenseDate = when;
        }
    }

    // --- Attendant and opening checklist ----------------------------------

    public ObservableCollection<UserListItemDto> Attendants { get; } = new();
    [ObservableProperty] private string attendantPin = string.Empty;
    public ObservableCollection<ChecklistItem> ChecklistItems { get; } = new();

    /// <summary>
    /// Resolved on each access. Without this optional client, the attendant list, checklist, cash
    /// prefill and PIN check are all skipped.
    /// </summary>
    private IPumpRoutineApiClient? Routine => _serviceProvider.GetService<IPumpRoutineApiClient>();

    /// <summary>
    /// A session without a user id compares as 0.
    /// </summary>
    public bool NeedsAttendantPin =>
        SelectedAttendant is not null && SelectedAttendant.Id != (_session.UserId ?? 0);

    /// <summary>
    /// Loads the attendant list, prefills the opening cash with what was left
    /// in the drawer when no shift is open, and otherwise loads the open
    /// shift's checklist with its saved ticks.
    /// </summary>
    private async Task LoadRoutineAsync()
    {
        // Any failure inside is swallowed, leaving whatever had already been loaded.
        if (Routine is not { } routine)
            return;
        try
        {
            // Attendants are loaded once per view model: active users only, sorted by full name.
            // The signed-in user is preselected, otherwise the first in the list.
            if (Attendants.Count == 0
                && _serviceProvider.GetService<IUserManagementApiClient>() is { } users)
            {
                foreach (var user in (await users.GetUsersAsync()).Where(u => u.IsActive).OrderBy(u => u.FullName))
                    Attendants.Add(user);
                SelectedAttendant = Attendants.FirstOrDefault(u => u.Id == _session.UserId)
                    ?? Attendants.FirstOrDefault();
            }
            if (NoShiftOpen)
            {
                // The drawer's leftover cash is prefilled only into a blank field, and only when
                // positive. The "0.##" format drops trailing zeros, so 1500.50 becomes 1500.5.
                if (string.IsNullOrWhiteSpace(OpeningCashText)
                    && await routine.GetLastCashLeftInDrawerAsync(_session.TerminalId) is { } left
                    && left > 0m)
                    OpeningCashText = left.ToString("0.##");
                ShowChecklist = false;
                return;
            }
            if (ShiftSessionId is int shiftId)
            {
                var saved = await routine.GetOpenChecklistAsync(shiftId);
                ChecklistItems.Clear();
                var settings = _serviceProvider.GetService<ISystemSettingsApiClient>();
                var configured = settings is null ? null : await settings.GetValueAsync(ChecklistSetting);
                // Configured items are one per line, trimmed, with blank lines removed.
                var items = string.IsNullOrWhiteSpace(configured)
                    ? new[]
                    {
                        _loc["Checklist.Dips"], _loc["Checklist.Pumps"], _loc["Checklist.Float"],
                        _loc["Checklist.Fire"], _loc["Checklist.Prices"],
                    }
                    : configured.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // The saved text is read back in the format SaveChecklistAsync writes. Lines
                // starting with [x] are ticked and matched to items by exact text after the
                // marker, so a renamed item loses its tick.
                var ticked = (saved ?? string.Empty)
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(l => l.StartsWith("[x]"))
                    .Select(l => l.Substring(3).Trim())
                    .ToHashSet();
                foreach (var text in items)
                    ChecklistItems.Add(new ChecklistItem(text) { IsChecked = ticked.Contains(text) });
                ShowChecklist = ChecklistItems.Count > 0;
                // A null saved checklist means nothing has been saved for this shift yet.
                ChecklistSavedText = saved is null ? null : _loc["Checklist.Saved"];
            }
        }
        catch { }
    }

    /// <summary>
    /// The user the shift is opened for: the signed-in user, or the selected
    /// attendant once their PIN checks out.
    /// </summary>
    private async Task<(bool Ok, int UserId)> ResolveShiftUserAsync()
    {
        // Falls back to user id 1 when the session has none. No PIN is needed for the signed-in
        // user, and without the routine client the signed-in user is used even when another
        // attendant is selected.
        var me = _session.UserId ?? 1;
        if (!NeedsAttendantPin || SelectedAttendant is null)
            return (true, me);
        if (Routine is not { } routine)
            return (true, me);
        // A correct PIN is cleared from the field and the attendant's id is returned. A wrong one
        // keeps the PIN and returns false, so the open is abandoned.
        if (!await routine.VerifyUserPinAsync(SelectedAttendant.Id, AttendantPin))
        {
            StatusMessage = "That PIN is not right for this attendant (PINs are set on Fuel & Forecourt > Day Sign-off).";
            return (false, me);
        }
        AttendantPin = string.Empty;
        return (true, SelectedAttendant.Id);
    }

    [RelayCommand]
    private async Task SaveChecklistAsync()
    {
        if (ShiftSessionId is not int shiftId || Routine is not { } routine)
            return;
        // Each item is written as "[x] " or "[ ] " plus its text, one per line, which
        // LoadRoutineAsync parses back.
        var text = string.Join("\n", ChecklistItems.Select(i => (i.IsChecked ? "[x] " : "[ ] ") + i.Text));
        try
        {
            await routine.SaveOpenChecklistAsync(shiftId, text);
            ChecklistSavedText = _loc["Checklist.Saved"];
            // The status counts items left unticked, so an incomplete checklist is still saved
            // with a note of how many remain.
            var notTicked = ChecklistItems.Count(i => !i.IsChecked);
            StatusMessage = notTicked == 0
                ? "Checklist saved - all done."
                : $"Checklist saved - {notTicked} item(s) not ticked.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}
