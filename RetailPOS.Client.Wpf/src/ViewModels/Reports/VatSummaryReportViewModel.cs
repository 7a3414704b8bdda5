using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Domain.Enums;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// ViewModel behind the VAT Summary report: VAT collected on sales (output VAT)
/// against VAT paid on purchases (input VAT), with net payable to (or refundable from) SARS.
/// </summary>
public partial class VatSummaryReportViewModel : ObservableObject
{
    private readonly IVatReportApiClient _vatReportApi;
    private readonly PermissionContext _permissions;

    public ObservableCollection<VatCategoryAmountDto> OutputVatByCategory { get; } = new();
    public ObservableCollection<VatCategoryAmountDto> InputVatByCategory { get; } = new();

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    [ObservableProperty] private decimal totalOutputTaxableAmount;
    [ObservableProperty] private decimal totalOutputVat;
    [ObservableProperty] private decimal totalInputTaxableAmount;
    [ObservableProperty] private decimal totalInputVat;
    [ObservableProperty] private decimal netVatPayable;

    public VatSummaryReportViewModel(IVatReportApiClient vatReportApi, PermissionContext permissions)
    {
        _vatReportApi = vatReportApi;
        _permissions = permissions;
        // Default to the current month - most people checking their VAT position do so at month/quarter-end.
        FromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        ToDate = DateTime.Today;
        // The returned task is not awaited, so the first load runs while construction finishes and
        // any exception is handled inside LoadAsync itself.
        LoadAsync();
    }

    /// <summary>True when output VAT is less than input VAT - the position is a refund from SARS rather than a payment - so the
    /// view can flag "REFUND DUE" and show the figure highlighted, the way SARS treats this.</summary>
    public bool IsRefundPosition => NetVatPayable < 0m;

    /// <summary>
    /// IsRefundPosition is computed, so the view only re-reads it when NetVatPayable raises its own
    /// change here.
    /// </summary>
    partial void OnNetVatPayableChanged(decimal value) => OnPropertyChanged(nameof(IsRefundPosition));

    [RelayCommand]
    private async Task LoadAsync()
    {
        // The permission check comes before any API call, and on denial the grids and totals keep
        // whatever they already held.
        if (!_permissions.CanView(PermissionModule.ReportsVatSummary))
        {
            StatusMessage = "You don't have permission to view the VAT Summary report.";
            return;
        }
        // An inverted range never reaches the API; the grids are emptied so stale rows are not
        // read as results for the new dates, though the totals stay as they were.
        if (FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            OutputVatByCategory.Clear();
            InputVatByCategory.Clear();
            return;
        }

        IsBusy = true;
        try
        {
            var summary = await _vatReportApi.GetVatSummaryAsync(FromDate, ToDate);

            OutputVatByCategory.Clear();
            foreach (var row in summary.OutputVatByCategory)
                OutputVatByCategory.Add(row);

            InputVatByCategory.Clear();
            foreach (var row in summary.InputVatByCategory)
                InputVatByCategory.Add(row);

            TotalOutputTaxableAmount = summary.TotalOutputTaxableAmount;
            TotalOutputVat = summary.TotalOutputVat;
            TotalInputTaxableAmount = summary.TotalInputTaxableAmount;
            TotalInputVat = summary.TotalInputVat;
            // NetVatPayable is taken from the server rather than derived here, so it need not
            // equal TotalOutputVat minus TotalInputVat if the server rounds differently.
            NetVatPayable = summary.NetVatPayable;

            // The message checks only the category lists, so non-zero totals with no category rows
            // would show no message.
            StatusMessage = OutputVatByCategory.Count == 0 && InputVatByCategory.Count == 0
                ? "No sales or purchases in this date range."
                : null;
        }
        catch (Exception ex)
        {
            // On failure every figure is reset to zero, so a stale net payable is never shown
            // beside an error message.
            OutputVatByCategory.Clear();
            InputVatByCategory.Clear();
            TotalOutputTaxableAmount = 0m;
            TotalOutputVat = 0m;
            TotalInputTaxableAmount = 0m;
            TotalInputVat = 0m;
            NetVatPayable = 0m;
            StatusMessage = "Failed to load the VAT summary: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
