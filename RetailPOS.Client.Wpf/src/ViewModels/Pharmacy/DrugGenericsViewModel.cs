/*
 * Keeps a searchable list of drug generics from the pharmacy API and an editor for one generic at
 * a time. Every change to the search text triggers a reload, and a version counter makes sure only
 * the newest reload's results reach the list. Selecting a row copies its fields into the editing
 * properties, and New resets them. Save, the spreadsheet import and the product-name import each
 * check permissions, call the API, report in StatusMessage and then reload the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>Maintain drug generics and link the product list to them.</summary>
public partial class DrugGenericsViewModel : ObservableObject
{
    private readonly IPharmacyApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;

    public ObservableCollection<DrugGenericDto> Generics { get; } = new();

    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private DrugGenericDto? selectedGeneric;

    /// <summary>
    /// Zero means the editor holds a record that has not been saved yet; Save uses it to choose
    /// between the add and edit permission.
    /// </summary>
    [ObservableProperty] private int editingId;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string? allergyGroup;
    [ObservableProperty] private string? therapeuticClass;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private bool isActive = true;

    [ObservableProperty] private string? statusMessage;

    [ObservableProperty] private bool updateExistingOnImport = true;

    /// <summary>
    /// Incremented by each LoadAsync call so that a slower, older request cannot overwrite the
    /// results of a newer one.
    /// </summary>
    private int _loadVersion;

    public DrugGenericsViewModel(IPharmacyApiClient api, PermissionContext permissions,
        UserSessionService session)
    {
        _session = session;
        _api = api;
        _permissions = permissions;
        // Starts the first load without awaiting it; LoadAsync catches its own errors and shows
        // them in StatusMessage.
        LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Example: typing "a" then "ab" starts loads 1 and 2; if load 1 answers after load 2
        // began, 1 != 2 and its rows are dropped.
        var version = ++_loadVersion;
        try { var rows = await _api.GetGenericsAsync(SearchText, true);
            if (version != _loadVersion) return;
            Generics.Clear();
            foreach (var r in rows) Generics.Add(r);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>
    /// Each keystroke reloads; the version check in LoadAsync keeps only the last response.
    /// </summary>
    partial void OnSearchTextChanged(string value) => LoadAsync();

    partial void OnSelectedGenericChanged(DrugGenericDto? value)
    {
        // A null selection, as set by New, leaves the editing fields alone because New clears them
        // itself.
        if (value == null) return;
        EditingId = value.Id;
        Name = value.Name;
        AllergyGroup = value.AllergyGroup;
        TherapeuticClass = value.TherapeuticClass;
        Notes = value.Notes;
        IsActive = value.IsActive;
    }

    [RelayCommand]
    private void New()
    {
        SelectedGeneric = null;
        EditingId = 0;
        Name = string.Empty;
        AllergyGroup = null;
        TherapeuticClass = null;
        Notes = null;
        IsActive = true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A new record needs add permission and an existing one needs edit permission.
        bool allowed = EditingId == 0
            ? _permissions.CanAdd(PermissionModule.Pharmacy)
            : _permissions.CanEdit(PermissionModule.Pharmacy);
        if (!allowed)
        {
            StatusMessage = "You don't have permission to change generics.";
            return;
        }

        try
        {
            // The returned id replaces EditingId, so a second Save sends that id instead of 0 and
            // is checked against edit permission.
            EditingId = await _api.SaveGenericAsync(EditingId,
                new UpsertDrugGenericDto(Name, AllergyGroup, TherapeuticClass, Notes, IsActive));
            StatusMessage = Name + " saved.";
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>
    /// Upload the drug-list spreadsheet: new drugs are created and known ones
    /// refreshed (or skipped when that's off).
    /// </summary>
    [RelayCommand]
    private async Task ImportDrugMasterAsync()
    {
        // Add permission on either Products or Pharmacy is enough; the import is refused only when
        // both are missing.
        if (!_permissions.CanAdd(PermissionModule.Products) &&
            !_permissions.CanAdd(PermissionModule.Pharmacy))
        {
            StatusMessage = "You don't have permission to add products.";
            return;
        }

        var picked = PharmacyFiles.Open();
        // A null result means no file was picked, so nothing happens and no message is shown.
        if (picked is null) return;

        try
        {
            var result = await _api.ImportDrugMasterAsync(
                picked.Value.Bytes, picked.Value.FileName, UpdateExistingOnImport,
                _session.UserId ?? 0);
            // Only the first five problems are appended, to keep the status line short.
            StatusMessage = $"Drug list imported: {result.Created} new, {result.Updated} updated, " +
                            $"{result.Skipped} skipped." +
                            (result.Problems.Count > 0
                                ? " " + string.Join(" ", result.Problems.Take(5))
                                : "");
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>Create generics from the generic names used on products.</summary>
    [RelayCommand]
    private async Task ImportAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.Pharmacy))
        {
            StatusMessage = "You don't have permission to change generics.";
            return;
        }

        try
        {
            int made = await _api.ImportGenericsFromProductsAsync();
            StatusMessage = $"{made} generic(s) created from the products' generic names, and the products were linked.";
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}
