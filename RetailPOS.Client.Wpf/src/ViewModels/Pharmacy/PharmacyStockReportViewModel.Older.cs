using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>
/// Phase 15 - report view for batch stock with expiry tracking. Shows
/// quantity on hand plus days-to-expiry per batch line, flags lines that
/// are expired or close to it. For a pharmacy this is daily-use - the
/// owner needs to know what to return to a supplier before it spoils.
/// </summary>
public partial class PharmacyStockReportViewModel : ObservableObject
{
    private readonly IStockReportApiClient _api;
    private readonly PermissionContext _permissions;

    public ObservableCollection<BatchStockRowViewModel> Rows { get; } = new();

    [ObservableProperty]
    private int daysAhead;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>True = show only near-expiry rows (within DaysAhead). False = show ALL batch stock.</summary>
    [ObservableProperty]
    private bool showOnlyNearExpiry = true;

    public PharmacyStockReportViewModel(IStockReportApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        DaysAhead = 90;
        _ = LoadAsync();
    }

    /// <summary>The actual load action behind <see cref="LoadCommand"/>.</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        // The permission check runs before IsBusy is set, so a denied user never sees the busy
        // state and Rows keep whatever they held.
        if (!_permissions.CanView(PermissionModule.Reports))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }

        IsBusy = true;
        try
        {
            List<BatchStockLineDto> rows;
            // DaysAhead only applies to the expiry report. The full batch report ignores it.
            if (ShowOnlyNearExpiry)
            {
                // Expiry report - only batches within the window.
                rows = await _api.GetExpiryReportAsync(DaysAhead);
            }
            else
            {
                rows = await _api.GetBatchStockReportAsync();
            }

            // Rows are cleared only after the fetch returns, so the previous list stays on screen
            // while the request is in flight.
            Rows.Clear();
            foreach (var r in rows)
            {
                Rows.Add(new BatchStockRowViewModel
                {
                    ProductName = r.ProductName,
                    DrugSchedule = r.DrugSchedule,
                    BatchNo = r.BatchNo,
                    ExpiryDate = r.ExpiryDate,
                    DaysToExpiry = r.DaysToExpiry,
                    QuantityOnHand = r.QuantityOnHand,
                    UnitAbbreviation = r.UnitAbbreviation,
                });
            }

            // Null clears an earlier empty-list or permission message once rows arrive.
            StatusMessage = Rows.Count == 0
                ? (ShowOnlyNearExpiry
                    ? "Nothing expiring within this window - good news."
                    : "No batch-tracked stock found.")
                : null;
        }
        finally
        {
            // Runs even when the API call throws, so the screen is never stuck busy.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Every DaysAhead change reloads, including the 90 set in the constructor. Loads are not
    /// awaited, so several can run at once.
    /// </summary>
    partial void OnDaysAheadChanged(int value) => _ = LoadAsync();

    partial void OnShowOnlyNearExpiryChanged(bool value) => _ = LoadAsync();
}
