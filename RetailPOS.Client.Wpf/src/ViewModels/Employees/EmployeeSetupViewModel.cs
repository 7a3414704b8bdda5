/*
 * A WPF view model for an employee form. It loads warehouses and employees from the API clients
 * into observable collections, binds the editable fields, and creates, updates or deletes records
 * through the employee API. Selecting an employee copies its values into the form and sets EditId,
 * which turns save into an update and enables delete. ClearForm returns the form to a new-record
 * state. The initial load, reload, save and delete all run through RunExclusiveAsync, so they
 * never overlap, and a successful save or delete reloads the list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Employees;

public partial class EmployeeSetupViewModel : ObservableObject
{
    /// <summary>Returns false when no optional-fields context is available.</summary>
    private async Task<bool> OptionalAsync(string field) =>
        _optionalFields is not null && await _optionalFields.IsOptionalAsync(field);

    /// <summary>
    /// May be null; OptionalAsync then reports every field as required.
    /// </summary>
    private readonly OptionalFieldsContext? _optionalFields;
    private readonly IEmployeeApiClient _employeeApi;
    /// <summary>
    /// Supplies the warehouse list that fills WarehouseOptions.
    /// </summary>
    private readonly IStockTransferApiClient _warehouseApi;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;

    // Load/Save/Delete run one at a time so they never overlap with each
    // other or with the initial load started from the constructor.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ObservableCollection<EmployeeDto> Employees { get; } = new();
    /// <summary>
    /// OnSelectedEmployeeChanged resolves an employee's warehouse by Id from this list, so it must
    /// be filled before selections are mapped.
    /// </summary>
    public ObservableCollection<WarehouseDto> WarehouseOptions { get; } = new();

    [ObservableProperty] private EmployeeDto? selectedEmployee;
    [ObservableProperty] private int? editId;
    /// <summary>
    /// Not bound to the view; it carries the selected employee's linked user id into the save DTO
    /// and is reset by ClearForm.
    /// </summary>
    private int? existingUserId;

    [ObservableProperty] private string code = string.Empty;
    [ObservableProperty] private string fullName = string.Empty;
    [ObservableProperty] private string? phone;
    [ObservableProperty] private string? cnicNo;
    [ObservableProperty] private string? address;
    [ObservableProperty] private string? designation;
    [ObservableProperty] private string? department;
    [ObservableProperty] private DateTime dateOfJoining;
    [ObservableProperty] private DateTime? dateOfLeaving;
    [ObservableProperty] private decimal basicSalary;
    [ObservableProperty] private WarehouseDto? selectedWarehouse;
    [ObservableProperty] private bool isActive;
    [ObservableProperty] private bool isDeliveryDriver;
    [ObservableProperty] private bool isOrderBooker;

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public EmployeeSetupViewModel(
        IEmployeeApiClient employeeApi,
        IStockTransferApiClient warehouseApi,
        PermissionContext permissions,
        LocalizationService loc,
        OptionalFieldsContext? optionalFields = null)
    {
        _optionalFields = optionalFields;
        _employeeApi = employeeApi;
        _warehouseApi = warehouseApi;
        _permissions = permissions;
        _loc = loc;

        // The header text depends on Employees.Count, so a reload of N rows raises N+1
        // notifications (one Clear and N adds).
        Employees.CollectionChanged += (_, _) => OnPropertyChanged(nameof(EmployeesHeaderText));
        // Registers a callback that re-raises the header text, whose format string comes from
        // _loc.
        WeakEvents.Language(_loc, this, static vm => vm.OnPropertyChanged(nameof(EmployeesHeaderText)));

        // The same defaults that ClearForm applies for a new record.
        DateOfJoining = DateTime.Today;
        IsActive = true;
        // A constructor cannot await, so this task is left running; because it holds the gate, a
        // Load, Save or Delete issued early waits until initialization finishes.
        RunExclusiveAsync(InitializeAsync);
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // The semaphore is not reentrant, so operations call the Core methods directly; calling
        // LoadAsync from inside one would wait forever.
        await _dbGate.WaitAsync();
        // Release sits in finally so an operation that throws does not leave every later command
        // blocked.
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    /// <summary>
    /// The current count fills the format's first placeholder, so with 12 rows the number 12
    /// appears.
    /// </summary>
    public string EmployeesHeaderText =>
        string.Format(_loc["EmployeeSetup.EmployeesCount"], Employees.Count);

    private async Task InitializeAsync()
    {
        // Warehouses load before employees so warehouse lookups on selection can succeed.
        var warehouses = await _warehouseApi.GetWarehousesAsync();
        WarehouseOptions.Clear();
        foreach (var w in warehouses) WarehouseOptions.Add(w);
        await LoadCoreAsync();
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        var list = await _employeeApi.GetEmployeesAsync();
        Employees.Clear();
        foreach (var e in list) Employees.Add(e);
    }

    [RelayCommand]
    private void New() => ClearForm();

    [RelayCommand]
    private Task SaveAsync() => RunExclusiveAsync(SaveCoreAsync);

    private async Task SaveCoreAsync()
    {
        // Editing requires the edit permission and adding requires the add permission, depending
        // on whether a record is selected.
        if (!(EditId is not null ? _permissions.CanEdit(PermissionModule.Employee) : _permissions.CanAdd(PermissionModule.Employee)))
        {
            StatusMessage = "You don't have permission to " + (EditId is not null ? "edit" : "add") + " employees.";
            return;
        }
        // Code can be optional only for a new record. For example, a new record with a blank code
        // and FullName "A" passes when optional, while an edited record with a blank code is
        // always rejected.
        var codeOptional = EditId is null && await OptionalAsync("Employee.Code");
        if ((string.IsNullOrWhiteSpace(Code) && !codeOptional) || string.IsNullOrWhiteSpace(FullName))
        {
            StatusMessage = codeOptional ? "Full Name is required." : "Code and Full Name are required.";
            return;
        }

        // When an existing employee is being deactivated, warn if they
        // still have an open activity.
        if (EditId is { } editingId && !IsActive)
        {
            // Checked only when an existing employee is saved as inactive; a null description
            // means there is no open activity. Answering No aborts without a status message.
            var openActivity = await _employeeApi.DescribeOpenActivityForEmployeeAsync(editingId);
            if (openActivity is not null &&
                AppDialog.Show(openActivity + " Deactivate anyway?",
                    "Employee Has an Open Shift",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning)
                != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The same DTO shape serves both create and update; the warehouse id is null when no
        // warehouse is selected.
        var dto = new CreateEmployeeDto(
            Code, FullName, Phone, CnicNo, Address, Designation, Department,
            DateOfJoining, DateOfLeaving, BasicSalary,
            SelectedWarehouse?.Id, existingUserId, IsActive, IsDeliveryDriver, IsOrderBooker);

        // IsBusy covers only the API write and reload, not the permission checks, validation or
        // dialog.
        IsBusy = true;
        try
        {
            if (EditId is not null)
                await _employeeApi.UpdateEmployeeAsync(EditId.Value, dto);
            else
                await _employeeApi.CreateEmployeeAsync(dto);

            StatusMessage = "Saved successfully.";
            ClearForm();
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            // On failure the form keeps its values so the user can retry, and the list is not
            // reloaded.
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task DeleteAsync() => RunExclusiveAsync(DeleteCoreAsync);

    private async Task DeleteCoreAsync()
    {
        // With nothing selected there is nothing to delete, so this returns silently.
        if (EditId is null) return;
        if (!_permissions.CanDelete(PermissionModule.Employee))
        {
            StatusMessage = "You don't have permission to delete employees.";
            return;
        }
        // Unlike save, the open-activity check always runs before a delete.
        var openActivity = await _employeeApi.DescribeOpenActivityForEmployeeAsync(EditId.Value);
        if (openActivity is not null &&
            AppDialog.Show(openActivity + " Remove this employee anyway?",
                "Employee Has an Open Shift",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning)
            != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _employeeApi.DeleteEmployeeAsync(EditId.Value);
            StatusMessage = "Deleted.";
            ClearForm();
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Delete failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ClearForm()
    {
        EditId = null;
        existingUserId = null;
        Code = string.Empty;
        FullName = string.Empty;
        Phone = null;
        CnicNo = null;
        Address = null;
        Designation = null;
        Department = null;
        DateOfJoining = DateTime.Today;
        DateOfLeaving = null;
        BasicSalary = 0m;
        SelectedWarehouse = null;
        IsActive = true;
        IsDeliveryDriver = false;
        IsOrderBooker = false;
        // Set last: when an employee was selected, this fires OnSelectedEmployeeChanged(null),
        // which runs ClearForm once more; the second assignment is no change, so no further
        // callback fires.
        SelectedEmployee = null;
    }

    partial void OnSelectedEmployeeChanged(EmployeeDto? value)
    {
        if (value is null)
        {
            ClearForm();
            return;
        }

        EditId = value.Id;
        existingUserId = value.UserId;
        Code = value.Code;
        FullName = value.FullName;
        Phone = value.Phone;
        CnicNo = value.CnicNo;
        Address = value.Address;
        Designation = value.Designation;
        Department = value.Department;
        DateOfJoining = value.DateOfJoining;
        DateOfLeaving = value.DateOfLeaving;
        BasicSalary = value.BasicSalary;
        // If the employee's warehouse is not in WarehouseOptions, the selection becomes null, and
        // a later save would send no warehouse id.
        SelectedWarehouse = value.WarehouseId is null
            ? null
            : WarehouseOptions.FirstOrDefault(w => w.Id == value.WarehouseId.Value);
        IsActive = value.IsActive;
        IsDeliveryDriver = value.IsDeliveryDriver;
        IsOrderBooker = value.IsOrderBooker;
    }
}
