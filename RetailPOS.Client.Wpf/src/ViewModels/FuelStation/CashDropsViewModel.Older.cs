/*
 * Records cash taken out of the drawer during a terminal's open shift, either as a safe drop or as
 * a bank deposit. RefreshAsync finds the open shift, loads the account choices, lists the shift's
 * movements with their kind codes swapped for titles, and reloads the expected closing cash and
 * the total taken out. SaveAsync and DeleteAsync check permissions and input, call the API, then
 * refresh so the list and totals match the server. The selected kind decides whether BankChoice
 * offers bank or cash accounts.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Pairs a stored kind code with its localized title; ToString returns the title so a bound list
/// shows it.
/// </summary>
public record CashDropKindOption(string Kind, string Title)
{
    public override string ToString() => Title;
}

public partial class CashDropsViewModel : ObservableObject
{
    private readonly IPumpOperationsApiClient _api;
    private readonly IShiftApiClient _shiftApi;
    private readonly IAccountingApiClient _accountingApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;

    public ObservableCollection<CashDropKindOption> KindOptions { get; }
    public ObservableCollection<ShiftCashMovementDto> Movements { get; } = new();
    public BankAccountChoice BankChoice { get; } = new();

    [ObservableProperty] private CashDropKindOption selectedKind;
    [ObservableProperty] private string amountText = string.Empty;
    [ObservableProperty] private string? slipNo;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private ShiftCashMovementDto? selectedMovement;
    [ObservableProperty] private int? shiftSessionId;
    [ObservableProperty] private bool noOpenShift;
    [ObservableProperty] private decimal expectedCash;
    [ObservableProperty] private decimal totalOut;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public CashDropsViewModel(
        IPumpOperationsApiClient api,
        IShiftApiClient shiftApi,
        IAccountingApiClient accountingApi,
        UserSessionService session,
        PermissionContext permissions,
        LocalizationService loc)
    {
        _api = api;
        _shiftApi = shiftApi;
        _accountingApi = accountingApi;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        // The codes "SafeDrop" and "BankDeposit" are compared as literal strings elsewhere in this
        // class, so renaming one here means changing those checks too.
        KindOptions = new ObservableCollection<CashDropKindOption>
        {
            new("SafeDrop", _loc["CashDrops.KindSafeDrop"]),
            new("BankDeposit", _loc["CashDrops.KindBankDeposit"])
        };
        // Assigning the field skips OnSelectedKindChanged; RefreshAsync sets the BankChoice mode
        // once the accounts are loaded.
        selectedKind = KindOptions[0];
        // Not awaited; RefreshAsync catches its own exceptions and shows them in StatusMessage.
        _ = RefreshAsync();
    }

    /// <summary>
    /// A bank deposit switches the account choice to bank accounts, and any other kind uses cash
    /// accounts.
    /// </summary>
    partial void OnSelectedKindChanged(CashDropKindOption value)
        => BankChoice.SetMode(value.Kind == "BankDeposit" ? "Bank" : "Cash");

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            ShiftSessionId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            NoOpenShift = ShiftSessionId is null;
            await BankChoice.LoadAsync(_accountingApi);
            BankChoice.SetMode(SelectedKind.Kind == "BankDeposit" ? "Bank" : "Cash");
            Movements.Clear();
            if (ShiftSessionId is int sid)
            {
                foreach (var m in await _api.GetCashMovementsAsync(sid))
                    Movements.Add(m with { Kind = KindOptions.FirstOrDefault(k => k.Kind == m.Kind)?.Title ?? m.Kind });
                var shift = await _shiftApi.GetShiftSummaryAsync(sid);
                // Updated only when a shift is open; with no shift ExpectedCash keeps its last
                // value.
                ExpectedCash = shift.ExpectedClosingCash;
            }
            // Sums every listed movement whatever its kind; with no shift the list is empty and
            // the total is 0.
            TotalOut = Movements.Sum(m => m.Amount);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.FsCashDrops))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        if (ShiftSessionId is not int sid)
        {
            StatusMessage = _loc["CashDrops.NoShift"];
            return;
        }
        // Empty, non-numeric, zero and negative amounts are all rejected here.
        if (!decimal.TryParse(AmountText, out var amount) || amount <= 0)
        {
            StatusMessage = _loc["CashDrops.EnterAmount"];
            return;
        }
        // Checked against ExpectedCash from the last refresh; with 500.00 expected, entering 650
        // shows the message with "500.00" and nothing is sent.
        if (amount > ExpectedCash)
        {
            StatusMessage = string.Format(_loc["CashDrops.MoreThanDrawer"], ExpectedCash.ToString("N2"));
            return;
        }
        IsBusy = true;
        try
        {
            await _api.RecordCashMovementAsync(new CreateShiftCashMovementDto(
                sid, SelectedKind.Kind, amount, _session.UserId ?? 0,
                BankChoice.IdFor(SelectedKind.Kind == "BankDeposit" ? "Bank" : "Cash"), SlipNo, Notes));
            AmountText = string.Empty;
            SlipNo = Notes = null;
            StatusMessage = _loc["CashDrops.Saved"];
            // Reloads the list and ExpectedCash, so the limit for the next save includes this
            // movement.
            await RefreshAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Returns silently when no row is selected.
        if (SelectedMovement is null) return;
        if (!_permissions.CanDelete(PermissionModule.FsCashDrops))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            await _api.DeleteCashMovementAsync(SelectedMovement.Id);
            await RefreshAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}
