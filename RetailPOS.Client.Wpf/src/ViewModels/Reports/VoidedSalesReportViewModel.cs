using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Domain.Enums;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// ViewModel behind the read-only "Voided Sales" report - every voided sale in a date range
/// with who voided it and when, the detail view's reason, and a by-user roll-up showing who did the most voids.
/// </summary>
public partial class VoidedSalesReportViewModel : ObservableObject
{
    private readonly ISalesApiClient _salesApi;
    private readonly PermissionContext _permissions;

    public ObservableCollection<VoidedSaleReportItemDto> Results { get; } = new();
    public ObservableCollection<VoidedByUserSummary> ByUserSummary { get; } = new();

    // Defaults to the last 30 days - voiding happens day-to-day at the back checkout, so a one-week or one-month window is the
    // natural starting point for a manager.
    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    [ObservableProperty] private int totalCount;
    [ObservableProperty] private decimal totalValue;

    public VoidedSalesReportViewModel(ISalesApiClient salesApi, PermissionContext permissions)
    {
        _salesApi = salesApi;
        _permissions = permissions;
        FromDate = DateTime.Today.AddDays(-30);
        ToDate = DateTime.Today;
        // The returned task is not awaited; LoadAsync catches its own errors, so the constructor
        // never sees them.
        LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (!_permissions.CanView(PermissionModule.ReportsVoidedSales))
        {
            StatusMessage = "You don't have permission to view the voided sales report.";
            return;
        }
        // A reversed range clears both grids but leaves TotalCount and TotalValue unchanged.
        if (FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            Results.Clear();
            ByUserSummary.Clear();
            return;
        }

        IsBusy = true;
        try
        {
            var rows = await _salesApi.GetVoidedSalesAsync(FromDate, ToDate);

            Results.Clear();
            foreach (var row in rows) Results.Add(row);

            // Totals come from the same list as the grid, so TotalCount always equals
            // Results.Count after a load.
            TotalCount = rows.Count;
            TotalValue = rows.Sum(r => r.NetTotal);

            ByUserSummary.Clear();
            // Grouping is on user name, so two users sharing a name are merged; groups are ordered
            // by value, not count, e.g. one void of 500 ranks above three of 100.
            foreach (var group in rows.GroupBy(r => r.VoidedByUserName).OrderByDescending(g => g.Sum(r => r.NetTotal)))
            {
                ByUserSummary.Add(new VoidedByUserSummary(group.Key, group.Count(), group.Sum(r => r.NetTotal)));
            }

            StatusMessage = rows.Count == 0 ? "No voided sales in this date range." : null;
        }
        catch (Exception ex)
        {
            // Clearing on failure keeps the grid and the roll-up from contradicting the zeroed
            // totals.
            Results.Clear();
            ByUserSummary.Clear();
            TotalCount = 0;
            TotalValue = 0m;
            StatusMessage = "Failed to load voided sales: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>One row in the by-user roll-up at the bottom of the report - how many sales a given user voided and their combined value.</summary>
public record VoidedByUserSummary(string UserName, int Count, decimal TotalValue);
