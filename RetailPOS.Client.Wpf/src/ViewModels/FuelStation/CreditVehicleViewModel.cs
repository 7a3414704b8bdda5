/*
 * Backs an editor for credit vehicles: the constructor starts loading the customer list and then
 * the vehicle list without awaiting, and any failure lands in StatusMessage. Choosing a vehicle
 * copies its fields into the bound form properties, with the limits shown as text. Saving checks
 * permission and required fields, parses the limit text, creates or updates through the fuel API
 * and reloads the list. Deleting asks for confirmation first, ClearForm resets both the form and
 * the selection, and PrintQrStickers prints stickers for the loaded vehicles that are active.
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
/// Vehicles that may buy on a customer's Credit account (fleet cards) - each assigned to exactly one
/// credit customer, with optional daily / weekly / monthly limits.
/// </summary>
public partial class CreditVehicleViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly ICustomerApiClient _customerApi;
    private readonly PermissionContext _permissions;
    private readonly Func<string, bool> _confirm;

    public ObservableCollection<CreditVehicleDto> Vehicles { get; } = new();
    public ObservableCollection<CustomerListItemDto> CustomerOptions { get; } = new();

    [ObservableProperty] private CreditVehicleDto? selectedVehicle;
    [ObservableProperty] private int? editId;
    [ObservableProperty] private CustomerListItemDto? selectedCustomer;
    [ObservableProperty] private string plateNumber = string.Empty;
    [ObservableProperty] private string? vehicleType;
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private string dailyLimitLitersText = string.Empty;
    [ObservableProperty] private string monthlyLimitLitersText = string.Empty;
    [ObservableProperty] private string monthlyLimitAmountText = string.Empty;
    [ObservableProperty] private string weeklyLimitLitersText = string.Empty;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private string? tagCode;

    public CreditVehicleViewModel(IFuelStationApiClient fuelApi, ICustomerApiClient customerApi,
        PermissionContext permissions, Func<string, bool>? confirm = null)
    {
        _fuelApi = fuelApi;
        _customerApi = customerApi;
        _permissions = permissions;
        // When no confirm delegate is passed, the shared prompt is used; DeleteAsync calls it
        // before deleting.
        _confirm = confirm ?? ConfirmPrompt.Ask;
        // The task is discarded, so the constructor returns before any data arrives;
        // InitializeAsync catches its own errors.
        _ = InitializeAsync();
    }

    /// <summary>
    /// Empty or whitespace text means no limit (null, valid). Text that is not a decimal or is
    /// negative, such as "abc" or "-5", gives null with valid set to false. TryParse without a
    /// format provider uses the current culture.
    /// </summary>
    private static decimal? ParseOptionalNonNegative(string text, out bool valid)
    {
        valid = true;
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!decimal.TryParse(text, out var value) || value < 0) { valid = false; return null; }
        return value;
    }

    /// <summary>
    /// A null selection clears the form. ClearForm itself sets SelectedVehicle to null, which
    /// re-enters here once and then stops because the value no longer changes.
    /// </summary>
    partial void OnSelectedVehicleChanged(CreditVehicleDto? value)
    {
        if (value is null)
        {
            ClearForm();
            return;
        }
        EditId = value.Id;
        // The customer is matched by Id in CustomerOptions; if it is not in that list,
        // SelectedCustomer becomes null and SaveAsync will refuse until one is picked.
        SelectedCustomer = CustomerOptions.FirstOrDefault(c => c.Id == value.CustomerId);
        PlateNumber = value.PlateNumber;
        VehicleType = value.VehicleType;
        IsActive = value.IsActive;
        // "0.##" drops trailing zeros and rounds to two places: 12.50 shows as "12.5", 40 as "40",
        // 1.256 as "1.26".
        DailyLimitLitersText = value.DailyLimitLiters?.ToString("0.##") ?? string.Empty;
        MonthlyLimitLitersText = value.MonthlyLimitLiters?.ToString("0.##") ?? string.Empty;
        MonthlyLimitAmountText = value.MonthlyLimitAmount?.ToString("0.##") ?? string.Empty;
        WeeklyLimitLitersText = value.WeeklyLimitLiters?.ToString("0.##") ?? string.Empty;
        TagCode = value.TagCode;
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Customers load before vehicles so that selecting a vehicle can find its customer in
            // CustomerOptions.
            var customers = await _customerApi.SearchAsync(null);
            CustomerOptions.Clear();
            foreach (var c in customers) CustomerOptions.Add(c);

            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex) + " - press Refresh to try again.";
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // No try/catch here; callers in this class wrap it, so a failure during save or delete
        // shows as that operation failing.
        var vehicles = await _fuelApi.GetCreditVehiclesAsync();
        Vehicles.Clear();
        foreach (var v in vehicles) Vehicles.Add(v);
    }

    [RelayCommand]
    private void New() => ClearForm();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A record without EditId needs add permission; an existing one needs edit permission.
        if (!(EditId is null ? _permissions.CanAdd(PermissionModule.CreditVehicles) : _permissions.CanEdit(PermissionModule.CreditVehicles)))
        {
            StatusMessage = "You don't have permission to " + (EditId is null ? "add" : "edit") + " credit vehicles.";
            return;
        }
        if (SelectedCustomer is null || string.IsNullOrWhiteSpace(PlateNumber))
        {
            StatusMessage = "Customer and Plate Number are required.";
            return;
        }

        // All four fields are parsed before any check, so one message covers every bad field at
        // once.
        var dailyLimit = ParseOptionalNonNegative(DailyLimitLitersText, out var dailyOk);
        var monthlyLimitLiters = ParseOptionalNonNegative(MonthlyLimitLitersText, out var monthlyLitersOk);
        var monthlyLimitAmount = ParseOptionalNonNegative(MonthlyLimitAmountText, out var monthlyAmountOk);
        var weeklyLimit = ParseOptionalNonNegative(WeeklyLimitLitersText, out var weeklyOk);
        if (!dailyOk || !monthlyLitersOk || !monthlyAmountOk || !weeklyOk)
        {
            StatusMessage = "The limits must be numbers (or leave them empty for no limit).";
            return;
        }

        var dto = new CreateCreditVehicleDto(SelectedCustomer.Id, PlateNumber, VehicleType, IsActive,
            dailyLimit, monthlyLimitLiters, monthlyLimitAmount, weeklyLimit, TagCode);

        // A brand-new vehicle gets a server-assigned code - read it back so the operator can see it.
        var isNew = EditId is null;
        try
        {
            // newId stays 0 for an update and is only read when isNew is true.
            int newId = 0;
            if (EditId is not null)
                await _fuelApi.UpdateCreditVehicleAsync(EditId.Value, dto);
            else
                newId = await _fuelApi.CreateCreditVehicleAsync(dto);

            ClearForm();
            // The list is reloaded before the lookup so the new row, with its server-assigned
            // VehicleCode, is present; if it is not found, the plain success message is shown.
            await LoadAsync();
            if (isNew)
            {
                var created = Vehicles.FirstOrDefault(v => v.Id == newId);
                StatusMessage = created is null
                    ? "Saved successfully."
                    : $"Saved. Vehicle Code: {created.VehicleCode} - use this (or the plate number) on Credit Slip Entries.";
            }
            else
                StatusMessage = "Saved successfully.";
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Only a record loaded into the form, i.e. with an EditId, can be deleted.
        if (EditId is null) return;
        if (!_permissions.CanDelete(PermissionModule.CreditVehicles))
        {
            StatusMessage = "You don't have permission to delete credit vehicles.";
            return;
        }
        if (!_confirm($"Delete the credit vehicle {PlateNumber}?")) return;
        try
        {
            await _fuelApi.DeleteCreditVehicleAsync(EditId.Value);
            StatusMessage = "Deleted.";
            ClearForm();
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = "Delete failed: " + ex.Message; }
    }

    private void ClearForm()
    {
        EditId = null;
        SelectedCustomer = null;
        PlateNumber = string.Empty;
        VehicleType = null;
        IsActive = true;
        // Empty text in each limit field means no limit when the form is next saved.
        DailyLimitLitersText = MonthlyLimitLitersText = MonthlyLimitAmountText = WeeklyLimitLitersText = string.Empty;
        TagCode = null;
        // Clearing the selection last runs OnSelectedVehicleChanged with null, which calls
        // ClearForm once more with no further effect.
        SelectedVehicle = null;
    }

    /// <summary>Print QR stickers: one per *active* credit vehicle, labelled with its plate and customer
    /// and encoding its vehicle code.</summary>
    [RelayCommand]
    private void PrintQrStickers()
    {
        // With no active vehicles nothing is printed. Each sticker pairs the label "plate -
        // customer" with the payload "V:" followed by the vehicle code.
        var list = Vehicles.Where(v => v.IsActive).ToList();
        if (list.Count == 0) return;
        QrStickers.Print(list.Select(v => (v.PlateNumber + " - " + v.CustomerName, "V:" + v.VehicleCode)).ToList());
    }
}
