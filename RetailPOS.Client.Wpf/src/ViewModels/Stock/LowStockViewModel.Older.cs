/*
 * Shows the low-stock report: on construction and on each LoadCommand run it checks that the user
 * may view products, fetches the low-stock items from the report API and replaces the bound Items
 * collection with them. Busy state and errors are shown through IsBusy and StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Stock;

public partial class LowStockViewModel : ObservableObject
{
    private readonly IStockReportApiClient _api;
    private readonly PermissionContext _permissions;

    public ObservableCollection<LowStockItemDto> Items { get; } = new();

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isBusy;

    public LowStockViewModel(IStockReportApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // The load starts without being awaited; LoadAsync catches fetch errors itself and shows
        // them in StatusMessage.
        LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // A load that starts while another is running returns at once instead of queuing.
        if (IsBusy) return;
        if (!_permissions.CanView(PermissionModule.Products))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }

        IsBusy = true;
        try
        {
            IReadOnlyList<LowStockItemDto> result = await _api.GetLowStockAsync();
            // Items are cleared only after the fetch succeeds, so a failed reload keeps the rows
            // already shown.
            Items.Clear();
            foreach (var item in result) Items.Add(item);
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to load low stock report: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
