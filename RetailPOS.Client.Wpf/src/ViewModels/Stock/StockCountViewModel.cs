/*
 * Builds a stock count sheet for one warehouse. Products arrive by barcode scan, by free-text
 * search or from the picker panel, and each becomes a line whose system quantity is fetched from
 * the count API. The startup load and the async commands all pass through one semaphore, so only
 * one API sequence changes the lines and collections at a time. VarianceLineCount is raised by
 * hand whenever a line is edited, added or removed. Finalizing posts every line, reports the
 * corrected items, clears the sheet and reloads recent counts and the picker.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Stock;

/// <summary>
/// Stock Count screen logic.
/// The QTY ON HAND column comes from <see cref="IStockCountApiClient"/> (the
/// system-stock API), so a physical count is compared against live stock.
/// </summary>
public partial class StockCountViewModel : ObservableObject
{
    private readonly IProductApiClient _productApi;
    private readonly IStockCountApiClient _countApi;
    private readonly IStockTransferApiClient _warehouseApi;   // warehouse list
    private readonly PermissionContext _permissions;
    /// <summary>
    /// Capacity of one makes the gate an exclusive lock, but it is not reentrant, so an operation
    /// already inside RunExclusiveAsync must never call it again or it would wait on itself
    /// forever.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ObservableCollection<WarehouseDto> WarehouseOptions { get; } = [];
    public ObservableCollection<StockCountLineViewModel> Lines { get; } = [];
    public ObservableCollection<ProductListItemDto> SearchResults { get; } = [];
    public ObservableCollection<StockCountListItemDto> RecentCounts { get; } = [];

    /// <summary>the product picked from the Add Product panel's dropdown.</summary>
    public ProductPicker ItemPicker { get; } = new();

    /// <summary>optional - starting "Counted Qty" for the row ADD PRODUCT creates (blank = leave it for the grid to fill).</summary>
    [ObservableProperty]
    private string itemQtyText = string.Empty;
    [ObservableProperty] private WarehouseDto? selectedWarehouse;
    [ObservableProperty] private string scanInput = string.Empty;
    [ObservableProperty] private bool showSearchResults;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public StockCountViewModel(
        IProductApiClient productApi,
        IStockCountApiClient countApi,
        IStockTransferApiClient warehouseApi,
        PermissionContext permissions)
    {
        _productApi = productApi;
        _countApi = countApi;
        _warehouseApi = warehouseApi;
        _permissions = permissions;
        // Fire-and-forget: the constructor cannot await, so startup goes through the same gate as
        // the commands. Any command pressed before loading ends waits behind it, and an exception
        // thrown here is shown in the status message.
        _ = RunExclusiveAsync(async () =>
        {
            try { await InitializeAsync(); }
            catch (Exception ex) { StatusMessage = $"Load failed: {ex.Message}"; }
        });
    }

    /// <summary>runs one operation at a time - serialized access.</summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        // Releasing in finally keeps a thrown operation from holding the gate for good. The
        // exception still reaches the caller, which is why startup, search and finalize catch
        // their own errors.
        try { await operation(); } finally { _dbGate.Release(); }
    }

    /// <summary>
    /// Recomputed on every read from each line's Variance. Changes to Lines do not raise it, so
    /// callers must raise the notification themselves.
    /// </summary>
    public int VarianceLineCount => Lines.Count(l => l.Variance != 0);

    private async Task InitializeAsync()
    {
        var warehouses = await _warehouseApi.GetWarehousesAsync();
        WarehouseOptions.Clear();
        foreach (var w in warehouses) WarehouseOptions.Add(w);
        // Prefers the main warehouse and falls back to the first one listed. If the list is empty
        // this stays null, which later blocks both adding lines and finalizing.
        SelectedWarehouse = WarehouseOptions.FirstOrDefault(w => w.IsMainWarehouse) ?? WarehouseOptions.FirstOrDefault();

        // The picker reports failure as a message rather than throwing, so recent counts still
        // load when the product list does not.
        var itemError = await ItemPicker.LoadAsync(_productApi);
        if (itemError is not null) StatusMessage = itemError;

        await LoadRecentAsync();
    }

    [RelayCommand]
    private Task AddPickedItemAsync() => RunExclusiveAsync(AddPickedItemCoreAsync);

    private async Task AddPickedItemCoreAsync()
    {
        var product = ItemPicker.Selected;
        if (product is null) { StatusMessage = "Pick an item from the list first."; return; }

        // Null means no starting quantity. For example "5" becomes 5, while "-1" or "abc" stops
        // the command with the sheet unchanged.
        decimal? counted = null;
        if (!string.IsNullOrWhiteSpace(ItemQtyText))
        {
            if (!decimal.TryParse(ItemQtyText, out var found) || found < 0) { StatusMessage = "Counted quantity must be zero or more - or leave it blank to fill it in on the grid."; return; }
            counted = found;
        }

        // already on the sheet (e.g. just scan-added it) - top up the counted qty if one was given, rather than refusing outright
        var existing = Lines.FirstOrDefault(l => l.ProductId == product.Id);
        if (existing is not null)
        {
            // The given quantity replaces the line's counted value outright. Entering 3 on a line
            // that shows 7 leaves 3, not 10.
            if (counted is not null) existing.CountedQty = counted.Value;
            StatusMessage = counted is null ? $"\"{product.Name}\" is already on this count sheet." : null;
        }
        else
        {
            await AddLineAsync(product.Id, product.Name);
            // AddLineAsync can return without adding anything, such as when no warehouse is
            // chosen, so the new line is looked up again rather than assumed to exist.
            if (counted is not null && Lines.FirstOrDefault(l => l.ProductId == product.Id) is { } added) added.CountedQty = counted.Value;
        }
        // The picker and quantity box are cleared on every path past validation, including when
        // the add was refused.
        ItemPicker.Clear();
        ItemQtyText = string.Empty;
    }

    private async Task LoadRecentAsync()
    {
        var recent = await _countApi.GetRecentAsync(10);
        RecentCounts.Clear();
        foreach (var rec in recent) RecentCounts.Add(rec);
    }

    [RelayCommand]
    private Task ScanOrSearchAsync() => RunExclusiveAsync(async () =>
    {
        try { await ScanOrSearchCoreAsync(); }
        catch (Exception ex) { StatusMessage = $"Search failed: {ex.Message}"; }
    });

    private async Task ScanOrSearchCoreAsync()
    {
        var text = ScanInput.Trim();
        if (string.IsNullOrEmpty(text)) return;

        // An exact barcode hit adds the product at once and skips the results list. Only a miss
        // falls through to the text search.
        var byBarcode = await _productApi.GetByBarcodeAsync(text);
        if (byBarcode is not null) { await AddLineAsync(byBarcode.Id, byBarcode.Name); ScanInput = string.Empty; ShowSearchResults = false; return; }

        // The search adds nothing by itself. Results are capped at 200 and a product is added only
        // when one is chosen through SelectSearchResult.
        var found = await _productApi.SearchAsync(text, maxResults: 200);
        SearchResults.Clear();
        foreach (var product in found) SearchResults.Add(product);
        ShowSearchResults = SearchResults.Count > 0;
        if (SearchResults.Count == 0) StatusMessage = $"No product found for \"{text}\".";
    }

    [RelayCommand]
    private Task SelectSearchResultAsync(ProductListItemDto product) => RunExclusiveAsync(() => SelectSearchResultCoreAsync(product));

    private async Task SelectSearchResultCoreAsync(ProductListItemDto product)
    {
        await AddLineAsync(product.Id, product.Name);
        ScanInput = string.Empty;
        ShowSearchResults = false;
        SearchResults.Clear();
    }

    private async Task AddLineAsync(int productId, string name)
    {
        // A duplicate is ignored quietly and leaves the existing status message as it was.
        if (Lines.Any(l => l.ProductId == productId)) return;                       // already on the sheet
        if (SelectedWarehouse is null) { StatusMessage = "Select a warehouse before adding products to count."; return; }

        // system qty from the live API
        var systemQty = await _countApi.GetSystemQtyAsync(productId, SelectedWarehouse.Id);
        // Counted starts equal to system, so an untouched line has no variance. For example,
        // system 12 gives counted 12 and variance 0 until the user enters 10.
        var line = new StockCountLineViewModel { ProductId = productId, ProductName = name, SystemQty = systemQty, CountedQty = systemQty };
        // Any property change on a line re-raises VarianceLineCount, so edits in the grid keep the
        // count current.
        line.PropertyChanged += (_, _) => OnPropertyChanged(nameof(VarianceLineCount));
        Lines.Add(line);
        OnPropertyChanged(nameof(VarianceLineCount));
        StatusMessage = null;
    }

    [RelayCommand]
    private void RemoveLine(StockCountLineViewModel line)
    {
        // Runs outside the gate, since it changes only the local sheet and makes no API call.
        Lines.Remove(line);
        OnPropertyChanged(nameof(VarianceLineCount));
    }

    [RelayCommand]
    private Task FinalizeCountAsync()
    {
        // IsBusy is set only during the save, so a repeat press while saving returns at once
        // instead of queuing a second finalize.
        if (IsBusy) return Task.CompletedTask;
        return RunExclusiveAsync(FinalizeCountCoreAsync);
    }

    private async Task FinalizeCountCoreAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.StockCount)) { StatusMessage = "You don't have permission to finalize stock counts."; return; }
        if (SelectedWarehouse is null) { StatusMessage = "Select a warehouse first."; return; }
        if (Lines.Count == 0) { StatusMessage = "Add at least one product to count."; return; }
        if (Lines.Any(l => l.CountedQty < 0)) { StatusMessage = "Counted Qty cannot be negative."; return; }

        // Confirmation is asked only when some line differs from system stock. With no variances
        // the count is saved without a prompt, and any answer other than Yes cancels it.
        if (VarianceLineCount > 0 && AppDialog.Show(
            $"{VarianceLineCount} of {Lines.Count} item(s) show a variance from system stock at {SelectedWarehouse.Name}. " +
            $"Finalizing will correct live inventory to match the counted quantities. Continue?",
            "Confirm Stock Count Finalization",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        IsBusy = true;
        try
        {
            var dto = new CreateStockCountDto(SelectedWarehouse.Id, Notes,
                Lines.Select(l => new StockCountLineInputDto(l.ProductId, l.CountedQty)).ToList());
            var result = await _countApi.CreateAsync(dto);

            // Uses the variance the server reports in its result rather than the local figures.
            var countedLines = result.Lines.Count(l => l.VarianceQty != 0);
            StatusMessage = $"Saved - {result.CountNo}. {countedLines} item(s) had a variance and were corrected in stock.";
            // Clearing happens only after the save succeeds, so a failed save keeps the sheet for
            // another try.
            Lines.Clear();
            Notes = null;
            OnPropertyChanged(nameof(VarianceLineCount));
            // Errors while reloading fall into the same catch as the save itself, and the finally
            // block always resets IsBusy.
            await LoadRecentAsync();
            await ItemPicker.LoadAsync(_productApi);
        }
        catch (Exception ex) { StatusMessage = $"Save failed: {ex.Message}"; }
        finally { IsBusy = false; }
    }
}
