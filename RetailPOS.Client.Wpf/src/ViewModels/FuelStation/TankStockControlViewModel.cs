/*
 * A fuel station screen loads the tank-variance pools, variance postings, tank forecasts and the
 * loss/gain alarm percentage from the API and settings clients into bindable lists and properties.
 * A refresh runs when the view model is constructed and again after each successful variance
 * posting. Booking a variance needs a selected pool and approve rights. Saving the alarm needs
 * edit rights. Every command reports failures by putting the exception message in StatusMessage
 * instead of rethrowing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Tank control desk: per-tank variance pools, variance postings,
/// per-tank inventory forecasting and the loss/gain alarm threshold.
/// All figures come from <see cref="IPumpOperationsApiClient"/>.
/// </summary>
public partial class TankStockControlViewModel : ObservableObject
{
    /// <summary>Setting key for the loss/overage alarm threshold, percent of pool held.</summary>
    public const string DipLossAlertSetting = "FuelStation.DipLossAlertPct";

    private readonly IPumpOperationsApiClient _api;
    private readonly ISystemSettingsApiClient _settings;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;

    /// <summary>
    /// Refreshes clear and refill these instances rather than replacing them, so bound views keep
    /// the same collection.
    /// </summary>
    public ObservableCollection<DipVariancePoolDto> Pools { get; } = new();
    public ObservableCollection<TankVariancePostingDto> Postings { get; } = new();
    public ObservableCollection<TankForecastDto> Forecast { get; } = new();

    [ObservableProperty] private DipVariancePoolDto? selectedPool;
    [ObservableProperty] private string? notes;
    /// <summary>
    /// This shows until the stored setting loads, and it stays if the stored value is blank.
    /// </summary>
    [ObservableProperty] private string alarmPctText = "0.5";
    [ObservableProperty] private string? statusMessage;

    public TankStockControlViewModel(
        IPumpOperationsApiClient api, ISystemSettingsApiClient settings,
        PermissionContext permissions, LocalizationService loc)
    {
        _api = api; _settings = settings; _permissions = permissions; _loc = loc;
        // The refresh is started but not awaited, so load errors show up only through
        // StatusMessage.
        _ = RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            var raw = await _settings.GetValueAsync(DipLossAlertSetting);
            // Each refresh replaces the text with the stored value, so any unsaved edit is lost.
            AlarmPctText = string.IsNullOrWhiteSpace(raw) ? "0.5" : raw;

            // Each list is cleared just before its fetch. If a fetch throws, that list stays empty
            // and the lists after it keep their old rows.
            Pools.Clear();
            foreach (var p in await _api.GetDipVariancesAsync()) Pools.Add(p);
            Postings.Clear();
            foreach (var p in await _api.GetDipVariancePostingsAsync()) Postings.Add(p);
            Forecast.Clear();
            foreach (var f in await _api.GetTankForecastAsync()) Forecast.Add(f);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task BookVarianceAsync()
    {
        if (SelectedPool is null) { StatusMessage = _loc["TankControl.PickFuel"]; return; }
        // Booking a variance checks approve rights, while saving the alarm checks edit rights.
        if (!_permissions.CanApprove(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["CashDrops.NoPermission"]; return;
        }

        try
        {
            var posted = await _api.PostDipVarianceAsync(
                SelectedPool.ProductId, SelectedPool.WarehouseId, Notes);
            // For example, 1234.5 litres is formatted with N2 as "1,234.50" under an en-US
            // culture.
            StatusMessage = string.Format(_loc["TankControl.Booked"],
                posted.ProductName, posted.VarianceLiters.ToString("N2"), posted.VoucherNo);
            // Notes are cleared only after the post succeeds, and the refresh then reloads the
            // pools and postings.
            Notes = null;
            await RefreshAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task SaveAlarmAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["CashDrops.NoPermission"]; return;
        }
        // The range check is 0 < pct <= 100, so zero is rejected. The text is parsed with the
        // invariant culture first, so a loaded "0.5" stays 0.5, and with the current culture
        // as a fallback for typed input.
        if (!(decimal.TryParse(AlarmPctText, NumberStyles.Float, CultureInfo.InvariantCulture, out var pct)
              || decimal.TryParse(AlarmPctText, out pct)) || pct <= 0 || pct > 100)
        {
            StatusMessage = _loc["TankControl.AlarmInvalid"]; return;
        }

        try
        {
            // A value typed as "1,5" under a comma-decimal culture fails the invariant parse,
            // parses as 1.5, and is stored as "1.5".
            await _settings.SetValueAsync(DipLossAlertSetting,
                pct.ToString(CultureInfo.InvariantCulture));
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}
