/*
 * Backs the credit-vehicle maintenance screen: it loads the customer picker and the vehicle list
 * from the API, copies the chosen vehicle into editable form fields, and saves, adds or deletes
 * records through the fuel-station client. Customers load before vehicles so that selecting a
 * vehicle can find its owner in CustomerOptions. Each save or delete checks the matching
 * permission, then clears the form and reloads the list. After a new vehicle is saved, its
 * generated Vehicle Code is shown to the cashier.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

// Used by the "Credit Vehicles" screen - maintains the registry of vehicles through which
// fuel is sold on credit. Each one can be marked active or inactive and gets an auto-generated
// Vehicle Code that the Credit Slip Entries screen uses.
public partial class CreditVehicleViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly ICustomerApiClient _customerApi;
    private readonly PermissionContext _permissions;

    public ObservableCollection<CreditVehicleDto> Vehicles { get; } = new();

    // Customers available for the "Belongs to customer" picker.
    public ObservableCollection<CustomerListItemDto> CustomerOptions { get; } = new();

    [ObservableProperty] private CreditVehicleDto? selectedVehicle;
    [ObservableProperty] private int? editId;
    [ObservableProperty] private CustomerListItemDto? selectedCustomer;
    [ObservableProperty] private string plateNumber = string.Empty;
    [ObservableProperty] private string? vehicleType;
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private string dailyLimitLitersText = string.Empty;
    [ObservableProperty] private string monthlyLimitLitersText = string.Empty;
    [ObservableProperty] private string monthlyLimitAmountText = string.Empty;

    public CreditVehicleViewModel(IFuelStationApiClient fuelApi, ICustomerApiClient customerApi, PermissionContext permissions)
    {
        _fuelApi = fuelApi;
        _customerApi = customerApi;
        _permissions = permissions;
        // Started without being awaited, so the lists fill in after construction finishes.
        InitializeAsync();
    }

    /// <summary>
    /// Parses an optional limit field. Blank text means "no limit" and succeeds with null. Text
    /// that isn't a number or is below zero fails. For example, "" gives true and null, "12.5"
    /// gives true and 12.5, and "-3" gives false. Parsing uses decimal.TryParse with the current
    /// culture.
    /// </summary>
    private static bool TryLimit(string text, out decimal? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!decimal.TryParse(text, out var parsed) || parsed < 0) return false;
        value = parsed;
        return true;
    }

    /// <summary>
    /// Customers are loaded first because OnSelectedVehicleChanged matches a vehicle's CustomerId
    /// against CustomerOptions.
    /// </summary>
    private async Task InitializeAsync()
    {
        var customers = await _customerApi.SearchAsync(null);
        CustomerOptions.Clear();
        foreach (var customer in customers) CustomerOptions.Add(customer);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        var vehicles = await _fuelApi.GetCreditVehiclesAsync();
        Vehicles.Clear();
        foreach (var v in vehicles) Vehicles.Add(v);
    }

    [RelayCommand]
    private void New() => ClearForm();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A non-null EditId means an existing record is being edited, so the edit permission
        // applies. Otherwise the add permission applies.
        bool hasPermission = EditId != null ? _permissions.CanEdit(PermissionModule.CreditVehicle) : _permissions.CanAdd(PermissionModule.CreditVehicle);
        if (!hasPermission)
        {
            StatusMessage = "You don't have permission to " + (EditId != null ? "edit" : "add") + " credit vehicles.";
            return;
        }
        if (SelectedCustomer == null || string.IsNullOrWhiteSpace(PlateNumber))
        {
            StatusMessage = "Customer and Plate Number are required.";
            return;
        }
        if (!TryLimit(DailyLimitLitersText, out var dailyLimitLiters) ||
            !TryLimit(MonthlyLimitLitersText, out var monthlyLimitLiters) ||
            !TryLimit(MonthlyLimitAmountText, out var monthlyLimitAmount))
        {
            StatusMessage = "The limits must be numbers (or leave them empty for no limit).";
            return;
        }

        // Empty limit fields are sent as null. A zero is sent as 0.
        var dto = new CreateCreditVehicleDto(
            SelectedCustomer.Id, PlateNumber, VehicleType, IsActive,
            dailyLimitLiters, monthlyLimitLiters, monthlyLimitAmount);

        // Captured before ClearForm, because ClearForm resets EditId to null.
        bool isNew = EditId == null;
        try
        {
            // Stays 0 on updates, and is only read when isNew is true.
            var newId = 0;
            if (EditId != null)
                await _fuelApi.UpdateCreditVehicleAsync(EditId.Value, dto);
            else
                newId = await _fuelApi.CreateCreditVehicleAsync(dto);

            ClearForm();
            await LoadAsync();

            if (isNew)
            {
                // The auto-generated code (VehicleCode) comes back w/ the saved record - show
                // the cashier this new vehicle's code instead of a bare "Saved successfully.".
                var saved = Vehicles.FirstOrDefault(v => v.Id == newId);
                StatusMessage = saved != null
                    ? $"Saved. Vehicle Code: {saved.VehicleCode} - use this (or the plate number) on Credit Slip Entries."
                    : "Saved successfully.";
            }
            else
            {
                StatusMessage = "Saved successfully.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Deleting needs a loaded record. With an empty form the command does nothing.
        if (EditId == null) return;
        if (!_permissions.CanDelete(PermissionModule.CreditVehicle))
        {
            StatusMessage = "You don't have permission to delete credit vehicles.";
            return;
        }
        try
        {
            await _fuelApi.DeleteCreditVehicleAsync(EditId.Value);
            StatusMessage = "Deleted.";
            ClearForm();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Delete failed: " + ex.Message;
        }
    }

    private void ClearForm()
    {
        EditId = null;
        SelectedCustomer = null;
        PlateNumber = string.Empty;
        VehicleType = null;
        IsActive = true;
        MonthlyLimitLitersText = MonthlyLimitAmountText = DailyLimitLitersText = string.Empty;
        // Setting SelectedVehicle to null runs OnSelectedVehicleChanged, which calls ClearForm
        // again. The second pass stops there, because the property is already null and the
        // generated setter raises no further change.
        SelectedVehicle = null;
    }

    partial void OnSelectedVehicleChanged(CreditVehicleDto? value)
    {
        // Deselecting a vehicle, including when the list reloads, empties the form.
        if (value == null) { ClearForm(); return; }
        EditId = value.Id;
        // Gives null if the owner isn't among the loaded customers, and the picker is then left
        // blank.
        SelectedCustomer = CustomerOptions.FirstOrDefault(c => c.Id == value.CustomerId);
        PlateNumber = value.PlateNumber;
        VehicleType = value.VehicleType;
        IsActive = value.IsActive;
        // The "0.##" format drops trailing zeros, so 12.50 shows as "12.5" and 100 shows as "100".
        // A null limit shows as an empty field, which TryLimit reads back as no limit.
        DailyLimitLitersText = value.DailyLimitLiters?.ToString("0.##") ?? string.Empty;
        MonthlyLimitLitersText = value.MonthlyLimitLiters?.ToString("0.##") ?? string.Empty;
        MonthlyLimitAmountText = value.MonthlyLimitAmount?.ToString("0.##") ?? string.Empty;
    }
}
