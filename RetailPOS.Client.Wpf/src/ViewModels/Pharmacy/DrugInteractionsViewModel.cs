/*
 * Maintains the drug interaction catalog and the list of generics that its rows reference, through
 * IPharmacyApiClient. LoadAsync fetches Generics only when that list is empty, then refetches Rows
 * for the current SearchText. It runs on construction and on every search change. Selecting a row
 * copies its fields into the form properties, and New resets them. SaveAsync and ImportAsync check
 * Pharmacy edit permission, call the API, then reload.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>
/// CRUD over the drug-drug interaction catalog. Rows are added, edited and deactivated
/// here, or bulk-loaded from an imported file.
/// </summary>
public partial class DrugInteractionsViewModel : ObservableObject
{
    private readonly IPharmacyApiClient _api;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// Each LoadAsync call bumps this counter and keeps its own copy. After an await, a call whose
    /// copy no longer matches returns without writing. So if a search for "a" starts load 1 and
    /// "ab" starts load 2, load 1's late results are dropped.
    /// </summary>
    private int _loadVersion;

    public ObservableCollection<DrugInteractionDto> Rows { get; } = new();
    public ObservableCollection<DrugGenericDto> Generics { get; } = new();

    /// <summary>
    /// Choices offered for Severity; the form default "Moderate" and New's reset value are both in
    /// this list.
    /// </summary>
    public IReadOnlyList<string> Severities { get; } = new[]
    {
        "Minor",
        "Moderate",
        "Major",
        "Contraindicated",
    };

    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private DrugInteractionDto? selectedRow;

    [ObservableProperty] private int editingId;
    [ObservableProperty] private DrugGenericDto? genericA;
    [ObservableProperty] private DrugGenericDto? genericB;
    [ObservableProperty] private string severity = "Moderate";
    [ObservableProperty] private string description = string.Empty;
    [ObservableProperty] private string? source;
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private string? statusMessage;

    public DrugInteractionsViewModel(IPharmacyApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // The task is discarded, so LoadAsync reports its own failures through StatusMessage.
        _ = LoadAsync();
    }

    partial void OnSearchTextChanged(string value) => _ = LoadAsync();

    /// <summary>
    /// Picking a row loads its current guidance into the form instead of a blank one.
    /// </summary>
    partial void OnSelectedRowChanged(DrugInteractionDto? value)
    {
        // A null selection, such as New clearing SelectedRow, leaves the form fields untouched.
        if (value is null) return;
        EditingId = value.Id;
        // If the generic is not in Generics yet, this yields null, and SaveAsync refuses to save
        // until both generics are chosen again.
        GenericA = Generics.FirstOrDefault(g => g.Id == value.GenericAId);
        GenericB = Generics.FirstOrDefault(g => g.Id == value.GenericBId);
        Severity = value.Severity;
        Description = value.Description;
        Source = value.Source;
        IsActive = value.IsActive;
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task LoadAsync()
    {
        var version = ++_loadVersion;
        try
        {
            // Generics is fetched only while empty; ImportAsync clears it to force a refetch.
            if (Generics.Count == 0)
            {
                var drugs = await _api.GetGenericsAsync();
                if (version != _loadVersion) return;
                foreach (var drug in drugs)
                {
                    Generics.Add(drug);
                }
            }

            // Rows is cleared before the await, so the grid shows empty while the fetch runs.
            Rows.Clear();
            var interactions = await _api.GetInteractionsAsync(SearchText);
            if (version != _loadVersion) return;
            foreach (var interaction in interactions)
            {
                Rows.Add(interaction);
            }

            // Shows an empty-state hint, or clears any earlier error when rows exist.
            StatusMessage = Rows.Count == 0
                ? "No interactions yet - add them by hand or import a list from a licensed source."
                : null;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void New()
    {
        // Clearing the selection first keeps OnSelectedRowChanged from refilling the form during
        // the reset below.
        SelectedRow = null;
        EditingId = 0;
        GenericA = null;
        GenericB = null;
        Severity = "Moderate";
        Description = string.Empty;
        Source = null;
        IsActive = true;
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task SaveAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.Pharmacy))
        {
            StatusMessage = "You don't have permission to change interactions.";
            return;
        }
        if (GenericA is null || GenericB is null)
        {
            StatusMessage = "Choose both generics.";
            return;
        }

        try
        {
            var id = await _api.SaveInteractionAsync(EditingId, new UpsertDrugInteractionDto(
                GenericA.Id, GenericB.Id, Severity, Description, Source, IsActive));
            // Keeping the returned id means the next save of this form passes that id instead of
            // the previous EditingId.
            EditingId = id;
            StatusMessage = "Interaction saved.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task ImportAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.Pharmacy))
        {
            StatusMessage = "You don't have permission to change interactions.";
            return;
        }

        // A null result means no file was picked, and the import is skipped without a message.
        var picked = PharmacyFiles.Open();
        if (picked is null) return;

        try
        {
            var result = await _api.ImportInteractionsAsync(picked.Value.Item1, picked.Value.Item2);
            // Generics may have grown too - the refresh below reloads them.
            Generics.Clear();
            // At most the first five problems are appended, joined by spaces; with 12 problems,
            // only 5 appear.
            StatusMessage = $"Interactions imported: {result.Created} new, {result.Updated} updated, {result.Skipped} skipped."
                            + (result.Problems.Count > 0 ? $" {string.Join(" ", result.Problems.Take(5))}" : "");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}
