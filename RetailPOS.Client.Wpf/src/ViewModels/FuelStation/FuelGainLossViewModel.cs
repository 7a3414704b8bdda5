/*
 * Loads the fuel gain/loss report for a date range that defaults to the last seven days, after
 * checking view rights on the FuelReading module and that the range is in order. The constructor
 * starts the first load directly and does not await it. The Load command reruns it with the
 * current dates.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Fuel gain/loss reconciliation for a date range, shown as a read-only,
/// filterable report.
/// </summary>
public partial class FuelGainLossViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly PermissionContext _permissions;

    public ObservableCollection<FuelGainLossReportLineDto> Lines { get; } = new();

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    public FuelGainLossViewModel(IFuelStationApiClient fuelApi, PermissionContext permissions)
    {
        _fuelApi = fuelApi;
        _permissions = permissions;
        FromDate = DateTime.Today.AddDays(-7);
        ToDate = DateTime.Today;
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Without view rights the call is skipped and any rows already shown are left as they are.
        if (!_permissions.CanView(PermissionModule.FuelReading))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }
        // An inverted range clears the previous results instead of calling the API.
        if (FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            Lines.Clear();
            return;
        }
        // Clears any earlier warning or error before a new attempt.
        StatusMessage = null;
        IsBusy = true;
        try
        {
            var result = await _fuelApi.GetFuelGainLossReportAsync(FromDate, ToDate);
            // Lines are cleared only after the call succeeds, so a failed load leaves the previous
            // report in place under the error message.
            Lines.Clear();
            foreach (var l in result)
                Lines.Add(l);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Couldn't load the report: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
