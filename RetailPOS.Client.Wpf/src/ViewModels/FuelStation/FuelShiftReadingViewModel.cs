/*
 * Runs the nozzle-reading step of a fuel shift. It finds the terminal's open shift, makes sure a
 * reading row exists for each nozzle, and shows the rows in a filtered grid. From there the
 * cashier can save closing readings, correct openings, split a reading for a price change, attach
 * meter photos, print slips and settle the shift into sales. Nearly every command calls the fuel
 * API and then reloads through LoadAsync, which rebuilds Readings but keeps unsaved typing on
 * unsettled rows. Each row's PropertyChanged recomputes the totals. BuildNozzleSheetDesign builds
 * one layout that is used both to print the bubble sheet and to scan it back, so a scan only lines
 * up with a sheet printed from the same rows in the same order.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Domain.Enums;
using RetailPOS.Client.Wpf.Services;
using System.Windows.Data;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.Services;
using BubbleSheetStudio.Models;
using BubbleSheetStudio.Rendering;
using BubbleSheetStudio.Scanning;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class FuelShiftReadingViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly IShiftApiClient _shiftApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly IReceiptPrinter _receiptPrinter;
    private readonly IAutomationApiClient _automationApi;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Optional manager-approval prompt. When it is null, a user without the approve permission is
    /// refused outright in FixOpeningAsync and OpeningsFromSheetAsync.
    /// </summary>
    private readonly IManagerApprovalPrompt? _approval;
    /// <summary>
    /// Returns the corrected opening value and a reason for one row, or null when the dialog is
    /// cancelled. When none is passed in, the constructor supplies a ValuePrompt dialog.
    /// </summary>
    private readonly Func<NozzleReadingRowViewModel, (decimal Value, string Reason)?> _askOpening;
    /// <summary>
    /// Batch version of _askOpening: returns new openings keyed by reading id, plus one reason
    /// shared by all of them, or null on cancel.
    /// </summary>
    private readonly Func<IReadOnlyList<NozzleReadingRowViewModel>,
        (IReadOnlyDictionary<int, decimal> Openings, string Reason)?> _askOpenings;
    /// <summary>
    /// Refreshed from the automation settings on every LoadAsync. When true, SaveReadingAsync skips
    /// both high-liters confirmations.
    /// </summary>
    private bool _skipReadingSanityChecks;
    /// <summary>
    /// Optional. When it is null, the meter-rollover prompt, the per-nozzle usual-liters check and
    /// photo attachment are all skipped.
    /// </summary>
    private readonly IPumpRoutineApiClient? _routine;
    private readonly FuelWorkflowModeContext _mode;

    /// <summary>False in the one-tab workflow mode - the readings grid then hides its bubble-sheet layout controls.</summary>
    public bool BubbleSheetsEnabled => _mode.BubbleSheetsEnabled;

    /// <summary>
    /// Filled by LoadCreditVehiclesAsync before the reading rows are built, so each row's saved
    /// CreditVehicleId can be resolved to an entry in this list.
    /// </summary>
    public ObservableCollection<CreditVehicleDto> CreditVehicleOptions { get; } = [];

    public FuelShiftReadingViewModel(
        IFuelStationApiClient fuelApi, IShiftApiClient shiftApi, UserSessionService session,
        PermissionContext permissions, IReceiptPrinter receiptPrinter, IAutomationApiClient automationApi,
        LocalizationService loc, FuelWorkflowModeContext mode,
        IManagerApprovalPrompt? approval = null,
        Func<NozzleReadingRowViewModel, (decimal Value, string Reason)?>? askOpening = null,
        IPumpRoutineApiClient? routine = null,
        Func<IReadOnlyList<NozzleReadingRowViewModel>,
            (IReadOnlyDictionary<int, decimal> Openings, string Reason)?>? askOpenings = null)
    {
        _fuelApi = fuelApi;
        _shiftApi = shiftApi;
        _session = session;
        _permissions = permissions;
        _receiptPrinter = receiptPrinter;
        _automationApi = automationApi;
        _loc = loc;
        _routine = routine;
        _approval = approval;
        // Default batch prompt: one line per row labelled "pump / nozzle (product)" with its
        // current opening, plus localized texts and the right-to-left flag.
        _askOpenings = askOpenings ?? (rows => RetailPOS.Client.Wpf.Services.OpeningsPrompt.Ask(
            rows.Select(r => new RetailPOS.Client.Wpf.Services.OpeningsPromptRow(r.Id, $"{r.PumpName} / {r.NozzleNumber} ({r.ProductName})", r.OpeningReading)).ToList(),
            new RetailPOS.Client.Wpf.Services.OpeningsPrompt.Texts(
            _loc["NozzleStep.OpeningsTitle"], _loc["NozzleStep.OpeningsIntro"], _loc["NozzleStep.OpeningsColNozzle"], _loc["NozzleStep.OpeningsColCurrent"], _loc["NozzleStep.OpeningsColSheet"], _loc["NozzleStep.FixOpeningReason"], _loc["Common.Save"], _loc["Common.Cancel"], _loc["NozzleStep.OpeningsNotANumber"]), _loc.IsRightToLeft));
        // Default single prompt: the question shows the current opening formatted to two decimals
        // and pre-fills it as the starting value.
        _askOpening = askOpening ?? (row => RetailPOS.Client.Wpf.Services.ValuePrompt.Ask(_loc["NozzleStep.FixOpeningTitle"],
            string.Format(_loc["NozzleStep.FixOpeningQuestion"], row.PumpName, row.NozzleNumber, row.OpeningReading.ToString("N2")),
            row.OpeningReading, _loc["NozzleStep.FixOpeningReason"], _loc["Common.Save"], _loc["Common.Cancel"], _loc.IsRightToLeft));
        _mode = mode;
        // BubbleSheetsEnabled and TotalLitersSoldText are computed properties, so they are
        // re-raised when the workflow mode or the language changes.
        WeakEvents.FuelMode(mode, this, vm => vm.OnPropertyChanged(nameof(BubbleSheetsEnabled)));
        WeakEvents.Language(loc, this, vm => vm.OnPropertyChanged(nameof(TotalLitersSoldText)));

        // The fixed payment modes the cashier picks from. The selected one is passed to
        // SettleFuelShiftAsync.
        CashPaymentModeOptions = new ObservableCollection<string> { "Cash", "Card", "Bank", "Wallet" };
        SelectedCashPaymentMode = "Cash";

        // The load is started without being awaited. LoadAsync catches its own errors into
        // StatusMessage.
        _ = InitializeAsync();
    }

    private Task InitializeAsync() => LoadAsync();

    public ObservableCollection<NozzleReadingRowViewModel> Readings { get; } = new();

    // The grid shows this view, NOT Readings directly: unless ShowSettled is on, rows already
    // settled into a sale are filtered out (all rows show again once every row is settled).
    private ICollectionView? _readingsView;
    /// <summary>
    /// Created lazily on first access. GetDefaultView returns the shared default view of Readings,
    /// so the filter applies wherever that default view is bound.
    /// </summary>
    public ICollectionView ReadingsView => _readingsView ??= CreateReadingsView();

    private ICollectionView CreateReadingsView()
    {
        var view = CollectionViewSource.GetDefaultView(Readings);
        // Example: 5 rows with 2 settled and ShowSettled off shows 3 rows; once all 5 are settled,
        // all 5 show again. Items that are not reading rows always pass the filter.
        view.Filter = o =>
        {
            if (ShowSettled) return true;
            return o is not NozzleReadingRowViewModel row || !row.IsSettled
                || Readings.All(r => r.IsSettled);
        };
        return view;
    }

    [ObservableProperty]
    private bool showSettled;

    /// <summary>
    /// The filter and the hidden count both depend on ShowSettled, so both are refreshed when it
    /// changes.
    /// </summary>
    partial void OnShowSettledChanged(bool value)
    {
        ReadingsView.Refresh();
        OnPropertyChanged(nameof(HiddenSettledText));
    }

    /// <summary>
    /// Example: 2 of 5 rows settled with ShowSettled off gives a count of 2 in the localized text.
    /// When ShowSettled is on, or every row is settled, nothing is hidden and the text is empty.
    /// </summary>
    public string HiddenSettledText
    {
        get
        {
            var count = ShowSettled || Readings.All(r => r.IsSettled)
                ? 0
                : Readings.Count(r => r.IsSettled);
            return count == 0 ? string.Empty : string.Format(_loc["NozzleStep.SettledHidden"], count);
        }
    }

    /// <summary>One nozzle's reading for this shift will never happen - marks it not used
    /// so the shift can settle without it.</summary>
    [RelayCommand]
    private async Task MarkNotUsedAsync(NozzleReadingRowViewModel? row)
    {
        // Null or already-settled rows are ignored without a message. Recording this needs the
        // same add permission as saving a reading.
        if (row is null || row.IsSettled) return;
        if (!_permissions.CanAdd(PermissionModule.FuelStation))
        {
            StatusMessage = "You don't have permission to record nozzle readings.";
            return;
        }
        try
        {
            // The server records the change, then the grid reloads so the row's state comes from
            // the server. The status message uses the names from the row object captured before
            // the reload.
            await _fuelApi.MarkReadingNotUsedAsync(row.Id);
            await LoadAsync();
            StatusMessage = string.Format(_loc["NozzleStep.MarkedNotUsed"],
                row.PumpName, row.NozzleNumber);
        }
        catch (Exception ex) { StatusMessage = UserMessage.From(ex); }
    }

    [ObservableProperty]
    private string selectedCashPaymentMode = "Cash";

    public ObservableCollection<string> CashPaymentModeOptions { get; }

    /// <summary>
    /// Set by LoadAsync. When true, LoadAsync returns early without touching Readings.
    /// </summary>
    [ObservableProperty]
    private bool noOpenShift;

    /// <summary>
    /// Null when the terminal has no open shift. SettleShiftAsync does nothing while it is null.
    /// </summary>
    [ObservableProperty]
    private int? shiftSessionId;

    /// <summary>
    /// Replaced on each settle. HasSettleResults depends on its count, so it is raised by hand
    /// after the refill.
    /// </summary>
    public ObservableCollection<FuelShiftSettleGroupResultDto> LastSettleGroups { get; } = new();

    public bool HasSettleResults => LastSettleGroups.Count > 0;

    /// <summary>Rows the cashier has typed values into since the last save, so an unfinished
    /// row can be spotted before the shift is settled.</summary>
    public IReadOnlyList<string> UnsavedReadings
        => Readings.Where(r => r.HasUnsavedChange)
            .Select(r => $"{r.PumpName} / {r.NozzleNumber}").ToList();

    /// <summary>
    /// Attached to every row LoadAsync builds. Any change on a row re-raises the three totals,
    /// whichever property changed.
    /// </summary>
    private void ReadingRowChanged(object? rowObject, PropertyChangedEventArgs args)
    {
        OnPropertyChanged(nameof(TotalLitersSold));
        OnPropertyChanged(nameof(TotalSaleAmount));
        OnPropertyChanged(nameof(TotalLitersSoldText));
    }

    /// <summary>
    /// Both sums include settled rows as well as open ones.
    /// </summary>
    public decimal TotalLitersSold => Readings.Sum(r => r.LitersSold);
    public decimal TotalSaleAmount => Readings.Sum(r => r.SaleAmount);

    public string TotalLitersSoldText => string.Format(_loc["FuelShiftReading.TotalLitersText"], TotalLitersSold);

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Replaces the option list in place, so bindings to CreditVehicleOptions keep working.
    /// </summary>
    private async Task LoadCreditVehiclesAsync()
    {
        var list = await _fuelApi.GetCreditVehiclesAsync();
        CreditVehicleOptions.Clear();
        foreach (var v in list)
            CreditVehicleOptions.Add(v);
    }

    /// <summary>
    /// The order of steps matters: settings, then credit vehicles (the row build looks them up),
    /// then the open shift, then StartFuelShiftAsync, then the readings themselves.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var settings = await _automationApi.GetSettingsAsync();
            _skipReadingSanityChecks = settings.SkipNozzleReadingSanityChecks;

            await LoadCreditVehiclesAsync();

            // The open shift is looked up per terminal, so two terminals each see their own shift.
            var shiftId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            ShiftSessionId = shiftId;

            if (shiftId is null)
            {
                NoOpenShift = true;
                return;
            }
            NoOpenShift = false;

            // Auto-create readings rows for this shift from the nozzle master
            // table if they don't exist yet (no-op if they do).
            var openWarnings = await _fuelApi.StartFuelShiftAsync(shiftId.Value);
            // Warnings returned when the shift is opened are shown joined with spaces. They are
            // not treated as errors.
            if (openWarnings.Count > 0)
                StatusMessage = string.Join(" ", openWarnings);

            var list = await _fuelApi.GetFuelShiftReadingsAsync(shiftId.Value);

            // Takes a snapshot of unsaved typing (closing reading, test liters and credit vehicle
            // id), keyed by reading id, before Readings is cleared.
            var existingTyped = Readings
                .Where(r => r.HasUnsavedChange)
                .ToDictionary(r => r.Id, r => (r.ClosingReading, r.TestLiters, (int?)r.SelectedCreditVehicle?.Id));

            Readings.Clear();
            foreach (var r in list)
            {
                // The state text comes from the server fields: an invoice id means settled,
                // otherwise a closing reading means saved, otherwise the row is open.
                var row = new NozzleReadingRowViewModel
                {
                    Id = r.Id,
                    NozzleNumber = r.NozzleNumber,
                    PumpName = r.PumpName,
                    ProductName = r.ProductName,
                    OpeningReading = r.OpeningReading,
                    UnitPriceAtReading = r.UnitPriceAtReading,
                    IsSettled = r.SalesInvoiceId is not null,
                    ClosingReading = r.ClosingReading,
                    MeterRolloverAt = r.MeterRolloverAt,
                    NozzleId = r.NozzleId,
                    TestLiters = r.TestLiters,
                    StateText = r.SalesInvoiceId is not null ? _loc["NozzleStep.StateSettled"]
                        : r.ClosingReading is not null ? _loc["NozzleStep.StateSaved"]
                        : _loc["NozzleStep.StateOpen"],
                    SelectedCreditVehicle = r.CreditVehicleId is not null
                        ? CreditVehicleOptions.FirstOrDefault(v => v.Id == r.CreditVehicleId.Value)
                        : null,
                };
                // MarkSaved is applied to the server values first, so any typing restored below
                // sits on top of the saved baseline rather than replacing it.
                row.MarkSaved();
                // A row's unsaved edits survive a reload only if it isn't already settled into a sale -
                // otherwise the reading page would clobber what was just recorded with stale typing.
                if (!row.IsSettled && existingTyped.TryGetValue(row.Id, out var typed))
                {
                    row.ClosingReading = typed.ClosingReading;
                    row.TestLiters = typed.TestLiters;
                    // The vehicle is resolved against the freshly loaded options. A vehicle id no
                    // longer in the list becomes null (cash).
                    row.SelectedCreditVehicle = typed.Item3 is int vid
                        ? CreditVehicleOptions.FirstOrDefault(v => v.Id == vid)
                        : null;
                }
                row.PropertyChanged += ReadingRowChanged;
                Readings.Add(row);
            }

            // The filter depends on each row's IsSettled and on whether all rows are settled, so
            // the view is refreshed and the computed texts are re-raised after the rebuild.
            ReadingsView.Refresh();
            OnPropertyChanged(nameof(HiddenSettledText));
            OnPropertyChanged(nameof(TotalLitersSold));
            OnPropertyChanged(nameof(TotalSaleAmount));
            OnPropertyChanged(nameof(TotalLitersSoldText));
        }
        catch (Exception ex) { StatusMessage = $"Could not load this screen: {ex.Message} - press Load to try again."; }
        finally { IsBusy = false; }
    }

    /// <summary>Corrects a wrong opening reading on a row that isn't settled yet, with a
    /// reason, behind the manager-approval gate.</summary>
    [RelayCommand]
    private async Task FixOpeningAsync(NozzleReadingRowViewModel? row)
    {
        if (row is null) return;
        // A settled reading has already gone into a sale, so its opening is refused before the
        // prompt is shown.
        if (row.IsSettled)
        {
            StatusMessage = _loc["NozzleStep.FixOpeningSettled"];
            return;
        }
        var result = _askOpening(row);
        if (result is not { } answer) return;
        // Cancelling the prompt, or entering the same value, ends the command without an approval
        // request or an API call.
        if (answer.Value == row.OpeningReading) return;
        // The user's own approve permission is enough. Otherwise the manager prompt decides, and
        // with no prompt configured the correction is refused.
        var allowed = _permissions.CanApprove(PermissionModule.FuelStation);
        if (!allowed && _approval is not null)
            allowed = await _approval.ApproveAsync(string.Format(_loc["NozzleStep.FixOpeningQuestion"], row.PumpName, row.NozzleNumber, row.OpeningReading.ToString("N2")));
        if (!allowed)
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            // A session without a user id is sent as 0.
            await _fuelApi.CorrectOpeningReadingAsync(row.Id, answer.Value,
                _session.UserId.GetValueOrDefault(), answer.Reason);
            // The success message is built after the reload, from the entered value.
            await LoadAsync();
            StatusMessage = string.Format(_loc["NozzleStep.FixOpeningDone"], row.PumpName, row.NozzleNumber, answer.Value.ToString("N2"));
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>Loads the opening readings of all unsettled nozzles at once from a sheet,
    /// instead of correcting them one at a time - behind the same manager-approval gate.</summary>
    [RelayCommand]
    private async Task OpeningsFromSheetAsync()
    {
        // Only unsettled rows are offered to the sheet prompt. The message for having none reuses
        // the settled-row text.
        var open = Readings.Where(r => !r.IsSettled).ToList();
        if (open.Count == 0)
        {
            StatusMessage = _loc["NozzleStep.FixOpeningSettled"];
            return;
        }
        var answer = _askOpenings(open);
        if (answer is not { } result) return;
        // An empty dictionary means the user confirmed without changing any value.
        if (result.Openings.Count == 0)
        {
            StatusMessage = _loc["NozzleStep.OpeningsNoChange"];
            return;
        }
        // One approval covers the whole batch. The approval question includes how many openings
        // will change.
        var allowed = _permissions.CanApprove(PermissionModule.FuelStation);
        if (!allowed && _approval is not null)
            allowed = await _approval.ApproveAsync(string.Format(_loc["NozzleStep.OpeningsApprove"], result.Openings.Count));
        if (!allowed)
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        var done = 0;
        var failed = new List<string>();
        // Each correction is sent on its own. A failure is recorded and the loop goes on. Example:
        // of 4 changes, 1 fails, so the message reports 3 done followed by that nozzle's error.
        foreach (var (id, value) in result.Openings)
        {
            // The ids come from the rows passed to the prompt, so each one is looked up in that
            // same open list.
            var row = open.First(r => r.Id == id);
            try
            {
                await _fuelApi.CorrectOpeningReadingAsync(id, value,
                    _session.UserId.GetValueOrDefault(), result.Reason);
                done++;
            }
            catch (Exception ex)
            {
                failed.Add($"{row.PumpName} / {row.NozzleNumber}: {UserMessage.From(ex)}");
            }
        }
        // The grid reloads once, after all corrections, not once per row.
        await LoadAsync();
        StatusMessage = string.Format(_loc["NozzleStep.OpeningsDone"], done) +
            (failed.Count == 0 ? string.Empty : " " + string.Join(" ", failed));
    }

    [RelayCommand]
    private async Task SaveReadingAsync(NozzleReadingRowViewModel? row)
    {
        // Checks run in this order: permission, not settled, closing reading entered. Each refusal
        // is left in StatusMessage rather than thrown, which SaveAllReadingsAsync relies on.
        if (!_permissions.CanAdd(PermissionModule.FuelStation))
        {
            StatusMessage = "You don't have permission to record nozzle readings.";
            return;
        }
        if (row!.IsSettled)
        {
            StatusMessage =
                $"Nozzle {row.NozzleNumber}'s reading has already been settled into a sale and can no longer be edited.";
            return;
        }
        if (row.ClosingReading is null)
        {
            StatusMessage = "Enter a closing reading first.";
            return;
        }

        var rolledOver = row.MeterRolledOver;
        // A closing reading below the opening on a nozzle with no rollover point set yet: the
        // cashier is offered a likely rollover point. If they agree, it is stored for the nozzle
        // and rolledOver is recomputed.
        if (row.ClosingReading.Value < row.OpeningReading && !rolledOver && _routine is not null)
        {
            if (row.MeterRolloverAt is null)
            {
                var guess = NozzleReadingRowViewModel.LikelyRollover(row.OpeningReading);
                if (ConfirmPrompt.Ask($"Did nozzle {row.NozzleNumber}'s meter go past {guess:N2} and start again from zero?"))
                {
                    try
                    {
                        await _routine.SetMeterRolloverAsync(row.NozzleId, guess);
                        row.MeterRolloverAt = guess;
                        rolledOver = row.MeterRolledOver;
                    }
                    catch (Exception ex)
                    {
                        StatusMessage = ex.Message;
                        return;
                    }
                }
            }
        }

        // Still below the opening with no rollover, so the reading is rejected and the message
        // points to Nozzle Setup.
        if (row.ClosingReading.Value < row.OpeningReading && !rolledOver)
        {
            StatusMessage = $"Closing reading ({row.ClosingReading.Value:N2}) can't be less than the opening reading ({row.OpeningReading:N2}) for nozzle {row.NozzleNumber}. If this meter rolled over to zero, set where it rolls over in Nozzle Setup.";
            return;
        }
        // Every rollover save is confirmed with the liters it will record, because those liters
        // span the meter's wrap back to zero.
        if (rolledOver)
        {
            if (RetailPOS.Client.Wpf.Services.AppDialog.Show($"Nozzle {row.NozzleNumber}'s meter went past {row.MeterRolloverAt:N2} and restarted from zero? This records {row.LitersSold:N2} liters.\n\nSave?", "Meter Rollover - Please Confirm",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }

        // A general check: more than 3000 L in one shift asks for confirmation. It is skipped for
        // rollovers or when sanity checks are turned off.
        var impliedLiters = row.LitersSold;
        if (!rolledOver && impliedLiters > 3000 && !_skipReadingSanityChecks)
        {
            if (RetailPOS.Client.Wpf.Services.AppDialog.Show($"This closing reading implies {impliedLiters:N0} liters dispensed from nozzle {row.NozzleNumber} this shift - unusually high. Double-check the meter reading before continuing.\n\nSave anyway?", "Unusually High Reading - Please Confirm",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }

        // Per-nozzle plausibility: a reading far above what this nozzle usually sells in a
        // shift is confirmed before it is saved.
        if (!rolledOver && !_skipReadingSanityChecks && impliedLiters <= 3000 && _routine is not null && impliedLiters > 50)
        {
            var rawUsual = default(decimal);
            // Any failure leaves rawUsual at 0, which turns the per-nozzle check below off rather
            // than blocking the save.
            try { rawUsual = await _routine.GetUsualLitersForReadingAsync(row.Id); } catch { /* no history - unavailable, not unusual */ }
            // 50 L floor: below that a slow nozzle's usual figure is just background noise.
            if (rawUsual > 0 && impliedLiters > rawUsual * 3 &&
                !ConfirmPrompt.Ask($"Nozzle {row.NozzleNumber} usually sells about {rawUsual:N0} L a shift - this reading makes {impliedLiters:N0} L. Save it anyway?"))
            {
                return;
            }
        }

        try
        {
            // A null vehicle id saves the reading as a cash sale.
            await _fuelApi.SaveClosingReadingAsync(row.Id, new SaveClosingReadingDto(
                row.ClosingReading.Value,
                row.SelectedCreditVehicle?.Id,
                row.TestLiters));
            // The typed values become the saved baseline, so the row no longer counts as unsaved.
            row.MarkSaved();
            // A rollover shifts LitersSold - reload so the saved totals match what was just confirmed.
            if (rolledOver) await LoadAsync();
            // The message names the vehicle plate for a credit reading, or says cash otherwise.
            StatusMessage =
                $"Reading saved for nozzle {row.NozzleNumber}"
                + (row.SelectedCreditVehicle is not null
                    ? $" (credit: {row.SelectedCreditVehicle.PlateNumber})"
                    : " (cash)")
                + ".";
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
    }

    /// <summary>Attach the physical meter's photo to this nozzle's reading. When a photo is
    /// already attached it is either replaced outright or opened.</summary>
    [RelayCommand]
    private async Task AttachPhotoAsync(NozzleReadingRowViewModel? row)
    {
        // Photos are stored through the routine client, so without it the command does nothing.
        if (row is null || _routine is null) return;
        try
        {
            var existing = await _routine.GetReadingPhotoAsync(row.Id);
            // An existing photo is only offered for replacement if its file is still on disk.
            // Answering No opens that file with the shell instead.
            if (!string.IsNullOrEmpty(existing) && System.IO.File.Exists(existing) &&
                !ConfirmPrompt.Ask("This reading has a photo already. Replace it? (No opens the saved photo.)"))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(existing) { UseShellExecute = true });
                return;
            }
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp|All files|*.*" };
            if (dialog.ShowDialog() != true) return;

            // The chosen picture is stored under "Readings", and the path returned by the store is
            // what gets recorded against the reading.
            var stored = Services.AttachmentStore.Save(dialog.FileName, "Readings");
            await _routine.SetReadingPhotoAsync(row.Id, stored);
            StatusMessage = $"Photo saved with the reading of nozzle {row.NozzleNumber}.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>A price change took effect MID-SHIFT - close out what was pumped so far at the
    /// OLD rate and open a fresh reading at the CURRENT rate from that same meter value.
    /// Manual decision, never automatic.</summary>
    [RelayCommand]
    private async Task SplitForPriceChangeAsync(NozzleReadingRowViewModel? row)
    {
        // Checks run in this order: permission, not settled, closing reading entered, closing not
        // below opening.
        if (!_permissions.CanAdd(PermissionModule.FuelStation))
        {
            StatusMessage = "You don't have permission to record nozzle readings.";
            return;
        }
        if (row!.IsSettled)
        {
            StatusMessage = $"Nozzle {row.NozzleNumber}'s reading has already been settled and can't be split.";
            return;
        }
        if (row.ClosingReading is null)
        {
            StatusMessage = "Enter the CURRENT meter reading (right now, at the moment the price changed) in the closing reading box first, then use Split for Price Change.";
            return;
        }
        // Unlike SaveReadingAsync, a split has no rollover handling: a current reading below the
        // opening is simply rejected.
        if (row.ClosingReading.Value < row.OpeningReading)
        {
            StatusMessage = $"Current reading ({row.ClosingReading.Value:N2}) can't be less than the opening reading ({row.OpeningReading:N2}) for nozzle {row.NozzleNumber}.";
            return;
        }

        var confirmed = AppDialog.Show(
            $"This closes nozzle {row.NozzleNumber}'s current reading at {row.ClosingReading.Value:N2} (priced at the old rate for what was dispensed before now), and starts a fresh reading from that same value priced at the CURRENT fuel price. Use this only right when a price change actually took effect at the pump.\n\nContinue?",
            "Split Reading for Price Change", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        if (!confirmed) return;

        IsBusy = true;
        try
        {
            // The server closes the old reading at this value and opens the new one. The reload
            // then brings the new row into the grid.
            await _fuelApi.SplitReadingForPriceChangeAsync(row.Id, row.ClosingReading.Value);
            StatusMessage = $"Nozzle {row.NozzleNumber} split - the new reading is priced at the current fuel price.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Split failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PrintSlipAsync(NozzleReadingRowViewModel? row)
    {
        // A slip is printed from the typed values and does not require the reading to be saved
        // first.
        if (row!.ClosingReading is null)
        {
            StatusMessage = "Enter a closing reading before printing a slip.";
            return;
        }
        // The customer is the credit vehicle's plate, or "Walk-in" for cash.
        var customerName = row.SelectedCreditVehicle?.PlateNumber ?? "Walk-in";
        var lines = new List<ReceiptLine>
        {
            new(
                $"{row.ProductName} (Nozzle {row.NozzleNumber})",
                Qty: row.LitersSold,
                UnitPrice: row.UnitPriceAtReading,
                LineTotal: row.SaleAmount)
        };
        // The slip number is built from the nozzle number and the current time. A credit slip
        // records nothing paid, and no discount or tax is applied.
        var data = new ReceiptData(
            $"SLIP-{row.NozzleNumber}-{DateTime.Now:HHmmss}", DateTime.Now, customerName, lines,
            SubTotal: row.SaleAmount, Discount: 0, Tax: 0, NetTotal: row.SaleAmount,
            AmountPaid: row.SelectedCreditVehicle is null ? row.SaleAmount : 0,
            Change: 0,
            PaymentMode: row.SelectedCreditVehicle is not null ? "Credit" : "Cash");
        try
        {
            await _receiptPrinter.PrintReceiptAsync(data);
            StatusMessage = $"Slip printed for nozzle {row.NozzleNumber}.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Print failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SettleShiftAsync()
    {
        if (ShiftSessionId is null) return;
        // Settling creates sales, so it checks the Sales add permission rather than the
        // FuelStation one.
        if (!_permissions.CanAdd(PermissionModule.Sales))
        {
            StatusMessage = "You don't have permission to settle fuel sales.";
            return;
        }

        IsBusy = true;
        try
        {
            // Without a session user id, the value 1 is sent. The selected cash payment mode is
            // passed through unchanged.
            var result = await _fuelApi.SettleFuelShiftAsync(
                ShiftSessionId.Value, _session.UserId ?? 1, SelectedCashPaymentMode);

            LastSettleGroups.Clear();
            foreach (var g in result.Groups)
                LastSettleGroups.Add(g);
            OnPropertyChanged(nameof(HasSettleResults));

            StatusMessage =
                $"Settled {result.Groups.Count} invoice(s): "
                + $"{result.TotalLitersSold:N2} L, Rs. {result.TotalSaleAmount:N2} total.";
            // Low-stock warnings are appended to the success message. They do not fail the settle.
            if (result.LowStockWarnings.Count > 0)
            {
                StatusMessage += " ⚠ " + string.Join(" ", result.LowStockWarnings);
            }

            await LoadAsync();   // pull the new UnitPriceAtReading / Liters values back
        }
        catch (Exception ex)
        {
            StatusMessage = "Settle failed: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void PrintNozzleSheet()
    {
        if (Readings.Count == 0) { StatusMessage = "No nozzle readings loaded for this shift yet."; return; }
        // A new PrinterSettings starts out naming the machine's default printer, and that name is
        // used as the print target.
        var defaultPrinter = new System.Drawing.Printing.PrinterSettings().PrinterName;
        if (string.IsNullOrWhiteSpace(defaultPrinter))
        {
            StatusMessage = "No default printer is set on this computer.";
            return;
        }
        try
        {
            // The same layout builder is used again when scanning, so a printed sheet can be read
            // back.
            var design = BuildNozzleSheetDesign();
            FormRenderer.Print(design, defaultPrinter);
            StatusMessage = $"Sent to {defaultPrinter} - {(design.Pages.Count == 1 ? "1 page" : design.Pages.Count + " pages")}.";
        }
        catch (Exception ex) { StatusMessage = "Print failed: " + ex.Message; }
    }

    private FormDesign BuildNozzleSheetDesign()
    {
        // Example: with 6 blocks per page, filled column by column, index 7 falls on the second
        // page at column 0, row 1, so X = 15 and Y = 28 + 70 = 98.
        const int columns = 2, rowsPerPage = 3;        // a page is a printable sheet; extra pages are added for large pump counts
        const int pageSize = columns * rowsPerPage;
        var design = new FormDesign { Title = "Nozzle Closing Readings", Pages = new List<FormPage>() };

        for (var i = 0; i < Readings.Count; i++)
        {
            var pageIndex = i / pageSize;
            var local = i % pageSize;
            var col = local / rowsPerPage;
            var row = local % rowsPerPage;

            // Pages are added as the indexes reach them, so a count of 13 readings produces 3
            // pages.
            while (design.Pages.Count <= pageIndex)
            {
                design.Pages.Add(new FormPage { Title = $"Page {design.Pages.Count + 1}" });
            }
            var r = Readings[i];
            // Each block's HostFieldKey carries the reading id, which is how a scanned value is
            // matched back to its row.
            design.Pages[pageIndex].Blocks.Add(new FormBlock
            {
                Type = BlockType.NumericDigitGrid,
                Label = $"Nozzle {r.NozzleNumber} ({r.PumpName})",
                X = 15 + col * 95, Y = 28 + row * 70,
                DigitCount = 6, DecimalPlaces = 2,
                HostFieldKey = "ClosingReading_" + r.Id,
            });
        }
        return design;
    }

    /// <summary>Reads a filled-in nozzle reading sheet back in (one photo per page) and
    /// pre-fills the closing-reading boxes below - the cashier still reviews and saves each
    /// one, so a misread digit can't silently settle a wrong figure. Exactly one photo per
    /// page must be chosen.</summary>
    [RelayCommand]
    private async Task UploadAllReadingsAsync()
    {
        if (Readings.Count == 0) { StatusMessage = "No nozzle readings loaded for this shift yet."; return; }

        var design = BuildNozzleSheetDesign();
        // The design is rebuilt from the current Readings. The scan only lines up if the rows and
        // their order are the same as when the sheet was printed.
        var pageCount = design.Pages.Count;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Photos|*.jpg;*.jpeg;*.png;*.bmp",
            Title = pageCount == 1
                ? "Choose the photo of the filled nozzle reading sheet"
                : $"Choose all {pageCount} photos, one per page, in order",
            Multiselect = pageCount > 1
        };
        if (dialog.ShowDialog() != true) return;

        // The number of photos must equal the page count exactly. Photos are matched to pages in
        // the order of the selected file names.
        if (dialog.FileNames.Length != pageCount)
        {
            StatusMessage = $"This shift's sheet has {pageCount} page(s), but {dialog.FileNames.Length} photo(s) were selected - pick exactly one photo per page.";
            return;
        }

        IsBusy = true;
        try
        {
            List<BubbleSheetStudio.Scanning.FieldReadResult> results;
            // A single page is scanned on its own. Several pages are scanned together, and their
            // bitmaps are disposed in finally even when scanning throws.
            if (pageCount == 1)
            {
                using var bitmap = new System.Drawing.Bitmap(dialog.FileNames[0]);
                results = FormScanner.Scan(bitmap, design);
            }
            else
            {
                var bitmaps = dialog.FileNames.Select(file => new System.Drawing.Bitmap(file)).ToList();
                try { results = FormScanner.ScanMultiPage(bitmaps, design); }
                finally { foreach (var b in bitmaps) { b.Dispose(); } }
            }

            var filled = 0;
            foreach (var result in results)
            {
                // A result with no key, no value, or a value that is not a decimal is skipped and
                // does not count as filled.
                if (result.HostFieldKey == null || result.Value == null ||
                    !decimal.TryParse(result.Value, out var value))
                {
                    continue;
                }
                // Removing the prefix leaves the reading id, which is compared to each row's id as
                // text.
                var readingKey = result.HostFieldKey.Replace("ClosingReading_", "");
                // Matching is by the reading's id, so nozzles sharing a number on different pumps
                // each receive their own value.
                var row = Readings.FirstOrDefault(r => r.Id.ToString() == readingKey);
                if (row is not null)
                {
                    // This only fills the box. It does not save, so the row counts as unsaved
                    // until the cashier saves it.
                    row.ClosingReading = value;
                    filled++;
                }
            }

            // Results with confidence below 0.25 are counted as unclear, and the message then asks
            // for a check before saving.
            var uncertain = results.Count(r => r.Confidence < 0.25);
            StatusMessage = $"Filled {filled} of {Readings.Count} nozzle reading(s)." +
                (uncertain > 0 ? $" {uncertain} weren't clearly marked - check them before saving." : " Review below, then save each row as usual.");
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not read the photo(s): " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>Saves every row with a typed, unsaved closing reading, stopping at the first
    /// row that doesn't save so its message stays on screen.</summary>
    [RelayCommand]
    private async Task SaveAllReadingsAsync()
    {
        // Only rows with unsaved typing and a closing reading are saved. Rows with no closing
        // reading are left alone.
        var pending = Readings.Where(r => r.HasUnsavedChange && r.ClosingReading is not null).ToList();
        if (pending.Count == 0)
        {
            StatusMessage = _loc["NozzleStep.NothingToSave"];
            return;
        }
        var saved = 0;
        foreach (var row in pending)
        {
            // SaveReadingAsync reports refusals and failures through StatusMessage instead of
            // throwing. A row that is still unsaved afterwards was refused, cancelled or failed,
            // so the loop stops there.
            await SaveReadingAsync(row);
            if (row.HasUnsavedChange) break;
            saved++;
        }
        // The summary only appears when every pending row saved. Otherwise the stopping row's own
        // message stays on screen.
        if (saved == pending.Count)
            StatusMessage = string.Format(_loc["NozzleStep.SavedAll"], saved);
    }
}
