/*
 * A view model for the credit-driver screen. It loads customer accounts and credit vehicles into
 * pick lists, then loads the driver list, and binds one edit form. Picking a driver copies its
 * fields into the form and sets EditId. EditId then decides whether Save updates or creates, and
 * whether Delete has a target. Save and Delete check permissions first, report through
 * StatusMessage, and on success clear the form and reload the drivers.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class CreditDriverViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly ICustomerApiClient _customerApi;
    private readonly Services.PermissionContext _permissions;

    public CreditDriverViewModel(IFuelStationApiClient fuelApi, ICustomerApiClient customerApi, Services.PermissionContext permissions)
    {
        _fuelApi = fuelApi;
        _customerApi = customerApi;
        _permissions = permissions;
        // Fire-and-forget load: the constructor returns before the lists are filled, and any
        // exception from these calls is reported through the status message.
        _ = InitializeAsync();
    }

    /// <summary>
    /// The pick lists are filled before LoadAsync so that selecting a driver can resolve its
    /// account and vehicle. The first exception stops the remaining loads and only sets
    /// StatusMessage.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            var customers = await _customerApi.SearchAsync(null);
            CustomerOptions.Clear();
            foreach (var c in customers) CustomerOptions.Add(c);

            var vehicles = await _fuelApi.GetCreditVehiclesAsync();
            VehicleOptions.Clear();
            foreach (var v in vehicles) VehicleOptions.Add(v);

            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Load failed: {ex.Message}";
        }
    }

    public ObservableCollection<CreditDriverDto> Drivers { get; } = new();
    public ObservableCollection<CustomerListItemDto> CustomerOptions { get; } = new();
    public ObservableCollection<CreditVehicleDto> VehicleOptions { get; } = new();

    [ObservableProperty] private CreditDriverDto? _selectedDriver;
    [ObservableProperty] private int? _editId;
    [ObservableProperty] private CustomerListItemDto? _selectedCustomer;
    [ObservableProperty] private CreditVehicleDto? _selectedVehicle;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string? _cnicOrLicenseNo;
    [ObservableProperty] private string? _phone;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string? _statusMessage;

    /// <summary>
    /// The account lookup matches by Id. If the driver's customer is not in CustomerOptions,
    /// SelectedCustomer becomes null and a later Save is refused until an account is picked.
    /// </summary>
    partial void OnSelectedDriverChanged(CreditDriverDto? value)
    {
        if (value is null)
        {
            ClearForm();
            return;
        }
        EditId = value.Id;
        SelectedCustomer = CustomerOptions.FirstOrDefault(c => c.Id == value.CustomerId);
        // A driver with no vehicle id clears SelectedVehicle instead of keeping the one left from
        // a previously selected driver.
        SelectedVehicle = value.CreditVehicleId.HasValue ? VehicleOptions.FirstOrDefault(v => v.Id == value.CreditVehicleId) : null;
        Name = value.Name;
        CnicOrLicenseNo = value.CnicOrLicenseNo;
        Phone = value.Phone;
        IsActive = value.IsActive;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // The whole Drivers list is replaced with the server's list. Save and Delete reach this
        // inside their own try blocks.
        var list = await _fuelApi.GetCreditDriversAsync();
        Drivers.Clear();
        foreach (var d in list) Drivers.Add(d);
    }

    [RelayCommand]
    private void New() => ClearForm();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The right needed depends on the mode. With EditId set (for example 7), edit permission
        // is required. Without it, add permission is required.
        if (!(EditId.HasValue ? _permissions.CanEdit(Domain.Enums.PermissionModule.FuelStationDrivers)
                              : _permissions.CanAdd(Domain.Enums.PermissionModule.FuelStationDrivers)))
        {
            StatusMessage = $"You don't have permission to {(EditId.HasValue ? "edit" : "add")} credit drivers.";
            return;
        }

        // Vehicle, CNIC/licence and phone are optional. A name of only spaces counts as missing.
        if (SelectedCustomer is null || string.IsNullOrWhiteSpace(Name))
        {
            StatusMessage = "Account and Name are required.";
            return;
        }

        // One DTO shape serves both create and update. On update, the driver id is passed
        // separately from EditId.
        var dto = new CreateCreditDriverDto(
            SelectedCustomer.Id,
            SelectedVehicle?.Id,
            Name,
            CnicOrLicenseNo,
            Phone,
            IsActive);

        try
        {
            if (EditId.HasValue)
                await _fuelApi.UpdateCreditDriverAsync(EditId.Value, dto);
            else
                await _fuelApi.CreateCreditDriverAsync(dto);

            // ClearForm does not touch StatusMessage, so this message stays visible after the
            // reset.
            StatusMessage = "Saved successfully.";
            ClearForm();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // With no driver loaded into the form, Delete returns without any message.
        if (EditId is null) return;
        if (!_permissions.CanDelete(Domain.Enums.PermissionModule.FuelStationDrivers))
        {
            StatusMessage = "You don't have permission to delete credit drivers.";
            return;
        }
        try
        {
            await _fuelApi.DeleteCreditDriverAsync(EditId.Value);
            StatusMessage = "Deleted.";
            ClearForm();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Delete failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Resets the form to new-driver defaults, with IsActive true. SelectedDriver is cleared last.
    /// If it held a driver, its change hook runs ClearForm again, which finds everything already
    /// reset and ends without further recursion.
    /// </summary>
    private void ClearForm()
    {
        EditId = null;
        SelectedCustomer = null;
        SelectedVehicle = null;
        Name = string.Empty;
        CnicOrLicenseNo = null;
        Phone = null;
        IsActive = true;
        SelectedDriver = null;
    }
}
