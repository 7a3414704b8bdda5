/*
 * Loads the low-stock report into a bound list, once at construction and again on demand through
 * the load command. A busy flag drops overlapping loads, and the permission check runs on each
 * load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Stock;

/// <summary>
/// Products at or below their reorder level, with a suggested purchase
/// quantity in the selling unit.
/// </summary>
public partial class LowStockViewModel : ObservableObject
{
    private readonly IStockReportApiClient _api;
    private readonly PermissionContext _permissions;

    public ObservableCollection<LowStockItemDto> Items { get; } = new();

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public LowStockViewModel(IStockReportApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // A call made while a load is running returns at once and is not queued.
        if (IsBusy) return;
        if (!_permissions.CanView(PermissionModule.LowStockReport))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }

        IsBusy = true;
        try
        {
            // The list is cleared only after the fetch succeeds, so a failed refresh keeps the
            // rows already shown.
            var rows = await _api.GetLowStockAsync().ConfigureAwait(true);
            Items.Clear();
            foreach (var row in rows) Items.Add(row);
            // Clears any earlier error or permission message after a successful load.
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
