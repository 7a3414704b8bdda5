/*
 * Loads fuel-station settings, the manager PIN flag, the warehouses that serve as stations and
 * each terminal's assigned station, then fills the dashboard collections from one dashboard call
 * filtered by the selected station. The constructor starts loading without awaiting it. While
 * loading, the _loading flag stops the change handlers for SelectedStation and AutoSendSummary
 * from refreshing or writing settings, and one refresh runs at the end. Commands save the PIN,
 * terminal station assignments and loyalty values, each gated by the pump approve permission. API
 * exceptions are caught and shown through StatusMessage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// A null WarehouseId stands for the "all stations" entry in the filter list or the "no station"
/// entry in the terminal options; ToString returns Name so a list without a template shows the
/// name.
/// </summary>
public record StationChoice(int? WarehouseId, string Name)
{
    public override string ToString() => Name;
}

public partial class TerminalStationRow : ObservableObject
{
    public TerminalStationRow(int terminalId, string terminalName, IReadOnlyList<StationChoice> options, StationChoice? selected)
    {
        TerminalId = terminalId;
        TerminalName = terminalName;
        Options = options;
        // When no option matched the terminal's warehouse, the first option is used, which in the
        // dashboard is the null "no station" entry; an empty list gives null. Assigning the field
        // skips change notification during construction.
        this.selected = selected ?? options.FirstOrDefault();
    }

    public int TerminalId { get; }
    public string TerminalName { get; }
    public IReadOnlyList<StationChoice> Options { get; }
    [ObservableProperty] private StationChoice? selected;
}

public partial class PumpDashboardViewModel : ObservableObject
{
    private readonly IPumpOperationsApiClient _api;
    private readonly IStockTransferApiClient _warehouses;
    private readonly ISystemSettingsApiClient _settings;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    /// <summary>
    /// True only while LoadAsync reads stored values, so property change handlers don't treat those
    /// assignments as user edits.
    /// </summary>
    private bool _loading;

    public ObservableCollection<DashboardFuelDto> Fuels { get; } = new();
    public ObservableCollection<DashboardMoneyDto> Collections { get; } = new();
    public ObservableCollection<DashboardTankDto> Tanks { get; } = new();
    public ObservableCollection<string> Alerts { get; } = new();
    /// <summary>
    /// Holds the same warehouses as StationOptions but with a different leading null entry, so the
    /// two are kept as separate lists.
    /// </summary>
    public ObservableCollection<StationChoice> StationFilter { get; } = new();
    public ObservableCollection<StationChoice> StationOptions { get; } = new();
    public ObservableCollection<TerminalStationRow> Terminals { get; } = new();

    [ObservableProperty] private StationChoice? selectedStation;
    [ObservableProperty] private decimal totalLiters;
    [ObservableProperty] private decimal totalAmount;
    [ObservableProperty] private decimal cashDifference;
    [ObservableProperty] private int openShifts;
    [ObservableProperty] private bool autoSendSummary;
    [ObservableProperty] private bool hasPin;
    [ObservableProperty] private string pointsPerLiterText = string.Empty;
    [ObservableProperty] private string pointValueText = string.Empty;
    public string CurrentPin { get; set; } = string.Empty;
    public string NewPin { get; set; } = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;

    public event EventHandler? PinSaved;

    public PumpDashboardViewModel(
        IPumpOperationsApiClient api,
        IStockTransferApiClient warehouses,
        ISystemSettingsApiClient settings,
        PermissionContext permissions,
        LocalizationService loc)
    {
        _api = api;
        _warehouses = warehouses;
        _settings = settings;
        _permissions = permissions;
        _loc = loc;
        // The task is discarded; LoadAsync catches its own exceptions and reports them in
        // StatusMessage.
        _ = LoadAsync();
    }

    public bool CanManage => _permissions.CanApprove(Domain.Enums.PermissionModule.Pump);

    /// <summary>
    /// Count includes the leading "no station" entry, so one warehouse gives a Count of 2 and true.
    /// </summary>
    public bool HasSeveralStations => StationOptions.Count > 1;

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

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            var auto = await _settings.GetValueAsync(
                "FuelStation.AutoSendDailySummary", CancellationToken.None);
            // A missing or non-boolean value yields false.
            AutoSendSummary = bool.TryParse(auto, out var b) && b;

            var ppl = await _settings.GetValueAsync(
                "FuelStation.LoyaltyPointsPerLiter", CancellationToken.None);
            // A null setting shows as an empty box, which TryNonNegative later treats as unset.
            PointsPerLiterText = ppl ?? string.Empty;

            var pv = await _settings.GetValueAsync(
                "FuelStation.LoyaltyPointValue", CancellationToken.None);
            PointValueText = pv ?? string.Empty;

            HasPin = await _api.HasManagerPinAsync();

            // Stations are the warehouse list already defined for stock transfers.
            StationOptions.Clear();
            StationFilter.Clear();
            StationFilter.Add(new StationChoice(null, _loc["Dashboard.AllStations"]));
            StationOptions.Add(new StationChoice(null, _loc["Dashboard.NoStation"]));
            foreach (var w in await _warehouses.GetWarehousesAsync())
            {
                StationFilter.Add(new StationChoice(w.Id, w.Name));
                StationOptions.Add(new StationChoice(w.Id, w.Name));
            }
            // Because _loading is true, OnSelectedStationChanged skips the refresh here.
            SelectedStation = StationFilter[0];
            // HasSeveralStations is computed from StationOptions and has no notification of its
            // own, so it is raised by hand after the list changes.
            OnPropertyChanged(nameof(HasSeveralStations));

            Terminals.Clear();
            foreach (var t in await _api.GetTerminalStationsAsync())
            {
                // All rows share one StationOptions list; a null StationWarehouseId matches the
                // leading entry, whose id is also null.
                Terminals.Add(new TerminalStationRow(
                    t.TerminalId, t.TerminalName, StationOptions,
                    StationOptions.FirstOrDefault(s => s.WarehouseId == t.StationWarehouseId)));
            }
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            _loading = false;
        }

        // Runs after the finally block, so _loading is already false; it also runs when loading
        // failed, in which case SelectedStation may be null and the dashboard is requested
        // unfiltered.
        await RefreshAsync();
    }

    partial void OnSelectedStationChanged(StationChoice? value)
    {
        if (!_loading) _ = RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            var d = await _api.GetDashboardAsync(SelectedStation?.WarehouseId);

            Fuels.Clear();
            foreach (var f in d.Fuels) Fuels.Add(f);

            Collections.Clear();
            foreach (var c in d.Collections)
                Collections.Add(new DashboardMoneyDto(Translate("Dsr.Item." + c.Mode, c.Mode), c.Amount));

            Tanks.Clear();
            foreach (var t in d.Tanks) Tanks.Add(t);

            Alerts.Clear();
            foreach (var a in d.Alerts) Alerts.Add(a);

            // Totals are summed here from the fuel rows rather than read from the response.
            TotalLiters = d.Fuels.Sum(f => f.Liters);
            TotalAmount = d.Fuels.Sum(f => f.Amount);
            CashDifference = d.CashDifferenceToday;
            OpenShifts = d.OpenShifts;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private string Translate(string key, string fallback)
    {
        var v = _loc[key];
        // A lookup that returns the key itself is treated as missing, and the fallback is
        // returned.
        return v == key ? fallback : v;
    }

    [RelayCommand]
    private async Task SendSummaryNowAsync()
    {
        try
        {
            var result = await _api.SendDailySummaryToOwnerAsync(DateTime.Today);
            // A null result is shown as the localized "sent" message; any returned text is shown
            // as is.
            StatusMessage = result ?? _loc["Dsr.Sent"];
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SavePinAsync()
    {
        if (!CanManage)
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            // An empty CurrentPin is sent as null.
            await _api.SetManagerPinAsync(
                NewPin, string.IsNullOrEmpty(CurrentPin) ? null : CurrentPin);
            HasPin = true;
            StatusMessage = _loc["Dashboard.PinSaved"];
            // Raised only after the PIN call succeeds.
            PinSaved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SaveStationsAsync()
    {
        if (!CanManage)
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            // Terminals are saved one call at a time; if one call throws, earlier terminals stay
            // saved, later ones are not sent, and the error is shown.
            foreach (var t in Terminals)
            {
                await _api.SetTerminalStationAsync(t.TerminalId, t.Selected?.WarehouseId);
            }
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>Parses a non-negative decimal for the settings boxes; empty means unset.</summary>
    internal static bool TryNonNegative(string? text, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(text)) return true;
        // Parsing uses the current culture, but the saved text uses the invariant culture; with a
        // comma decimal separator, "1,5" becomes "1.5". Negative values are rejected, and blank
        // text returns true with an empty result.
        if (!decimal.TryParse(text, out var v) || v < 0) return false;
        normalized = v.ToString(CultureInfo.InvariantCulture);
        return true;
    }

    [RelayCommand]
    private async Task SaveLoyaltyAsync()
    {
        if (!CanManage)
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // Both fields are checked before either is saved, so an invalid second value leaves the
        // first unchanged.
        if (!TryNonNegative(PointsPerLiterText, out var ppl)
            || !TryNonNegative(PointValueText, out var pv))
        {
            StatusMessage = _loc["Dashboard.LoyaltyInvalid"];
            return;
        }
        // Cleared so the final check can tell whether either save reported an error.
        StatusMessage = string.Empty;
        await SaveSettingAsync("FuelStation.LoyaltyPointsPerLiter", ppl);
        await SaveSettingAsync("FuelStation.LoyaltyPointValue", pv);
        // Set only when neither save wrote an error message through SaveSettingAsync.
        if (string.IsNullOrEmpty(StatusMessage))
            StatusMessage = _loc["CashDrops.Saved"];
    }

    partial void OnAutoSendSummaryChanged(bool value)
    {
        // Skipped during load so reading the stored value doesn't write it back; the lowercase
        // "true" or "false" written here parses again through bool.TryParse.
        if (!_loading) _ = SaveSettingAsync("FuelStation.AutoSendDailySummary", value ? "true" : "false");
    }
}
