/*
 * Loads three period reports from the pump-routine API client into bindable collections: vehicle
 * usage, credit by driver, and vehicle anomalies. The date range starts on the first of the
 * current month and ends today. The constructor starts the first load without awaiting it, and the
 * Load command repeats it with whatever dates are set.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Fleet & driver usage report: per-vehicle and per-driver consumption for a
/// period, alongside the vehicle odometer/usage anomalies.
/// </summary>
public partial class FleetUsageViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;

    public ObservableCollection<VehicleUsageDto> Vehicles { get; } = new();
    public ObservableCollection<DriverCreditDto> Drivers { get; } = new();
    public ObservableCollection<VehicleAnomalyDto> Anomalies { get; } = new();

    /// <summary>
    /// Month-to-date default: on the 15th of a month the range runs from the 1st to the 15th.
    /// </summary>
    [ObservableProperty] private DateTime fromDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public FleetUsageViewModel(IPumpRoutineApiClient routine)
    {
        _routine = routine;
        // Not awaited, so the view model is returned before data arrives; any error shows up only
        // through StatusMessage.
        _ = LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        // The three requests run one after another; if one throws, the lists after it are neither
        // cleared nor refreshed and keep their earlier rows.
        try
        {
            Vehicles.Clear();
            foreach (var v in await _routine.GetVehicleUsageAsync(FromDate, ToDate))
                Vehicles.Add(v);

            Drivers.Clear();
            foreach (var d in await _routine.GetCreditByDriverAsync(FromDate, ToDate))
                Drivers.Add(d);

            Anomalies.Clear();
            foreach (var a in await _routine.GetVehicleAnomaliesAsync(FromDate, ToDate))
                Anomalies.Add(a);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            // Reset in finally so a failed request still releases the busy state.
            IsBusy = false;
        }
    }
}
