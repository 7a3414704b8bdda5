/*
 * View model for a screen that lists bills of materials (recipes) and builds a new one. The
 * constructor starts loading non-service products, active units and the current BOM list into
 * observable collections for the view to bind to. A draft recipe is held in the NewBom* properties
 * and the NewBomLines rows. SaveBomAsync checks permission and input, sends a CreateBomDto, then
 * resets the draft and reloads the list. ToggleActiveAsync flips a BOM's active flag on the server
 * and reloads. Every refusal or failure sets StatusMessage and bumps ShakeSignal.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Production;

public partial class BillOfMaterialsViewModel : ObservableObject
{
    private readonly IProductionApiClient _productionApi;
    private readonly IProductApiClient _productApi;
    private readonly IUnitApiClient _unitApi;
    private readonly PermissionContext _permissions;

    public ObservableCollection<BomListItemDto> Boms { get; } = new();
    public ObservableCollection<ProductListItemDto> ProductOptions { get; } = new();
    public ObservableCollection<UnitDto> UnitOptions { get; } = new();

    [ObservableProperty] private ProductListItemDto? newBomFinishedProduct;
    [ObservableProperty] private string newBomName = string.Empty;
    [ObservableProperty] private decimal newBomOutputQty = 1m;
    [ObservableProperty] private UnitDto? newBomOutputUnit;
    [ObservableProperty] private string? newBomNotes;
    public ObservableCollection<BomLineRowViewModel> NewBomLines { get; } = new();

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// A counter that goes up on each refusal or failure, so each one is a change even when the
    /// message text repeats; its value has no other meaning.
    /// </summary>
    [ObservableProperty] private int shakeSignal;

    public BillOfMaterialsViewModel(IProductionApiClient productionApi, IProductApiClient productApi,
        IUnitApiClient unitApi, PermissionContext permissions)
    {
        _productionApi = productionApi;
        _productApi = productApi;
        _unitApi = unitApi;
        _permissions = permissions;
        // Starts loading without awaiting, so the constructor returns before the lists fill; an
        // exception here is caught and shown in StatusMessage.
        InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            var products = await _productApi.SearchAsync();
            ProductOptions.Clear();
            // Products flagged IsService are left out of the options that can be picked.
            foreach (var p in products.Where(p => !p.IsService)) ProductOptions.Add(p);

            var units = await _unitApi.GetAllAsync();
            UnitOptions.Clear();
            // Only active units are offered.
            foreach (var u in units.Where(u => u.IsActive)) UnitOptions.Add(u);

            // The loads run one after another, so if the product or unit load throws, the BOM list
            // is not loaded.
            await LoadBomsAsync();
        }
        catch (Exception ex) { StatusMessage = $"Could not load: {ex.Message}"; ShakeSignal++; }
        finally { IsBusy = false; }
    }

    private async Task LoadBomsAsync()
    {
        var boms = await _productionApi.GetBomsAsync();
        // Clearing and refilling keeps the same collection instance, so bound views stay attached.
        Boms.Clear();
        foreach (var b in boms) Boms.Add(b);
    }

    [RelayCommand]
    private void AddLine() => NewBomLines.Add(new BomLineRowViewModel());

    [RelayCommand]
    private void RemoveLine(BomLineRowViewModel row) => NewBomLines.Remove(row);

    [RelayCommand]
    private async Task SaveBomAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.BillOfMaterials))
        {
            StatusMessage = "You don't have permission to create recipes.";
            ShakeSignal++;
            return;
        }
        // The checks run in order, and the first one that fails sets the message and returns;
        // permission is checked before any input.
        if (NewBomFinishedProduct == null || NewBomOutputUnit == null || string.IsNullOrWhiteSpace(NewBomName))
        {
            StatusMessage = "Pick the finished product, name the recipe, and choose an output unit first.";
            ShakeSignal++;
            return;
        }
        if (NewBomOutputQty <= 0)
        {
            StatusMessage = "Output quantity must be greater than zero.";
            ShakeSignal++;
            return;
        }
        // Save is blocked by an empty line list or by any line that has no component or no unit;
        // QtyRequired is not checked here.
        if (NewBomLines.Count == 0 || NewBomLines.Any(l => l.Component == null || l.Unit == null))
        {
            StatusMessage = "Add at least one component, and make sure every line has a product and a unit picked.";
            ShakeSignal++;
            return;
        }

        try
        {
            // The null-forgiving operators rely on the line check above. The name is trimmed, but
            // the notes are sent unchanged.
            var dto = new CreateBomDto(
                NewBomFinishedProduct.Id, NewBomName.Trim(), NewBomOutputQty, NewBomOutputUnit.Id, NewBomNotes,
                NewBomLines.Select(l => new BomLineInputDto(l.Component!.Id, l.QtyRequired, l.Unit!.Id)).ToList());
            var bom = await _productionApi.CreateBomAsync(dto);
            StatusMessage = $"Saved recipe for {bom.FinishedProductName}.";

            // The draft is reset only after the server returns. If the save fails, the draft stays
            // so the user can retry. Output quantity goes back to its default of 1.
            NewBomFinishedProduct = null; NewBomName = string.Empty; NewBomOutputQty = 1m; NewBomOutputUnit = null; NewBomNotes = null;
            NewBomLines.Clear();
            await LoadBomsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}"; ShakeSignal++;
        }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(BomListItemDto bom)
    {
        if (!_permissions.CanEdit(PermissionModule.BillOfMaterials))
        {
            StatusMessage = "You don't have permission to change recipes.";
            ShakeSignal++;
            return;
        }
        // The new state is the opposite of the row's current IsActive, so an active BOM is sent
        // false. The reload then shows the server's state. Unlike a save, success sets no status
        // message.
        try { await _productionApi.SetBomActiveAsync(bom.Id, !bom.IsActive); await LoadBomsAsync(); }
        catch (Exception ex) { StatusMessage = $"Could not update: {ex.Message}"; ShakeSignal++; }
    }
}
