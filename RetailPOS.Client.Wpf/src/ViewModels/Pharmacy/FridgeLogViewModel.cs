/*
 * Loads cold-chain readings for the chosen date range into Rows and saves new readings stamped
 * with the current time and the session user's full name. Every save is followed by a reload so
 * the list reflects the server. The constructor starts the first load without waiting for it, and
 * any error from loading or saving appears as StatusMessage rather than being thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>The cold-chain temperature log - the evidence that cold-chain medicine stayed cold.</summary>
public sealed partial class FridgeLogViewModel : ObservableObject
{
    private readonly IPharmacyApiClient _api;
    private readonly UserSessionService _session;

    public FridgeLogViewModel(IPharmacyApiClient api, UserSessionService session)
    {
        _api = api;
        _session = session;
        // Not awaited, so the view model is usable before the rows arrive; a failed first load
        // only shows up in StatusMessage.
        _ = LoadAsync();
    }

    public ObservableCollection<FridgeTemperatureDto> Rows { get; } = new();

    [ObservableProperty] private DateTime fromDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime toDate = DateTime.Today;

    // The reading being entered.
    [ObservableProperty] private string fridgeName = "Fridge 1";
    [ObservableProperty] private decimal temperature = 5m;
    [ObservableProperty] private string? notes;

    [ObservableProperty] private string? statusMessage;

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // Cleared before the request, so a failed request leaves the list empty rather than
            // showing stale rows.
            Rows.Clear();
            foreach (var r in await _api.GetFridgeLogAsync(FromDate, ToDate))
                Rows.Add(r);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        try
        {
            await _api.AddFridgeReadingAsync(new AddFridgeTemperatureDto(
                FridgeName, DateTime.Now, Temperature, _session.FullName, Notes));

            // The 2–8 °C bounds are inclusive: 8.0 gives the plain message, 8.1 gives the warning.
            // Either way the reading has already been saved.
            var out2of = Temperature is < 2m or > 8m;
            StatusMessage = out2of
                ? $"Saved - {Temperature:0.#} °C is outside 2-8 °C: check the fridge and the medicines in it."
                : "Reading saved.";

            // Only the notes are reset; the fridge name and temperature stay filled in for the
            // next reading.
            Notes = null;
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}
