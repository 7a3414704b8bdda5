/*
 * Keeps the list of restaurant tables from the API alongside an edit form, where a null EditId
 * means the form creates a new table and a set EditId edits that table. Selecting a row copies its
 * values into the form, and ClearForm resets the form to defaults and clears the selection.
 * SaveAsync and DeleteAsync check permission and local rules, call the API, then clear the form
 * and reload the list. The header text is re-raised whenever the collection or the language
 * changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Restaurant;

/// <summary>
/// Admin CRUD for the restaurant's table list: add, rename, change
/// capacity/section, deactivate an unused table, or delete one.
/// </summary>
public partial class RestaurantTableManagementViewModel : ObservableObject
{
    private readonly IRestaurantTableApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;

    public ObservableCollection<RestaurantTableDto> Tables { get; } = [];

    [ObservableProperty] private RestaurantTableDto? selectedTable;
    [ObservableProperty] private int? editId;

    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string sectionName = "Main Hall";
    [ObservableProperty] private int capacity = 4;
    [ObservableProperty] private bool isActive = true;

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public string TablesHeaderText => string.Format(_loc["TableManagement.TablesCount"], Tables.Count);

    public RestaurantTableManagementViewModel(IRestaurantTableApiClient api, PermissionContext permissions, LocalizationService loc)
    {
        _api = api;
        _permissions = permissions;
        _loc = loc;
        // TablesHeaderText is computed from the count, so each Add or Clear must notify it.
        Tables.CollectionChanged += (_, _) => OnPropertyChanged(nameof(TablesHeaderText));
        // A language switch changes the format string from _loc; the static lambda receives the
        // view model as a parameter instead of capturing this.
        WeakEvents.Language(_loc, this, static vm => vm.OnPropertyChanged(nameof(TablesHeaderText)));
        // The load runs without being awaited, so the constructor returns before the list is
        // filled; LoadAsync reports its own failures through StatusMessage.
        LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var tables = await _api.GetAllTablesForManagementAsync();
            // The list is cleared only after the fetch succeeds, so on failure the old list
            // remains.
            Tables.Clear();
            foreach (var t in tables) Tables.Add(t);
        }
        catch (Exception ex) { StatusMessage = "Could not load the tables: " + ex.Message; }
        finally { IsBusy = false; }
    }

    partial void OnSelectedTableChanged(RestaurantTableDto? value)
    {
        if (value is null)
        {
            // Also reached when ClearForm sets SelectedTable to null while a row was selected.
            ClearForm();
            return;
        }

        // Populate the form only - picking a row never fires a mutation by itself.
        EditId = value.Id;
        Name = value.Name;
        SectionName = value.SectionName;
        Capacity = value.Capacity;
        IsActive = value.IsActive;
    }

    [RelayCommand]
    private void New() => ClearForm();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Editing an existing table needs edit permission; a new one needs add permission.
        if (EditId.HasValue ? !_permissions.CanEdit(PermissionModule.Management)
                           : !_permissions.CanAdd(PermissionModule.Management))
        {
            StatusMessage = "You don't have permission to " + (EditId.HasValue ? "edit" : "add") + " tables.";
            return;
        }
        if (string.IsNullOrWhiteSpace(Name))
        {
            StatusMessage = "Table name is required.";
            return;
        }
        if (Capacity <= 0)
        {
            StatusMessage = "Capacity must be at least 1.";
            return;
        }
        // The duplicate check is case-insensitive and runs against the loaded list only. For a new
        // table EditId.GetValueOrDefault() is 0, so every row is compared. Example: renaming table
        // 5 to "t1" while table 3 is "T1" is rejected, but saving table 5 under its own name
        // passes.
        if (Tables.Any(t => t.Id != EditId.GetValueOrDefault() && t.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)))
        {
            StatusMessage = "A table named \"" + Name + "\" already exists.";
            return;
        }

        // SectionName and IsActive are sent exactly as entered, with no checks of their own.
        var dto = new UpsertRestaurantTableDto(Name, SectionName, Capacity, IsActive);
        try
        {
            if (EditId.HasValue)
                await _api.UpdateTableAsync(EditId.Value, dto);
            else
                await _api.CreateTableAsync(dto);

            StatusMessage = "Saved successfully.";
            // The form is cleared before the reload, so the refreshed list starts with no
            // selection.
            ClearForm();
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // With no table in the form, for example after New, Delete does nothing.
        if (EditId is not int id) return;
        if (!_permissions.CanDelete(PermissionModule.Management))
        {
            StatusMessage = "You don't have permission to delete tables.";
            return;
        }
        // A table with an open order must not be deleted.
        if (SelectedTable?.OpenOrderId is not null)
        {
            StatusMessage = "This table has an open order - settle or cancel it from the Restaurant Floor before deleting the table.";
            return;
        }
        // Any answer other than Yes cancels the delete.
        if (AppDialog.Show($"Delete table \"{Name}\"? This cannot be undone.", "Delete Table",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;

        try
        {
            await _api.DeleteTableAsync(id);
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
        Name = string.Empty;
        SectionName = "Main Hall";
        Capacity = 4;
        IsActive = true;
        // Setting the selection to null last fires OnSelectedTableChanged(null) once if a row was
        // selected, which calls ClearForm again; that second pass finds SelectedTable already
        // null, so no further change fires and the calls stop.
        SelectedTable = null;
    }
}
