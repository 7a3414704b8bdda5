/*
 * Loads fleet customer accounts, their per-liter fuel rates, the fuel product list and two station
 * settings through the API clients, and lets the user edit them. RefreshAsync refills the
 * collections, and the _loading flag stops property-change handlers from writing settings back
 * while it runs. Selecting an account rebuilds its vehicle list; selecting a rate copies its
 * values into the edit fields and selections, so SaveRateAsync then updates that rate instead of
 * adding one. Reminders go to the selected account or to all accounts with an overdue amount above
 * zero, and every outcome is reported through StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>The fleet accounts and how each is priced.</summary>
public partial class FleetAccountsViewModel : ObservableObject
{
    /// <summary>
    /// Keys of the two system settings read in RefreshAsync and written by SaveOverdueDaysAsync and
    /// OnNotifyOnFillChanged.
    /// </summary>
    public const string OverdueDaysSetting = "FuelStation.FleetOverdueDays";
    public const string NotifySetting = "FuelStation.NotifyFleetOnFill";

    private readonly IPumpOperationsApiClient _api;
    private readonly ISystemSettingsApiClient _settings;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    /// <summary>
    /// True only while RefreshAsync runs, so loading NotifyOnFill from the server does not save it
    /// straight back.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Asked before a rate is deleted; a false answer cancels. Defaults to ConfirmPrompt.Ask.
    /// </summary>
    private readonly Func<string, bool> _confirm;

    public ObservableCollection<FleetAccountDto> Accounts { get; } = new();
    public ObservableCollection<FleetRateDto> Rates { get; } = new();
    public ObservableCollection<FuelChoice> FuelChoices { get; } = new();

    [ObservableProperty] private FleetAccountDto? selectedAccount;
    [ObservableProperty] private FleetRateDto? selectedRate;
    [ObservableProperty] private FuelChoice? selectedFuel;
    [ObservableProperty] private string discountText = string.Empty;
    /// <summary>
    /// Optional; when null, FillVehiclesAsync returns at once, VehicleChoices stays empty and rates
    /// are saved with no vehicle.
    /// </summary>
    private readonly IFuelStationApiClient? _fuel;

    /// <summary>Cards of the customer being edited (their vehicles).</summary>
    private List<CreditVehicleDto> _allVehicles = new();
    public ObservableCollection<VehicleChoice> VehicleChoices { get; } = new();
    [ObservableProperty] private VehicleChoice? selectedVehicle;
    [ObservableProperty] private string fixedPriceText = string.Empty;
    [ObservableProperty] private bool notifyOnFill;
    [ObservableProperty] private string overdueDaysText = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;

    public FleetAccountsViewModel(IPumpOperationsApiClient api, ISystemSettingsApiClient settings,
        PermissionContext permissions, LocalizationService loc, Func<string, bool>? confirm = null,
        IFuelStationApiClient? fuel = null)
    {
        _fuel = fuel;
        _api = api;
        _settings = settings;
        _permissions = permissions;
        _loc = loc;
        _confirm = confirm ?? ConfirmPrompt.Ask;
        // Started without awaiting; RefreshAsync catches its own errors into StatusMessage.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Builds a null "all vehicles" entry followed by the customer's active vehicles, then keeps
    /// the previous vehicle if it is still listed, else picks the first entry. Example: vehicle 7
    /// is selected for customer 3; switching to customer 5 drops 7, so "all vehicles" is chosen.
    /// </summary>
    private async Task FillVehiclesAsync(int? customerId)
    {
        if (_fuel is null) return;
        try
        {
            // The full vehicle list is fetched once and cached; an empty result is fetched again
            // on the next call.
            if (_allVehicles.Count == 0) _allVehicles = await _fuel.GetCreditVehiclesAsync();
            var keep = SelectedVehicle?.Id;
            VehicleChoices.Clear();
            VehicleChoices.Add(new VehicleChoice(null, _loc["Fleet.AllVehicles"]));
            foreach (var v in _allVehicles.Where(v => v.CustomerId == customerId && v.IsActive))
                VehicleChoices.Add(new VehicleChoice(v.Id, v.PlateNumber));
            SelectedVehicle = VehicleChoices.FirstOrDefault(c => c.Id == keep) ?? VehicleChoices[0];
        }
        catch { /* shows when reachable */ }
    }

    private async Task SaveSettingAsync(string key, string value)
    {
        try { await _settings.SetValueAsync(key, value); }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        _loading = true;
        try
        {
            try
            {
                var notify = await _settings.GetValueAsync(NotifySetting);
                // A missing or unparsable value means false.
                NotifyOnFill = bool.TryParse(notify, out var n) && n;
                var days = await _settings.GetValueAsync(OverdueDaysSetting);
                OverdueDaysText = days ?? string.Empty;
                // Fuel choices are built only on the first refresh, with a null "all fuels" entry
                // first.
                if (FuelChoices.Count == 0)
                {
                    FuelChoices.Add(new FuelChoice(null, _loc["Fleet.AllFuels"]));
                    foreach (var p in await _api.GetFuelProductPricesAsync())
                        FuelChoices.Add(new FuelChoice(p.ProductId, p.ProductName));
                    SelectedFuel = FuelChoices[0];
                }
                // Reselects the same customer after reloading; if it is gone, SelectedAccount
                // becomes null and the vehicle list is rebuilt for no customer.
                var keep = SelectedAccount?.CustomerId;
                Accounts.Clear();
                foreach (var a in await _api.GetFleetAccountsAsync()) Accounts.Add(a);
                SelectedAccount = Accounts.FirstOrDefault(a => a.CustomerId == keep);

                Rates.Clear();
                foreach (var r in await _api.GetFleetRatesAsync()) Rates.Add(r);
            }
            catch (Exception ex) { StatusMessage = ex.Message; }
        }
        finally { _loading = false; }
    }

    [RelayCommand]
    private async Task SaveOverdueDaysAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.FuelStation)) { StatusMessage = _loc["CashDrops.NoPermission"]; return; }
        // Blank is allowed and saved as an empty value; otherwise the text must be a whole number
        // of zero or more, so "30" passes and "-1" or "2.5" fail.
        if (!string.IsNullOrWhiteSpace(OverdueDaysText)
            && (!int.TryParse(OverdueDaysText, out var d) || d < 0))
        {
            StatusMessage = _loc["Fleet.OverdueInvalid"];
            return;
        }
        await SaveSettingAsync(OverdueDaysSetting, OverdueDaysText.Trim());
        StatusMessage = _loc["CashDrops.Saved"];
        await RefreshAsync();
    }

    /// <summary>
    /// Does nothing when no account is selected.
    /// </summary>
    [RelayCommand] private Task RemindSelectedAsync() =>
        SelectedAccount is null ? Task.CompletedTask : RemindAsync(new[] { SelectedAccount.CustomerId });

    [RelayCommand] private Task RemindOverdueAsync() =>
        RemindAsync(Accounts.Where(a => a.OverdueAmount > 0).Select(a => a.CustomerId).ToList());

    private async Task RemindAsync(IReadOnlyList<int> customerIds)
    {
        // An empty list, such as no overdue accounts, only shows a message and makes no API call.
        if (customerIds.Count == 0) { StatusMessage = _loc["Fleet.NoneToRemind"]; return; }
        try
        {
            var r = await _api.SendFleetRemindersAsync(customerIds);
            // The localized format receives the sent and skipped counts; any problem texts are
            // appended, separated by spaces.
            StatusMessage = string.Format(_loc["Fleet.RemindersSent"], r.Sent, r.Skipped)
                + (r.Problems.Count > 0 ? " " + string.Join(" ", r.Problems) : "");
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task SaveRateAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.FuelStation)) { StatusMessage = _loc["CashDrops.NoPermission"]; return; }
        if (SelectedAccount is null) { StatusMessage = _loc["Fleet.PickCustomer"]; return; }
        // A blank discount is written back to the field as "0" before parsing.
        if (string.IsNullOrWhiteSpace(DiscountText)) DiscountText = "0";
        if (!decimal.TryParse(DiscountText, out var discount) || discount < 0)
        {
            StatusMessage = _loc["Fleet.DiscountInvalid"];
            return;
        }
        decimal? fixedPrice = null;
        // The fixed price is optional, but if given it must be above zero: blank gives null, "0"
        // is rejected.
        if (!string.IsNullOrWhiteSpace(FixedPriceText))
        {
            if (!decimal.TryParse(FixedPriceText, out var f) || f <= 0)
            {
                StatusMessage = _loc["Fleet.FixedInvalid"];
                return;
            }
            fixedPrice = f;
        }

        var vehicleId = SelectedVehicle?.Id;
        try
        {
            // Matches on customer, product and vehicle, with null meaning all fuels or all
            // vehicles; a match passes its Id so the existing rate is updated, otherwise a null Id
            // is sent for a new one.
            var existing = Rates.FirstOrDefault(r => r.CustomerId == SelectedAccount.CustomerId
                && r.ProductId == SelectedFuel?.ProductId
                && r.CreditVehicleId == vehicleId);
            await _api.SaveFleetRateAsync(new SaveFleetRateDto(
                existing?.Id, SelectedAccount.CustomerId, SelectedFuel?.ProductId,
                discount, true, vehicleId, fixedPrice));
            StatusMessage = _loc["CashDrops.Saved"];
            await RefreshAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task DeleteRateAsync()
    {
        if (SelectedRate is null) return;
        if (!_permissions.CanDelete(PermissionModule.FuelStation)) { StatusMessage = _loc["CashDrops.NoPermission"]; return; }
        // A declined confirmation returns without a message.
        if (!_confirm($"Delete the fleet rate of {SelectedRate.CustomerName}?")) return;
        try
        {
            await _api.DeleteFleetRateAsync(SelectedRate.Id);
            await RefreshAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>
    /// Each account change rebuilds the vehicle list without awaiting it.
    /// </summary>
    partial void OnSelectedAccountChanged(FleetAccountDto? value)
        => _ = FillVehiclesAsync(value?.CustomerId);

    /// <summary>
    /// Fills the editor from the chosen rate so a following save finds the same rate through the
    /// match in SaveRateAsync.
    /// </summary>
    partial void OnSelectedRateChanged(FleetRateDto? value)
    {
        if (value is null) return;
        SelectedAccount = Accounts.FirstOrDefault(a => a.CustomerId == value.CustomerId);
        SelectedFuel = FuelChoices.FirstOrDefault(f => f.ProductId == value.ProductId);
        // "0.##" keeps at most two decimals, so 0.125 shows as "0.13" and 2.5 as "2.5".
        DiscountText = value.DiscountPerLiter.ToString("0.##");
        FixedPriceText = value.FixedPricePerLiter?.ToString("0.##") ?? string.Empty;
        // Changing the account reloads its vehicles; restore the row's one after.
        _ = FillVehiclesAsync(value.CustomerId).ContinueWith(_ =>
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                SelectedVehicle = VehicleChoices.FirstOrDefault(c => c.Id == value.CreditVehicleId)
                    ?? SelectedVehicle));
    }

    /// <summary>
    /// A toggle by the user is saved at once; the value set by RefreshAsync is not.
    /// </summary>
    partial void OnNotifyOnFillChanged(bool value)
    {
        if (!_loading) _ = SaveSettingAsync(NotifySetting, value ? "true" : "false");
    }
}
