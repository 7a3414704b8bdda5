/*
 * Backs a stock adjustment screen. It loads warehouses, the item picker and the ten most recent
 * adjustments. The user builds a list of product lines with the picker, a barcode scan or a
 * search, and the list is then validated and posted as one adjustment. Lines is the shared state:
 * picker, scan and search results all feed it, and a successful save clears it. Loading,
 * scan/search and save run one at a time behind a single semaphore, so a save cannot start while
 * the initial load or a lookup is still running.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Stock;

public partial class StockAdjustmentViewModel : ObservableObject
{
    private readonly IProductApiClient _productApi;
    private readonly IStockAdjustmentApiClient _adjustmentApi;
    /// <summary>
    /// Warehouses are fetched through the stock transfer client, not the adjustment client.
    /// </summary>
    private readonly IStockTransferApiClient _warehouseApi;
    private readonly PermissionContext _permissions;

    public ObservableCollection<AdjustmentLineViewModel> Lines { get; } = new();
    public ObservableCollection<ProductListItemDto> SearchResults { get; } = new();
    public ObservableCollection<StockAdjustmentListItemDto> RecentAdjustments { get; } = new();
    public ObservableCollection<WarehouseDto> WarehouseOptions { get; } = new();

    /// <summary>The item picker shown in the "Add item" bar.</summary>
    public ProductPicker ItemPicker { get; } = new();

    /// <summary>
    /// Kept as text so bad input can be rejected with a message in AddPickedItem. It is reset to
    /// "1" after each item is added.
    /// </summary>
    [ObservableProperty] private string itemQtyText = "1";
    [ObservableProperty] private WarehouseDto? selectedWarehouse;
    [ObservableProperty] private string scanInput = string.Empty;
    [ObservableProperty] private bool showSearchResults;
    /// <summary>
    /// Sent unchanged, together with Reason, as the adjustment direction in the save payload, so
    /// line quantities always stay positive.
    /// </summary>
    [ObservableProperty] private string adjustmentType = "Increase";
    [ObservableProperty] private string reason = "Manual Correction";
    [ObservableProperty] private string? notes;
    [ObservableProperty] private string? statusMessage;
    /// <summary>
    /// A counter rather than a flag: each rejected action increments it, so the value changes on
    /// every failure, even when the same message repeats.
    /// </summary>
    [ObservableProperty] private int shakeSignal;
    [ObservableProperty] private bool isBusy;

    public StockAdjustmentViewModel(
        IProductApiClient productApi,
        IStockAdjustmentApiClient adjustmentApi,
        IStockTransferApiClient warehouseApi,
        PermissionContext permissions)
    {
        _productApi = productApi;
        _adjustmentApi = adjustmentApi;
        _warehouseApi = warehouseApi;
        _permissions = permissions;

        // The load is started and its task discarded, so the constructor returns before any data
        // arrives. Because the load takes the gate first, a scan or save issued meanwhile waits
        // until loading ends. A load error goes to StatusMessage instead of being lost with the
        // discarded task.
        _ = RunExclusiveAsync(async () =>
        {
            try { await InitializeAsync(); }
            catch (Exception ex) { StatusMessage = $"Load failed: {ex.Message}"; }
        });
    }

    /// <summary>
    /// Single-slot gate shared by the initial load, scan/search and save.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // Release sits in finally, so a throwing operation does not leave the gate held and block
        // every later command.
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    private async Task InitializeAsync()
    {
        var warehouses = await _warehouseApi.GetWarehousesAsync();
        WarehouseOptions.Clear();
        foreach (var w in warehouses) WarehouseOptions.Add(w);
        // Prefers the warehouse flagged as main, and otherwise takes the first one listed. An
        // empty list leaves it null, which SaveCoreAsync later rejects.
        SelectedWarehouse = WarehouseOptions.FirstOrDefault(w => w.IsMainWarehouse) ?? WarehouseOptions.FirstOrDefault();

        // LoadAsync reports failure as a returned message rather than an exception, so a picker
        // failure is shown but recent adjustments still load.
        var itemLoadError = await ItemPicker.LoadAsync(_productApi);
        if (itemLoadError is not null)
        {
            StatusMessage = itemLoadError;
        }
        await LoadRecentAsync();
    }

    [RelayCommand]
    private void AddPickedItem()
    {
        var product = ItemPicker.Selected;
        if (product is null)
        {
            StatusMessage = "Pick an item from the list first.";
            ShakeSignal++;
            return;
        }
        // Rejects non-numeric text as well as zero and negatives such as "0" or "-2". Parsing uses
        // the current culture.
        if (!decimal.TryParse(ItemQtyText, out var qty) || qty <= 0)
        {
            StatusMessage = "Enter a quantity greater than zero.";
            ShakeSignal++;
            return;
        }

        // Picking a product that is already in the grid adds to its quantity: adding 3 to an
        // existing line of 2 gives 5.
        var existing = Lines.FirstOrDefault(l => l.ProductId == product.Id);
        if (existing is not null)
        {
            existing.Quantity += qty;
        }
        else
        {
            AddLine(product.Id, product.Name, product.CostPrice, qty);
        }
        StatusMessage = null;
        ItemPicker.Clear();
        ItemQtyText = "1";
    }

    private async Task LoadRecentAsync()
    {
        // Only the 10 latest are fetched, and the list is replaced, not merged.
        var recent = await _adjustmentApi.GetRecentAsync(10);
        RecentAdjustments.Clear();
        foreach (var r in recent) RecentAdjustments.Add(r);
    }

    /// <summary>Enter key in the scan/search box — a barcode adds the line directly, any
    /// other text falls back to a search list.</summary>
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

        // An exact barcode match wins over text search. If that product is already in Lines,
        // AddLine leaves the line as it is, so scanning it again does not raise the quantity.
        var byBarcode = await _productApi.GetByBarcodeAsync(input);
        if (byBarcode is not null)
        {
            AddLine(byBarcode.Id, byBarcode.Name, byBarcode.CostPrice, 1m);
            ScanInput = string.Empty;
            ShowSearchResults = false;
            return;
        }

        // Only reached when no barcode matched; results are capped at 200.
        var matches = await _productApi.SearchAsync(input, maxResults: 200);
        SearchResults.Clear();
        foreach (var p in matches) SearchResults.Add(p);
        ShowSearchResults = SearchResults.Count > 0;
        if (SearchResults.Count == 0)
        {
            StatusMessage = $"No product found for \"{input}\".";
        }
    }

    [RelayCommand]
    private void SelectSearchResult(ProductListItemDto product)
    {
        AddLine(product.Id, product.Name, product.CostPrice, 1m);
        ScanInput = string.Empty;
        ShowSearchResults = false;
        SearchResults.Clear();
    }

    private void AddLine(int productId, string name, decimal cost, decimal qty = 1m)
    {
        // Keeps one line per product. A caller that wants to add quantity to an existing line, as
        // AddPickedItem does, has to do that itself.
        if (Lines.Any(l => l.ProductId == productId)) return;
        Lines.Add(new AdjustmentLineViewModel
        {
            ProductId = productId,
            ProductName = name,
            UnitCost = cost,
            Quantity = qty,
        });
        StatusMessage = null;
    }

    [RelayCommand]
    private void RemoveLine(AdjustmentLineViewModel line) => Lines.Remove(line);

    /// <summary>
    /// Ignored while a save is running. IsBusy is set only after validation, so clicks made during
    /// validation still queue on the gate.
    /// </summary>
    [RelayCommand]
    private Task SaveAsync() => IsBusy ? Task.CompletedTask : RunExclusiveAsync(SaveCoreAsync);

    private async Task SaveCoreAsync()
    {
        // The checks run in a fixed order and stop at the first failure: permission, warehouse,
        // lines, quantity, cost, then value. The user sees one message at a time.
        if (!_permissions.CanAdd(PermissionModule.StockAdjustment))
        {
            StatusMessage = "You don't have permission to make stock adjustments.";
            ShakeSignal++;
            return;
        }
        if (SelectedWarehouse is null)
        {
            StatusMessage = "Select a warehouse first.";
            ShakeSignal++;
            return;
        }
        if (Lines.Count == 0)
        {
            StatusMessage = "Add at least one product.";
            ShakeSignal++;
            return;
        }
        // The direction (Increase vs Decrease) is chosen once above the grid, not typed per
        // line — so a quantity entered as a negative number is a mistake, not an intended way
        // to say "decrease", and silently flipping its sign would hide that. Ask once, here,
        // before anything is sent.
        if (Lines.Any(l => l.Quantity <= 0m))
        {
            StatusMessage = "Quantity must be greater than zero for every line - the Increase/Decrease direction is already selected above.";
            ShakeSignal++;
            return;
        }
        if (Lines.Any(l => l.UnitCost < 0m))
        {
            StatusMessage = "Unit Cost cannot be negative.";
            ShakeSignal++;
            return;
        }

        // Adjustments worth 5000 or more need delete rights on this module.
        var grandTotal = Lines.Sum(l => Math.Abs(l.Quantity) * l.UnitCost);
        // Example: 10 units at 300 plus 5 units at 400 total 5000, which meets the limit and needs
        // delete rights; a total of 4999.99 does not.
        if (grandTotal >= 5000m && !_permissions.CanDelete(PermissionModule.StockAdjustment))
        {
            StatusMessage = $"This adjustment is worth {grandTotal:N2} — adjustments this large need a manager (someone with delete rights on Stock Adjustments) to save them.";
            ShakeSignal++;
            return;
        }

        IsBusy = true;
        try
        {
            var dto = new CreateStockAdjustmentDto(
                SelectedWarehouse.Id,
                AdjustmentType,
                Reason,
                Notes,
                Lines.Select(l => new StockAdjustmentLineInputDto(l.ProductId, l.Quantity, l.UnitCost, l.LineReason)).ToList());

            // Lines and Notes are cleared only after this call returns. If it throws, the grid is
            // kept so the user can try again.
            var result = await _adjustmentApi.CreateAsync(dto);
            StatusMessage = $"Saved - {result.AdjustmentNo} ({result.Type}).";
            Lines.Clear();
            Notes = null;
            await LoadRecentAsync();
            // The picker is reloaded after a save, and the error message it returns is not shown
            // here.
            await ItemPicker.LoadAsync(_productApi);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
            ShakeSignal++;
        }
        finally
        {
            // Cleared in finally so that a failed save does not cause later saves to be skipped.
            IsBusy = false;
        }
    }
}
