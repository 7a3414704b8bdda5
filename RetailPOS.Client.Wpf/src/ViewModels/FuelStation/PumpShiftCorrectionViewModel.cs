/*
 * Backs a screen for correcting one pump shift at a time within a date range: its nozzle readings,
 * credit slips, counter sales and own-use records. InitAsync loads the vehicle and fuel lists
 * once, then LoadAsync fills the shift list. Picking a shift triggers LoadShiftAsync, which fills
 * the four detail panes. Each command checks permissions and input, calls the fuel-station or
 * pump-operations API, then runs RefreshAsync so both the list and the panes show the server's new
 * state. Results and errors are reported only through StatusMessage. The _refreshing flag ties the
 * reload order together: while it is set, a selection change does not start a second detail load.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Fuel Station → Shift Corrections (Cycle 30). Pick any shift from a
/// date range and fix what happened inside it — hose readings and the
/// credit slips taken through the station — in place, without reopening
/// the shift and without double billing.
///
/// Also the home for reopening a settled shift, the only way to edit a
/// settled one: reopening takes back the saved credit slips and leaves
/// the shift open for further corrections, which Settle Again then bills
/// once over.
///
/// Counter sales are corrected in place or taken back (deleted); own use
/// is recorded or removed.
/// </summary>
public partial class PumpShiftCorrectionViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _api;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Optional manager PIN prompt; when null, ManagerAllowsAsync passes only for users who hold
    /// the approve permission.
    /// </summary>
    private readonly IManagerApprovalPrompt? _approval;
    /// <summary>
    /// Yes/no prompt used before reopening and before every delete; it defaults to
    /// ConfirmPrompt.Ask.
    /// </summary>
    private readonly Func<string, bool> _confirm;
    /// <summary>
    /// Asks for the reopen reason; ReopenAsync treats a null answer as a cancel.
    /// </summary>
    private readonly Func<string> _askReason;

    /// <summary>
    /// Optional client for counter sales and own use; when it is null, those two panes stay empty
    /// and their commands return without doing anything.
    /// </summary>
    private readonly IPumpOperationsApiClient? _pumpOps;
    /// <summary>
    /// Set while RefreshAsync reloads the shift list, so OnSelectedShiftChanged skips its own
    /// detail load and RefreshAsync loads the panes once, after raising the shift state.
    /// </summary>
    private bool _refreshing;

    public PumpShiftCorrectionViewModel(
        IFuelStationApiClient api,
        UserSessionService session,
        PermissionContext permissions,
        LocalizationService loc,
        IManagerApprovalPrompt? approval = null,
        Func<string, bool>? confirm = null,
        Func<string>? askReason = null,
        IPumpOperationsApiClient? pumpOps = null)
    {
        _api = api;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        _approval = approval;
        // The default prompt is used whenever the caller passes no confirm delegate.
        _confirm = confirm ?? ConfirmPrompt.Ask;
        _askReason = askReason ?? (() => TextPrompt.Ask(
            _loc["ShiftFix.Title"], _loc["ShiftFix.ReopenReason"],
            _loc["ShiftFix.Reopen"], _loc["Common.Cancel"], _loc.IsRightToLeft));
        _pumpOps = pumpOps;

        // The default window is the last 30 days through today, for example the 1st to the 31st
        // when today is the 31st.
        FromDate = DateTime.Today.AddDays(-30);
        ToDate = DateTime.Today;
        // Fire-and-forget start: InitAsync catches its own errors into StatusMessage, and
        // LoadAsync does the same.
        _ = InitAsync();
    }

    public ObservableCollection<PumpShiftRow> Shifts { get; } = new();
    public ObservableCollection<CorrectionReadingRow> Readings { get; } = new();
    public ObservableCollection<CorrectionSlipRow> Slips { get; } = new();
    public ObservableCollection<CorrectionCounterSaleRow> CounterSales { get; } = new();
    public ObservableCollection<OwnUseDto> OwnUses { get; } = new();
    /// <summary>
    /// Fixed choices offered for a counter sale's payment mode when it is corrected.
    /// </summary>
    public string[] CounterPaymentModes { get; } = { "Cash", "Card", "Bank", "Wallet" };
    public ObservableCollection<CreditVehicleDto> Vehicles { get; } = new();
    public ObservableCollection<ShiftFuelChoice> Fuels { get; } = new();

    /// <summary>
    /// Draft fields for a new own-use record; AddOwnUseAsync clears the liters and issued-to fields
    /// after a successful save.
    /// </summary>
    [ObservableProperty] private ShiftFuelChoice? ownUseFuel;
    [ObservableProperty] private string? ownUseLitersText;
    [ObservableProperty] private string? ownUseFor;

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private PumpShiftRow? selectedShift;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    // New-slip draft row.
    [ObservableProperty] private CreditVehicleDto? newVehicle;
    [ObservableProperty] private ShiftFuelChoice? newFuel;
    [ObservableProperty] private string? newLitersText;
    [ObservableProperty] private string? newPriceText;
    [ObservableProperty] private string? newSlipNo;
    [ObservableProperty] private DateTime newSlipDate = DateTime.Today;

    public bool HasShift => SelectedShift is not null;

    /// <summary>Settled shifts reopen; open ones settle again after edits.</summary>
    public bool CanReopen => SelectedShift?.Dto.SettlementInvoices > 0;

    /// <summary>
    /// True when either count of unsettled readings or unsettled slips on the selected shift's DTO
    /// is above zero; false when no shift is selected.
    /// </summary>
    public bool CanSettleAgain
        => SelectedShift?.Dto.UnsettledReadings > 0 || SelectedShift?.Dto.UnsettledSlips > 0;

    /// <summary>
    /// Also serves as the approval text passed to the manager prompt in SettleAgainAsync; the
    /// closing time falls back to the still-open label.
    /// </summary>
    public string ShiftHeader => SelectedShift is null ? string.Empty
        : string.Format(_loc["ShiftFix.ShiftHeader"],
            SelectedShift.Dto.Id, SelectedShift.Dto.OpenedAt.ToString("g"),
            SelectedShift.Dto.ClosedAt?.ToString("g") ?? _loc["ShiftFix.StillOpen"],
            SelectedShift.Dto.UserName);

    /// <summary>
    /// The checks run in order: no shift, then settled, then editable, then nothing to do. A shift
    /// with settlement invoices shows the settled hint even if it also has unsettled rows.
    /// </summary>
    public string ShiftHint => SelectedShift is null ? _loc["ShiftFix.PickShift"]
        : CanReopen ? _loc["ShiftFix.HintSettled"]
        : CanSettleAgain ? _loc["ShiftFix.HintEditable"]
        : _loc["ShiftFix.HintNothing"];

    /// <summary>
    /// These computed properties all read SelectedShift and its DTO, so they must be re-announced
    /// whenever the selection or its DTO changes.
    /// </summary>
    private void RaiseShiftState()
    {
        OnPropertyChanged(nameof(HasShift));
        OnPropertyChanged(nameof(CanReopen));
        OnPropertyChanged(nameof(CanSettleAgain));
        OnPropertyChanged(nameof(ShiftHeader));
        OnPropertyChanged(nameof(ShiftHint));
    }

    /// <summary>
    /// Loads vehicles and fuels before the shift list because LoadShiftAsync matches each slip
    /// against both lists. A failure here is reported, but shifts still load.
    /// </summary>
    private async Task InitAsync()
    {
        try
        {
            // Only active vehicles are kept, sorted by plate. A slip whose vehicle is not in this
            // list is matched to null.
            foreach (var v in (await _api.GetCreditVehiclesAsync()).Where(v => v.IsActive).OrderBy(v => v.PlateNumber))
                Vehicles.Add(v);
            // Several tanks holding the same product give a single fuel choice, keeping the first
            // tank's product name.
            foreach (var t in (await _api.GetTanksAsync()).DistinctBy(t => t.ProductId))
                Fuels.Add(new ShiftFuelChoice(t.ProductId, t.ProductName));
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Remembers the selected shift's id so the same shift can be reselected after the list is
        // rebuilt. If that shift has left the date range, the selection becomes null.
        var keep = SelectedShift?.Dto.Id;
        try
        {
            IsBusy = true;
            Shifts.Clear();
            var dtos = await _api.GetPumpShiftsAsync(FromDate, ToDate);
            foreach (var dto in dtos)
                Shifts.Add(new PumpShiftRow(dto, _loc["ShiftFix.State" + dto.State]));
            // Setting SelectedShift fires OnSelectedShiftChanged, which loads the detail panes
            // unless a refresh is in progress.
            SelectedShift = Shifts.FirstOrDefault(s => s.Dto.Id == keep);
            if (Shifts.Count == 0)
                StatusMessage = _loc["ShiftFix.NoShifts"];
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Fills the four detail panes for the selected shift.
    /// </summary>
    private async Task LoadShiftAsync()
    {
        // The panes are cleared before anything is fetched, so with no shift selected they end up
        // empty rather than showing the previous shift.
        Readings.Clear();
        Slips.Clear();
        CounterSales.Clear();
        OwnUses.Clear();
        var shift = SelectedShift;
        if (shift is null) return;
        try
        {
            // A reading with a sales invoice shows as settled, one with only a closing reading as
            // saved, and anything else as open.
            foreach (var reading in await _api.GetFuelShiftReadingsAsync(shift.Dto.Id))
                Readings.Add(new CorrectionReadingRow(reading,
                    reading.SalesInvoiceId is not null ? _loc["NozzleStep.StateSettled"]
                        : reading.ClosingReading is not null ? _loc["NozzleStep.StateSaved"]
                        : _loc["NozzleStep.StateOpen"]));

            // Fetches at most 2000 slips for the shift.
            var sales = await _api.SearchNozzleCreditSalesAsync(new CreditSlipSearchDto(
                ShiftSessionId: shift.Dto.Id, Max: 2000));
            // Slips are listed by entry time. Vehicle and fuel are looked up in the lists
            // InitAsync filled.
            foreach (var sale in sales.OrderBy(s => s.EntryTime))
                Slips.Add(new CorrectionSlipRow(sale,
                    Vehicles.FirstOrDefault(v => v.Id == sale.CreditVehicleId),
                    Fuels.FirstOrDefault(f => f.ProductId == sale.ProductId)));

            // Counter sales and own use are loaded only when the pump-operations client was
            // supplied.
            if (_pumpOps is not null)
            {
                foreach (var cs in await _pumpOps.GetCounterSalesAsync(shift.Dto.Id))
                    CounterSales.Add(new CorrectionCounterSaleRow(cs));
                foreach (var ou in await _pumpOps.GetOwnUsesAsync(shift.Dto.Id))
                    OwnUses.Add(ou);
            }

            // A new slip's date defaults to the day the shift opened.
            NewSlipDate = shift.Dto.OpenedAt.Date;
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    /// <summary>Shift state changed (reopen / settle again) — refresh both panes.</summary>
    private async Task RefreshAsync()
    {
        // The flag is reset in finally so a failed reload cannot leave later selection changes
        // unable to load their panes.
        _refreshing = true;
        try { await LoadAsync(); } finally { _refreshing = false; }
        // Raised after the reload so the flags, header and hint read the refreshed DTO. The detail
        // load follows because the change handler skipped it.
        RaiseShiftState();
        await LoadShiftAsync();
    }

    /// <summary>Reopening discards settled sales and settling again changes the
    /// cash due, so a user without the permission may still do it with a
    /// manager present — the same PIN-approval every other guarded action uses.</summary>
    private async Task<bool> ManagerAllowsAsync(string action)
    {
        // A user with the approve permission passes without a prompt. Otherwise the PIN prompt
        // decides, and with no prompt configured the answer is no.
        return _permissions.CanApprove(PermissionModule.FuelStation)
            || (_approval is not null && await _approval.ApproveAsync(action));
    }

    [RelayCommand]
    private async Task ReopenAsync()
    {
        var shift = SelectedShift;
        // Repeats the CanReopen check so the command does nothing for a shift that has no
        // settlement invoices.
        if (shift is null || !CanReopen) return;
        // Steps run in order: edit permission, confirmation, reason, manager approval, then the
        // call. Cancelling at any step leaves the shift untouched.
        if (!_permissions.CanEdit(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["ShiftFix.NoPermission"];
            return;
        }
        if (!_confirm(string.Format(_loc["ShiftFix.ReopenConfirm"],
                shift.Dto.Id, shift.Dto.SettlementInvoices))) return;
        var reason = _askReason();
        if (reason is null) return;
        if (!await ManagerAllowsAsync(string.Format(
                _loc["ShiftFix.ReopenApproval"], shift.Dto.Id)))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            // A missing user id is sent as 0. The returned value is shown in the success message.
            var voided = await _api.ReopenShiftSettlementAsync(
                shift.Dto.Id, _session.UserId ?? 0, reason);
            // Refreshing first and then setting the message lets the success text replace any
            // status set by the reload, such as the no-shifts notice.
            await RefreshAsync();
            StatusMessage = string.Format(_loc["ShiftFix.Reopened"], shift.Dto.Id, voided);
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    [RelayCommand]
    private async Task SettleAgainAsync()
    {
        var shift = SelectedShift;
        if (shift is null) return;
        if (!_permissions.CanEdit(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["ShiftFix.NoPermission"];
            return;
        }
        // Rows edited in the grid but not saved are held only on this screen, so the user must
        // save them before settling.
        if (Readings.Any(r => r.IsDirty) || Slips.Any(s => s.IsDirty))
        {
            StatusMessage = _loc["ShiftFix.SaveFirst"];
            return;
        }
        // The shift header is the action text shown to the approving manager.
        if (!await ManagerAllowsAsync(ShiftHeader))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            IsBusy = true;
            // Busy is set around the call; the liters and amount totals in the result go into the
            // success message.
            var result = await _api.SettleShiftAgainAsync(shift.Dto.Id, _session.UserId ?? 0);
            await RefreshAsync();
            StatusMessage = string.Format(_loc["ShiftFix.Settled"],
                shift.Dto.Id, result.TotalLitersSold.ToString("N2"), result.TotalSaleAmount.ToString("N2"));
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveReadingAsync(CorrectionReadingRow? row)
    {
        if (row is null) return;
        // Settled readings are locked until the shift is reopened.
        if (row.IsSettled)
        {
            StatusMessage = _loc["ShiftFix.ReopenFirst"];
            return;
        }
        if (!_permissions.CanEdit(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["ShiftFix.NoPermission"];
            return;
        }
        // The opening reading is required. A blank closing reading is sent as null, leaving the
        // nozzle open.
        if (!TryNumber(row.OpeningText, out var opening))
        {
            StatusMessage = string.Format(_loc["ShiftFix.BadNumber"], row.OpeningText);
            return;
        }
        decimal? closing = null;
        if (!string.IsNullOrWhiteSpace(row.ClosingText))
        {
            if (!TryNumber(row.ClosingText, out var c))
            {
                StatusMessage = string.Format(_loc["ShiftFix.BadNumber"], row.ClosingText);
                return;
            }
            closing = c;
        }
        try
        {
            // A blank test volume is read as "0", so omitting it sends zero test liters.
            if (!TryNumber(string.IsNullOrWhiteSpace(row.TestText) ? "0" : row.TestText, out var test))
            {
                StatusMessage = string.Format(_loc["ShiftFix.BadNumber"], row.TestText);
                return;
            }
            // The server returns warnings that do not block the save; they are appended to the
            // success message.
            var warnings = await _api.CorrectNozzleReadingAsync(new CorrectNozzleReadingDto(
                row.Id, opening, closing, _session.UserId ?? 0, "Shift Corrections",
                TestLiters: test));
            await RefreshAsync();
            StatusMessage = string.Format(_loc["ShiftFix.ReadingSaved"], row.PumpName, row.NozzleNumber)
                + (warnings.Count > 0 ? " " + string.Join(" ", warnings) : string.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    [RelayCommand]
    private async Task SaveAllReadingsAsync()
    {
        // Only edited rows that are not settled are saved, one at a time in list order.
        var dirty = Readings.Where(r => r.IsDirty && !r.IsSettled).ToList();
        if (dirty.Count == 0)
        {
            StatusMessage = _loc["ShiftFix.NothingChanged"];
            return;
        }
        foreach (var row in dirty)
        {
            // SaveReadingAsync reports only through StatusMessage, so success is detected by the
            // message starting with this row's saved text; any warnings come after that prefix. A
            // message such as a bad-number error does not match, and the sweep stops at that row.
            await SaveReadingAsync(row);
            if (StatusMessage is not null && !StatusMessage.StartsWith(
                    string.Format(_loc["ShiftFix.ReadingSaved"], row.PumpName, row.NozzleNumber),
                    StringComparison.Ordinal))
                return;                       // a misfire stops the sweep so it can be fixed
        }
    }

    [RelayCommand]
    private async Task SaveSlipAsync(CorrectionSlipRow? row)
    {
        if (row is null) return;
        if (row.IsSettled)
        {
            StatusMessage = _loc["ShiftFix.ReopenFirst"];
            return;
        }
        if (!_permissions.CanEdit(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["ShiftFix.NoPermission"];
            return;
        }
        // A slip needs a vehicle and a fuel, and both liters and price must be above zero. For
        // example, "0" liters is rejected with the bad-number message.
        if (row.Vehicle is null || row.Fuel is null)
        {
            StatusMessage = _loc["ShiftFix.SlipIncomplete"];
            return;
        }
        if (!TryNumber(row.LitersText, out var liters) || liters <= 0)
        {
            StatusMessage = string.Format(_loc["ShiftFix.BadNumber"], row.LitersText);
            return;
        }
        if (!TryNumber(row.PriceText, out var price) || price <= 0)
        {
            StatusMessage = string.Format(_loc["ShiftFix.BadNumber"], row.PriceText);
            return;
        }
        // Kept as non-null locals for the lambda, which WithApprovalsAsync may call up to three
        // times.
        var vehicle = row.Vehicle;
        var fuel = row.Fuel;
        // On false, WithApprovalsAsync has already set the status message, so the method just
        // returns. The emergency-transfer flag is carried over from the loaded slip.
        if (!await WithApprovalsAsync((priceOk, limitOk) => _api.UpdateNozzleCreditSaleAsync(
            new UpdateNozzleCreditSaleDto(
                row.Id, fuel.ProductId, vehicle.Id, liters, price,
                row.SlipDate, row.SlipNo, row.Dto.IsEmergencyTransfer,
                _session.UserId ?? 0, priceOk, limitOk))))
            return;
        await RefreshAsync();
        StatusMessage = string.Format(_loc["ShiftFix.SlipSaved"], vehicle.PlateNumber);
    }

    [RelayCommand]
    private async Task DeleteSlipAsync(CorrectionSlipRow? row)
    {
        if (row is null) return;
        if (row.IsSettled)
        {
            StatusMessage = _loc["ShiftFix.ReopenFirst"];
            return;
        }
        // Deleting needs the delete permission, not the edit permission.
        if (!_permissions.CanDelete(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["ShiftFix.NoPermission"];
            return;
        }
        // The confirmation shows the plate, liters and amount as they were loaded, not any unsaved
        // edits in the row.
        if (!_confirm(string.Format(_loc["ShiftFix.DeleteSlipConfirm"],
                row.Dto.VehiclePlateNumber, row.Dto.LitersSold.ToString("N2"),
                row.Dto.Amount.ToString("N2")))) return;
        try
        {
            await _api.DeleteNozzleCreditSaleAsync(row.Id);
            await RefreshAsync();
            StatusMessage = string.Format(_loc["ShiftFix.SlipDeleted"], row.Dto.VehiclePlateNumber);
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    [RelayCommand]
    private async Task AddSlipAsync()
    {
        var shift = SelectedShift;
        if (shift is null) return;
        if (!_permissions.CanAdd(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["ShiftFix.NoPermission"];
            return;
        }
        if (NewVehicle is null || NewFuel is null)
        {
            StatusMessage = _loc["ShiftFix.SlipIncomplete"];
            return;
        }
        // The same liters and price rules as SaveSlipAsync apply to the draft fields.
        if (!TryNumber(NewLitersText, out var liters) || liters <= 0)
        {
            StatusMessage = string.Format(_loc["ShiftFix.BadNumber"], NewLitersText);
            return;
        }
        if (!TryNumber(NewPriceText, out var price) || price <= 0)
        {
            StatusMessage = string.Format(_loc["ShiftFix.BadNumber"], NewPriceText);
            return;
        }
        var vehicle = NewVehicle;
        var fuel = NewFuel;
        if (!await WithApprovalsAsync((priceOk, limitOk) => _api.RecordNozzleCreditSaleAsync(
            new CreateNozzleCreditSaleDto(
                shift.Dto.Id, fuel.ProductId, vehicle.Id, liters, price,
                _session.UserId ?? 0, NewSlipDate,
                string.IsNullOrWhiteSpace(NewSlipNo) ? null : NewSlipNo!.Trim(),
                PriceApprovedByManager: priceOk, LimitApprovedByManager: limitOk))))
            return;
        // Liters and slip number are cleared only after a successful save, so a refused save keeps
        // the draft for correction.
        NewLitersText = null;
        NewSlipNo = null;
        await RefreshAsync();
        StatusMessage = string.Format(_loc["ShiftFix.SlipAdded"], vehicle.PlateNumber);
    }

    [RelayCommand]
    private async Task SaveCounterSaleAsync(CorrectionCounterSaleRow? row)
    {
        // The command does nothing without a row or without the pump-operations client.
        if (row is null || _pumpOps is null) return;
        if (!_permissions.CanEdit(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["ShiftFix.NoPermission"];
            return;
        }
        if (!TryNumber(row.LitersText, out var liters) || liters <= 0)
        {
            StatusMessage = string.Format(_loc["ShiftFix.BadNumber"], row.LitersText);
            return;
        }
        try
        {
            // Only liters and payment mode are sent. The saved record shows liters to three
            // decimals and the amount to two.
            var saved = await _pumpOps.UpdateCounterSaleAsync(new UpdateCounterSaleDto(
                row.Dto.Id, liters, row.PaymentMode, _session.UserId ?? 0));
            await RefreshAsync();
            StatusMessage = string.Format(_loc["FastSale.Corrected"],
                saved.InvoiceNo, saved.Liters.ToString("N3"), saved.Amount.ToString("N2"));
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    [RelayCommand]
    private async Task AddOwnUseAsync()
    {
        var shift = SelectedShift;
        if (shift is null || _pumpOps is null) return;
        if (!_permissions.CanAdd(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["ShiftFix.NoPermission"];
            return;
        }
        // One check covers both inputs; the message then says whether the fuel was missing or the
        // liters were not a positive number.
        if (OwnUseFuel is null || !TryNumber(OwnUseLitersText, out var liters) || liters <= 0)
        {
            StatusMessage = OwnUseFuel is null
                ? _loc["ShiftFix.SlipIncomplete"]
                : string.Format(_loc["ShiftFix.BadNumber"], OwnUseLitersText);
            return;
        }
        // The issued-to text is required before anything is sent.
        if (string.IsNullOrWhiteSpace(OwnUseFor))
        {
            StatusMessage = _loc["OwnUse.NeedFor"];
            return;
        }
        try
        {
            var saved = await _pumpOps.RecordOwnUseAsync(new CreateOwnUseDto(
                shift.Dto.Id, OwnUseFuel.ProductId, liters, OwnUseFor!, _session.UserId ?? 0));
            // The draft is cleared before the refresh so the inputs empty even while the panes
            // reload.
            OwnUseLitersText = null;
            OwnUseFor = null;
            await RefreshAsync();
            StatusMessage = string.Format(_loc["OwnUse.Saved"], saved.Liters.ToString("N2"),
                saved.ProductName, saved.IssuedTo, saved.Amount.ToString("N2"));
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    [RelayCommand]
    private async Task DeleteOwnUseAsync(OwnUseDto? row)
    {
        if (row is null || _pumpOps is null) return;
        if (!_permissions.CanDelete(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["ShiftFix.NoPermission"];
            return;
        }
        if (!_confirm(string.Format(_loc["OwnUse.ConfirmDelete"],
                row.Liters.ToString("N2"), row.ProductName, row.IssuedTo))) return;
        try
        {
            // After the delete, the own-use pane is reloaded through RefreshAsync.
            await _pumpOps.DeleteOwnUseAsync(row.Id);
            await RefreshAsync();
            StatusMessage = _loc["OwnUse.Deleted"];
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    [RelayCommand]
    private async Task DeleteCounterSaleAsync(CorrectionCounterSaleRow? row)
    {
        if (row is null || _pumpOps is null) return;
        if (!_permissions.CanDelete(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["ShiftFix.NoPermission"];
            return;
        }
        if (!_confirm(string.Format(_loc["Pump.ConfirmDeleteSale"],
                row.Dto.InvoiceNo, row.Dto.Liters.ToString("N2"),
                row.Dto.ProductName, row.Dto.Amount.ToString("N2")))) return;
        try
        {
            // The shift-corrections label is sent with the delete along with the user id.
            await _pumpOps.DeleteCounterSaleAsync(row.Dto.Id, _session.UserId ?? 0, "Shift Corrections");
            await RefreshAsync();
            StatusMessage = string.Format(_loc["Pump.SaleTakenBack"], row.Dto.InvoiceNo);
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    /// <summary>Saves, and confirms away a fleet limit or price-lock breach
    /// with a manager when this screen is asking without that permission —
    /// the same deal the sale dialog offers. Bounded to both asks.</summary>
    private async Task<bool> WithApprovalsAsync(Func<bool, bool, Task> save)
    {
        // Both overrides start off. Each is switched on only after a manager allows the matching
        // breach, and the save then runs again with it set.
        var priceOk = false;
        var limitOk = false;
        // One plain try plus at most one retry per kind of approval. For example, attempt 0 fails
        // on price and is approved, attempt 1 fails on the fleet limit and is approved, and
        // attempt 2 is sent with both flags true.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                await save(priceOk, limitOk);
                return true;
            }
            catch (FleetLimitExceededException ex) when (!limitOk)
            {
                if (!await ManagerAllowsAsync(UserMessage.From(ex)))
                {
                    StatusMessage = UserMessage.From(ex);
                    return false;
                }
                limitOk = true;
            }
            catch (InvalidOperationException ex) when (!priceOk
                && ex.Message.Contains("allowed difference", StringComparison.Ordinal))
            {
                if (!await ManagerAllowsAsync(UserMessage.From(ex)))
                {
                    StatusMessage = UserMessage.From(ex);
                    return false;
                }
                priceOk = true;
            }
            catch (Exception ex)
            {
                // Any other failure, or a repeated breach, is shown and reported as not saved.
                StatusMessage = UserMessage.From(ex);
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// The day sheet's rule: local separators win, for example "12,5" reading as 12.5 where comma
    /// is the decimal mark, and "12.5" typed there is read as 12.5, not as 125.
    /// </summary>
    private static bool TryNumber(string? text, out decimal value) => DaySheetViewModel.Num(text!, out value);

    /// <summary>
    /// Every selection change re-announces the shift state. The detail panes load here only when
    /// the change did not come from RefreshAsync.
    /// </summary>
    partial void OnSelectedShiftChanged(PumpShiftRow? value)
    {
        RaiseShiftState();
        if (!_refreshing)
            _ = LoadShiftAsync();
    }

    partial void OnNewFuelChanged(ShiftFuelChoice? value)
    {
        // A null fuel, as when the choice is cleared, leaves the typed price alone.
        if (value is null) return;
        // Default the price from the reading's pump price for that fuel, so a
        // slip normally needs no typing. The cashier still overrides it for a
        // special rate.
        var price = Readings.FirstOrDefault(r => r.ProductName == value.Name)?.Price;
        // Used only when the matched reading has a price above zero, so a null or zero price keeps
        // what was typed. For example, 2.5 is shown as "2.5" or "2,5" according to the current
        // culture, and 3.00 as "3".
        if (price is > 0)
            NewPriceText = price.Value.ToString("0.##", CultureInfo.CurrentCulture);
    }
}
