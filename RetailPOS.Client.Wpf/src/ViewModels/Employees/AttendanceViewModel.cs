using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Employees;

public partial class AttendanceViewModel : ObservableObject
{
    private readonly IEmployeeApiClient _employeeApi;
    private readonly PermissionContext _permissions;
    // Gates every data-touching operation in this ViewModel, including the
    // core LoadCoreAsync() and not just the public wrappers. The
    // SelectedDate setter starts its own fire-and-forget load at any moment.
    // Without a gate, that load could overlap a save in flight and change
    // the bound Rows collection at the same time.
    // SemaphoreSlim runs all of these one after another.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ObservableCollection<AttendanceRowViewModel> Rows { get; } = [];

    [ObservableProperty] private DateTime selectedDate;
    [ObservableProperty] private string statusMessage;
    [ObservableProperty] private bool isBusy;

    public ObservableCollection<string> StatusOptions { get; }

    public AttendanceViewModel(IEmployeeApiClient employeeApi, PermissionContext permissions)
    {
        _employeeApi = employeeApi;
        _permissions = permissions;
        SelectedDate = DateTime.Today;
        StatusOptions = new ObservableCollection<string> { "Present", "Absent", "Leave", "HalfDay", "Holiday" };
        // The SelectedDate assignment above already queued a load through OnSelectedDateChanged,
        // so this one runs after it, never alongside it.
        _ = RunExclusiveAsync(LoadCoreAsync);
    }

    // Gates every public entry point (and OnSelectedDateChanged below) on
    // the SAME lock as the core itself, so none of them can ever overlap
    // any other operation in this ViewModel.
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    // Always re-query for the chosen date — never preserve unsaved edits
    // across dates, to avoid silently submitting stale statuses.
    private async Task LoadCoreAsync()
    {
        IsBusy = true;
        try
        {
            var records = await _employeeApi.GetAttendanceAsync(SelectedDate);
            // Clear runs only after the query returns, so if GetAttendanceAsync throws, Rows still
            // hold the previous date's rows and the exception ends this load.
            Rows.Clear();
            foreach (var r in records)
            {
                Rows.Add(new AttendanceRowViewModel
                {
                    EmployeeId = r.EmployeeId,
                    EmployeeName = r.EmployeeName,
                    AttendanceDate = r.AttendanceDate,
                    Status = r.Status,
                    Notes = r.Notes
                });
            }
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task SaveRowAsync(AttendanceRowViewModel row) =>
        RunExclusiveAsync(() => SaveRowCoreAsync(row));

    private async Task SaveRowCoreAsync(AttendanceRowViewModel row)
    {
        // The permission check sits inside the gated core, so it is re-read when the operation
        // actually runs, not when the command was clicked.
        if (!_permissions.CanAdd(PermissionModule.Attendance))
        {
            StatusMessage = "You don't have permission to mark attendance.";
            return;
        }
        // "Unmarked" is not one of StatusOptions, so a row still showing it is refused here before
        // any API call.
        if (row.Status == "Unmarked")
        {
            StatusMessage = $"Select a status for {row.EmployeeName} first.";
            return;
        }

        IsBusy = true;
        try
        {
            await _employeeApi.MarkAttendanceAsync(new Application.DTOs.MarkAttendanceDto(
                row.EmployeeId, row.AttendanceDate, row.Status, null, null, row.Notes));
            StatusMessage = $"Attendance saved for {row.EmployeeName}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task SaveAllAsync() => RunExclusiveAsync(SaveAllCoreAsync);

    private async Task SaveAllCoreAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.Attendance))
        {
            StatusMessage = "You don't have permission to mark attendance.";
            return;
        }

        IsBusy = true;
        var savedCount = 0;
        try
        {
            // Rows still at "Unmarked" are skipped without a message, so an all-unmarked grid
            // reports "Saved attendance for 0 employee(s)."
            foreach (var row in Rows.Where(r => r.Status != "Unmarked"))
            {
                // Rows are sent one call at a time. If one fails, the loop stops there, rows
                // already sent stay saved and later rows are not sent. The failure message does
                // not include savedCount.
                await _employeeApi.MarkAttendanceAsync(new Application.DTOs.MarkAttendanceDto(
                    row.EmployeeId, row.AttendanceDate, row.Status, null, null, row.Notes));
                savedCount++;
            }
            StatusMessage = $"Saved attendance for {savedCount} employee(s).";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Every date change queues a full reload behind the gate, including the assignment in the
    /// constructor. Unsaved edits are dropped when it runs.
    /// </summary>
    partial void OnSelectedDateChanged(DateTime value) => _ = RunExclusiveAsync(LoadCoreAsync);
}
