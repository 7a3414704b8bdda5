/*
 * Backs the fleet-editing screen. It loads drivers, fuel products and tankers from the
 * fuel-distribution API into bound collections. It copies the selected tanker into editable form
 * properties and a grid of compartment rows. Saving, toggling maintenance and adding the standard
 * products each check a permission, call the API, reload every list and then restore the selection
 * by id. A reload replaces the driver and product lists with fresh objects, so current picker
 * choices are captured by id first and matched again afterwards. A null EditingId means the form
 * describes a new tanker rather than an existing one.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelDistribution;

/// <summary>
/// Fleet screen (the Tanker Setup window): the tankers, their compartments (each with its own
/// dedicated product) and the assigned driver / assistant — the people the dispatch screen picks
/// from. From here tankers can also be put under maintenance (removed from dispatch allocation),
/// and the four standard fuel products (Petrol / Diesel / High Octane / Kerosene) can be added in
/// one step. Uses the existing <see cref="PermissionModule.FuelDistribution"/> gate rather than its own code.
/// </summary>
public partial class TankerManagementViewModel : ObservableObject
{
    private readonly IFuelDistributionApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;

    public ObservableCollection<TankerDto> Tankers { get; } = new();
    public ObservableCollection<FuelDriverOptionDto> Drivers { get; } = new();
    public ObservableCollection<FuelProductOptionDto> Products { get; } = new();
    public ObservableCollection<TankerCompartmentRowViewModel> Compartments { get; } = new();

    /// <summary>
    /// These values match the "Owned" default that the field starts with and that New restores.
    /// </summary>
    public IReadOnlyList<string> OwnershipOptions { get; } = new[] { "Owned", "Rented" };

    [ObservableProperty] private TankerDto? selectedTanker;
    /// <summary>
    /// Null makes SaveAsync create a tanker; a value makes it update that id.
    /// OnSelectedTankerChanged sets it and New clears it.
    /// </summary>
    [ObservableProperty] private int? editingId;
    [ObservableProperty] private string code = string.Empty;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string registrationNo = string.Empty;
    [ObservableProperty] private string? vehicleType;
    [ObservableProperty] private decimal capacityLiters;
    [ObservableProperty] private bool allowMixedProducts;
    [ObservableProperty] private string ownership = "Owned";
    [ObservableProperty] private FuelDriverOptionDto? driver;
    [ObservableProperty] private FuelDriverOptionDto? assistant;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private bool showInactive;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public TankerManagementViewModel(IFuelDistributionApiClient api, PermissionContext permissions, UserSessionService session)
    {
        _api = api;
        _permissions = permissions;
        _session = session;
        // The task is discarded because a constructor cannot await. LoadAsync catches its own
        // exceptions into StatusMessage, so a failed first load shows a message instead of
        // faulting.
        _ = LoadAsync();
    }

    /// <summary>The fleet can always be viewed and selected; changing it needs Fuel Distribution Add or Edit.</summary>
    public bool CanEditTankers => _permissions.CanAdd(PermissionModule.FuelDistribution) || _permissions.CanEdit(PermissionModule.FuelDistribution);

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        // Remember the current selections to re-apply after the pickers get fresh instances (Drivers and Products are replaced wholesale below).
        var driverId = Driver?.Id;
        var assistantId = Assistant?.Id;
        // Captured by row position, not compartment number, and restored by the same index below.
        var compartmentProducts = Compartments.Select(c => c.OnlyProduct?.Id).ToList();
        try
        {
            var driverOptions = await _api.GetDriversAsync();
            Drivers.Clear();
            foreach (var d in driverOptions) Drivers.Add(d);
            // When no driver was picked, or the picked one is no longer returned, the lookup finds
            // nothing and the picker becomes null.
            Driver = Drivers.FirstOrDefault(d => d.Id == driverId);
            Assistant = Drivers.FirstOrDefault(d => d.Id == assistantId);

            var productOptions = await _api.GetFuelProductsAsync();
            Products.Clear();
            foreach (var p in productOptions) Products.Add(p);
            // Row i gets back the product that row i had before, as an instance from the new list.
            // The bound on both counts guards against rows added or removed while awaiting.
            for (int i = 0; i < Compartments.Count && i < compartmentProducts.Count; i++)
            {
                Compartments[i].OnlyProduct = Products.FirstOrDefault(p => p.Id == compartmentProducts[i]);
            }

            // ShowInactive decides whether the API also returns inactive tankers.
            var list = await _api.GetTankersAsync(ShowInactive);
            Tankers.Clear();
            foreach (var item in list) Tankers.Add(item);
        }
        catch (Exception ex)
        {
            // The error is not rethrown, so lists filled before the failing call keep their new
            // contents and later ones keep the old.
            StatusMessage = "Could not load tankers: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void New()
    {
        SelectedTanker = null;
        EditingId = null;
        // The chained assignment sets all three text fields to empty.
        Code = Name = RegistrationNo = string.Empty;
        VehicleType = null;
        CapacityLiters = 0;
        AllowMixedProducts = false;
        Ownership = "Owned";
        Driver = Assistant = null;
        Notes = null;
        IsActive = true;
        Compartments.Clear();
        StatusMessage = null;
    }

    [RelayCommand]
    private void ClearDriver() => Driver = null;

    [RelayCommand]
    private void ClearAssistant() => Assistant = null;

    [RelayCommand]
    private void AddCompartment() =>
        Compartments.Add(new TankerCompartmentRowViewModel { CompartmentNo = Compartments.Count == 0 ? 1 : Compartments.Max(c => c.CompartmentNo) + 1 });

    /// <summary>Removes the given row from the compartments grid.</summary>
    [RelayCommand]
    private void RemoveCompartment(TankerCompartmentRowViewModel? row)
    {
        if (row is not null) Compartments.Remove(row);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        bool isNew = EditingId is null;
        // Creating needs Add rights and updating needs Edit rights, chosen by whether EditingId is
        // set.
        if (isNew ? !_permissions.CanAdd(PermissionModule.FuelDistribution) : !_permissions.CanEdit(PermissionModule.FuelDistribution))
        {
            StatusMessage = "You don't have permission to change tankers.";
            return;
        }

        // Each row carries its Id so existing compartments can be matched on update. Rows made by
        // AddCompartment leave Id unset.
        var compartments = Compartments.Select(c => new TankerCompartmentDto(c.Id, c.CompartmentNo, c.CapacityLiters, c.OnlyProduct?.Id, null))
            .ToList();
        var dto = new UpsertTankerDto(Code, Name, RegistrationNo, VehicleType, CapacityLiters, AllowMixedProducts, Ownership,
            Driver?.Id, Assistant?.Id, Notes, IsActive, compartments);

        IsBusy = true;
        try
        {
            // Create returns the new tanker's id; an update reuses EditingId, so later steps can
            // reselect the same tanker either way.
            int id = isNew ? await _api.CreateTankerAsync(dto) : EditingId!.Value;
            if (!isNew) await _api.UpdateTankerAsync(id, dto);
            // Reloading first lets the reselection below find the server's copy. Setting
            // SelectedTanker then refills the form through OnSelectedTankerChanged.
            await LoadAsync();
            SelectedTanker = Tankers.FirstOrDefault(t => t.Id == id);
            StatusMessage = "Tanker saved.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Toggles the selected tanker between under maintenance and available — a tanker under maintenance is hidden from dispatch allocation until put back in service.</summary>
    [RelayCommand]
    private async Task ToggleMaintenanceAsync()
    {
        if (SelectedTanker is null) return;
        if (!_permissions.CanEdit(PermissionModule.FuelDistribution))
        {
            StatusMessage = "You don't have permission to change tankers.";
            return;
        }

        // Only the exact status "UnderMaintenance" puts the tanker back in service; any other
        // status sends it to maintenance.
        bool toMaintenance = SelectedTanker.Status != "UnderMaintenance";
        try
        {
            await _api.SetTankerMaintenanceAsync(SelectedTanker.Id, toMaintenance);
            // The id is captured before the reload because Tankers is refilled with new objects.
            int id = SelectedTanker.Id;
            await LoadAsync();
            SelectedTanker = Tankers.FirstOrDefault(t => t.Id == id);
            StatusMessage = toMaintenance ? "Tanker marked under maintenance." : "Tanker is available again.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
    }

    /// <summary>Adds any of the four standard fuel products (Petrol / Diesel / High Octane / Kerosene) that don't exist yet — the usual first step in a new fuel-distribution setup. Fill in prices on the Products screen.</summary>
    [RelayCommand]
    private async Task AddStandardProductsAsync()
    {
        // This checks Products Add rights, not the Fuel Distribution rights the other commands
        // use.
        if (!_permissions.CanAdd(PermissionModule.Products))
        {
            StatusMessage = "You don't have permission to add products.";
            return;
        }
        try
        {
            // A missing session user id is passed as 0. The call returns how many products it
            // actually created.
            int created = await _api.EnsureStandardFuelProductsAsync(_session.UserId ?? 0);
            await LoadAsync();
            // Zero means all four products already existed, so nothing was added.
            StatusMessage = created == 0
                ? "Petrol, Diesel, High Octane and Kerosene already exist."
                : $"Added {created} fuel product(s). Set their prices under Products.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
    }

    partial void OnSelectedTankerChanged(TankerDto? value)
    {
        // A null selection leaves the form unchanged. This happens after New, or when a reload
        // cannot find the reselected id.
        if (value is null) return;
        EditingId = value.Id;
        Code = value.Code;
        Name = value.Name;
        RegistrationNo = value.RegistrationNo;
        VehicleType = value.VehicleType;
        CapacityLiters = value.CapacityLiters;
        AllowMixedProducts = value.AllowMixedProducts;
        Ownership = value.Ownership;
        // Matching by id against the loaded Drivers list gives the picker an instance it contains.
        // An unknown or empty employee id leaves the picker empty.
        Driver = Drivers.FirstOrDefault(d => d.Id == value.DriverEmployeeId);
        Assistant = Drivers.FirstOrDefault(d => d.Id == value.AssistantEmployeeId);
        Notes = value.Notes;
        IsActive = value.IsActive;
        Compartments.Clear();
        foreach (var c in value.Compartments)
        {
            Compartments.Add(new TankerCompartmentRowViewModel
            {
                Id = c.Id,
                CompartmentNo = c.CompartmentNo,
                CapacityLiters = c.CapacityLiters,
                OnlyProduct = Products.FirstOrDefault(p => p.Id == c.ProductId)
            });
        }
    }

    /// <summary>
    /// Changing the filter reloads the tankers and drivers from the API with the new ShowInactive
    /// value.
    /// </summary>
    partial void OnShowInactiveChanged(bool value) => _ = LoadAsync();
}
