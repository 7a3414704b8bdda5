/*
 * Runs a purchase-order entry screen. It loads suppliers, the item picker and recent orders,
 * builds order lines from picked, scanned or searched products, then posts them as a new order or
 * cancels an existing one. Every command except RemoveLine, and the initial load, runs through
 * RunExclusiveAsync, so one semaphore lets them run only one at a time. TotalAmount has no stored
 * value, so every change to Lines or a line's properties raises its notification by hand.
 * StatusMessage reports outcomes, and ShakeSignal is incremented on validation and save failures.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

public partial class PurchaseOrderViewModel : ObservableObject
{
    private readonly IProductApiClient _productApi;
    private readonly ISupplierApiClient _supplierApi;
    private readonly IPurchaseOrderApiClient _orderApi;
    private readonly PermissionContext _permissions;

    public ObservableCollection<PurchaseOrderLineViewModel> Lines { get; } = new();
    public ObservableCollection<SupplierListItemDto> SupplierOptions { get; } = new();
    public ObservableCollection<ProductListItemDto> SearchResults { get; } = new();
    public ObservableCollection<PurchaseOrderListItemDto> RecentOrders { get; } = new();
    public ProductPicker ItemPicker { get; } = new();

    [ObservableProperty] private SupplierListItemDto? _selectedSupplier;
    [ObservableProperty] private string _itemQtyText = "1";
    [ObservableProperty] private DateTime? _expectedDate = DateTime.Today.AddDays(7);
    [ObservableProperty] private string _scanInput = string.Empty;
    [ObservableProperty] private bool _showSearchResults;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private int _shakeSignal;

    /// <summary>
    /// Capacity one, so only one wrapped operation runs at a time and later callers queue on
    /// WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public PurchaseOrderViewModel(IProductApiClient productApi, ISupplierApiClient supplierApi,
        IPurchaseOrderApiClient orderApi, PermissionContext permissions)
    {
        _productApi = productApi;
        _supplierApi = supplierApi;
        _orderApi = orderApi;
        _permissions = permissions;
        // The constructor cannot await, so the load is started and its task is discarded. An
        // uncontended WaitAsync completes at once, so the load holds the gate before construction
        // finishes, and commands issued meanwhile wait for it.
        _ = RunExclusiveAsync(InitializeAsync);
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // Release is in finally so a throwing operation cannot leave the gate held and block every
        // later command.
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    /// <summary>
    /// Recomputed from Lines on each read.
    /// </summary>
    public decimal TotalAmount => Lines.Sum(l => l.LineTotal);

    private async Task InitializeAsync()
    {
        try
        {
            var suppliers = await _supplierApi.SearchAsync();
            SupplierOptions.Clear();
            foreach (var s in suppliers) SupplierOptions.Add(s);
            // Defaults to the first supplier, or null when the list is empty, which SaveCoreAsync
            // rejects.
            SelectedSupplier = SupplierOptions.FirstOrDefault();

            var itemsWarning = await ItemPicker.LoadAsync(_productApi);
            // A picker warning is shown but does not stop loading; a later failure in
            // LoadRecentAsync would overwrite it.
            if (itemsWarning is not null) StatusMessage = itemsWarning;

            await LoadRecentAsync();
        }
        catch (Exception ex)
        {
            // An exception here skips any loads that had not yet run.
            StatusMessage = $"Could not load this screen's data: {ex.Message} - reopen the screen to try again.";
        }
    }

    [RelayCommand]
    private void AddPickedItem()
        => _ = RunExclusiveAsync(() => { AddPickedItemCore(); return Task.CompletedTask; });

    private void AddPickedItemCore()
    {
        var product = ItemPicker.Selected;
        if (product is null)
        {
            StatusMessage = "Pick an item from the list first.";
            ShakeSignal++;
            return;
        }
        // Text such as "0", "-3" or "abc" fails this check.
        if (!decimal.TryParse(ItemQtyText, out var qty) || qty <= 0)
        {
            StatusMessage = "Enter a quantity greater than zero.";
            ShakeSignal++;
            return;
        }

        // A product already listed gets the quantity added: an existing 3 plus 2 gives 5. AddLine
        // alone would ignore the duplicate.
        var existing = Lines.FirstOrDefault(l => l.ProductId == product.Id);
        if (existing is not null) existing.Qty += qty;
        else AddLine(product.Id, product.Name, product.CostPrice, qty);

        StatusMessage = null;
        // Reset only on success, so after a failure the pick and quantity stay for correction.
        ItemPicker.Clear();
        ItemQtyText = "1";
    }

    private async Task LoadRecentAsync()
    {
        try
        {
            var recent = await _orderApi.GetRecentAsync(10);
            RecentOrders.Clear();
            foreach (var r in recent) RecentOrders.Add(r);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load recent purchase orders: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task ScanOrSearchAsync()
        => RunExclusiveAsync(ScanOrSearchCoreAsync);

    private async Task ScanOrSearchCoreAsync()
    {
        // Empty or whitespace-only input does nothing.
        var term = ScanInput.Trim();
        if (string.IsNullOrEmpty(term)) return;

        try
        {
            // An exact barcode match is added with quantity 1 and skips the text search.
            var exact = await _productApi.GetByBarcodeAsync(term);
            if (exact is not null)
            {
                AddLine(exact.Id, exact.Name, exact.CostPrice);
                ScanInput = string.Empty;
                ShowSearchResults = false;
                return;
            }

            // Falls back to a text search capped at 200 results, and the results list is shown
            // only when it is non-empty.
            var matches = await _productApi.SearchAsync(term, maxResults: 200);
            SearchResults.Clear();
            foreach (var m in matches) SearchResults.Add(m);
            ShowSearchResults = SearchResults.Count > 0;
            if (SearchResults.Count == 0)
                StatusMessage = $"No product found for \"{term}\".";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Search failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task SelectSearchResultAsync(ProductListItemDto product)
        => RunExclusiveAsync(() =>
        {
            AddLine(product.Id, product.Name, product.CostPrice);
            ScanInput = string.Empty;
            ShowSearchResults = false;
            SearchResults.Clear();
            return Task.CompletedTask;
        });

    private void AddLine(int productId, string name, decimal cost, decimal qty = 1)
    {
        // A product already in Lines is ignored, and its quantity is left unchanged.
        if (Lines.Any(l => l.ProductId == productId)) return;
        var line = new PurchaseOrderLineViewModel
        {
            ProductId = productId,
            ProductName = name,
            UnitCost = cost,
            Qty = qty
        };
        // Any change on the line, such as Qty or UnitCost, re-raises TotalAmount so the displayed
        // total follows edits.
        line.PropertyChanged += (_, _) => OnPropertyChanged(nameof(TotalAmount));
        Lines.Add(line);
        OnPropertyChanged(nameof(TotalAmount));
        StatusMessage = null;
    }

    [RelayCommand]
    private void RemoveLine(PurchaseOrderLineViewModel line)
    {
        // Runs directly on the UI thread without the gate.
        Lines.Remove(line);
        OnPropertyChanged(nameof(TotalAmount));
    }

    [RelayCommand]
    private Task SaveAsync()
        => RunExclusiveAsync(SaveCoreAsync);

    private async Task SaveCoreAsync()
    {
        // Permission is checked before the supplier, the line count and the line values.
        if (!_permissions.CanAdd(PermissionModule.PurchaseOrders))
        {
            StatusMessage = "You don't have permission to create purchase orders.";
            ShakeSignal++;
            return;
        }
        if (SelectedSupplier is null) { StatusMessage = "Select a supplier before saving."; ShakeSignal++; return; }
        if (Lines.Count == 0) { StatusMessage = "Add at least one item."; ShakeSignal++; return; }

        // Reports only the first bad line, for example one with quantity 0 or cost -1.
        var badLine = Lines.FirstOrDefault(l => l.Qty <= 0 || l.UnitCost < 0);
        if (badLine is not null)
        {
            StatusMessage = $"\"{badLine.ProductName}\" has an invalid quantity or cost - quantity must be greater than zero and cost cannot be negative.";
            ShakeSignal++;
            return;
        }

        IsBusy = true;
        try
        {
            var dto = new CreatePurchaseOrderDto(
                SelectedSupplier.Id,
                ExpectedDate,
                Notes,
                Lines.Select(l => new PurchaseOrderLineInputDto(l.ProductId, l.Qty, l.UnitCost)).ToList());

            var result = await _orderApi.CreateAsync(dto);
            // The total is summed before Lines.Clear so the message reflects the saved lines.
            StatusMessage = $"Saved - {result.PoNo}. Total: {CurrencyDisplay.Symbol} {Lines.Sum(l => l.LineTotal):N2}.";
            Lines.Clear();
            Notes = null;
            OnPropertyChanged(nameof(TotalAmount));
            // If this refresh fails, its error replaces the saved message.
            await LoadRecentAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
            ShakeSignal++;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task CancelOrderAsync(PurchaseOrderListItemDto order)
        => RunExclusiveAsync(() => CancelOrderCoreAsync(order));

    private async Task CancelOrderCoreAsync(PurchaseOrderListItemDto order)
    {
        // Unlike save failures, a denied cancel does not increment ShakeSignal.
        if (!_permissions.CanEdit(PermissionModule.PurchaseOrders))
        {
            StatusMessage = "You don't have permission to cancel purchase orders.";
            return;
        }
        // The modal dialog is shown while the gate is held, so other commands queue until it
        // closes.
        var confirm = AppDialog.Show(
            $"Cancel purchase order {order.PoNo}? This cannot be undone.",
            "Cancel Purchase Order",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        // Any answer other than Yes leaves the order untouched.
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            await _orderApi.CancelAsync(order.Id);
            await LoadRecentAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Cancel failed: {ex.Message}";
        }
    }
}
