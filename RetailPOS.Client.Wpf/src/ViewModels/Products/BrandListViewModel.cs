/*
 * Backs a brand list screen: it loads brands from the API into an observable collection and
 * exposes form fields for adding, editing and deleting one brand. Selecting a brand copies it into
 * the fields and sets EditId, which decides whether Save creates or updates. Load, save and delete
 * all pass through a one-slot semaphore, so their API calls and list rebuilds never overlap. Save
 * and delete reload the list after success, and failures and permission refusals become
 * StatusMessage text instead of exceptions.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Products;

public partial class BrandListViewModel : ObservableObject
{
    /// <summary>
    /// May be null; OptionalAsync then returns false, so Code is always required.
    /// </summary>
    private readonly OptionalFieldsContext? _optionalFields;
    private readonly IBrandApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    public ObservableCollection<BrandDto> Brands { get; } = new();

    [ObservableProperty]
    private BrandDto? selectedBrand;

    [ObservableProperty]    
    private int? editId;

    // Editable fields (bind to inputs)
    [ObservableProperty] private string code = string.Empty;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string country = string.Empty;
    [ObservableProperty] private string website = string.Empty;
    [ObservableProperty] private string description = string.Empty;
    [ObservableProperty] private int displayOrder;
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private string? statusMessage;

    private async Task<bool> OptionalAsync(string field)
        => _optionalFields is { } of && await of.IsOptionalAsync(field);

    /// <summary>
    /// Count 1, max 1: a second operation waits in WaitAsync until the first releases rather than
    /// being skipped.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    // Constructor with args (DI-ready)
    public BrandListViewModel(
        IBrandApiClient api,
        PermissionContext permissions,
     LocalizationService loc,
        OptionalFieldsContext? optionalFields = null)
    {
        _optionalFields = optionalFields;
        _api = api;
        _permissions = permissions;
        _loc = loc;
        Brands.CollectionChanged += (_, _) => OnPropertyChanged(nameof(BrandsHeaderText));
        // Re-raises the header on a language change so the count text is re-read from the new
        // localization.
        WeakEvents.Language<BrandListViewModel>(_loc, this, vm => vm.OnPropertyChanged(nameof(BrandsHeaderText)));
        // Not awaited; LoadCoreAsync catches its own exceptions and reports them through
        // StatusMessage.
        _ = RunExclusiveAsync(LoadCoreAsync);
    }
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        // Releasing in finally keeps a throwing operation from holding the gate forever.
        try { await operation(); }
        finally { _dbGate.Release(); }
    }
    public string BrandsHeaderText => string.Format(_loc["BrandList.BrandListCount"], Brands.Count);
    // Commands
    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);
    private async Task LoadCoreAsync()
    {
        try
        {
            var list = await _api.GetAllAsync();
            // Cleared only after the fetch succeeds, so a failed load leaves the previous list
            // visible.
            Brands.Clear();
            foreach (var c in list) Brands.Add(c);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Load failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private void New() => ClearForm();

    [RelayCommand]
    private Task SaveAsync() => RunExclusiveAsync(SaveCoreAsync);
    private async Task SaveCoreAsync()
    {
        // A null EditId means a new brand and needs add permission; otherwise edit permission is
        // checked.
        if (!(EditId is null ? _permissions.CanAdd(PermissionModule.Brands) : _permissions.CanEdit(PermissionModule.Brands)))
        { StatusMessage = $"You don't have permission to {(EditId is null ? "add" : "edit")} Brands."; return; }
        // Code can be optional only when creating. With Brand.Code optional, an empty Code and
        // Name "Acme" saves a new brand, but the same values on an edited brand fail with "Code
        // and Name are required."
        var codeOptional = EditId is null && await OptionalAsync("Brand.Code");
        if ((string.IsNullOrWhiteSpace(Code) && !codeOptional) || string.IsNullOrWhiteSpace(Name))
        {
            StatusMessage = codeOptional ? "Name is required." : "Code and Name are required.";
            return;
        }

        var req = new UpsertBrandDto(
            Code: Code,
            Name: Name,
            Country: Country,
            Website: Website,
            Description: Description,
            DefaultTaxRateId: SelectedBrand?.DefaultTaxRateId,
            LogoPath: SelectedBrand?.LogoPath,
            DisplayOrder: DisplayOrder,
            IsActive: IsActive
            );

        try
        {
            if (EditId.HasValue)
                await _api.UpdateAsync(EditId.Value, req);
            else
                await _api.CreateAsync(req);

            StatusMessage = "Saved successfully.";
            ClearForm();
            // Calls the core method directly because the gate is already held; going through
            // RunExclusiveAsync here would wait on itself forever.
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task DeleteAsync() => RunExclusiveAsync(DeleteCoreAsync);
    private async Task DeleteCoreAsync()
    {
        // With nothing selected, delete does nothing and sets no message.
        if (EditId is null) return;
        if (!_permissions.CanDelete(PermissionModule.Brands))
        { StatusMessage = "You don't have permission to delete Brands."; return; }

        try
        {
            await _api.DeleteAsync(EditId.Value);
            StatusMessage = "Deleted.";
            ClearForm();
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Delete failed: {ex.Message}";
        }
    }

    private void ClearForm()
    {
        EditId = null;
        Code = string.Empty;
        Name = string.Empty;
        Country = string.Empty;
        Website = string.Empty;
        Description = string.Empty;
        DisplayOrder = 0;
        IsActive = true;

        // This fires OnSelectedBrandChanged(null), which runs ClearForm once more; SelectedBrand
        // is then already null, so no further callback follows.
        SelectedBrand= null;
    }

    // Copy selected -> fields
    partial void OnSelectedBrandChanged(BrandDto? value)
    {
        if (value is null) { ClearForm(); return; }

        EditId = value.Id;
        Code = value.Code;
        Name = value.Name;
        // Null optional values become empty strings so the bound inputs never hold null.
        Country = value.Country ?? string.Empty;
        Website = value.Website ?? string.Empty;
        Description = value.Description ?? string.Empty;
        DisplayOrder = value.DisplayOrder;
        IsActive = value.IsActive;
    }
}
