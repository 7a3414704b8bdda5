/*
 * Builds a multi-line stock transfer between two warehouses and posts it through the transfer API.
 * Lines arrive from a barcode scan, a search result or the shared picker, and all of them land in
 * Lines. AddLine refuses a second line for the same product. Initial load, search and save are
 * serialized through a one-slot semaphore, so they run one at a time in call order; picker adds
 * and line removal are synchronous and bypass it. A successful save clears the form and reloads
 * the recent list and the picker.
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
/// Moves stock from one named warehouse to another, using a multi-line
/// scan/pick flow. Each line carries the product's current cost.
/// </summary>
public partial class StockTransferViewModel : ObservableObject
{
    private readonly IProductApiClient _productApi;
    private readonly IStockTransferApiClient _transferApi;
    private readonly PermissionContext _permissions;

    // Page init and user actions are queued so API requests never run concurrently.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>
    /// Waits for the single slot, runs the operation, and releases the slot even when the operation
    /// throws, so a caller queued behind a slow save waits rather than failing.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    public StockTransferViewModel(IProductApiClient productApi, IStockTransferApiClient transferApi, PermissionContext permissions)
    {
        _productApi = productApi;
        _transferApi = transferApi;
        _permissions = permissions;
        // Initial load starts without being awaited, so the constructor returns at once. The
        // lambda catches everything, so failures show only in StatusMessage, and an early search
        // or save queues behind this load.
        _ = RunExclusiveAsync(async () =>
        {
            try { await InitializeAsync(); }
            catch (Exception ex) { StatusMessage = $"Load failed: {ex.Message}"; }
        });
    }

    private async Task InitializeAsync()
    {
        var warehouses = await _transferApi.GetWarehousesAsync();
        WarehouseOptions.Clear();
        foreach (var w in warehouses) WarehouseOptions.Add(w);
        // Source prefers the first main warehouse and destination the first non-main one. With a
        // single warehouse both fall back to it, which SaveCoreAsync then rejects as identical;
        // with no warehouses both stay null.
        FromWarehouse = WarehouseOptions.FirstOrDefault(w => w.IsMainWarehouse) ?? WarehouseOptions.FirstOrDefault();
        ToWarehouse = WarehouseOptions.FirstOrDefault(w => !w.IsMainWarehouse) ?? WarehouseOptions.LastOrDefault();

        // A non-null return is an error text; the recent list still loads after it.
        var loadError = await ItemPicker.LoadAsync(_productApi, null);
        if (loadError != null) StatusMessage = loadError;

        await LoadRecentAsync();
    }

    // Adds the product highlighted in the picker with the entered qty
    [RelayCommand]
    private void AddPickedItem()
    {
        var product = ItemPicker.Selected;
        if (product is null) { StatusMessage = "Pick an item from the list first."; return; }
        if (!decimal.TryParse(ItemQtyText, out var qty) || qty <= 0) { StatusMessage = "Enter a quantity greater than zero."; return; }

        // Picking a product that is already listed adds to that line's quantity, e.g. an existing
        // 2 plus an entered 3 gives 5; AddLine alone would drop the duplicate.
        var existing = Lines.FirstOrDefault(l => l.ProductId == product.Id);
        if (existing != null)
            existing.Quantity += qty;
        else
            AddLine(product.Id, product.Name, product.CostPrice, qty);

        StatusMessage = null;
        ItemPicker.Clear();
        ItemQtyText = "1";
    }

    public ObservableCollection<TransferLineViewModel> Lines { get; } = new();
    public ObservableCollection<ProductListItemDto> SearchResults { get; } = new();
    /// <summary>Every named warehouse — source and destination both draw from this.</summary>
    public ObservableCollection<WarehouseDto> WarehouseOptions { get; } = new();
    /// <summary>Recent transfers.</summary>
    public ObservableCollection<StockTransferListItemDto> RecentTransfers { get; } = new();

    /// <summary>Shared product picker.</summary>
    public ProductPicker ItemPicker { get; } = new();

    /// <summary>Qty box for the item picked in ItemPicker.</summary>
    [ObservableProperty] private string itemQtyText = "1";

    [ObservableProperty] private WarehouseDto fromWarehouse = default!;
    [ObservableProperty] private WarehouseDto toWarehouse = default!;
    [ObservableProperty] private string scanInput = string.Empty;
    [ObservableProperty] private bool showSearchResults;
    [ObservableProperty] private string? reference;
    [ObservableProperty] private string? remarks;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    private async Task LoadRecentAsync()
    {
        var recent = await _transferApi.GetRecentAsync(10);
        RecentTransfers.Clear();
        foreach (var t in recent) RecentTransfers.Add(t);
    }

    [RelayCommand]
    private Task ScanOrSearchAsync() => RunExclusiveAsync(async () =>
    {
        try { await ScanOrSearchCoreAsync(); }
        catch (Exception ex) { StatusMessage = $"Search failed: {ex.Message}"; }
    });

    private async Task ScanOrSearchCoreAsync()
    {
        var input = ScanInput.Trim();
        if (string.IsNullOrEmpty(input)) return;

        // An exact barcode hit adds one unit at once; if that product is already listed, AddLine
        // leaves the existing line unchanged.
        var product = await _productApi.GetByBarcodeAsync(input);
        if (product != null)
        {
            AddLine(product.Id, product.Name, product.CostPrice);
            ScanInput = string.Empty;
            ShowSearchResults = false;
            return;
        }

        // Without a barcode hit the text becomes a search capped at 200 results, and the dropdown
        // shows only when something matched.
        var results = await _productApi.SearchAsync(input, maxResults: 200);
        SearchResults.Clear();
        foreach (var p in results) SearchResults.Add(p);
        ShowSearchResults = SearchResults.Count > 0;
        if (SearchResults.Count == 0) StatusMessage = $"No product found for \"{input}\".";
    }

    [RelayCommand]
    private void SelectSearchResult(ProductListItemDto product)
    {
        AddLine(product.Id, product.Name, product.CostPrice);
        ScanInput = string.Empty;
        ShowSearchResults = false;
        SearchResults.Clear();
    }

    private void AddLine(int productId, string name, decimal cost, decimal qty = 1m)
    {
        // Keeps one line per product by dropping duplicates here, so callers that want more
        // quantity must update the existing line themselves.
        if (Lines.Any(l => l.ProductId == productId)) return;
        Lines.Add(new TransferLineViewModel { ProductId = productId, ProductName = name, UnitCost = cost, Quantity = qty });
        StatusMessage = null;
    }

    [RelayCommand]
    private void RemoveLine(TransferLineViewModel line) => Lines.Remove(line);

    [RelayCommand]
    private Task SaveAsync()
    {
        // Already saving — the post-save reload/refresh hasn't finished yet.
        if (IsBusy) return Task.CompletedTask;
        // The IsBusy check drops a repeated save while one is running instead of queuing it behind
        // the gate. IsBusy is set only after validation passes.
        return RunExclusiveAsync(SaveCoreAsync);
    }

    private async Task SaveCoreAsync()
    {
        // Checks run in order and stop at the first failure, which leaves its own StatusMessage
        // and sends no request.
        if (!_permissions.CanAdd(PermissionModule.StockTransferCreate))
        {
            StatusMessage = "You don't have permission to transfer stock.";
            return;
        }

        if (FromWarehouse is null || ToWarehouse is null) { StatusMessage = "Select both a source and destination warehouse."; return; }
        if (FromWarehouse.Id == ToWarehouse.Id) { StatusMessage = "Source and destination warehouse must be different."; return; }
        if (Lines.Count == 0) { StatusMessage = "Add at least one product to transfer."; return; }
        // Quantity and cost are validated per line at save time, not when a line is added.
        if (Lines.Any(l => l.Quantity <= 0)) { StatusMessage = "Quantity must be greater than zero for every line."; return; }
        if (Lines.Any(l => l.UnitCost < 0)) { StatusMessage = "Unit Cost cannot be negative."; return; }

        IsBusy = true;
        try
        {
            // Lines are projected to input DTOs and materialized with ToList before the await, so
            // the request carries the lines as they stood at this point.
            var dto = new CreateStockTransferDto(
                FromWarehouse.Id,
                ToWarehouse.Id,
                Reference,
                Remarks,
                Lines.Select(l => new StockTransferLineInputDto(l.ProductId, l.Quantity, l.UnitCost)).ToList());

            var result = await _transferApi.CreateAsync(dto);
            StatusMessage = $"Saved - {result.TransferNo}: {result.FromWarehouseName} -> {result.ToWarehouseName}.";
            // Lines, reference and remarks are cleared only after the API returns a result. The
            // picker reload's error text is ignored here.
            Lines.Clear();
            Reference = null;
            Remarks = null;
            await LoadRecentAsync();
            await ItemPicker.LoadAsync(_productApi, null);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally
        {
            // Reset in finally so a failed save leaves the form usable for a retry.
            IsBusy = false;
        }
    }
}
