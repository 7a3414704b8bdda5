/*
 * Drives a restaurant order screen made of a cart of order lines, a barcode/name search box, a
 * category and product browse grid, and a payment panel. Each change to the order goes to the
 * order API, and the order it returns replaces Lines through ApplyOrder, which then re-raises the
 * computed totals. Most backend commands run through RunExclusiveAsync on a one-slot semaphore, so
 * their calls never overlap. InitializeAsync has to run first, because it sets the order id that
 * every order API call uses and it loads the grid. Settling prints a receipt from the server's
 * figures and returns to the floor plan, and so does a confirmed cancel.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Restaurant;

public partial class RestaurantOrderViewModel : ObservableObject
{
    private readonly IRestaurantOrderApiClient _orderApi;
    private readonly IProductApiClient _productApi;
    private readonly IReceiptPrinter _receiptPrinter;
    private readonly IKitchenPrinter _kitchenPrinter;
    private readonly IShellNavigationService _shellNav;
    private readonly PermissionContext _permissions;
    private readonly ICategoryApiClient _categoryApi;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Set only by InitializeCoreAsync and passed to each order API call, so until initialization
    /// has run it holds zero.
    /// </summary>
    private int _orderId;

    // Only one operation at a time may run against the backend, so commands are serialized here.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>
    /// Awaits the single slot, runs the operation and releases the slot in finally, so a throwing
    /// operation still frees it for later commands. The semaphore is not reentrant, which is why
    /// code already inside the gate calls helpers like AddProductAsync and LoadGridProductsAsync
    /// directly and not through this method.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    [ObservableProperty] private string tableName = string.Empty;
    [ObservableProperty] private string orderNo = string.Empty;

    /// <summary>Dine-In / TakeAway / Delivery - decides whether delivery address/phone fields apply.</summary>
    [ObservableProperty] private string orderType = "DineIn";

    [ObservableProperty] private string? deliveryAddress;
    [ObservableProperty] private string? customerPhone;
    [ObservableProperty] private string? notes;

    public ObservableCollection<RestaurantOrderLineDto> Lines { get; } = new();
    public ObservableCollection<ProductListItemDto> SearchResults { get; } = new();
    // Category-browse grid beside the scan/cart panel - clicking a category
    // narrows this list, clicking "All" clears the filter.
    public ObservableCollection<CategoryDto> GridCategories { get; } = new();
    public ObservableCollection<ProductListItemDto> GridProducts { get; } = new();
    [ObservableProperty] private CategoryDto? selectedGridCategory;

    [ObservableProperty] private string scanInput = string.Empty;
    [ObservableProperty] private bool showSearchResults;

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    [ObservableProperty] private bool showPaymentPanel;
    [ObservableProperty] private string paymentMode = "Cash";
    [ObservableProperty] private decimal amountPaid;
    [ObservableProperty] private decimal discountAmount;

    public RestaurantOrderViewModel(
        IRestaurantOrderApiClient orderApi,
        IProductApiClient productApi,
        IReceiptPrinter receiptPrinter,
        IKitchenPrinter kitchenPrinter,
        IShellNavigationService shellNav,
        PermissionContext permissions,
        ICategoryApiClient categoryApi,
        LocalizationService loc)
    {
        _orderApi = orderApi;
        _productApi = productApi;
        _receiptPrinter = receiptPrinter;
        _kitchenPrinter = kitchenPrinter;
        _shellNav = shellNav;
        _permissions = permissions;
        _categoryApi = categoryApi;
        _loc = loc;
    }

    /// <summary>
    /// DineIn needs neither delivery fields nor contact details. TakeAway needs contact details
    /// only, and Delivery needs both.
    /// </summary>
    public bool IsDelivery => OrderType == "Delivery";
    public bool NeedsContactDetails => OrderType is "Delivery" or "TakeAway";

    [RelayCommand]
    private Task SaveOrderDetailsAsync() => RunExclusiveAsync(SaveOrderDetailsCoreAsync);

    private async Task SaveOrderDetailsCoreAsync()
    {
        // Sends the three nullable fields as they are now, then rebuilds the cart from the order
        // the server returns.
        var updated = await _orderApi.UpdateOrderDetailsAsync(_orderId, DeliveryAddress, CustomerPhone, Notes);
        ApplyOrder(updated);
    }

    [RelayCommand]
    private void SelectGridCategory(CategoryDto? category) => SelectedGridCategory = category;

    [RelayCommand]
    private void SelectAllGridCategory() => SelectedGridCategory = null;

    /// <summary>
    /// Runs for both category buttons, since "All" sets the selection to null. The task is
    /// discarded, so the setter returns at once and the load starts when the gate is free.
    /// </summary>
    partial void OnSelectedGridCategoryChanged(CategoryDto? value) => _ = RunExclusiveAsync(LoadGridProductsAsync);

    /// <summary>
    /// A change to AmountPaid only moves ChangeDue. A change to the discount moves NetTotal and
    /// ChangeDue, so all totals are raised.
    /// </summary>
    partial void OnAmountPaidChanged(decimal value) => OnPropertyChanged(nameof(ChangeDue));

    partial void OnDiscountAmountChanged(decimal value) => RaiseTotalsChanged();

    private async Task LoadGridProductsAsync()
    {
        // Passes null as the category id when "All" is selected. Inactive products are filtered
        // out here, on the client.
        var products = await _productApi.SearchAsync(categoryId: SelectedGridCategory?.Id);
        GridProducts.Clear();
        foreach (var p in products.Where(p => p.IsActive))
            GridProducts.Add(p);
    }

    [RelayCommand]
    private Task SelectGridProductAsync(ProductListItemDto? product) => RunExclusiveAsync(() => SelectGridProductCoreAsync(product));

    private async Task SelectGridProductCoreAsync(ProductListItemDto? product)
    {
        // Gets the full product so that its sales unit can be used for the new line. If the lookup
        // finds nothing, nothing is added.
        var detail = await _productApi.GetByIdAsync(product!.Id);
        if (detail is null) return;
        await AddProductAsync(detail.Id, detail.SalesUnitId);
    }

    [RelayCommand]
    private void SetPaymentMode(string? mode)
    {
        // Split payment needs a multi-tender dialog (which tender gets what) - not built for the
        // restaurant flow yet, so the cashier is told to use one method.
        if (mode == "Split")
        {
            StatusMessage = "Split payment isn't built yet - use one method for now.";
            return;
        }
        // Every mode other than "Split" is accepted as given.
        PaymentMode = mode!;
    }

    public decimal SubTotal => Lines.Sum(l => l.Qty * l.UnitPrice);
    /// <summary>
    /// Tax is worked out per line on the amount before discount. Example: Qty 2 at 50 with TaxPct 5
    /// gives SubTotal 100 and TaxAmount 5, a discount of 10 makes NetTotal 95, and paying 100 gives
    /// ChangeDue 5.
    /// </summary>
    public decimal TaxAmount => Lines.Sum(l => l.Qty * l.UnitPrice * (l.TaxPct / 100m));
    public decimal NetTotal => SubTotal + TaxAmount - DiscountAmount;
    /// <summary>
    /// Clamped at zero, so paying less than NetTotal (90 against 95 in the example) shows 0 change
    /// and not -5.
    /// </summary>
    public decimal ChangeDue => Math.Max(0m, AmountPaid - NetTotal);

    /// <summary>
    /// These totals are computed properties with no backing fields, so anything that changes Lines
    /// or the discount has to call this for the bindings to refresh.
    /// </summary>
    private void RaiseTotalsChanged()
    {
        OnPropertyChanged(nameof(SubTotal));
        OnPropertyChanged(nameof(TaxAmount));
        OnPropertyChanged(nameof(NetTotal));
        OnPropertyChanged(nameof(ChangeDue));
    }

    public Task InitializeAsync(RestaurantOrderDto order) => RunExclusiveAsync(() => InitializeCoreAsync(order));

    private async Task InitializeCoreAsync(RestaurantOrderDto order)
    {
        _orderId = order.Id;
        // With no table name, a Delivery order gets the delivery fallback label and any other type
        // gets the takeaway fallback.
        TableName = order.TableName ?? (order.OrderType == "Delivery" ? _loc["Restaurant.DeliveryOrderFallback"] : _loc["Restaurant.TakeawayOrderFallback"]);
        OrderType = order.OrderType;
        DeliveryAddress = order.DeliveryAddress;
        CustomerPhone = order.CustomerPhone;
        Notes = order.Notes;
        OrderNo = order.OrderNo;
        ApplyOrder(order);

        // Load the grid-mode category list.
        // Keeps the category layout working inside a restaurant order too: clicking a category here
        // narrows GridProducts below, and clicking a product adds it to this same Lines cart.
        var categories = await _categoryApi.GetAllAsync();
        GridCategories.Clear();
        // Only active categories are shown, sorted by DisplayOrder.
        foreach (var c in categories.Where(c => c.IsActive).OrderBy(c => c.DisplayOrder))
            GridCategories.Add(c);
        // Called directly because the gate is already held here. It uses whatever
        // SelectedGridCategory holds, which is null on a fresh instance.
        await LoadGridProductsAsync();
    }

    /// <summary>
    /// Replaces the whole cart with the server's lines, so quantities, line ids and KotPrinted
    /// flags always match the backend copy.
    /// </summary>
    private void ApplyOrder(RestaurantOrderDto order)
    {
        Lines.Clear();
        foreach (var line in order.Lines)
            Lines.Add(line);
        RaiseTotalsChanged();
    }

    // ---- Scan/search (barcode first, then search by name) ----
    [RelayCommand]
    private Task ScanOrSearchAsync() => RunExclusiveAsync(ScanOrSearchCoreAsync);

    private async Task ScanOrSearchCoreAsync()
    {
        // Input that is whitespace only is trimmed to empty and ignored.
        var input = ScanInput.Trim();
        if (string.IsNullOrEmpty(input)) return;

        // A barcode match wins and adds one unit at once. The name search runs only when no
        // product has that barcode.
        var byBarcode = await _productApi.GetByBarcodeAsync(input);
        if (byBarcode is not null)
        {
            await AddProductAsync(byBarcode.Id, byBarcode.SalesUnitId);
            ScanInput = string.Empty;
            ShowSearchResults = false;
            return;
        }

        var results = await _productApi.SearchAsync(input, null, null, default, 200);
        SearchResults.Clear();
        foreach (var r in results) SearchResults.Add(r);
        // The results panel opens only when there are hits. With none, a message is shown and the
        // typed text stays so it can be edited.
        ShowSearchResults = SearchResults.Count > 0;
        if (SearchResults.Count == 0)
            StatusMessage = $"No product found for \"{input}\".";
    }

    [RelayCommand]
    private Task SelectSearchResultAsync(ProductListItemDto? product) => RunExclusiveAsync(() => SelectSearchResultCoreAsync(product));

    private async Task SelectSearchResultCoreAsync(ProductListItemDto? product)
    {
        var detail = await _productApi.GetByIdAsync(product!.Id);
        if (detail is null) return;
        await AddProductAsync(detail.Id, detail.SalesUnitId);
        // Once a result is added, the input, the panel and the result list are all reset for the
        // next scan.
        ScanInput = string.Empty;
        ShowSearchResults = false;
        SearchResults.Clear();
    }

    private async Task AddProductAsync(int productId, int unitId)
    {
        // Each add sends a quantity of 1. On success it clears any earlier status message.
        var updated = await _orderApi.AddLineAsync(_orderId, new AddRestaurantOrderLineDto(productId, unitId, 1m));
        ApplyOrder(updated);
        StatusMessage = null;
    }

    [RelayCommand]
    private Task IncreaseQtyAsync(RestaurantOrderLineDto? line) => RunExclusiveAsync(() => IncreaseQtyCoreAsync(line));

    private async Task IncreaseQtyCoreAsync(RestaurantOrderLineDto? line)
    {
        // Raises the quantity by one and sends the line's special instructions back unchanged, so
        // they are kept.
        var updated = await _orderApi.UpdateLineAsync(_orderId, new UpdateRestaurantOrderLineDto(line!.Id, line.Qty + 1, line.SpecialInstructions));
        ApplyOrder(updated);
    }

    [RelayCommand]
    private Task DecreaseQtyAsync(RestaurantOrderLineDto? line) => RunExclusiveAsync(() => DecreaseQtyCoreAsync(line));

    private async Task DecreaseQtyCoreAsync(RestaurantOrderLineDto? line)
    {
        // A quantity of 1 or less removes the line and is never sent as 0. Qty 1 goes to
        // RemoveLineAsync, while Qty 3 becomes an update to 2.
        if (line!.Qty <= 1)
        {
            var removed = await _orderApi.RemoveLineAsync(_orderId, line.Id);
            ApplyOrder(removed);
            return;
        }
        var updated = await _orderApi.UpdateLineAsync(_orderId, new UpdateRestaurantOrderLineDto(line.Id, line.Qty - 1, line.SpecialInstructions));
        ApplyOrder(updated);
    }

    [RelayCommand]
    private Task RemoveLineAsync(RestaurantOrderLineDto? line) => RunExclusiveAsync(() => RemoveLineCoreAsync(line));

    private async Task RemoveLineCoreAsync(RestaurantOrderLineDto? line)
    {
        var updated = await _orderApi.RemoveLineAsync(_orderId, line!.Id);
        ApplyOrder(updated);
    }

    [RelayCommand]
    private Task SendKotAsync() => RunExclusiveAsync(SendKotCoreAsync);

    private async Task SendKotCoreAsync()
    {
        var sent = await _orderApi.SendKotAsync(_orderId);
        // The API returns only the lines sent in this call, so an empty list means every line was
        // already with the kitchen.
        if (sent.Count == 0)
        {
            StatusMessage = "Nothing new to send - every item on this order has already been sent to the kitchen.";
            return;
        }

        // Builds a summary such as "2x A, 1x B" for the status message.
        var itemSummary = string.Join(", ", sent.Select(l => $"{l.Qty}x {l.ProductName}"));

        // The backend already marked these lines as sent. Printing happens here, on the station
        // that has the printer - awaited (not fire-and-forget) so StatusMessage can tell the
        // cashier whether the print job actually worked.
        try
        {
            var kotLines = sent.Select(l => new KotLine(l.ProductName, l.Qty, l.SpecialInstructions)).ToList();
            await _kitchenPrinter.PrintKotAsync(TableName, kotLines);
            StatusMessage = "KOT sent and printed: " + itemSummary;
        }
        catch (Exception ex)
        {
            StatusMessage = "KOT sent (recorded), but printing failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ShowPayment()
    {
        // An empty cart cannot be settled. AmountPaid is preset to NetTotal, so ChangeDue starts
        // at 0.
        if (Lines.Count == 0)
        {
            StatusMessage = "Add at least one item before settling the bill.";
            return;
        }
        AmountPaid = NetTotal;
        ShowPaymentPanel = true;
    }

    [RelayCommand]
    private Task SettleAsync() => RunExclusiveAsync(SettleCoreAsync);

    private async Task SettleCoreAsync()
    {
        // Settling needs the add permission on the POS module. Without it no API call is made and
        // IsBusy is never set.
        if (!_permissions.CanAdd(PermissionModule.POS))
        {
            StatusMessage = "You don't have permission to settle bills.";
            return;
        }

        // IsBusy is true only for the settle and its receipt print, and finally resets it on every
        // path.
        IsBusy = true;
        try
        {
            // If the settle itself throws, the outer catch keeps the screen open with a message.
            // Print errors are caught on their own below, so they cannot undo or hide a settle
            // that worked.
            var result = await _orderApi.SettleOrderAsync(
                new SettleRestaurantOrderDto(_orderId, PaymentMode, AmountPaid, DiscountAmount));

            // The receipt uses the figures the server returns, not the screen's own totals, so the
            // printed amounts match the invoice. A print error is reported on its own, and the
            // screen still returns to the floor because the settle already succeeded.
            try
            {
                await _receiptPrinter.PrintReceiptAsync(new ReceiptData(
                    result.InvoiceNo,
                    result.InvoiceDate,
                    TableName,
                    result.Lines.Select(l => new ReceiptLine(l.ProductName, l.Qty, l.UnitPrice, l.LineTotal)).ToList(),
                    result.SubTotal,
                    result.DiscountAmount,
                    result.TaxAmount,
                    result.NetTotal,
                    result.AmountPaid,
                    result.ChangeGiven,
                    result.PaymentMode,
                    Id: result.Id));
            }
            catch (Exception printEx)
            {
                AppDialog.Show(
                    "Bill settled (" + result.InvoiceNo + "), but receipt printing failed: " + printEx.Message,
                    "Receipt",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }

            // Back to the floor plan - this table is now free for the next order.
            BackToFloor();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not settle bill: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CancelPayment() => ShowPaymentPanel = false;

    [RelayCommand]
    private Task CancelOrderAsync() => RunExclusiveAsync(CancelOrderCoreAsync);

    private async Task CancelOrderCoreAsync()
    {
        // Cancelling needs the delete permission on the POS module, which is checked before the
        // confirmation dialog.
        if (!_permissions.CanDelete(PermissionModule.POS))
        {
            StatusMessage = "You don't have permission to cancel orders.";
            return;
        }

        // If any line is already marked KotPrinted, the dialog warns about the kitchen instead of
        // saying the cancel cannot be undone.
        var hasKot = Lines.Any(l => l.KotPrinted);
        var confirm = AppDialog.Show(
            "Cancel this order? " + (hasKot ? "A kitchen ticket has already been sent - make sure the kitchen is told." : "This cannot be undone."),
            "Cancel Order",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        // Any answer other than Yes leaves the order as it is.
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            await _orderApi.CancelOrderAsync(_orderId);
            // The screen navigates away only after the backend cancel returns without error. A
            // failure keeps the screen open with the error text.
            BackToFloor();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not cancel order: " + ex.Message;
        }
    }

    [RelayCommand]
    private void BackToFloor()
    {
        // Not gated, so it is safe to call from inside Settle and Cancel while they hold the
        // semaphore. It builds the floor view model in a new scope and shows it under a localized
        // title.
        var floorVm = _shellNav.CreateInNewScope<RestaurantFloorViewModel>();
        _shellNav.ShowViewModel(floorVm, _loc["Restaurant.FloorTitle"]);
    }
}
