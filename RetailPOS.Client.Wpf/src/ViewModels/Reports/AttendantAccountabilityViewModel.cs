/*
 * Loads per-attendant shift summaries for a date range from the shift API into Rows, and exposes
 * summed totals for a summary strip. The constructor sets a default window from 30 days ago to
 * today and starts LoadAsync, which is also the Load command. LoadAsync checks view permission and
 * date order before calling the API, replaces Rows wholesale, then raises change notifications for
 * the totals, because those computed properties are not tracked automatically. Errors become a
 * StatusMessage that carries the whole chain of inner exception messages.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// Read-only per-attendant accountability report over a date range: shifts
/// worked, liters dispensed and absolute cash variance per attendant.
/// </summary>
public partial class AttendantAccountabilityViewModel : ObservableObject
{
    private readonly IShiftApiClient _shiftApi;
    private readonly PermissionContext _permissions;

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    public ObservableCollection<AttendantAccountabilityRowDto> Rows { get; } = [];

    public AttendantAccountabilityViewModel(IShiftApiClient shiftApi, PermissionContext permissions)
    {
        _shiftApi = shiftApi;
        _permissions = permissions;
        FromDate = DateTime.Today.AddDays(-30);
        ToDate = DateTime.Today;
        LoadAsync();
    }

    // Summary strip, recomputed whenever the grid reloads.
    public int TotalShifts => Rows.Sum(r => r.ShiftsWorked);
    public decimal TotalLiters => Rows.Sum(r => r.TotalLitersDispensed);
    public decimal TotalAbsoluteVariance => Rows.Sum(r => r.TotalAbsoluteCashVariance);

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Access is gated on view permission for the MarginReport module; on refusal the rows
        // already shown stay as they were.
        if (!_permissions.CanView(PermissionModule.MarginReport))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }
        // Equal dates pass, giving a one-day range, for example both set to today.
        if (FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            Rows.Clear();
            return;
        }

        IsBusy = true;
        try
        {
            var rows = await _shiftApi.GetAttendantAccountabilityAsync(FromDate, ToDate);
            // Rows are cleared only after the call returns, so a failed request leaves the
            // previous rows visible.
            Rows.Clear();
            foreach (var r in rows) Rows.Add(r);
            StatusMessage = Rows.Count == 0 ? "No closed shifts in this date range." : null;
            // The totals are plain getters over Rows, so without these notifications the bindings
            // would keep showing the old sums.
            RefreshTotals();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this report: {DescribeException(ex)} - press Load again to retry.";
        }
        finally { IsBusy = false; }
    }

    private void RefreshTotals()
    {
        OnPropertyChanged(nameof(TotalShifts));
        OnPropertyChanged(nameof(TotalLiters));
        OnPropertyChanged(nameof(TotalAbsoluteVariance));
    }

    // Shows every nested InnerException's message, not just the outermost one.
    private static string DescribeException(Exception ex)
    {
        var parts = new List<string>();
        // Example: an exception wrapping one inner exception yields "outer message -> inner
        // message".
        for (var cur = ex; cur is not null; cur = cur.InnerException)
            parts.Add(cur.Message);
        return string.Join(" -> ", parts);
    }
}
