/*
 * Backs a tax-rate editing screen: it loads all tax rates from the API into an observable list,
 * copies the selected rate into editable form fields, and sends create, update or delete calls
 * before reloading. Every command and the constructor's initial load go through a one-slot
 * semaphore, so these operations never overlap. Saves and deletes are checked against permissions
 * first, and API exceptions are caught and shown through StatusMessage rather than thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Products;

public partial class TaxRateListViewModel : ObservableObject
{
    private readonly ITaxRateApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly CountryContext _country;
    /// <summary>
    /// One-slot gate. Core methods already running inside it (such as LoadCoreAsync after a save)
    /// must be called directly, not through RunExclusiveAsync, because the semaphore is not
    /// reentrant and would wait on itself.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);
    public ObservableCollection<TaxRateDto> TaxRates { get; } = new();
    public string[] VatCategoryOptions { get; } = { "Standard", "ZeroRated", "Exempt" };

    public TaxRateListViewModel(ITaxRateApiClient api, PermissionContext permissions, CountryContext country)
    {
        _api = api;
        _permissions = permissions;
        _country = country;
        // The initial load is not awaited. It still takes the gate, so a command started before it
        // finishes waits instead of running alongside it. Load errors are caught inside
        // LoadCoreAsync.
        _ = RunExclusiveAsync(LoadCoreAsync);
    }

    [ObservableProperty] private TaxRateDto? _selectedTaxRate;
    [ObservableProperty] private int? _editId;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private decimal _rate;
    [ObservableProperty] private string _vatCategory = "Standard";
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string? _statusMessage;

    /// <summary>Only visible in Saudi Arabia where VAT categories apply.</summary>
    public bool IsVatCategoryVisible => _country.CurrentCountry == TaxCountry.SaudiArabia;

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        // Releasing in finally keeps the gate usable after an operation throws.
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        try
        {
            var list = await _api.GetAllAsync();
            // The list is cleared only after the fetch succeeds, so a failed load leaves the
            // previous rows in place.
            TaxRates.Clear();
            foreach (var r in list) TaxRates.Add(r);
        }
        catch (Exception ex) { StatusMessage = $"Could not load Tax Rates: {ex.Message}"; }
    }

    [RelayCommand]
    private Task New() => RunExclusiveAsync(async () =>
    {
        ClearForm();
        // The body is synchronous. It is still routed through the gate so clearing the form cannot
        // interleave with a save or delete that is in flight.
        await Task.CompletedTask;
    });

    [RelayCommand]
    private Task SaveAsync() => RunExclusiveAsync(SaveCoreAsync);

    private async Task SaveCoreAsync()
    {
        var need = RetailPOS.Domain.Enums.PermissionModule.TaxRate;
        // A null EditId means the form holds a new record, so the add permission applies;
        // otherwise the edit permission applies.
        var allowed = EditId is null ? _permissions.CanAdd(need) : _permissions.CanEdit(need);
        if (!allowed)
        { StatusMessage = $"You don't have permission to {(EditId is null ? "add" : "edit")} Tax Rates."; return; }
        if (string.IsNullOrWhiteSpace(Name))
        { StatusMessage = "Name is required."; return; }

        var dto = new UpsertTaxRateDto(Name, Rate, IsActive, VatCategory);
        try
        {
            if (EditId is null) await _api.CreateAsync(dto);
            else await _api.UpdateAsync(EditId.Value, dto);
            StatusMessage = "Saved successfully.";
            ClearForm();
            await LoadCoreAsync();
        }
        catch (Exception ex) { StatusMessage = $"Save failed: {ex.Message}"; }
    }

    [RelayCommand]
    private Task DeleteAsync() => RunExclusiveAsync(DeleteCoreAsync);

    private async Task DeleteCoreAsync()
    {
        // Does nothing when no existing rate is loaded into the form.
        if (EditId is null) return;
        if (!_permissions.CanDelete(RetailPOS.Domain.Enums.PermissionModule.TaxRate))
        { StatusMessage = "You don't have permission to delete Tax Rates."; return; }
        try
        {
            await _api.DeleteAsync(EditId.Value);
            StatusMessage = "Deleted.";
            ClearForm();
            await LoadCoreAsync();
        }
        catch (Exception ex) { StatusMessage = $"Delete failed: {ex.Message}"; }
    }

    private void ClearForm()
    {
        EditId = null;
        Name = string.Empty;
        Rate = 0m;
        VatCategory = "Standard";
        IsActive = true;
        // Clearing a non-null selection fires OnSelectedTaxRateChanged(null), which calls
        // ClearForm again. The nested call stops there because the selection is already null.
        SelectedTaxRate = null;
    }

    partial void OnSelectedTaxRateChanged(TaxRateDto? value)
    {
        // A null selection resets the form to new-record defaults.
        if (value is null) { ClearForm(); return; }
        // Setting EditId switches Save to update this Id and lets Delete act.
        EditId = value.Id;
        Name = value.Name;
        Rate = value.Rate;
        VatCategory = value.VatCategory;
        IsActive = value.IsActive;
    }
}
