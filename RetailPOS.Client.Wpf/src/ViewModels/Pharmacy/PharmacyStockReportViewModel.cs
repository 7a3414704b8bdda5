using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>
/// One row in the batch stock / expiry panel. Read-only display model - this screen only
/// ever reports on what's already in the database. Already-expired stock gets its own
/// urgency level instead of being mixed in with the "expiring soon" rows.
/// </summary>
public class BatchStockRowViewModel : ObservableObject
{
    public string ProductName { get; init; } = string.Empty;
    public string? DrugSchedule { get; init; }
    public string BatchNo { get; init; } = string.Empty;
    public DateTime? ExpiryDate { get; init; }
    public int? DaysToExpiry { get; init; }
    public decimal QuantityOnHand { get; init; }
    public string UnitAbbreviation { get; init; } = string.Empty;

    /// <summary>
    /// The bands include their upper edge: -1 gives Expired, 0 and 30 give Urgent, 31 and 90 give
    /// Soon, 91 gives Fine.
    /// </summary>
    public string UrgenlansaRen => DaysToExpiry switch
    {
        null => "None",
        < 0 => "Expired",
        <= 30 => "Urgent",
        <= 90 => "Soon",
        _ => "Fine",
    };
}

/// <summary>
/// The pharmacy's expiry/stock panel: a read-only list over the batch stock report or the
/// expiry report, with a near-expiry toggle and a days-ahead window.
/// </summary>
public partial class PharmacyStockReportViewModel : ObservableObject
{
    private readonly IStockReportApiClient _api;
    private readonly PermissionContext _permissions;

    public ObservableCollection<BatchStockRowViewModel> Rows { get; } = new();

    [ObservableProperty] private bool showOnlyNearExpiry = true;
    [ObservableProperty] private int daysAhead;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public PharmacyStockReportViewModel(IStockReportApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // This runs after the fields are assigned because setting DaysAhead raises
        // OnDaysAheadChanged, which starts a load that uses them.
        DaysAhead = 90;
        _ = LoadAsync();
    }

    /// <summary>
    /// The toggle switches between the expiry report and the full batch report.
    /// </summary>
    partial void OnShowOnlyNearExpiryChanged(bool value) => _ = LoadAsync();
    partial void OnDaysAheadChanged(int value) => _ = LoadAsync();

    [RelayCommand]
    private async System.Threading.Tasks.Task LoadAsync()
    {
        // Without view permission the rows are left as they were and IsBusy is not touched.
        if (!_permissions.CanView(PermissionModule.Pharmacy))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }

        // The finally resets IsBusy even when the fetch throws. Rows are cleared only after the
        // await succeeds.
        IsBusy = true;
        try
        {
            // DaysAhead is sent only for the near-expiry report.
            var lines = ShowOnlyNearExpiry
                ? await _api.GetExpiryReportAsync(DaysAhead)
                : await _api.GetBatchStockReportAsync();

            Rows.Clear();
            foreach (var line in lines)
            {
                Rows.Add(new BatchStockRowViewModel
                {
                    ProductName = line.ProductName,
                    DrugSchedule = line.DrugSchedule,
                    BatchNo = line.BatchNo,
                    ExpiryDate = line.ExpiryDate,
                    DaysToExpiry = line.DaysToExpiry,
                    QuantityOnHand = line.QuantityOnHand,
                    UnitAbbreviation = line.UnitAbbreviation,
                });
            }

            StatusMessage = Rows.Count == 0
                ? (ShowOnlyNearExpiry ? "Nothing expiring within this window - good news." : "No batch-tracked stock found.")
                : null;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
