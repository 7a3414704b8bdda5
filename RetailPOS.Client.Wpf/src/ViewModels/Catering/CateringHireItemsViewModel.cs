/*
 * Loads owned hire items and vehicles from the catering API into two observable lists, each with
 * its own editor state. Picking a row copies its DTO fields into the editor properties, and the
 * New commands reset those properties with an id of 0. The Save commands send the editor values as
 * an upsert, store the id that comes back, then reload. Loading runs on construction and whenever
 * ShowInactive changes, and any load or save error is shown in StatusMessage instead of being
 * thrown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>Own crockery/cutlery/furniture and own hire vehicles (Owns screen).</summary>
public partial class CateringHireItemsViewModel : ObservableObject
{
    /// <summary>
    /// ItemCategory starts as "Crockery", the first entry here, and CateringUi.Choices pairs these
    /// values with keys under the "Catering.ItemCategory." prefix.
    /// </summary>
    public static readonly string[] CategoryValues =
    [
        "Crockery", "Cutlery", "Furniture", "Tent", "Decoration", "Cooking", "Lighting", "Linen", "Other",
    ];

    private readonly ICateringApiClient _api;
    private readonly PermissionContext _permissions;

    public CateringHireItemsViewModel(ICateringApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // The first load is not awaited, but LoadAsync catches its own exceptions, so a failure
        // shows up as a status message.
        _ = LoadAsync();
    }

    /// <summary>Internally-read category ids (see <see cref="CateringUi"/>).</summary>
    public IReadOnlyList<CateringChoice> Categories { get; } =
        CateringUi.Choices(CategoryValues, "Catering.ItemCategory.");

    public ObservableCollection<CateringHireItemDto> Items { get; } = new();
    public ObservableCollection<CateringVehicleDto> Vehicles { get; } = new();

    [ObservableProperty] private bool showInactive;
    [ObservableProperty] private CateringHireItemDto? selectedItem;

    // item editor
    [ObservableProperty] private int itemId;
    [ObservableProperty] private string itemName = string.Empty;
    [ObservableProperty] private string? itemNameLocal;
    [ObservableProperty] private string itemCategory = "Crockery";
    [ObservableProperty] private decimal ownedQty;
    [ObservableProperty] private decimal replacementCost;
    [ObservableProperty] private bool itemIsActive = true;

    [ObservableProperty] private CateringVehicleDto? selectedVehicle;

    // vehicle editor
    [ObservableProperty] private int vehicleId;
    [ObservableProperty] private string vehicleName = string.Empty;
    [ObservableProperty] private string? registrationNo;
    [ObservableProperty] private bool isOwn = true;
    [ObservableProperty] private string? driverName;
    [ObservableProperty] private string? driverPhone;
    [ObservableProperty] private bool vehicleIsActive = true;

    [ObservableProperty] private string? statusMessage;

    /// <summary>
    /// Both save commands check this, and either right is enough, whether the record is new or
    /// already exists.
    /// </summary>
    public bool CanSave =>
        _permissions.CanAdd(PermissionModule.CateringHireOwned)
        || _permissions.CanEdit(PermissionModule.CateringHireOwned);

    /// <summary>
    /// ShowInactive is passed to both API calls, so changing it refreshes items and vehicles
    /// together.
    /// </summary>
    partial void OnShowInactiveChanged(bool value) => _ = LoadAsync();

    partial void OnSelectedItemChanged(CateringHireItemDto? value)
    {
        // Null comes from the New command or from the list being cleared on reload, and returning
        // early keeps whatever is in the editor.
        if (value is null) return;
        ItemId = value.Id;
        ItemName = value.Name;
        ItemNameLocal = value.NameLocal;
        ItemCategory = value.Category;
        OwnedQty = value.OwnedQty;
        ReplacementCost = value.ReplacementCost;
        ItemIsActive = value.IsActive;
    }

    partial void OnSelectedVehicleChanged(CateringVehicleDto? value)
    {
        if (value is null) return;
        VehicleId = value.Id;
        VehicleName = value.Name;
        RegistrationNo = value.RegistrationNo;
        IsOwn = value.IsOwn;
        DriverName = value.DriverName;
        DriverPhone = value.DriverPhone;
        VehicleIsActive = value.IsActive;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // The editor ids are read before the lists are cleared. For example, after a save
            // returns id 42, the reload selects row 42 again. If that row is no longer listed, for
            // instance because it is now inactive and ShowInactive is off, the selection becomes
            // null and the editor keeps its values.
            var keepItem = ItemId;
            var keepVehicle = VehicleId;
            Items.Clear();
            foreach (var dto in await _api.GetHireItemsAsync(ShowInactive))
                Items.Add(dto);
            Vehicles.Clear();
            foreach (var dto in await _api.GetVehiclesAsync(ShowInactive))
                Vehicles.Add(dto);

            // An id of 0 means an unsaved record, so nothing is reselected.
            if (keepItem != 0) SelectedItem = Items.FirstOrDefault(i => i.Id == keepItem);
            if (keepVehicle != 0) SelectedVehicle = Vehicles.FirstOrDefault(v => v.Id == keepVehicle);
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    [RelayCommand]
    private void NewItem()
    {
        SelectedItem = null;
        // These match the field initializers, so a new item starts the same way as the screen does
        // on first open.
        ItemId = 0; ItemName = string.Empty; ItemNameLocal = null; ItemCategory = "Crockery";
        ReplacementCost = OwnedQty = 0m; ItemIsActive = true;
    }

    [RelayCommand]
    private async Task SaveItemAsync()
    {
        if (!CanSave) { StatusMessage = "You don't have permission to change staff and resources."; return; }
        try
        {
            // An ItemId of 0 sends a new record. Storing the returned id means a second save
            // updates that same record instead of adding another.
            var id = await _api.SaveHireItemAsync(new UpsertCateringHireItemDto(
                ItemId, null, ItemName, ItemNameLocal, ItemCategory, OwnedQty, ReplacementCost, ItemIsActive));
            ItemId = id;
            StatusMessage = "Item saved.";
            // A failed reload replaces the "Item saved." message with its own error text.
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
    }

    [RelayCommand]
    private void NewVehicle()
    {
        SelectedVehicle = null;
        VehicleId = 0; VehicleName = string.Empty; RegistrationNo = DriverName = DriverPhone = null;
        IsOwn = true; VehicleIsActive = true;
    }

    [RelayCommand]
    private async Task SaveVehicleAsync()
    {
        if (!CanSave) { StatusMessage = "You don't have permission to change staff and resources."; return; }
        try
        {
            // This works like the item save: a VehicleId of 0 adds a vehicle, and the returned id
            // keeps it selected after the reload.
            var id = await _api.SaveVehicleAsync(new UpsertCateringVehicleDto(
                VehicleId, VehicleName, RegistrationNo, IsOwn, DriverName, DriverPhone, VehicleIsActive));
            VehicleId = id;
            StatusMessage = "Vehicle saved.";
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
    }
}
