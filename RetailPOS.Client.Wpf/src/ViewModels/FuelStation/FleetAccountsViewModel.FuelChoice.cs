using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>Fleet customers: credit totals, collection reminders and per-liter discount rates.</summary>
public partial class FleetAccountsViewModel : ObservableObject
{
#if LEGACY_DUPLICATE
    public const string OverdueDaysSetting = "FuelStation.FleetOverdueDays";
    public const string NotifySetting = "FuelStation.NotifyFleetOnFill";

    private readonly IPumpOperationsApiClient _api;
    private readonly ISystemSettingsApiClient _settings;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private bool _loading;

    public ObservableCollection<FleetAccountDto> Accounts { get; } = new();
    public ObservableCollection<FleetRateDto> Rates { get; } = new();
    public ObservableCollection<FuelChoice> FuelChoices { get; } = new();

    [ObservableProperty]
    private FleetAccountDto? selectedAccount;

    [ObservableProperty]
    private FleetRateDto? selectedRate;

    [ObservableProperty]
    private FuelChoice? selectedFuel;

    [ObservableProperty]
    private string discountText = string.Empty;

    [ObservableProperty]
    private bool notifyOnFill;

    [ObservableProperty]
    private string overdueDaysText = string.Empty;

    [ObservableProperty]
    private string? statusMessage;

    public FleetAccountsViewModel(
        IPumpOperationsApiClient api,
        ISystemSettingsApiClient settings,
        PermissionContext permissions,
        LocalizationService loc)
    {
        _api = api;
        _settings = settings;
        _permissions = permissions;
        _loc = loc;
        // Not awaited: the view model is returned before loading finishes, and RefreshAsync puts
        // any load failure into StatusMessage.
        RefreshAsync();
    }

    private async Task SaveSettingAsync(string key, string value)
    {
        try
        {
            await _settings.SetValueAsync(key, value);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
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
                NotifyOnFill = bool.TryParse(notify, out var on) && on;
                var days = await _settings.GetValueAsync(OverdueDaysSetting);
                OverdueDaysText = days ?? string.Empty;

                // Filled only once. Later refreshes keep the fuel list and the current fuel
                // selection, and only reload accounts and rates.
                if (FuelChoices.Count == 0)
                {
                    FuelChoices.Add(new FuelChoice(null, _loc["Fleet.AllFuels"]));
                    var prices = await _api.GetFuelProductPricesAsync();
                    foreach (var p in prices)
                        FuelChoices.Add(new FuelChoice(p.ProductId, p.ProductName));
                    SelectedFuel = FuelChoices[0];
                }

                // Selection is kept by CustomerId, not by reference, because Clear drops the old
                // DTO instances. If the customer is gone, the selection becomes null.
                var keep = SelectedAccount?.CustomerId;
                Accounts.Clear();
                foreach (var a in await _api.GetFleetAccountsAsync())
                    Accounts.Add(a);
                SelectedAccount = Accounts.FirstOrDefault(a => a.CustomerId == keep);

                Rates.Clear();
                foreach (var r in await _api.GetFleetRatesAsync())
                    Rates.Add(r);
            }
            catch (Exception ex)
            {
                StatusMessage = ex.Message;
            }
        }
        finally
        {
            _loading = false;
        }
    }

    partial void OnNotifyOnFillChanged(bool value)
    {
        // Set only while RefreshAsync runs, so loading the stored value into NotifyOnFill does not
        // write the same value straight back to settings.
        if (_loading) return;
        // Fire-and-forget: a failed save only shows in StatusMessage, and the checkbox stays
        // changed.
        _ = SaveSettingAsync(NotifySetting, value ? "true" : "false");
    }

    [RelayCommand]
    private async Task SaveOverdueDaysAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.Fleet))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }

        // An empty or whitespace value is allowed and saved as an empty string. Otherwise it must
        // be a whole number of days, zero or more.
        if (!string.IsNullOrWhiteSpace(OverdueDaysText))
        {
            if (!int.TryParse(OverdueDaysText, out var days) || days < 0)
            {
                StatusMessage = _loc["Fleet.OverdueInvalid"];
                return;
            }
        }

        // SaveSettingAsync catches its own errors, so "Saved" can overwrite a failure message. The
        // refresh then reloads the stored value.
        await SaveSettingAsync(OverdueDaysSetting, OverdueDaysText.Trim());
        StatusMessage = _loc["CashDrops.Saved"];
        await RefreshAsync();
    }

    [RelayCommand]
    private Task RemindSelectedAsync()
        => SelectedAccount == null ? Task.CompletedTask : RemindAsync(new[] { SelectedAccount.CustomerId });

    [RelayCommand]
    private Task RemindOverdueAsync()
        => RemindAsync(Accounts.Where(a => a.OverdueAmount > 0).Select(a => a.CustomerId).ToList());

    private async Task RemindAsync(IReadOnlyList<int> customerIds)
    {
        if (customerIds.Count == 0)
        {
            StatusMessage = _loc["Fleet.NoneToRemind"];
            return;
        }
        try
        {
            var res = await _api.SendFleetRemindersAsync(customerIds);
            // The format takes the sent count as {0} and the skipped count as {1}. Any problem
            // texts are appended after it, separated by spaces.
            StatusMessage = string.Format(_loc["Fleet.RemindersSent"], res.Sent, res.Skipped)
                            + (res.Problems.Count > 0 ? " " + string.Join(" ", res.Problems) : "");
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Clicking a rate loads its customer, fuel and discount into the editor. A later SaveRate for
    /// that customer and fuel then updates that same rate.
    /// </summary>
    partial void OnSelectedRateChanged(FleetRateDto? value)
    {
        if (value == null) return;
        SelectedAccount = Accounts.FirstOrDefault(a => a.CustomerId == value.CustomerId);
        SelectedFuel = FuelChoices.FirstOrDefault(f => f.ProductId == value.ProductId);
        // Format "0.##" drops trailing zeros, so 2.50 shows as "2.5". It also rounds past two
        // decimals, so 0.125 shows as "0.13".
        DiscountText = value.DiscountPerLiter.ToString("0.##");
    }

    [RelayCommand]
    private async Task SaveRateAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.Fleet))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }

        if (SelectedAccount == null)
        {
            StatusMessage = _loc["Fleet.PickCustomer"];
            return;
        }

        if (!decimal.TryParse(DiscountText, out var discount) || discount < 0)
        {
            StatusMessage = _loc["Fleet.DiscountInvalid"];
            return;
        }

        try
        {
            // A null SelectedFuel or the first choice both give ProductId null, so they match the
            // all-fuels rate. When a rate matches, its Id is sent so it is updated instead of
            // duplicated.
            var existing = Rates.FirstOrDefault(r => r.CustomerId == SelectedAccount.CustomerId && r.ProductId == SelectedFuel?.ProductId);
            await _api.SaveFleetRateAsync(new SaveFleetRateDto(
                existing?.Id, SelectedAccount.CustomerId, SelectedFuel?.ProductId, discount, true));
            StatusMessage = _loc["CashDrops.Saved"];
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task DeleteRateAsync()
    {
        // The null check comes before the permission check, so with no rate selected nothing
        // happens and no message is shown.
        if (SelectedRate == null) return;
        if (!_permissions.CanDelete(PermissionModule.Fleet))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }

        try
        {
            await _api.DeleteFleetRateAsync(SelectedRate.Id);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
#endif
}

/// <summary>Fuel selector entry; ProductId null means all fuels.</summary>
public record FuelChoice(int? ProductId, string Name)
{
    public override string ToString() => Name;
}
