/*
 * Manages cash taken out of the drawer during this terminal's open shift, either as safe drops or
 * bank deposits. RefreshAsync finds the open shift, loads the bank account choices, lists the
 * shift's cash movements and reads the expected closing cash from the shift summary. Edit copies a
 * selected movement into the form fields. SaveAsync then either updates that movement or records a
 * new one, clears the form and refreshes. DeleteAsync asks for confirmation before removing the
 * selected movement, and every command shows a caught exception's message in StatusMessage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class CashDropsViewModel : ObservableObject
{
    private readonly IPumpOperationsApiClient _api;
    private readonly IShiftApiClient _shiftApi;
    private readonly IAccountingApiClient _accountingApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Asks the user a yes/no question before a deletion. It falls back to ConfirmPrompt.Ask when
    /// the constructor receives null, so a caller can supply another function.
    /// </summary>
    private readonly Func<string, bool> _confirm;

    public CashDropsViewModel(IPumpOperationsApiClient api, IShiftApiClient shiftApi, IAccountingApiClient accountingApi,
        UserSessionService session, PermissionContext permissions, LocalizationService loc, Func<string, bool>? confirm = null)
    {
        _confirm = confirm ?? ConfirmPrompt.Ask;
        _api = api;
        _shiftApi = shiftApi;
        _accountingApi = accountingApi;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        KindOptions = new ObservableCollection<CashDropKindOption>
        {
            new("SafeDrop", _loc["CashDrops.KindSafeDrop"]),
            new("BankDeposit", _loc["CashDrops.KindBankDeposit"]),
        };
        // Assigns the backing field directly, so OnSelectedKindChanged does not run yet;
        // RefreshAsync sets the bank mode itself after loading the accounts.
        selectedKind = KindOptions[0];
        // Starts loading without awaiting; RefreshAsync catches its own exceptions and puts them
        // in StatusMessage.
        _ = RefreshAsync();
    }

    public ObservableCollection<ShiftCashMovementDto> Movements { get; } = new();
    public ObservableCollection<CashDropKindOption> KindOptions { get; }
    public BankAccountChoice BankChoice { get; } = new();
    public bool IsEditing => EditingMovement is not null;

    [RelayCommand]
    private void Edit()
    {
        var m = SelectedMovement;
        if (m is null) return;
        EditingMovement = m;
        // Listed movements carry the localized title in Kind (see RefreshAsync), so the match
        // tries the title and also the raw code. If neither matches, the current kind is kept.
        SelectedKind = KindOptions.FirstOrDefault(k => k.Title == m.Kind || k.Kind == m.Kind) ?? SelectedKind;
        // "0.##" drops trailing zeros in the current culture, e.g. 150.50 becomes "150.5".
        AmountText = m.Amount.ToString("0.##");
        SlipNo = m.SlipNo; Notes = m.Notes;
        // Uses the same invariant "yyyy-MM-dd HH:mm" format as the default and the reset values of
        // MovedAtText.
        MovedAtText = m.MovedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        StatusMessage = _loc["CashDrops.Editing"];
    }

    [RelayCommand]
    private void CancelEdit()
    {
        EditingMovement = null;
        AmountText = string.Empty; SlipNo = Notes = null;
        MovedAtText = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        StatusMessage = null;
    }

    [ObservableProperty] private CashDropKindOption? selectedKind;
    [ObservableProperty] private string amountText = string.Empty;
    [ObservableProperty] private string? slipNo;
    [ObservableProperty] private string? notes;
    [ObservableProperty]
    private string movedAtText = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    [ObservableProperty] private ShiftCashMovementDto? selectedMovement;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing))]
    private ShiftCashMovementDto? editingMovement;

    [ObservableProperty] private int? shiftSessionId;
    [ObservableProperty] private bool noOpenShift;
    [ObservableProperty] private decimal expectedCash;
    [ObservableProperty] private decimal totalOut;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    partial void OnSelectedKindChanged(CashDropKindOption? value)
    {
        // Bank deposits take their account from the bank list, safe drops from the cash list.
        BankChoice.SetMode(value!.Kind == "BankDeposit" ? "Bank" : "Cash");
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            ShiftSessionId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            NoOpenShift = ShiftSessionId is null;
            await BankChoice.LoadAsync(_accountingApi);
            BankChoice.SetMode(SelectedKind!.Kind == "BankDeposit" ? "Bank" : "Cash");

            Movements.Clear();
            if (ShiftSessionId is { } id)
            {
                // Each record is copied with `with`, replacing the kind code by its localized
                // title for display; an unknown code is kept as it is.
                foreach (var m in await _api.GetCashMovementsAsync(id))
                    Movements.Add(m with
                    {
                        Kind = KindOptions.FirstOrDefault(k => k.Kind == m.Kind)?.Title ?? m.Kind,
                    });
                var summary = await _shiftApi.GetShiftSummaryAsync(id);
                ExpectedCash = summary.ExpectedClosingCash;
            }
            // Sums all listed movements of both kinds; with no open shift the list is empty and
            // the total is 0.
            TotalOut = Movements.Sum(m => m.Amount);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.DropCash)) { StatusMessage = _loc["CashDrops.NoPermission"]; return; }
        if (ShiftSessionId is not { } shiftId) { StatusMessage = _loc["CashDrops.NoShift"]; return; }
        // Parses with the current culture. Unparseable, zero or negative input stops here.
        if (!decimal.TryParse(AmountText, out var amount) || amount <= 0)
        {
            StatusMessage = _loc["CashDrops.EnterAmount"];
            return;
        }
        // A cash drop can't exceed what's in the drawer — otherwise the
        // drawer would go negative.
        if (amount > ExpectedCash + (EditingMovement?.Amount ?? 0m))
        {
            StatusMessage = string.Format(_loc["CashDrops.MoreThanDrawer"], ExpectedCash.ToString("N2"));
            return;
        }
        // Reuses TankDryOutCountViewModel's time parser for the typed date and time.
        if (!TankDryOutCountViewModel.TryParseTime(MovedAtText, out var at))
        {
            StatusMessage = _loc["Common.BadDateTime"];
            return;
        }
        IsBusy = true;
        try
        {
            // A missing user id is sent as 0. The account id is taken from BankChoice for the mode
            // that matches the kind.
            var dto = new CreateShiftCashMovementDto(shiftId, SelectedKind!.Kind, amount, _session.UserId.GetValueOrDefault(),
                BankChoice.IdFor(SelectedKind.Kind == "BankDeposit" ? "Bank" : "Cash"),
                SlipNo, Notes, at);
            // The local decides between update and create, and EditingMovement is cleared only
            // after the call succeeds.
            var editing = EditingMovement;
            if (editing is not null) await _api.UpdateCashMovementAsync(editing.Id, dto);
            else await _api.RecordCashMovementAsync(dto);
            // Resets the form the same way CancelEdit does, except that StatusMessage reports the
            // save.
            EditingMovement = null; AmountText = string.Empty; SlipNo = Notes = null;
            MovedAtText = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            StatusMessage = _loc["CashDrops.Saved"];
            // Reloads the list, the total and ExpectedCash, so the drawer limit in the next save
            // includes this movement.
            await RefreshAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedMovement is null) return;
        if (!_permissions.CanDelete(PermissionModule.DropCash)) { StatusMessage = _loc["CashDrops.NoPermission"]; return; }
        // Kind here is the displayed title, because Movements holds the converted records.
        if (!_confirm($"Remove this {SelectedMovement.Kind} of {SelectedMovement.Amount:N2}?")) return;
        try
        {
            await _api.DeleteCashMovementAsync(SelectedMovement.Id);
            await RefreshAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}

/// <summary>
/// Kind is the code sent to the API and compared against "BankDeposit"; Title is the localized
/// label, which ToString returns so a bound list displays it.
/// </summary>
public record CashDropKindOption(string Kind, string Title)
{
    public override string ToString() => Title;
}
