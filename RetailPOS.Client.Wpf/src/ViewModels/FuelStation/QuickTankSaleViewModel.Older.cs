/*
 * Drives a screen that records a fuel sale against a chosen tank through the fuel station API.
 * Construction starts an unawaited load of active tanks, active credit vehicles and the terminal's
 * open shift. Selecting a tank then fetches its price, and any change to liters or price re-raises
 * the computed total. Save checks permission, the inputs and the cached shift id, then sends a
 * create request. It puts the returned sale at the top of the recent list and clears the per-sale
 * inputs. Errors at each stage are shown in the status message rather than thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

// Quick Tank Sale: a fuelling with no pump hardware - pick a fuel tank,
// type the liters, and the unit price + total auto-fill.
public partial class QuickTankSaleViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly IShiftApiClient _shiftApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;

    [ObservableProperty] private TankDto? selectedTank;
    [ObservableProperty] private decimal liters;
    [ObservableProperty] private decimal unitPrice;
    [ObservableProperty] private string selectedPaymentMode;
    /// <summary>
    /// The selected vehicle is sent with the sale whatever payment mode is chosen; Save does not
    /// compare the two.
    /// </summary>
    [ObservableProperty] private CreditVehicleDto? selectedCreditVehicle;
    [ObservableProperty] private string? notes;
    /// <summary>
    /// Set only in InitializeAsync, as the mirror of ShiftSessionId; Save checks ShiftSessionId
    /// itself, not this flag.
    /// </summary>
    [ObservableProperty] private bool noOpenShift;
    [ObservableProperty] private int? shiftSessionId;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public ObservableCollection<TankDto> TankOptions { get; } = new();
    public ObservableCollection<CreditVehicleDto> CreditVehicleOptions { get; } = new();
    /// <summary>
    /// Kept only in memory, newest first; it is empty each time the screen opens.
    /// </summary>
    public ObservableCollection<QuickTankSaleResultDto> RecentSales { get; } = new();

    public QuickTankSaleViewModel(
        IFuelStationApiClient fuelApi,
        IShiftApiClient shiftApi,
        UserSessionService session,
        PermissionContext permissions)
    {
        _fuelApi = fuelApi;
        _shiftApi = shiftApi;
        _session = session;
        _permissions = permissions;
        PaymentModeOptions = new ObservableCollection<string> { "Cash", "Card", "Bank", "Wallet" };
        SelectedPaymentMode = "Cash";
        // Not awaited: InitializeAsync catches its own exceptions and reports them through
        // StatusMessage.
        _ = InitializeAsync();
    }

    public ObservableCollection<string> PaymentModeOptions { get; }

    /// <summary>
    /// Has no backing field, so the Liters and UnitPrice change hooks raise its notification; e.g.
    /// 12.5 L at 3.20 gives 40.00.
    /// </summary>
    public decimal TotalAmount => Liters * UnitPrice;

    /// <summary>
    /// Each tank change starts a separate price fetch and they are not cancelled; a reply is applied
    /// only if its tank is still the selected one.
    /// </summary>
    partial void OnSelectedTankChanged(TankDto? value) => _ = RefreshUnitPriceAsync();

    partial void OnLitersChanged(decimal value) => OnPropertyChanged(nameof(TotalAmount));

    partial void OnUnitPriceChanged(decimal value) => OnPropertyChanged(nameof(TotalAmount));

    private async Task RefreshUnitPriceAsync()
    {
        if (SelectedTank == null)
        {
            UnitPrice = 0m;
            return;
        }

        // The tank is captured before the await so the reply can be checked against whatever tank
        // is selected when it arrives.
        var tank = SelectedTank;
        try
        {
            var price = await _fuelApi.GetCurrentFuelPriceAsync(tank.ProductId);
            // E.g. the user picks tank A, then tank B before A's price returns: A's late reply is
            // discarded, so B never shows A's price.
            if (!ReferenceEquals(tank, SelectedTank)) return;
            UnitPrice = price;
        }
        catch (Exception ex)
        {
            if (!ReferenceEquals(tank, SelectedTank)) return;
            // On failure UnitPrice is zeroed, so Save is blocked rather than using another tank's price.
            UnitPrice = 0m;
            StatusMessage = $"Could not fetch the current price: {ex.Message}";
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            var tanks = await _fuelApi.GetTanksAsync();
            TankOptions.Clear();
            // Inactive tanks are left out, so they cannot be chosen for a sale.
            foreach (var t in tanks.Where(t => t.IsActive))
            {
                TankOptions.Add(t);
            }

            // Setting the tank here starts the first price fetch; with no active tanks this is
            // null and the price is set to 0.
            SelectedTank = TankOptions.FirstOrDefault();

            var creditVehicles = await _fuelApi.GetCreditVehiclesAsync();
            CreditVehicleOptions.Clear();
            foreach (var v in creditVehicles.Where(v => v.IsActive))
            {
                CreditVehicleOptions.Add(v);
            }

            // If an earlier call throws, this step is skipped and ShiftSessionId keeps its
            // previous value.
            var shiftId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            ShiftSessionId = shiftId;
            NoOpenShift = shiftId == null;

            await LoadRecentAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this screen: {ex.Message} - press Refresh to try again.";
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => InitializeAsync();

    private async Task LoadRecentAsync()
    {
        // Nothing persisted to load on open - the recent list
        // starts empty and fills as sales are recorded below.
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Permission is checked before any input, so a user without it sees only this message.
        if (!_permissions.CanAdd(PermissionModule.FuelStation))
        {
            StatusMessage = "You don't have permission to record fuel sales.";
            return;
        }

        if (SelectedTank == null) { StatusMessage = "Select a tank first."; return; }
        if (Liters <= 0m) { StatusMessage = "Enter liters greater than zero."; return; }
        if (UnitPrice <= 0m) { StatusMessage = "Enter a unit price greater than zero."; return; }
        // The shift id is copied to a local so the value checked here is the one passed to the API
        // below.
        var openShiftId = ShiftSessionId;
        if (openShiftId == null) { StatusMessage = "No shift is open on this terminal - open one before recording a sale."; return; }

        // Cleared in the finally block, so it drops back whether the request succeeds or fails.
        IsBusy = true;
        try
        {
            var dto = new CreateQuickTankSaleDto(
                SelectedTank.Id,
                Liters,
                UnitPrice,
                SelectedPaymentMode,
                SelectedCreditVehicle?.Id,
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());

            var result = await _fuelApi.RecordQuickTankSaleAsync(
                dto, _session.UserId ?? 1, openShiftId.Value);

            RecentSales.Insert(0, result);
            // The message is built before SelectedCreditVehicle is cleared below, so the credit
            // wording and plate number still refer to this sale.
            StatusMessage = SelectedCreditVehicle != null
                ? $"Saved {result.InvoiceNo} - {result.Liters:N1} L of {result.ProductName} from {result.TankName}, {CurrencyDisplay.Symbol} {result.TotalAmount:N2} on credit ({SelectedCreditVehicle.PlateNumber})."
                : $"Saved {result.InvoiceNo} - {result.Liters:N1} L of {result.ProductName} from {result.TankName}, {CurrencyDisplay.Symbol} {result.TotalAmount:N2}.";
            // Only the per-sale inputs are reset; the tank, price and payment mode stay as they
            // are for the next sale, and the total falls to 0.
            Liters = 0m;
            SelectedCreditVehicle = null;
            Notes = null;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
