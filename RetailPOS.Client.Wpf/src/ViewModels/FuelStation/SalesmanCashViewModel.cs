using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// THE SALESMEN SETTLEMENT — who owes what for a shift.
///
/// Three assignments, one screen:
///   pump →salesman   (one salesman for everything that pump sold);
///   paper slip →salesman (so that slip is accounted to that salesman);
///   cash received and card totals per salesman, and the variance, which can be posted
///   or reversed.
///
/// The screen reads and writes only through the API.
/// </summary>
public partial class SalesmanCashViewModel : ObservableObject
{
    private readonly IPumpOperationsApiClient _ops;
    private readonly IFuelStationApiClient _fuel;
    private readonly IUserManagementApiClient _users;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;

    /// <summary>True while the screen is being filled from the shift — setting a row's
    /// salesman while loading must not be saved back as a user choice.</summary>
    private bool _loading;

    /// <summary>Bumped on every shift load; a load that is no longer the latest stops filling the screen.</summary>
    private int _loadVersion;

    public ObservableCollection<RetailPOS.Application.DTOs.PumpShiftDto> Shifts { get; } = new();
    public ObservableCollection<SalesmanChoice> Salesmen { get; } = new();
    public ObservableCollection<SalesmanPumpRow> Pumps { get; } = new();
    public ObservableCollection<SalesmanSlipRow> Slips { get; } = new();
    public ObservableCollection<SalesmanAccountRow> Accounts { get; } = new();

    [ObservableProperty]
    private RetailPOS.Application.DTOs.PumpShiftDto? selectedShift;

    [ObservableProperty]
    private string? statusMessage;

