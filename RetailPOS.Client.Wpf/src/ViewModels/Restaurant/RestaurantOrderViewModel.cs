/*
 * Drives the screen for one open restaurant order. The operator can add products by barcode, by
 * search or from a quick-select grid, change line quantities, send new lines to the kitchen, print
 * an unpaid bill, and settle or cancel the order before going back to the floor view. Each command
 * hands off to a -Core method through RunExclusiveAsync, so only one server call or print runs at
 * a time. Every line change goes to the order API, which returns the whole order; ApplyOrder
 * copies its lines into Lines and re-raises the locally computed totals. InitializeAsync must run
 * first, because it sets the order id that every later API call uses.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
using CommunityToolkit.Mvvm.Input;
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
    private readonly Services.LocalizationService _loc;

    /// <summary>
    /// Set once in InitializeCoreAsync and passed to every order API call; until then it holds the
    /// default 0.
    /// </summary>
    private int _orderId;

    // Serializes every -Core operation below, so overlapping commands (a scan,
    // a grid click, a bill button) can't interleave their data access or
    // printing on this dialog's shared data context.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public RestaurantOrderViewModel(
        IRestaurantOrderApiClient orderApi,
        IProductApiClient productApi,
        IReceiptPrinter receiptPrinter,
        IKitchenPrinter kitchenPrinter,
        IShellNavigationService shellNav,
        PermissionContext permissions,
        ICategoryApiClient categoryApi,
        Services.LocalizationService loc)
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
    /// Runs one operation while holding the single-slot gate. A caller that arrives while another
    /// operation runs waits its turn. The release sits in finally, so a throwing operation cannot
    /// leave the gate held and block every later command.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            _dbGate.Release();
        }
    }

    // --- Order header ---
    [ObservableProperty] private string tableName = string.Empty;
    [ObservableProperty] private string orderNo = string.Empty;
    [ObservableProperty] private string orderType = "DineIn";
    [ObservableProperty] private string? deliveryAddress;
    [ObservableProperty] private string? customerPhone;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private int guestCount = 1;
    [ObservableProperty] private string? customerName;
    [ObservableProperty] private string? riderName;
    [ObservableProperty] private decimal deliveryCharge;
    [ObservableProperty] private decimal serviceChargePct;
    [ObservableProperty] private string? waiterName;

    public ObservableCollection<RestaurantOrderLineDto> Lines { get; } = new();

    /// <summary>
    /// These compare the raw OrderType string exactly, so only "Delivery" and "TakeAway" count; any
    /// other value is treated like dine-in.
    /// </summary>
    public bool IsDelivery => OrderType == "Delivery";
    public bool NeedsContactDetails => OrderType is "Delivery" or "TakeAway";

    /// <summary>
    /// Generated change hooks: a new delivery charge or service percentage changes every derived
    /// total, so all of them are re-raised.
    /// </summary>
    partial void OnDeliveryChargeChanged(decimal value) => RaiseTotalsChanged();
    partial void OnServiceChargePctChanged(decimal value) => RaiseTotalsChanged();

    [RelayCommand]
    private Task SaveOrderDetailsAsync() => RunExclusiveAsync(SaveOrderDetailsCoreAsync);

    /// <summary>
    /// Sends the editable header fields to the server and reloads the lines from the order it
    /// returns. A guest count of 0 or below is sent as 1. Failures are caught and only set
    /// StatusMessage, so a caller such as PrintPreBillCoreAsync carries on after a failed save.
    /// </summary>
    private async Task SaveOrderDetailsCoreAsync()
    {
        try
        {
            var updated = await _orderApi.UpdateOrderDetailsAsync(_orderId, new RestaurantOrderDetailsDto(
                Math.Max(1, GuestCount),
                CustomerName,
                CustomerPhone,
                DeliveryAddress,
                RiderName,
                DeliveryCharge,
                ServiceChargePct,
                Notes));
            ApplyOrder(updated);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    // Prints an unpaid bill; the order stays open until it is settled.
    [RelayCommand]
    private Task PrintPreBillAsync() => RunExclusiveAsync(PrintPreBillCoreAsync);

    /// <summary>
    /// Calls SaveOrderDetailsCoreAsync directly rather than through its command, because the gate
    /// is already held here. SemaphoreSlim is not reentrant, so a second wait on it would never
    /// complete.
    /// </summary>
    private async Task PrintPreBillCoreAsync()
    {
        if (Lines.Count == 0)
        {
            StatusMessage = "Add at least one item before printing the bill.";
            return;
        }

        // Persist whatever the operator just typed before printing, then bill
        // the screen totals.
        await SaveOrderDetailsCoreAsync();

        // Builds one receipt line per order line priced as Qty × UnitPrice. The service and
        // delivery charges are appended as single-quantity lines, and only when they are above
        // zero.
        var lines = Lines.Select(l => new ReceiptLine(l.ProductName, l.Qty, l.UnitPrice, l.Qty * l.UnitPrice)).ToList();
        if (ServiceChargeAmount > 0)
            lines.Add(new ReceiptLine($"Service charge {ServiceChargePct:0.##}%", 1, ServiceChargeAmount, ServiceChargeAmount));
        if (DeliveryChargeAmount > 0)
            lines.Add(new ReceiptLine("Delivery charge", 1, DeliveryChargeAmount, DeliveryChargeAmount));
        // Joins the non-blank parts with " - ". Table "T5", no customer and 3 guests gives "T5 - 3
        // guests". With 1 guest the count is dropped, leaving "T5".
        var who = string.Join(" - ", new[] { TableName, CustomerName, GuestCount > 1 ? $"{GuestCount} guests" : null }.Where(x => !string.IsNullOrWhiteSpace(x)));
        try
        {
            // The total field gets the pre-tax, pre-discount sum of items and charges. All figures
            // come from the locally computed totals, not from the server, and the payment fields
            // are zero because nothing has been collected.
            await _receiptPrinter.PrintReceiptAsync(new ReceiptData(
                OrderNo,
                DateTime.Now,
                who,
                lines,
                SubTotal + ServiceChargeAmount + DeliveryChargeAmount,
                DiscountAmount,
                TaxAmount,
                NetTotal,
                AmountPaid: 0,
                Change: 0,
                PaymentMode: "Not paid yet",
                SalesInvoiceId: null,
                PaymentParts: null,
                TitleEn: "BILL - NOT PAID",
                TitleAr: "فاتورة مبدئية - غير مدفوعة"));
            StatusMessage = $"Bill printed for {who}. The order stays open until it is settled.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not print the bill: {ex.Message}";
        }
    }

    // --- Quick-select grids (categories + top-selling PLUs) ---
    [ObservableProperty] private CategoryDto? selectedGridCategory;
    public ObservableCollection<CategoryDto> GridCategories { get; } = new();
    public ObservableCollection<ProductListItemDto> GridProducts { get; } = new();

    /// <summary>
    /// A partial void hook cannot await, so the returned task is not awaited. The reload still
    /// queues behind the gate like any other operation.
    /// </summary>
    partial void OnSelectedGridCategoryChanged(CategoryDto? value)
        => RunExclusiveAsync(LoadGridProductsAsync);

    [RelayCommand]
    private void SelectGridCategory(CategoryDto category)
    {
        SelectedGridCategory = category;
    }

    [RelayCommand]
    private void SelectAllGridCategory()
    {
        SelectedGridCategory = null;
    }

    /// <summary>
    /// Passes the selected category's Id, or null when none is selected, and keeps only active
    /// products. The caller must already hold the gate; InitializeCoreAsync calls it directly for
    /// that reason.
    /// </summary>
    private async Task LoadGridProductsAsync()
    {
        var products = await _productApi.SearchAsync(null, SelectedGridCategory?.Id);
        GridProducts.Clear();
        foreach (var p in products.Where(p => p.IsActive))
            GridProducts.Add(p);
    }

    [RelayCommand]
    private Task SelectGridProductAsync(ProductListItemDto product) =>
        RunExclusiveAsync(() => SelectGridProductCoreAsync(product));

    /// <summary>
    /// Fetches the full product because the grid item does not carry the sales unit needed to add a
    /// line. If the product no longer exists, nothing happens.
    /// </summary>
    private async Task SelectGridProductCoreAsync(ProductListItemDto product)
    {
        var full = await _productApi.GetByIdAsync(product.Id);
        if (full is null) return;
        await AddProductAsync(full.Id, full.SalesUnitId);
    }

    [RelayCommand]
    private void SetPaymentMode(string mode)
    {
        // Split payment isn't built yet - say so plainly instead of
        // highlighting a method that isn't actually applied.
        if (mode == "Split")
        {
            StatusMessage = "Split payment isn't built yet - use one method for now.";
            return;
        }
        PaymentMode = mode;
    }

    // --- Totals (computed locally; server recomputes authoritatively at settle) ---
    public decimal SubTotal => Lines.Sum(l => l.Qty * l.UnitPrice);

    /// <summary>
    /// The percentage is applied to SubTotal and rounded to 2 places with midpoint away from zero.
    /// For example, 33.35 at 10% gives 3.335, which becomes 3.34.
    /// </summary>
    public decimal ServiceChargeAmount => ServiceChargePct > 0
        ? Math.Round(SubTotal * ServiceChargePct / 100m, 2, MidpointRounding.AwayFromZero)
        : 0;

    public decimal DeliveryChargeAmount => IsDelivery ? DeliveryCharge : 0;

    public bool HasServiceCharge => ServiceChargeAmount > 0;
    public bool HasDeliveryCharge => DeliveryChargeAmount > 0;

    /// <summary>
    /// Each line is taxed at its own rate, and the charges at ChargeTaxPct. Example: 2 × 10.00 at
    /// 5% plus 1 × 20.00 at 15%, with a 10% service charge of 4.00, gives 1.00 + 3.00 + 4.00 × 15%
    /// = 4.60.
    /// </summary>
    public decimal TaxAmount => Lines.Sum(l => l.Qty * l.UnitPrice * (l.TaxPct / 100m))
        + (ServiceChargeAmount + DeliveryChargeAmount) * ChargeTaxPct / 100m;

    // Tax on the service/delivery charge lines uses the highest line rate of the order.
    private decimal ChargeTaxPct => Lines.Count == 0 ? 0 : Lines.Max(l => l.TaxPct);

    /// <summary>
    /// Continuing that example with no discount: 40.00 + 4.00 + 0 + 4.60 = 48.60.
    /// </summary>
    public decimal NetTotal => SubTotal + ServiceChargeAmount + DeliveryChargeAmount + TaxAmount - DiscountAmount;

    /// <summary>
    /// Never negative. Paying 50.00 against 48.60 gives 1.40; paying 40.00 gives 0.
    /// </summary>
    public decimal ChangeDue => Math.Max(0, AmountPaid - NetTotal);

    /// <summary>
    /// The totals are computed properties with no backing fields, so the view learns of changes
    /// only through these explicit notifications. Any new derived total must be added here.
    /// </summary>
    private void RaiseTotalsChanged()
    {
        OnPropertyChanged(nameof(SubTotal));
        OnPropertyChanged(nameof(ServiceChargeAmount));
        OnPropertyChanged(nameof(DeliveryChargeAmount));
        OnPropertyChanged(nameof(HasServiceCharge));
        OnPropertyChanged(nameof(HasDeliveryCharge));
        OnPropertyChanged(nameof(TaxAmount));
        OnPropertyChanged(nameof(NetTotal));
        OnPropertyChanged(nameof(ChangeDue));
    }

    // --- State ---
    [ObservableProperty] private string scanInput = string.Empty;
    [ObservableProperty] private bool showSearchResults;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool showPaymentPanel;
    [ObservableProperty] private string paymentMode = "Cash";
    [ObservableProperty] private decimal amountPaid;
    [ObservableProperty] private decimal discountAmount;

    public ObservableCollection<ProductListItemDto> SearchResults { get; } = new();

    /// <summary>
    /// A change to the tendered amount affects only the change due, so only that property is
    /// raised.
    /// </summary>
    partial void OnAmountPaidChanged(decimal value) => OnPropertyChanged(nameof(ChangeDue));
    partial void OnDiscountAmountChanged(decimal value) => RaiseTotalsChanged();

    public Task InitializeAsync(RestaurantOrderDto order) => RunExclusiveAsync(() => InitializeCoreAsync(order));

    /// <summary>
    /// Copies the header fields from the DTO. When the order has no table, a localized delivery or
    /// takeaway label is used instead. The category grid is then loaded with active categories in
    /// DisplayOrder, along with the products for the current selection.
    /// </summary>
    private async Task InitializeCoreAsync(RestaurantOrderDto order)
    {
        _orderId = order.Id;
        TableName = order.TableName
            ?? (order.OrderType == "Delivery" ? _loc["Restaurant.DeliveryOrderFallback"] : _loc["Restaurant.TakeawayOrderFallback"]);
        OrderType = order.OrderType;
        DeliveryAddress = order.DeliveryAddress;
        CustomerPhone = order.CustomerPhone;
        Notes = order.Notes;
        GuestCount = order.GuestCount;
        CustomerName = order.CustomerName;
        RiderName = order.RiderName;
        DeliveryCharge = order.DeliveryCharge;
        ServiceChargePct = order.ServiceChargePct;
        WaiterName = order.WaiterName;
        OrderNo = order.OrderNo;
        ApplyOrder(order);

        var cats = await _categoryApi.GetAllAsync();
        GridCategories.Clear();
        foreach (var c in cats.Where(c => c.IsActive).OrderBy(c => c.DisplayOrder))
            GridCategories.Add(c);
        await LoadGridProductsAsync();
    }

    // Replaces Lines' contents in place (never reassigns the collection
    // reference) so the view's existing ItemsSource binding keeps working,
    // then re-raises every totals property.
    private void ApplyOrder(RestaurantOrderDto order)
    {
        Lines.Clear();
        foreach (var l in order.Lines)
            Lines.Add(l);
        RaiseTotalsChanged();
    }

    // Single combined scan-or-search entry point: a barcode match adds the
    // product straight away; anything else runs a product search so the
    // cashier picks one result.
    [RelayCommand]
    private Task ScanOrSearchAsync() => RunExclusiveAsync(ScanOrSearchCoreAsync);

    /// <summary>
    /// Input is trimmed, and blank input does nothing. When a search runs, ScanInput is left in
    /// place, so the operator can refine the text and try again.
    /// </summary>
    private async Task ScanOrSearchCoreAsync()
    {
        var query = ScanInput.Trim();
        if (string.IsNullOrEmpty(query)) return;

        var byCode = await _productApi.GetByBarcodeAsync(query);
        if (byCode is not null)
        {
            await AddProductAsync(byCode.Id, byCode.SalesUnitId);
            ScanInput = string.Empty;
            ShowSearchResults = false;
            return;
        }

        // Results are capped at 200. The results panel is shown only when something matched;
        // otherwise a not-found message is shown.
        var results = await _productApi.SearchAsync(query, maxResults: 200);
        SearchResults.Clear();
        foreach (var p in results)
            SearchResults.Add(p);
        ShowSearchResults = SearchResults.Count > 0;
        if (SearchResults.Count == 0)
            StatusMessage = $"No product found for \"{query}\".";
    }

    [RelayCommand]
    private Task SelectSearchResultAsync(ProductListItemDto product) =>
        RunExclusiveAsync(() => SelectSearchResultCoreAsync(product));

    /// <summary>
    /// Fetches the full product for its sales unit. After adding, it clears the input and hides and
    /// empties the results list.
    /// </summary>
    private async Task SelectSearchResultCoreAsync(ProductListItemDto product)
    {
        var full = await _productApi.GetByIdAsync(product.Id);
        if (full is null) return;
        await AddProductAsync(full.Id, full.SalesUnitId);
        ScanInput = string.Empty;
        ShowSearchResults = false;
        SearchResults.Clear();
    }

    /// <summary>
    /// Always adds a quantity of 1. The server returns the whole order, which replaces Lines.
    /// Clearing StatusMessage removes any earlier not-found or error text.
    /// </summary>
    private async Task AddProductAsync(int productId, int unitId)
    {
        var updated = await _orderApi.AddLineAsync(_orderId, new AddRestaurantOrderLineDto(productId, unitId, 1, null));
        ApplyOrder(updated);
        StatusMessage = null;
    }

    [RelayCommand]
    private Task IncreaseQtyAsync(RestaurantOrderLineDto line) =>
        RunExclusiveAsync(() => IncreaseQtyCoreAsync(line));

    /// <summary>
    /// Sends the new quantity (current + 1) and keeps the line's special instructions. No kitchen
    /// check is needed when adding.
    /// </summary>
    private async Task IncreaseQtyCoreAsync(RestaurantOrderLineDto line)
    {
        var updated = await _orderApi.UpdateLineAsync(_orderId, new UpdateRestaurantOrderLineDto(line.Id, line.Qty + 1, line.SpecialInstructions));
        ApplyOrder(updated);
    }

    [RelayCommand]
    private Task DecreaseQtyAsync(RestaurantOrderLineDto line) =>
        RunExclusiveAsync(() => DecreaseQtyCoreAsync(line));

    // A line already sent to the kitchen may only be reduced or removed by a
    // user who may cancel orders, and only after confirming. Returns false if
    // the user declined or lacks that permission.
    private bool MayTakeBackFromKitchen(RestaurantOrderLineDto line, decimal qtyRemoved)
    {
        // Lines not yet sent to the kitchen can be changed freely. Otherwise the user needs delete
        // rights on orders and must confirm the warning dialog.
        if (!line.KotPrinted) return true;
        if (!_permissions.CanDelete(PermissionModule.Order))
        {
            StatusMessage = $"{line.ProductName} has already been sent to the kitchen - only a user who may cancel orders can take it off the bill.";
            return false;
        }
        return AppDialog.Show(
            $"{line.ProductName} has already been sent to the kitchen. Take {qtyRemoved:0.##} off the bill? Make sure the kitchen is told.",
            "Item already sent to the kitchen",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Checks the kitchen rule for one unit first. A line at quantity 1 or less is removed instead
    /// of being set to 0; otherwise the quantity drops by 1.
    /// </summary>
    private async Task DecreaseQtyCoreAsync(RestaurantOrderLineDto line)
    {
        if (!MayTakeBackFromKitchen(line, 1m)) return;

        if (line.Qty <= 1)
        {
            var removedUpdated = await _orderApi.RemoveLineAsync(_orderId, line.Id);
            ApplyOrder(removedUpdated);
            return;
        }
        var updated = await _orderApi.UpdateLineAsync(_orderId, new UpdateRestaurantOrderLineDto(line.Id, line.Qty - 1, line.SpecialInstructions));
        ApplyOrder(updated);
    }

    [RelayCommand]
    private Task RemoveLineAsync(RestaurantOrderLineDto line) =>
        RunExclusiveAsync(() => RemoveLineCoreAsync(line));

    private async Task RemoveLineCoreAsync(RestaurantOrderLineDto line)
    {
        // Asks about the whole line quantity, since the entire line is taken off.
        if (!MayTakeBackFromKitchen(line, line.Qty)) return;

        var updated = await _orderApi.RemoveLineAsync(_orderId, line.Id);
        ApplyOrder(updated);
    }

    [RelayCommand]
    private Task SendKotAsync() => RunExclusiveAsync(SendKotCoreAsync);

    /// <summary>
    /// The server decides which lines are new to the kitchen and returns only those; an empty
    /// result means nothing is printed. Local lines are then marked as sent without reloading the
    /// order.
    /// </summary>
    private async Task SendKotCoreAsync()
    {
        var sent = await _orderApi.SendKotAsync(_orderId);
        if (sent.Count == 0)
        {
            StatusMessage = "Nothing new to send - every item on this order has already been sent to the kitchen.";
            return;
        }
        // Each item is replaced by index with a copy made through `with`, which makes the
        // collection raise a replace notification so the row refreshes.
        for (var i = 0; i < Lines.Count; i++)
            if (!Lines[i].KotPrinted) Lines[i] = Lines[i] with { KotPrinted = true };
        var itemSummary = string.Join(", ", sent.Select(l => $"{l.Qty}x {l.ProductName}"));
        try
        {
            await _kitchenPrinter.PrintKotAsync(
                TableName,
                sent.Select(l => new KotLine(l.ProductName, l.Qty, l.SpecialInstructions)).ToList());
            StatusMessage = $"KOT sent and printed: {itemSummary}";
        }
        catch (Exception ex)
        {
            // The KOT is already recorded; only the physical ticket failed.
            StatusMessage = $"KOT sent (recorded), but printing failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private void ShowPayment()
    {
        // Opening the payment panel needs no server call, so it runs outside the gate; it only
        // checks that the order has at least one line.
        if (Lines.Count == 0)
        {
            StatusMessage = "Add at least one item before settling the bill.";
            return;
        }
        // Pre-fill the tendered amount with the full amount due.
        AmountPaid = NetTotal;
        ShowPaymentPanel = true;
    }

    [RelayCommand]
    private Task SettleAsync() => RunExclusiveAsync(SettleCoreAsync);

    /// <summary>
    /// Needs add rights on orders. IsBusy is set for the whole call and cleared in finally. If the
    /// server call fails, the screen stays on the order and shows the error.
    /// </summary>
    private async Task SettleCoreAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.Order))
        {
            StatusMessage = "You don't have permission to settle bills.";
            return;
        }
        IsBusy = true;
        try
        {
            var result = await _orderApi.SettleOrderAsync(new SettleRestaurantOrderDto(_orderId, PaymentMode, AmountPaid, DiscountAmount, null));

            // The receipt uses the server's settled figures (invoice number, totals, change given)
            // rather than the local totals.
            var receiptLines = result.Lines
                .Select(l => new ReceiptLine(l.ProductName, l.Qty, l.UnitPrice, l.LineTotal))
                .ToList();
            // The receipt subtitle is the table name, with " - " and the customer name appended
            // when one is set.
            var subTitle = string.IsNullOrWhiteSpace(CustomerName) ? TableName : $"{TableName} - {CustomerName}";
            try
            {
                await _receiptPrinter.PrintReceiptAsync(new ReceiptData(
                    result.InvoiceNo,
                    result.InvoiceDate,
                    subTitle,
                    receiptLines,
                    result.SubTotal,
                    result.DiscountAmount,
                    result.TaxAmount,
                    result.NetTotal,
                    result.AmountPaid,
                    result.ChangeGiven,
                    result.PaymentMode,
                    result.Id));
            }
            catch (Exception printEx)
            {
                // A print failure is reported in a dialog but does not stop the navigation below,
                // since the settlement has already succeeded.
                AppDialog.Show(
                    $"The bill was settled, but the receipt could not be printed: {printEx.Message}",
                    "Receipt not printed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The screen leaves the order once the server has settled it.
            BackToFloor();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not settle bill: {ex.Message}";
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

    /// <summary>
    /// Needs delete rights and a Yes in the dialog. The warning names the kitchen when any line has
    /// already been sent. On success the screen goes back to the floor; on failure it stays on the
    /// order.
    /// </summary>
    private async Task CancelOrderCoreAsync()
    {
        if (!_permissions.CanDelete(PermissionModule.Order))
        {
            StatusMessage = "You don't have permission to cancel orders.";
            return;
        }

        if (AppDialog.Show(
            "Cancel this order? " + (Lines.Any(l => l.KotPrinted) ? "A kitchen ticket has already been sent - make sure the kitchen is told." : "This cannot be undone."),
            "Cancel Order", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        try
        {
            await _orderApi.CancelOrderAsync(_orderId);
            BackToFloor();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not cancel order: {ex.Message}";
        }
    }

    [RelayCommand]
    private void BackToFloor()
    {
        // Builds a fresh floor view model in its own scope each time, then shows it under the
        // localized floor title. Settling and cancelling call this directly.
        var floor = _shellNav.CreateInNewScope<RestaurantFloorViewModel>();
        _shellNav.ShowViewModel(floor, _loc["Restaurant.FloorTitle"]);
    }

}
