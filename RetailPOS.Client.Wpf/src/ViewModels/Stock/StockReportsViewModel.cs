using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Stock;

public partial class StockReportsViewModel : ObservableObject
{
    private readonly IStockReportApiClient _api;

    /// <summary>
    /// Set when a LoadAsync call arrives while one is already running -
    /// switching the report type or dates mid-load is a normal thing to do,
    /// so the later request can't just be dropped.
    /// </summary>
    private bool _reloadPending;

    /// <summary>
    /// Which of the two reports to show - picked from a dropdown, so adding
    /// a further report later only means a new string here.
    /// </summary>
    public string[] ReportTypes { get; } = ["Stock Valuation", "Stock Movement"];

    [ObservableProperty] private string selectedReportType = "Stock Valuation";

    /// <summary>
    /// Compared against the exact dropdown text, so renaming an entry in ReportTypes without
    /// changing this string makes every other choice show as a movement report.
    /// </summary>
    public bool ShowValuation => SelectedReportType == "Stock Valuation";
    public bool ShowMovement => !ShowValuation;

    public ObservableCollection<StockValuationLineDto> ValuationLines { get; } = new();
    public ObservableCollection<StockMovementLineDto> MovementLines { get; } = new();

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// The one summary figure worth reading at a glance - total money
    /// tied up in stock - as opposed to a per-row value nobody totals
    /// by hand.
    /// </summary>
    [ObservableProperty] private decimal totalStockValue;

    private readonly PermissionContext _permissions;

    public StockReportsViewModel(
        IStockReportApiClient api, IProductApiClient productApi, PermissionContext permissions)
    {
        _api = api;
        _productApi = productApi;
        _permissions = permissions;
        FromDate = DateTime.Today.AddDays(-30);
        ToDate = DateTime.Today;
        // Not awaited: the first load runs from the constructor. A failure inside it shows as
        // StatusMessage, since LoadAsync catches it.
        LoadAsync();
    }

    // Changing the report type reloads immediately rather than waiting
    // for the next explicit refresh - there's nothing meaningful to
    // show for the old type any longer.
    partial void OnSelectedReportTypeChanged(string value)
    {
        // ShowValuation and ShowMovement are computed, so the view only hears of a change when
        // it's raised here by hand.
        OnPropertyChanged(nameof(ShowValuation));
        OnPropertyChanged(nameof(ShowMovement));
        LoadAsync();
    }

    private readonly IProductApiClient _productApi;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // A load requested while another is still running is remembered
        // and run afterwards - a naive `IsBusy` early-return would throw
        // it away, leaving the on-screen rows behind the server's truth.
        if (IsBusy) { _reloadPending = true; return; }

        // This guard keeps a direct trigger from firing the request anyway
        // and just surfacing a raw server 403 as if something else had
        // gone wrong.
        if (!_permissions.CanView(PermissionModule.StockReports))
        {
            StatusMessage = "You don't have permission to view stock reports.";
            return;
        }

        // Inverted date range gets no server round trip at all - harmless
        // server-side (just zero rows) but a clear client-side message is
        // better than silently showing no rows.
        if (ShowMovement && FromDate > ToDate)
        {
            // Only the movement rows are cleared; valuation never reaches this check because it
            // takes no dates.
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            MovementLines.Clear();
            return;
        }

        // Cleared before the request, so a message left from an earlier run doesn't sit beside
        // fresh rows.
        StatusMessage = null;
        IsBusy = true;
        try
        {
            if (ShowValuation)
            {
                var result = await _api.GetStockValuationAsync();
                // Cleared only after the await succeeds, so a failed request leaves the previous
                // rows and total on screen beside the error.
                ValuationLines.Clear();
                foreach (var line in result.Lines) ValuationLines.Add(line);
                // Comes from the server result, not summed from the lines shown.
                TotalStockValue = result.TotalValue;
            }
            else
            {
                // The first argument is passed as null on every call.
                var result = await _api.GetStockMovementAsync(null, FromDate, ToDate);
                MovementLines.Clear();
                foreach (var line in result) MovementLines.Add(line);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to load report: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }

        // Runs after the finally has cleared IsBusy, so the rerun isn't itself taken for an
        // overlapping call. Requests arriving mid-load collapse into one rerun, which reads the
        // dropdown and dates as they stand then.
        if (_reloadPending)
        {
            _reloadPending = false;
            await LoadAsync();
        }
    }
}

/// <summary>
/// A single editable row in an adjustment or transfer.
///
/// ProductId is `init` not `set` - a row's product is changed by swapping
/// out the whole row, never by an in-place property change.
/// </summary>
public partial class TransferLineViewModel : ObservableObject
{
    public int ProductId { get; init; }
    public string ProductName { get; init; } = string.Empty;

    /// <summary>
    /// Starts at 1 so a newly added row already counts for something.
    /// </summary>
    [ObservableProperty] private decimal quantity = 1m;

    /// <summary>
    /// Only meaningful for a transfer - ignored entirely for an
    /// adjustment.
    /// </summary>
    [ObservableProperty] private decimal unitCost;
}