    public SalesmanCashViewModel(IPumpOperationsApiClient ops, IFuelStationApiClient fuel,
        IUserManagementApiClient users, PermissionContext permissions, LocalizationService loc)
    {
        _ops = ops;
        _fuel = fuel;
        _users = users;
        _permissions = permissions;
        _loc = loc;
        // Fire-and-forget: InitAsync catches its own errors and reports them in StatusMessage.
        _ = InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            // This must stay the first entry, because the rows fall back to Salesmen[0].
            Salesmen.Add(new SalesmanChoice(null, _loc["Salesman.Nobody"]));
            var users = await _users.GetUsersAsync();
            foreach (var u in users.Where(u => u.IsActive).OrderBy(u => u.FullName))
                Salesmen.Add(new SalesmanChoice(u.Id, u.FullName));

            // Only shifts from the last 14 days up to today are offered.
            foreach (var shift in await _fuel.GetPumpShiftsAsync(DateTime.Today.AddDays(-14), DateTime.Today))
                Shifts.Add(shift);
            SelectedShift = Shifts.FirstOrDefault();
        }
        catch (Exception ex) { StatusMessage = UserMessage.From(ex); }
    }

    partial void OnSelectedShiftChanged(RetailPOS.Application.DTOs.PumpShiftDto? value) => _ = LoadShiftAsync();

    /// <summary>
    /// Fills the screen from the server's shift snapshot (pumps + slips + accounts), and
    /// shows what was last DECIDED for it: the pump and slip assignments saved on previous
    /// visits, and this shift's cash/card entries with their posted or difference state.
    /// Everything reloads on every shift change.
    /// </summary>
    [RelayCommand]
    private async Task LoadShiftAsync()
    {
        // Cleared before the null check, so deselecting a shift leaves an empty screen rather than
        // the previous shift's rows.
        var version = ++_loadVersion;
        Pumps.Clear(); Slips.Clear(); Accounts.Clear();
        var shift = SelectedShift;
        if (shift is null) { _loading = false; return; }

        // Stays true across every await below, so a combo change made while the load is running is
        // not saved either.
        _loading = true;
        try
        {
            var data = await _ops.GetSalesmanShiftAsync(shift.Id);
            if (version != _loadVersion) return;

            foreach (var p in data.Pumps)
                Pumps.Add(new SalesmanPumpRow(p,
                    Salesmen.FirstOrDefault(s => s.UserId == p.SalesmanUserId) ?? Salesmen[0], this));

            var slips = await _fuel.SearchNozzleCreditSalesAsync(
                new RetailPOS.Application.DTOs.CreditSlipSearchDto(null, null, null, shift.Id, null, 2000));
            if (version != _loadVersion) return;
            foreach (var s in slips)
                Slips.Add(new SalesmanSlipRow(s, this)
                {
                    Salesman = Salesmen.FirstOrDefault(m => m.UserId == s.SalesmanUserId) ?? Salesmen[0],
                });

            foreach (var a in data.Accounts)
                Accounts.Add(new SalesmanAccountRow(a, a.UserId == 0 ? _loc["Salesman.Unassigned"] : a.Name));
        }
        catch (Exception ex) { StatusMessage = UserMessage.From(ex); }
        finally { if (version == _loadVersion) _loading = false; }
    }

    // ═══ assignments — each one saves on its own, the moment the combo changes ═══

    internal async Task AssignPumpAsync(SalesmanPumpRow row)
    {
        if (_loading || SelectedShift is not { } shift) return;
        if (!_permissions.CanEdit(PermissionModule.ShiftFix)) { StatusMessage = _loc["ShiftFix.NoPermission"]; return; }
        try
        {
            // "Nobody" sends a null user id. The accounts are then re-read because the expected
            // totals move with the assignment.
            await _ops.AssignPumpSalesmanAsync(shift.Id, row.PumpId, row.Salesman?.UserId);
            await RefreshAccountsAsync();
            StatusMessage = string.Format(_loc["Salesman.PumpAssigned"], row.PumpName, row.Salesman?.Name ?? "-");
        }
        catch (Exception ex) { StatusMessage = UserMessage.From(ex); }
    }

    internal async Task AssignSlipAsync(SalesmanSlipRow row)
    {
        if (_loading) return;
        if (!_permissions.CanEdit(PermissionModule.ShiftFix)) { StatusMessage = _loc["ShiftFix.NoPermission"]; return; }
        try
        {
            await _ops.AssignSlipSalesmanAsync(row.Id, row.Salesman?.UserId);
            await RefreshAccountsAsync();
        }
        catch (Exception ex) { StatusMessage = UserMessage.From(ex); }
    }

    /// <summary>
    /// Re-reads only the accounts. The expected totals depend on which pump and which slip
    /// belongs to whom, so every assignment must refresh them.
    /// </summary>
    private async Task RefreshAccountsAsync()
    {
        if (SelectedShift is not { } shift) return;
        var data = await _ops.GetSalesmanShiftAsync(shift.Id);
        // Cleared only after the request returns. If the request throws, the previous accounts
        // stay on screen.
        Accounts.Clear();
        foreach (var a in data.Accounts)
            Accounts.Add(new SalesmanAccountRow(a, a.UserId == 0 ? _loc["Salesman.Unassigned"] : a.Name));
    }

    // ═══ the account itself — cash, card, close ═══

    /// <summary>Records this salesman's cash and card for the shift. The difference and the
    /// posted state are read straight back from the server.</summary>
    [RelayCommand]
    private async Task SaveCashAsync(SalesmanAccountRow? row)
    {
        if (row is null || SelectedShift is not { } shift) return;
        // The unassigned bucket has no person to hold cash, so nothing can be entered for it.
        if (row.UserId == 0)
        {
            StatusMessage = _loc["Salesman.AssignFirst"];
            return;
        }
        if (!_permissions.CanEdit(PermissionModule.ShiftFix)) { StatusMessage = _loc["ShiftFix.NoPermission"]; return; }
        // A blank field counts as 0, so cash can be saved without card and the other way round.
        if (!DaySheetViewModel.Num(string.IsNullOrWhiteSpace(row.CashText) ? "0" : row.CashText, out var cash)
            || !DaySheetViewModel.Num(string.IsNullOrWhiteSpace(row.CardText) ? "0" : row.CardText, out var card))
        {
            StatusMessage = string.Format(_loc["ShiftFix.BadNumber"], row.CashText);
            return;
        }

        try
        {
            await _ops.SaveSalesmanCashAsync(new RetailPOS.Application.DTOs.SaveSalesmanCashDto(shift.Id, row.UserId, cash, card, null));
            await RefreshAccountsAsync();
            // RefreshAccountsAsync rebuilt the collection, so row still holds the old DTO. The
            // difference is read from the fresh row.
            var fresh = Accounts.FirstOrDefault(a => a.UserId == row.UserId);
            StatusMessage = string.Format(_loc["Salesman.Saved"], row.Name, fresh?.Dto.Difference.ToString("N0") ?? "0");
        }
        catch (Exception ex) { StatusMessage = UserMessage.From(ex); }
    }

    [RelayCommand]
    private async Task UnpostAsync(SalesmanAccountRow? row)
    {
        // Only a posted variance can be reversed, and reversing needs delete rights, not edit.
        if (row is null || SelectedShift is not { } shift || !row.Dto.Posted) return;
        if (!_permissions.CanDelete(PermissionModule.ShiftFix)) { StatusMessage = _loc["ShiftFix.NoPermission"]; return; }
        if (!ConfirmPrompt.Ask(string.Format(_loc["Salesman.ConfirmUnpost"], row.Name))) return;
        try
        {
            await _ops.UnpostSalesmanVarianceAsync(shift.Id, row.UserId);
            await RefreshAccountsAsync();
            StatusMessage = string.Format(_loc["Salesman.Unposted"], row.Name);
        }
        catch (Exception ex) { StatusMessage = UserMessage.From(ex); }
    }

    [RelayCommand]
    private async Task PostAsync(SalesmanAccountRow? row)
    {
        if (row is null || SelectedShift is not { } shift || row.UserId == 0) return;
        // Either approve or edit rights are enough to post.
        if (!_permissions.CanApprove(PermissionModule.ShiftFix) && !_permissions.CanEdit(PermissionModule.ShiftFix))
        { StatusMessage = _loc["ShiftFix.NoPermission"]; return; }
        try
        {
            await _ops.PostSalesmanVarianceAsync(shift.Id, row.UserId);
            await RefreshAccountsAsync();
            StatusMessage = string.Format(_loc["Salesman.Posted"], row.Name, row.Dto.Difference.ToString("N0"));
        }
        catch (Exception ex) { StatusMessage = UserMessage.From(ex); }
    }
}

