/*
 * Backs a fuel reports dashboard: construction fills the filter lookup lists, then loads every
 * report once. LoadAsync turns the date range and the selected options into one
 * FuelReportFilterDto and fetches each report in turn into its own observable property.
 * PresetAsync sets both dates and then reloads, while ClearFilters only resets the selections and
 * leaves reloading to the user. ExportCsv picks the report that matches SelectedTab and writes it
 * through ToCsv, which builds its columns by reflection over the first row's simple-typed
 * properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using System.Collections.ObjectModel;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelDistribution;

/// <summary>
/// Fuel Distribution — Reports Dashboard. Every report runs off the
/// same filter set.
/// </summary>
public partial class FuelDashboardViewModel : ObservableObject
{
    private readonly IFuelDistributionApiClient _api;
    private readonly PermissionContext _permissions;

    public FuelDashboardViewModel(IFuelDistributionApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // A constructor cannot await, so loading is started and discarded. Both LoadFiltersAsync
        // and LoadAsync catch API failures themselves and report them through StatusMessage.
        _ = LoadFiltersAsync();
    }

    // ---- filters -----------------------------------------------------------

    public ObservableCollection<FuelProductOptionDto> Products { get; } = new();
    public ObservableCollection<TankerDto> Tankers { get; } = new();
    public ObservableCollection<FuelDriverOptionDto> Drivers { get; } = new();
    public ObservableCollection<FuelPartyOptionDto> Depots { get; } = new();
    public ObservableCollection<FuelPartyOptionDto> Stations { get; } = new();
    /// <summary>
    /// The leading empty entry means "any status". LoadAsync sends it as null rather than as a
    /// status value.
    /// </summary>
    public IReadOnlyList<string> StatusOptions { get; } = new[]
        { "", "Loaded", "InTransit", "PartiallyDelivered", "FullyDelivered", "Completed" };

    /// <summary>
    /// The default range runs from the first of the current month to today, the same range
    /// PresetAsync picks for an unknown preset.
    /// </summary>
    [ObservableProperty] private DateTime fromDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private FuelProductOptionDto? product;
    [ObservableProperty] private TankerDto? tanker;
    [ObservableProperty] private FuelDriverOptionDto? driver;
    [ObservableProperty] private FuelPartyOptionDto? depot;
    [ObservableProperty] private FuelPartyOptionDto? station;
    [ObservableProperty] private string tripStatus = string.Empty;

    // ---- report data ---------------------------------------------------------

    [ObservableProperty] private FuelDashboardDto? dashboard;
    /// <summary>
    /// ExportCsv reads this tab index: 1 to 13 select a report, and 0 or any other value exports
    /// the dashboard's remaining-by-tanker lines.
    /// </summary>
    [ObservableProperty] private int selectedTab;
    [ObservableProperty] private IReadOnlyList<FuelTankerReportLineDto> tankerReport = Array.Empty<FuelTankerReportLineDto>();
    [ObservableProperty] private IReadOnlyList<FuelTripListItemDto> tripReport = Array.Empty<FuelTripListItemDto>();
    [ObservableProperty] private IReadOnlyList<FuelLoadingReportLineDto> loadingReport = Array.Empty<FuelLoadingReportLineDto>();
    [ObservableProperty] private IReadOnlyList<FuelDeliveryDto> deliveryReport = Array.Empty<FuelDeliveryDto>();
    [ObservableProperty] private IReadOnlyList<FuelPartySummaryLineDto> customerReport = Array.Empty<FuelPartySummaryLineDto>();
    [ObservableProperty] private IReadOnlyList<FuelPartySummaryLineDto> supplierReport = Array.Empty<FuelPartySummaryLineDto>();
    [ObservableProperty] private IReadOnlyList<FuelReconciliationLineDto> reconciliationReport = Array.Empty<FuelReconciliationLineDto>();
    [ObservableProperty] private IReadOnlyList<FuelAdjustmentDto> adjustmentReport = Array.Empty<FuelAdjustmentDto>();
    [ObservableProperty] private IReadOnlyList<FuelTripProfitLineDto> tripProfitReport = Array.Empty<FuelTripProfitLineDto>();
    [ObservableProperty] private IReadOnlyList<FuelDriverPerformanceLineDto> driverReport = Array.Empty<FuelDriverPerformanceLineDto>();
    [ObservableProperty] private IReadOnlyList<FuelProductSummaryLineDto> productReport = Array.Empty<FuelProductSummaryLineDto>();
    [ObservableProperty] private IReadOnlyList<FuelDailyMovementLineDto> dailyReport = Array.Empty<FuelDailyMovementLineDto>();
    [ObservableProperty] private IReadOnlyList<FuelStationBalanceLineDto> stationBalanceReport = Array.Empty<FuelStationBalanceLineDto>();
    [ObservableProperty] private IReadOnlyList<FuelAlertDto> alerts = Array.Empty<FuelAlertDto>();
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// This is computed, not generated, so OnAlertsChanged must raise its change notification
    /// whenever Alerts is replaced.
    /// </summary>
    public bool HasAlerts => Alerts.Count > 0;

    partial void OnAlertsChanged(IReadOnlyList<FuelAlertDto> value) => OnPropertyChanged(nameof(HasAlerts));

    // ---- presets -------------------------------------------------------------

    [RelayCommand]
    private async Task PresetAsync(string? preset)
    {
        // ThisWeek steps back to Monday: (DayOfWeek + 6) % 7 gives 6 for Sunday (0) and 2 for
        // Wednesday (3). LastMonth runs from the previous month's first day to the day before this
        // month's first. A null or unrecognised preset falls back to month to date.
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        (FromDate, ToDate) = preset switch
        {
            "Today" => (today, today),
            "ThisWeek" => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today),
            "LastMonth" => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            "ThisYear" => (new DateTime(today.Year, 1, 1), today),
            _ => (monthStart, today),
        };
        // Reloads once, after both dates are assigned together by the tuple.
        await LoadAsync();
    }

    private async Task LoadFiltersAsync()
    {
        // One try covers all five lookups, so a failure leaves the earlier lists filled and the
        // later ones empty. Reports are still loaded afterwards either way.
        try
        {
            Fill(Products, await _api.GetFuelProductsAsync());
            Fill(Tankers, await _api.GetTankersAsync(includeInactive: false));
            Fill(Drivers, await _api.GetDriversAsync());
            Fill(Depots, await _api.GetDepotsAsync());
            Fill(Stations, await _api.GetStationsAsync());
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load: {ex.Message}";
        }
        await LoadAsync();
    }

    /// <summary>
    /// Clears and refills in place, because the collection properties are get-only and bound lists
    /// must keep the same instance.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var i in items) target.Add(i);
    }

    /// <summary>
    /// Dates are left unchanged and no reload happens, so the report data stays as it was until
    /// LoadAsync runs again.
    /// </summary>
    [RelayCommand]
    private void ClearFilters()
    {
        Product = null;
        Tanker = null;
        Driver = null;
        Depot = null;
        Station = null;
        TripStatus = string.Empty;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // With no view permission, only the message is set; the reports keep whatever they held
        // before.
        if (!_permissions.CanView(PermissionModule.Fuel_Reports))
        {
            StatusMessage = "You don't have permission to view fuel reports.";
            return;
        }
        // A null Id means that dimension is not filtered. An empty trip status becomes null in the
        // same way.
        var filter = new FuelReportFilterDto(FromDate, ToDate, Product?.Id, Tanker?.Id,
            Driver?.Id, Depot?.Id, Station?.Id,
            string.IsNullOrEmpty(TripStatus) ? null : TripStatus);
        // Reset in finally, so a failed load never leaves the view marked busy.
        IsBusy = true;
        try
        {
            // The calls run one after another. If one throws, the reports before it hold new data,
            // the ones after it keep the previous load's data, and StatusMessage is cleared only
            // when every call succeeds.
            Dashboard = await _api.GetDashboardAsync(filter);
            TankerReport = await _api.GetTankerReportAsync(filter);
            TripReport = await _api.GetTripsAsync(filter);
            LoadingReport = await _api.GetLoadingReportAsync(filter);
            DeliveryReport = await _api.GetDeliveriesAsync(filter);
            CustomerReport = await _api.GetCustomerSummaryAsync(filter);
            SupplierReport = await _api.GetSupplierSummaryAsync(filter);
            ReconciliationReport = await _api.GetReconciliationAsync(filter);
            AdjustmentReport = await _api.GetAdjustmentsAsync(filter, pendingOnly: false);
            TripProfitReport = await _api.GetTripProfitabilityAsync(filter);
            DriverReport = await _api.GetDriverPerformanceAsync(filter);
            ProductReport = await _api.GetProductSummaryAsync(filter);
            DailyReport = await _api.GetDailyMovementAsync(filter);
            StationBalanceReport = await _api.GetStationBalancesAsync(filter);
            // Alerts are fetched without the filter.
            Alerts = await _api.GetAlertsAsync();
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load fuel reports: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---- export CSV ---------------------------------------------------------

    [RelayCommand]
    private void ExportCsv()
    {
        // Export needs its own permission, separate from the view permission LoadAsync checks.
        if (!_permissions.CanExport(PermissionModule.Fuel_Reports))
        {
            StatusMessage = "You don't have permission to export fuel reports.";
            return;
        }
        // The cast in the first arm gives the switch's tuples a common IEnumerable element. With
        // no dashboard loaded, the default arm yields an empty array, so the export is an empty
        // file.
        var (title, rows) = SelectedTab switch
        {
            1 => ("Tankers", (System.Collections.IEnumerable)TankerReport),
            2 => ("Trips", TripReport),
            3 => ("Loadings", LoadingReport),
            4 => ("Deliveries", DeliveryReport),
            5 => ("Stations", CustomerReport),
            6 => ("Depots", SupplierReport),
            7 => ("Reconciliation", ReconciliationReport),
            8 => ("Shortages-Returns", AdjustmentReport),
            9 => ("Trip-Profitability", TripProfitReport),
            10 => ("Drivers", DriverReport),
            11 => ("Products", ProductReport),
            12 => ("Daily-Movement", DailyReport),
            13 => ("Station-Balances", StationBalanceReport),
            _ => ("Remaining-By-Tanker", ((System.Collections.IEnumerable?)Dashboard?.RemainingByTanker ?? Array.Empty<object>())),
        };
        // The file name combines the report title with both dates formatted as yyyyMMdd.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV Files|*.csv",
            FileName = $"Fuel-{title}-{FromDate:yyyyMMdd}-{ToDate:yyyyMMdd}.csv"
        };
        // ShowDialog returns a nullable bool. Cancel gives false or null, and nothing is written.
        if (dialog.ShowDialog() != true) return;
        try
        {
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            System.IO.File.WriteAllText(dialog.FileName, ToCsv(rows), new System.Text.UTF8Encoding(true));
            StatusMessage = $"Exported to {dialog.FileName}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Export failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Columns come from the first row's runtime type and include only value-type and string
    /// properties, so nested objects and collections are left out. With no rows, the result is an
    /// empty string with no header line.
    /// </summary>
    public static string ToCsv(System.Collections.IEnumerable rows)
    {
        var list = rows.Cast<object>().ToList();
        var sb = new System.Text.StringBuilder();
        if (list.Count == 0) return sb.ToString();
        var props = list[0].GetType().GetProperties()
            .Where(p => p.PropertyType.IsValueType || p.PropertyType == typeof(string) ||
                        Nullable.GetUnderlyingType(p.PropertyType) != null)
            .ToList();
        sb.AppendLine(string.Join(",", props.Select(p => Esc(p.Name))));
        foreach (var row in list)
            sb.AppendLine(string.Join(",", props.Select(p => Esc(Cell(p.GetValue(row))))));
        return sb.ToString();
    }

    /// <summary>
    /// Dates drop seconds and use a fixed pattern. Other formattable values use the invariant
    /// culture, so 1234.5m is written as "1234.5" whatever the machine's locale.
    /// </summary>
    private static string Cell(object? v)
        => v switch
        {
            null => "",
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => v.ToString() ?? "",
        };

    /// <summary>
    /// A value containing a comma, quote or line break is wrapped in quotes with its inner quotes
    /// doubled: a"b,c becomes "a""b,c". All other values pass through unchanged.
    /// </summary>
    private static string Esc(string s)
        => s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
}
