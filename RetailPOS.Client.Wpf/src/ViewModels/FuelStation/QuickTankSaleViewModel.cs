/*
 * Records quick fuel sales from a chosen tank and lets the operator take back sales made in this
 * session. The constructor starts InitializeAsync without awaiting it. That call loads active
 * tanks and credit vehicles, then looks up the shift open on the session's terminal. Choosing a
 * tank fetches that product's current price. Changing liters or price raises TotalAmount.
 * SaveAsync checks its inputs and posts the sale to the open shift through the fuel API, then puts
 * the result at the top of RecentSales. DeleteSaleAsync voids that sale's invoice through the
 * sales API and removes it from the list.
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

// Quick tank sale screen for fuel sales.
public partial class QuickTankSaleViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly IShiftApiClient _shiftApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly ISalesApiClient _sales;
    /// <summary>
    /// Receives the prompt text and returns whether the operator agreed; falls back to
    /// ConfirmPrompt.Ask when the caller passes none.
    /// </summary>
    private readonly Func<string, bool> _confirm;

    public ObservableCollection<TankDto> TankOptions { get; } = new();
    public ObservableCollection<CreditVehicleDto> CreditVehicleOptions { get; } = new();
    public ObservableCollection<QuickTankSaleResultDto> RecentSales { get; } = new();

    [ObservableProperty] private TankDto? selectedTank;
    [ObservableProperty] private decimal liters;
    [ObservableProperty] private decimal unitPrice;
    [ObservableProperty] private string selectedPaymentMode;
    [ObservableProperty] private CreditVehicleDto? selectedCreditVehicle;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private bool noOpenShift;
    [ObservableProperty] private int? shiftSessionId;
    [ObservableProperty] private string statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string soldAtText = string.Empty;

    public ObservableCollection<string> PaymentModeOptions { get; }

    public QuickTankSaleViewModel(IFuelStationApiClient fuelApi,
        IShiftApiClient shiftApi,
        UserSessionService session,
        PermissionContext permissions,
        ISalesApiClient? sales = null,
        Func<string, bool>? confirm = null)
    {
        // When no sales client is passed this stays null, and DeleteSaleAsync then returns without
        // doing anything.
        _sales = sales!;
        _confirm = confirm ?? ConfirmPrompt.Ask;
        _fuelApi = fuelApi;
        _shiftApi = shiftApi;
        _session = session;
        _permissions = permissions;
        PaymentModeOptions = new ObservableCollection<string> { "Cash", "Card", "Bank", "Wallet" };
        // Starts on "Cash", the first entry in PaymentModeOptions.
        SelectedPaymentMode = "Cash";
        // Not awaited, so the constructor returns before the lists are filled; InitializeAsync
        // catches its own errors and reports them through StatusMessage.
        _ = InitializeAsync();
    }

    // Take back a quick fuel sale: after confirmation its invoice is voided
    // and it is removed from the recent sales list.
    [RelayCommand]
    private async Task DeleteSaleAsync(QuickTankSaleResultDto sale)
    {
        if (sale is null || _sales is null) return;
        // Delete permission on either Invoice or Fuel is enough to take back a sale.
        if (!_permissions.CanDelete(PermissionModule.Invoice)
            && !_permissions.CanDelete(PermissionModule.Fuel))
        {
            StatusMessage = "You don't have permission to take back a sale.";
            return;
        }
        if (!_confirm($"Take back the sale {sale.InvoiceNo}: {sale.Liters:N2} L {sale.ProductName}, {sale.TotalAmount:N2}?"))
            return;
        try
        {
            await _sales.VoidInvoiceAsync(sale.SalesInvoiceId,
                _session.UserId ?? 0, "Quick tank sale taken back");
            // The sale is removed only after the void call returns; if it throws, the sale stays
            // listed and the error text is shown.
            RecentSales.Remove(sale);
            StatusMessage = $"Sale {sale.InvoiceNo} taken back.";
        }
        catch (Exception ex) { StatusMessage = UserMessage.From(ex); }
    }

    /// <summary>
    /// Computed on each read rather than stored, e.g. 12.5 L at 3.20 gives 40.00; the two change
    /// handlers below raise its notification because nothing else does.
    /// </summary>
    public decimal TotalAmount => Liters * UnitPrice;

    /// <summary>
    /// Quick reselection can leave several price requests in flight at once; RefreshUnitPriceAsync
    /// discards replies for a tank that is no longer selected.
    /// </summary>
    partial void OnSelectedTankChanged(TankDto? value) => _ = RefreshUnitPriceAsync();
    partial void OnLitersChanged(decimal value) => OnPropertyChanged(nameof(TotalAmount));
    partial void OnUnitPriceChanged(decimal value) => OnPropertyChanged(nameof(TotalAmount));

    private async Task RefreshUnitPriceAsync()
    {
        // A zero price keeps SaveAsync blocked until a tank with a price is chosen.
        if (SelectedTank is null) { UnitPrice = 0; return; }
        // A reply is applied only if its tank is still the selected one.
        var tank = SelectedTank;
        try
        {
            var current = await _fuelApi.GetCurrentFuelPriceAsync(tank.ProductId);
            // The comparison is by object identity, so a tank object from an earlier load never
            // counts as the current one.
            if (!ReferenceEquals(tank, SelectedTank)) return;
            UnitPrice = current;
        }
        catch (Exception ex)
        {
            if (!ReferenceEquals(tank, SelectedTank)) return;
            // On failure UnitPrice is zeroed, so Save is blocked rather than using another tank's price.
            UnitPrice = 0;
            StatusMessage = "Could not fetch the current price: " + ex.Message;
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            var tanks = await _fuelApi.GetTanksAsync();
            TankOptions.Clear();
            // Selecting the first active tank starts its price fetch; with no active tanks
            // SelectedTank becomes null and UnitPrice drops to 0.
            foreach (var t in tanks.Where(t => t.IsActive)) TankOptions.Add(t);
            SelectedTank = TankOptions.FirstOrDefault();

            var vehicles = await _fuelApi.GetCreditVehiclesAsync();
            CreditVehicleOptions.Clear();
            foreach (var v in vehicles.Where(v => v.IsActive)) CreditVehicleOptions.Add(v);

            var openShift = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            ShiftSessionId = openShift;
            // A null shift id both sets NoOpenShift and makes SaveAsync refuse to record.
            NoOpenShift = openShift is null;

            await LoadRecentAsync();
        }
        catch (Exception ex)
        {
            // A failure skips the remaining load steps, but lists already filled keep their
            // contents.
            StatusMessage = "Could not load this screen: " + ex.Message + " - press Refresh to try again.";
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => InitializeAsync();

    private Task LoadRecentAsync()
    {
        // Recent sales are kept locally: each sale recorded in this session is
        // inserted into RecentSales from the result of RecordQuickTankSaleAsync.
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Checks run in this order, and the first failing one sets the message and returns before
        // any request is sent.
        if (!_permissions.CanAdd(PermissionModule.Fuel))
        {
            StatusMessage = "You don't have permission to record fuel sales.";
            return;
        }
        if (SelectedTank is null)
        {
            StatusMessage = "Select a tank first.";
            return;
        }
        if (Liters <= 0)
        {
            StatusMessage = "Enter liters greater than zero.";
            return;
        }
        if (UnitPrice <= 0)
        {
            StatusMessage = "Enter a unit price greater than zero.";
            return;
        }
        if (ShiftSessionId is null)
        {
            StatusMessage = "No shift is open on this terminal - open one before recording a sale.";
            return;
        }
        // Optional "Sold At" override; blank leaves it unset.
        DateTime? soldAt = null;
        if (!string.IsNullOrWhiteSpace(SoldAtText))
        {
            // The accepted date and time formats are whatever
            // TankDryOutCountViewModel.TryParseTime allows; the message only shows one example.
            if (!TankDryOutCountViewModel.TryParseTime(SoldAtText, out var parsedSoldAt))
            {
                StatusMessage = "Enter the date/time like 2026-11-10 08:30.";
                return;
            }
            soldAt = parsedSoldAt;
        }

        // The finally block clears IsBusy on both success and failure.
        IsBusy = true;
        try
        {
            var dto = new CreateQuickTankSaleDto(
                TankId: SelectedTank.Id,
                Liters: Liters,
                UnitPrice: UnitPrice,
                PaymentMode: SelectedPaymentMode,
                CreditVehicleId: SelectedCreditVehicle?.Id,
                Notes: string.IsNullOrWhiteSpace(Notes) ? null : Notes!.Trim(),
                SoldAt: soldAt);
            // The sale is posted to the shift open on this terminal.
            var result = await _fuelApi.RecordQuickTankSaleAsync(dto, _session.UserId ?? 1, ShiftSessionId!.Value);

            // Inserting at index 0 keeps the newest sale at the top of the list.
            RecentSales.Insert(0, result);
            // SelectedCreditVehicle must still be set here, since it is cleared only after the
            // message is built.
            StatusMessage = SelectedCreditVehicle is not null
                ? $"Saved {result.InvoiceNo} - {result.Liters:N1} L of {result.ProductName} from {result.TankName}, {CurrencyDisplay.Symbol} {result.TotalAmount:N2} on credit ({SelectedCreditVehicle.PlateNumber})."
                : $"Saved {result.InvoiceNo} - {result.Liters:N1} L of {result.ProductName} from {result.TankName}, {CurrencyDisplay.Symbol} {result.TotalAmount:N2}.";

            // Reset entry fields for the next sale but keep tank, payment mode, shift.
            Liters = 0;
            SelectedCreditVehicle = null;
            Notes = null;
            // Keep UnitPrice — the operator may continue selling at the same price.
        }
        catch (Exception ex)
        {
            // The entry fields keep their values on failure, so the operator can retry without
            // retyping.
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
