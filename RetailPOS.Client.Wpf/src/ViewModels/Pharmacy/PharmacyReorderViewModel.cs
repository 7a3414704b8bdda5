/*
 * Drives a pharmacy reorder screen: on construction it loads reorder settings and warehouses, then
 * fetches reorder suggestions for the selected warehouse alongside shortage-book entries. Ticked
 * suggestion rows are grouped by supplier into purchase orders that go out in a single API call,
 * and shortage entries can be added or given a new status. Each successful change reloads both
 * lists through LoadAsync, and failures are shown through StatusMessage instead of being thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>Reorder assistant and the shortage book.</summary>
public partial class PharmacyReorderViewModel : ObservableObject
{
    private readonly IPharmacyApiClient _api;
    private readonly IStockTransferApiClient _warehouses;
    private readonly PermissionContext _permissions;

    public ObservableCollection<ReorderRowViewModel> Rows { get; } = [];
    public ObservableCollection<ShortageBookEntryDto> Shortages { get; } = [];
    public ObservableCollection<WarehouseDto> Warehouses { get; } = [];
    public IReadOnlyList<string> ShortageStatuses { get; } = ["Open", "Ordered", "Received", "Cancelled"];

    [ObservableProperty] private WarehouseDto? selectedWarehouse;
    [ObservableProperty] private int salesDays = 30;
    [ObservableProperty] private int coverDays = 15;
    [ObservableProperty] private bool onlyNeeded = true;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    [ObservableProperty] private ShortageBookEntryDto? selectedShortage;
    [ObservableProperty] private string newShortageItem = string.Empty;
    [ObservableProperty] private decimal newShortageQty = 1m;
    [ObservableProperty] private string? newShortageCustomer;
    [ObservableProperty] private string? newShortagePhone;

    public PharmacyReorderViewModel(IPharmacyApiClient api, IStockTransferApiClient warehouses, PermissionContext permissions)
    { _api = api; _warehouses = warehouses; _permissions = permissions; _ = InitAsync(); }

    private async Task InitAsync()
    {
        try
        {
            var settings = await _api.GetSettingsAsync();
            SalesDays = settings.ReorderSalesDays;
            CoverDays = settings.ReorderCoverDays;

            foreach (var w in await _warehouses.GetWarehousesAsync())
                Warehouses.Add(w);
            // Prefers the warehouse flagged as main and otherwise takes the first one listed; it
            // stays null when no warehouses come back.
            SelectedWarehouse = Warehouses.FirstOrDefault(w => w.IsMainWarehouse) ?? Warehouses.FirstOrDefault();
        }
        catch { /* the screen still works with defaults */ }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            Rows.Clear();
            // With no warehouse selected, 0 is sent as the warehouse id.
            foreach (var s in await _api.GetReorderSuggestionsAsync(
                         SelectedWarehouse?.Id ?? 0, SalesDays, CoverDays, OnlyNeeded))
                Rows.Add(new ReorderRowViewModel(s));

            Shortages.Clear();
            foreach (var s in await _api.GetShortagesAsync(true))
                Shortages.Add(s);

            // Setting null clears any earlier message once there are rows to show.
            StatusMessage = Rows.Count == 0 ? "Nothing needs ordering for this cover period." : null;
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>One purchase order per distributor, in one click.</summary>
    [RelayCommand]
    private async Task CreateOrdersAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.StockTransfers)) { StatusMessage = "You don't have permission to create purchase orders."; return; }

        // Only ticked rows with a positive quantity count, so a ticked row with OrderQty 0 is left
        // out silently.
        var chosen = Rows.Where(r => r.IsSelected && r.OrderQty > 0).ToList();
        var noSupplier = chosen.Where(r => r.Dto.SupplierId is null).Select(r => r.Dto.ProductName).ToList();
        // One chosen row without a supplier blocks the whole batch, and the message names at most
        // five of those products.
        if (noSupplier.Count > 0)
        {
            StatusMessage = "These were never bought, so they have no distributor yet: " + string.Join(", ", noSupplier.Take(5)) + ". Untick them or make the order by hand.";
            return;
        }

        // Reached only when every chosen row has a supplier, so an empty selection ends here.
        if (chosen.Count == 0) { StatusMessage = "Tick the lines to order and enter quantities."; return; }

        try
        {
            // Rows without a supplier have already returned above, so SupplierId has a value here.
            // For example, two rows for supplier 7 and one for supplier 9 become two orders, with
            // two lines and one line.
            var orders = chosen
                .GroupBy(r => r.Dto.SupplierId!.Value)
                .Select(g => new ReorderOrderDto(g.Key,
                    g.Select(r => new ReorderOrderLineDto(r.Dto.ProductId, r.OrderQty, r.Dto.PurchaseUnitId, r.UnitCost)).ToList()))
                .ToList();

            // Every order uses the selected warehouse, or 0 if none is selected, and the
            // references that come back are joined into the message.
            var refs = await _api.CreateReorderOrdersAsync(new CreateReorderOrdersDto(SelectedWarehouse?.Id ?? 0, orders));
            StatusMessage = "Purchase orders made: " + string.Join(", ", refs) + ".";
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task AddShortageAsync()
    {
        try
        {
            // The form fields are reset only after the call succeeds, so a failed entry stays on
            // screen to be retried.
            await _api.AddShortageAsync(new AddShortageDto(null, NewShortageItem, NewShortageQty, NewShortageCustomer, NewShortagePhone, null));
            NewShortageItem = string.Empty;
            NewShortageQty = 1m;
            NewShortageCustomer = NewShortagePhone = null;
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task SetShortageStatusAsync(string status)
    {
        // A shortage entry must be selected, and the status string from the command parameter is
        // passed on unchanged.
        if (SelectedShortage is null) { StatusMessage = "Select a shortage entry first."; return; }
        try
        {
            await _api.SetShortageStatusAsync(SelectedShortage.Id, status);
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}
