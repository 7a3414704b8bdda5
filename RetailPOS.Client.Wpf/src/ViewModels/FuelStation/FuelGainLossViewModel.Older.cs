/*
 * Loads a fuel tank gain/loss report for a date range into Lines, defaulting to the last seven
 * days and loading once when constructed. LoadAsync checks view permission, rejects a reversed
 * range, then fetches and replaces the lines. Fetch errors go to StatusMessage, and IsBusy
 * brackets the fetch.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

// Tank gain/loss report over a chosen date range.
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

        // Today has no time part, so both ends are at midnight, with From seven days before To.
        FromDate = DateTime.Today.AddDays(-7);
        ToDate = DateTime.Today;
        // Started without awaiting; LoadAsync turns fetch errors into StatusMessage itself.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (!_permissions.CanView(PermissionModule.FuelStation))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }
        // Equal dates pass, so a single-day range is allowed; the list is cleared so results from
        // the previous range aren't shown.
        if (FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            Lines.Clear();
            return;
        }

        // Clears any earlier error so it doesn't outlive a successful load.
        StatusMessage = null;
        IsBusy = true;
        try
        {
            var lines = await _fuelApi.GetFuelGainLossReportAsync(FromDate, ToDate);

            // Lines are replaced only after the fetch succeeds; on failure the previous lines
            // stay.
            Lines.Clear();
            foreach (var line in lines) Lines.Add(line);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load the report: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