/// <summary>A salesman for the combo box. UserId null is "nobody yet".</summary>
public sealed record SalesmanChoice(int? UserId, string Name);

/// <summary>
/// One pump line on the left of the screen, with the salesman assigned to that pump.
/// </summary>
public sealed partial class SalesmanPumpRow : ObservableObject
{
    private readonly SalesmanCashViewModel _owner;

    public SalesmanPumpRow(RetailPOS.Application.DTOs.PumpSalesmanDto dto, SalesmanChoice salesman, SalesmanCashViewModel owner)
    {
        _owner = owner;
        PumpId = dto.PumpId;
        PumpName = dto.PumpName;
        Nozzles = dto.Nozzles;
        // Sets the backing field rather than the property, so building the row does not raise
        // OnSalesmanChanged and nothing is saved. Slip rows set the property instead and rely on
        // _loading.
        this.salesman = salesman;
    }

    public int PumpId { get; }
    public string PumpName { get; }
    public string? Nozzles { get; }

    [ObservableProperty] private SalesmanChoice salesman;
    /// <summary>
    /// Every change, including the user's, saves at once without waiting; errors end up in the
    /// owner's StatusMessage.
    /// </summary>
    partial void OnSalesmanChanged(SalesmanChoice value) => _ = _owner.AssignPumpAsync(this);
}

public sealed partial class SalesmanSlipRow : ObservableObject
{
    private readonly SalesmanCashViewModel _owner;

    public SalesmanSlipRow(RetailPOS.Application.DTOs.NozzleCreditSaleDto dto, SalesmanCashViewModel owner)
    { _owner = owner; Dto = dto; }

    public RetailPOS.Application.DTOs.NozzleCreditSaleDto Dto { get; }
    public int Id => Dto.Id;

    [ObservableProperty] private SalesmanChoice salesman;
    partial void OnSalesmanChanged(SalesmanChoice value) => _ = _owner.AssignSlipAsync(this);
}
