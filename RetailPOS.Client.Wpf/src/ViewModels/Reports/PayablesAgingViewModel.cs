using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

public partial class PayablesAgingViewModel : ObservableObject
{
    private readonly IFinancialReportApiClient _api;
    private readonly PermissionContext _permissions;

    public ObservableCollection<AgingLineDto> Lines { get; } = new();

    [ObservableProperty] private DateTime asOfDate;   // report date -> backend asOf
    [ObservableProperty] private decimal grandTotal;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    public PayablesAgingViewModel(IFinancialReportApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        AsOfDate = DateTime.Today;
        // Fire-and-forget: the constructor cannot await, and LoadAsync catches its own exceptions,
        // so a failed first load only sets StatusMessage.
        _ = LoadAsync();
    }

    public string ReportTitle => "Accounts Payable Aging";
    public string PartyColumnHeader => "Supplier";

    [RelayCommand]
    private async Task LoadAsync()
    {
        // The permission check runs before IsBusy is set, so a denied user never sees the busy
        // state and Lines keeps whatever it held before.
        if (!_permissions.CanView(PermissionModule.SupplierPayments))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }
        IsBusy = true;
        try
        {
            var report = await _api.GetPayablesAgingAsync(AsOfDate);

            // Lines is cleared only after the await succeeds, so a failed reload leaves the
            // previous rows on screen next to the error message.
            Lines.Clear();
            foreach (var l in report.Lines)
            {
                Lines.Add(l);
            }

            GrandTotal = report.GrandTotal;
            // A null message clears any earlier error or empty-result text once rows are present.
            StatusMessage = Lines.Count == 0 ? "No outstanding payables as of this date." : null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load this report: " + DescribeException(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Walks the exception chain and concatenates every inner-exception message.
    /// Plain ex.Message on a raw network/SQL exception is often just a generic
    /// wrapper ("An error occurred while sending the request.") with the real reason
    /// (timeout, TLS, invalid host, login failure...) buried a level or two deep.
    /// </summary>
    private static string DescribeException(Exception ex)
    {
        var parts = new List<string>();
        // Example: an HttpRequestException wrapping an IOException wrapping a SocketException
        // yields "outer -> middle -> inner".
        for (var e = ex; e is not null; e = e.InnerException)
        {
            parts.Add(e.Message);
        }
        return string.Join(" -> ", parts);
    }
}
