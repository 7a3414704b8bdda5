/*
 * Fetches accounts-receivable aging lines for a chosen date through the financial report API and
 * exposes them, with a grand total, busy flag and status text, for binding. The constructor sets
 * the date to today and starts a load without awaiting it. Every load first checks report view
 * permission, and a failed fetch becomes a status message built from the whole exception chain.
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
/// The accounts-receivable aging report. Outstanding customer balances as
/// of <see cref="AsOfDate"/>.
/// </summary>
public partial class ReceivablesAgingViewModel : ObservableObject
{
    private readonly IFinancialReportApiClient _api;
    private readonly PermissionContext _permissions;

    public ObservableCollection<AgingLineDto> Lines { get; } = new();
    [ObservableProperty] private DateTime asOfDate;
    [ObservableProperty] private decimal grandTotal;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    public ReceivablesAgingViewModel(IFinancialReportApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        AsOfDate = DateTime.Today;
        // The task is discarded, so exceptions from the fetch must be caught inside LoadAsync.
        _ = LoadAsync();
    }

    public string ReportTitle => "Accounts Receivable Aging";
    public string PartyColumnHeader => "Customer";

    [RelayCommand]
    private async Task LoadAsync()
    {
        // A denied check returns before touching Lines, so rows from an earlier load stay visible.
        if (!_permissions.CanView(PermissionModule.Reports))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }

        IsBusy = true;
        try
        {
            var data = await _api.GetReceivablesAgingAsync(AsOfDate);
            // Clearing happens only after a successful fetch, so a failed reload keeps the
            // previous rows and total.
            Lines.Clear();
            foreach (var line in data.Lines) Lines.Add(line);
            GrandTotal = data.GrandTotal;
            StatusMessage = Lines.Count == 0
                ? "No outstanding receivables as of this date."
                : null;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this report: {DescribeException(ex)}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// For example, an outer "Request failed" wrapping "Timeout" yields "Request failed -&gt;
    /// Timeout".
    /// </summary>
    private static string DescribeException(Exception ex)
    {
        var parts = new List<string>();
        for (var current = ex; current is not null; current = current.InnerException)
            parts.Add(current.Message);
        return string.Join(" -> ", parts);
    }
}
