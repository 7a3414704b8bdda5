/*
 * Loads a fuel station's daily sales report for one date and optional station, and turns it into
 * grid sections with translated titles, headers and entity cells, plus a totals row where the
 * report has totals. LoadAsync runs from the constructor, on every date change and on every
 * station change, and it builds the station list on its first successful pass. IsBusy and
 * StatusMessage are shared by all commands for progress and errors. Printing renders the
 * already-built Sections to a PDF in the temp folder, and sending asks the pump operations API to
 * deliver the day's summary.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.FuelDistribution;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>الاستعلام اليومي (DSR) — محصّلة ومبيعات يوم تشغيل معيّن.</summary>
public partial class DailySalesReportViewModel : ObservableObject
{
    private readonly IPumpOperationsApiClient _api;
    private readonly IReportLibraryApiClient _reports;
    private readonly ISystemSettingsApiClient _settings;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    // اختيار المحطة أعلى الشاشة. Null = all stations.
    private readonly IStockTransferApiClient? _warehouses;
    public ObservableCollection<StationChoice> Stations { get; } = [];

    [ObservableProperty] private StationChoice? selectedStation;
    /// <summary>
    /// Set while the station list is being filled, so that setting SelectedStation there does not
    /// start a second, overlapping load.
    /// </summary>
    private bool _loadingStations;
    [ObservableProperty] private DateTime reportDate = DateTime.Today;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private IReadOnlyList<FuelStatementSection> sections = Array.Empty<FuelStatementSection>();

    [ObservableProperty] private string companyName = string.Empty;

    public DailySalesReportViewModel(
        IPumpOperationsApiClient api, IReportLibraryApiClient reports,
        ISystemSettingsApiClient settings, PermissionContext permissions,
        LocalizationService loc, IStockTransferApiClient? warehouses = null)
    {
        _api = api; _reports = reports; _settings = settings; _permissions = permissions; _loc = loc; _warehouses = warehouses;
        // Fire-and-forget: the view model is returned before data arrives, and any failure ends up
        // in StatusMessage.
        _ = LoadAsync();
    }

    /// <summary>
    /// The list includes the "all stations" entry, so 3 entries (two warehouses) is the smallest
    /// count that offers a real choice.
    /// </summary>
    public bool HasSeveralStations => Stations.Count > 2;

    private async Task LoadStationsAsync()
    {
        // Runs once: a filled list or a missing warehouse client skips it. If the fetch throws,
        // the entries added so far stay and the error is swallowed.
        if (_warehouses is null || Stations.Count > 0) return;
        _loadingStations = true;
        try
        {
            Stations.Add(new StationChoice(null, _loc["Dashboard.AllStations"]));
            foreach (var w in await _warehouses.GetWarehousesAsync())
                Stations.Add(new StationChoice(w.Id, w.Name));
            // Defaults to "all stations", whose null WarehouseId leaves the report unscoped.
            SelectedStation = Stations[0];
            OnPropertyChanged(nameof(HasSeveralStations));
        }
        catch { }
        finally { _loadingStations = false; }
    }

    /// <summary>switching the selection reloads the
    /// report scoped to that station.</summary>
    partial void OnSelectedStationChanged(StationChoice? value)
    { if (!_loadingStations) _ = LoadAsync(); }

    public string Title => _loc["Dsr.Title"];
    /// <summary>يظهر تاريخ التقرير المعروض لا اليوم الحالي.</summary>
    public string DateText => ReportDate.ToString("dddd, dd MMMM yyyy");

    partial void OnReportDateChanged(DateTime value)
    {
        OnPropertyChanged(nameof(DateText));
        _ = LoadAsync();
    }

    /// <summary>الانتقال إلى اليوم السابق أو التالي.</summary>
    [RelayCommand]
    private void PreviousDay() => ReportDate = ReportDate.AddDays(-1);
    [RelayCommand]
    private void NextDay() => ReportDate = ReportDate.AddDays(1);

    // The report carries keys, not text; a key without a translation is shown as is.
    private string Label(string prefix, string key)
    {
        // A missing translation comes back as the lookup key itself. For example, "Dsr.Col.Litres"
        // unresolved yields "Litres".
        var localized = _loc["Dsr." + prefix + "." + key];
        return localized == "Dsr." + prefix + "." + key ? key : localized;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The business name is fetched only until a non-empty value is cached.
            if (string.IsNullOrEmpty(CompanyName))
                CompanyName = await _settings.GetValueAsync("General.BusinessName") ?? string.Empty;
            await LoadStationsAsync();
            var report = await _api.GetDailySalesReportAsync(ReportDate, default, SelectedStation?.WarehouseId);
            Sections = report.Sections.Select(s =>
            {
                // entity columns carry keys; they are shown translated as text
                var columns = s.Result.Columns.Select(c => c.Kind == ReportColumnKind.Entity
                    ? c with { Kind = ReportColumnKind.Text } : c).ToList();
                // Each cell is matched to its column by index. Only string values in Entity
                // columns are translated, and other cells pass through unchanged.
                var rows = s.Result.Rows.Select(r => r.Select((v, i) =>
                    s.Result.Columns[i].Kind == ReportColumnKind.Entity && v is string k
                        ? (object)Label("Item", k) : v).ToArray()).ToList();
                // A copy of the result with Entity columns relabelled as Text, matching the
                // translated cells.
                var result = s.Result with { Columns = columns, Rows = rows };
                // totals line appended below the rows
                var totals = result.Totals.Any(t => t is not null)
                    ? result.Totals.Select((t, i) => i == 0 && t is null ? (object)_loc["UI.ReportTotal"] : t!).ToArray()
                    : null;
                // When a totals row exists, GridRows carries it as the last row. Result keeps the
                // plain rows, and its own Totals still hold the original nulls. For example,
                // totals [null, 120.5, 300] become the row ["Total", 120.5, 300].
                return new FuelStatementSection
                {
                    Title = Label("Section", s.Key),
                    Result = result,
                    Headers = result.Columns.Select(c => Label("Col", c.Key)).ToList(),
                    GridRows = totals is null ? rows : rows.Append(totals).ToList()
                };
            }).ToList();
            // A report without a "Shifts" section throws here, and the message lands in
            // StatusMessage through the catch.
            StatusMessage = report.Sections.First(s => s.Key == "Shifts").Result.Rows.Count == 0
                ? _loc["Dsr.NoShifts"] : null;
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Renders the sections to a PDF (AR/EN per the language the user is viewing).
    /// Printing is permission-gated and opens the OS handler for the produced PDF.</summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        // Nothing is printed before a report has loaded.
        if (Sections.Count == 0) return;
        // Access is checked against the CashDrops permission module, and the refusal message uses
        // that module's text.
        if (!_permissions.CanPrint(PermissionModule.CashDrops))
        { StatusMessage = _loc["CashDrops.NoPermission"]; return; }
        try
        {
            var request = new ReportPrintRequestDto
            {
                Title = Title, Subtitle = DateText, ShopName = CompanyName,
                TotalLabel = _loc["UI.ReportTotal"], PrintedLabel = _loc["UI.ReportPrinted"], PageLabel = _loc["UI.ReportPage"],
                RightToLeft = _loc.IsRightToLeft
            };
            var bytes = _reports.RenderSectionsPdf(
                Sections.Select(s => new ReportSectionDto(s.Title, s.Result, s.Headers)).ToList(), request);
            // One file per report date, so printing the same day again overwrites the earlier PDF.
            var path = Path.Combine(Path.GetTempPath(), "RetailPOS-Reports", $"DSR-{ReportDate:yyyyMMdd}.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, bytes);
            // Shell execute hands the PDF to whatever application the OS associates with it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>Sends the selected day's summary to the owner.</summary>
    [RelayCommand]
    private async Task SendToOwnerAsync()
    {
        try
        {
            var message = await _api.SendDailySummaryToOwnerAsync(ReportDate);
            // A message returned by the server takes precedence. A null reply falls back to the
            // generic "sent" text.
            StatusMessage = message ?? _loc["Dsr.Sent"];
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}
