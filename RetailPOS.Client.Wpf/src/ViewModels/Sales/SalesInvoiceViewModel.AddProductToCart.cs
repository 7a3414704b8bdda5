using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Pricing;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>Back-office Sales Invoice / Quotation screen.</summary>
public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
    /// <summary>Barcode-scan / typed-search / visual-grid form-entry path: adds a product to the cart
    /// or increments it by one if it's already there, so repeated scans of the same barcode build up quantity instead of duplicating lines.</summary>
    protected async Task AddProductToCartAsync(int productId, string name, string? barcode, int unitId, string unitAbbr, decimal salePrice, decimal taxPercent = 0m)
    {
        // While in viewing mode nothing is added, and the status message is left as it is.
        if (BlockedWhileViewing())
        {
            return;
        }

        // Lines are matched on ProductId alone, so a second add of the same product raises that
        // line's quantity by one, whatever unit, price or batch was passed in.
        var existing = CartLines.FirstOrDefault(l => l.ProductId == productId);
        if (existing is not null)
        {
            existing.Qty += 1m;
        }
        else
        {
            int? batchId = null;
            string? batchLabel = null;
            // Any failure in the batch lookup leaves batchId and batchLabel null, and the line is
            // still added.
            try
            {
                // Only the first batch the API returns is linked to the new line; no other batch
                // is looked at here.
                var batches = await _productApi.GetAvailableBatchesAsync(productId);
                var oldest = batches.FirstOrDefault();
                if (oldest is not null)
                {
                    batchId = oldest.Id;
                    batchLabel = oldest.ExpiryDate.HasValue ? $"Batch {oldest.BatchNo} (exp. {oldest.ExpiryDate:d})" : $"Batch {oldest.BatchNo}";
                }
            }
            catch
            {
                // No batches available - sell unlinked.
            }

            var newLine = new CartLineViewModel
            {
                ProductId = productId,
                ProductName = name,
                Barcode = barcode,
                UnitId = unitId,
                UnitAbbreviation = unitAbbr,
                UnitPrice = salePrice,
                ProductBatchId = batchId,
                BatchLabel = batchLabel,
                TaxPct = taxPercent,
                PricesIncludeVat = PricesIncludeVat,
            };
            // Every property change on the line, such as quantity, price, discount or tax,
            // recalculates the invoice totals.
            newLine.PropertyChanged += (_, _) => RecalculateTotals();
            CartLines.Add(newLine);
        }

        // This runs for both branches. A new line needs it because adding to CartLines does not
        // raise the line's PropertyChanged.
        RecalculateTotals();
        StatusMessage = null;
    }

#if LEGACY_DUPLICATE
    [RelayCommand]
    private void RemoveLine(CartLineViewModel line)
    {
        if (BlockedWhileViewing())
        {
            return;
        }
        CartLines.Remove(line);
        RecalculateTotals();
    }

    [RelayCommand]
    private void ClearCart()
    {
        CartLines.Clear();
        RecalculateTotals();
    }

    /// <summary>
    /// Form-entry mode lets an item be picked from a searchable list instead of having to know its exact barcode
    /// (or scan it first).
    /// </summary>
    private async Task AddFormEntryCoreAsync()
    {
        var product = SelectedFormProduct;
        // Each validation failure sets a message and bumps ShakeSignal, and the cart is left
        // untouched.
        if (product is null)
        {
            StatusMessage = "Pick an item first.";
            ShakeSignal++;
            return;
        }
        var qty = ParseOrZero(FormQtyText);
        if (qty <= 0)
        {
            StatusMessage = "Quantity must be greater than zero.";
            ShakeSignal++;
            return;
        }
        // ParseOrZero turns unreadable text into 0. A blank or unreadable price is therefore
        // accepted as a zero price, while a blank quantity is rejected by the check above.
        var price = ParseOrZero(FormPriceText);
        if (price < 0)
        {
            StatusMessage = "Price cannot be negative.";
            ShakeSignal++;
            return;
        }
        var discountPct = ParseOrZero(FormDiscountText);
        if (discountPct < 0 || discountPct > 100)
        {
            StatusMessage = "Discount must be between 0 and 100 percent.";
            ShakeSignal++;
            return;
        }

        // The form price goes in as the unit price, so it overrides the product's stored sale
        // price.
        var qtyBefore = CartLines.ToDictionary(l => l, l => l.Qty);
        await AddProductToCartAsync(product.Id, product.Name, product.Barcode, product.SalesUnitId, product.UnitAbbreviation, price, product.TaxRatePercent);
        // A newly added line takes the typed quantity, price and discount. If the product was
        // already in the cart, the typed quantity is added to that line's earlier quantity.
        var line = CartLines.LastOrDefault(l => !qtyBefore.ContainsKey(l));
        if (line is not null)
        {
            line.Qty = qty;
            line.UnitPrice = price;
            line.DiscountPct = discountPct;
        }
        else if (CartLines.FirstOrDefault(l => qtyBefore.TryGetValue(l, out var q) && q != l.Qty) is { } merged)
        {
            merged.Qty = qtyBefore[merged] + qty;
        }

        RecalculateTotals();
        ResetFormEntry();
    }

    private void ResetFormEntry()
    {
        SelectedFormProduct = null;
        FormSearchText = string.Empty;
        FormQtyText = "1";
        FormPriceText = string.Empty;
        FormDiscountText = "0";
        ApplyFormFilter(string.Empty);
        OnPropertyChanged(nameof(FormAmount));
    }

    public string CustomerBalanceText => string.Format(_loc["SalesInvoice.BalancePrefix"], $"{RetailPOS.Client.Wpf.Converters.CurrencyDisplay.Symbol} {CustomerBalance:N2}");

    [RelayCommand]
    private void ToggleDiscountMode()
    {
        IsDiscountModePercent = !IsDiscountModePercent;
        if (IsDiscountModePercent)
        {
            // Switching into percent mode immediately turns the entered percent into an amount.
            // Switching out keeps the last amount as it was.
            OverallDiscountAmount = Math.Round(SubTotal * DiscountPercentInput / 100m, 2);
        }
    }

    [RelayCommand]
    private void SetDiscountModePercent()
    {
        IsDiscountModePercent = true;
        OverallDiscountAmount = Math.Round(SubTotal * DiscountPercentInput / 100m, 2);
    }

    [RelayCommand]
    private void SetDiscountModeAmount()
    {
        IsDiscountModePercent = false;
    }

    [RelayCommand]
    private void ToggleNoteEntry()
    {
        ShowNoteEntry = !ShowNoteEntry;
    }

    [RelayCommand]
    private void ApplyCoupon()
    {
        StatusMessage = "Coupon codes aren't built yet - apply a discount directly for now.";
    }

    public Task LoadHeldOrderAsync(SalesInvoiceResultDto heldOrder) => RunExclusiveAsync(() => LoadHeldOrderCoreAsync(heldOrder));

    private async Task LoadHeldOrderCoreAsync(SalesInvoiceResultDto heldOrder)
    {
        try
        {
            // This is set first so that completing the sale finalizes the held invoice rather than
            // starting a new one.
            this._resumingHeldInvoiceId = heldOrder.Id;
            IsDiscountModePercent = false;
            OverallDiscountAmount = heldOrder.DiscountAmount;
            Notes = null;
            NextInvoiceNo = heldOrder.InvoiceNo;

            var heldCustomer = CustomerOptions.FirstOrDefault(c => c.Id == heldOrder.CustomerId);
            if (heldCustomer is not null)
            {
                SelectedCustomer = heldCustomer;
            }

            foreach (var line in heldOrder.Lines)
            {
                // A held line whose product lookup returns null is skipped without a message.
                var product = await _productApi.GetByIdAsync(line.ProductId);
                if (product is not null)
                {
                    // Tax 0 and the held line's own name and unit are passed here; the held tax
                    // rate is applied just below.
                    var qtyBefore = CartLines.ToDictionary(l => l, l => l.Qty);
                    await AddProductToCartAsync(product.Id, line.ProductName, product.Barcode, product.SalesUnitId, line.UnitAbbreviation, line.UnitPrice, 0);
                    // Held lines that share a ProductId collapse into one cart line: the first
                    // such line's figures stay, and each later one adds its quantity.
                    var cartLine = CartLines.LastOrDefault(l => !qtyBefore.ContainsKey(l));
                    if (cartLine is not null)
                    {
                        cartLine.Qty = line.Qty;
                        cartLine.UnitPrice = line.UnitPrice;
                        cartLine.DiscountPct = line.DiscountPct;
                        cartLine.TaxPct = line.TaxPct;
                    }
                    else if (CartLines.FirstOrDefault(l => qtyBefore.TryGetValue(l, out var q) && q != l.Qty) is { } merged)
                    {
                        merged.Qty = qtyBefore[merged] + line.Qty;
                    }
                }
            }
            RecalculateTotals();
            StatusMessage = $"Resumed held order - complete the sale to finalize invoice {heldOrder.InvoiceNo}.";
        }
        catch (Exception ex)
        {
            // The cart may already hold some of the held lines when this runs, so it can be partly
            // loaded.
            StatusMessage = $"Could not fully load held order {heldOrder.InvoiceNo}: {ex.Message} - check the cart before completing this sale.";
        }
    }

    /// <summary>
    /// Each line is recomputed on every read, and SubTotal and TaxAmount each recompute it again.
    /// </summary>
    public decimal SubTotal => CartLines.Sum(l => VatLineCalculator.Compute(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct, PricesIncludeVat).TaxableAmount);
    public decimal TaxAmount => CartLines.Sum(l => VatLineCalculator.Compute(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct, PricesIncludeVat).TaxAmount);
    /// <summary>
    /// Example: SubTotal 100 plus TaxAmount 15 minus a discount of 10 gives 105. The overall
    /// discount is taken off after tax.
    /// </summary>
    public decimal NetTotalBeforeRounding => SubTotal + TaxAmount - OverallDiscountAmount;
    /// <summary>
    /// Printing stays unavailable until a sale or quotation has completed and set
    /// LastCompletedInvoiceId.
    /// </summary>
    private bool CanPrintA4() => LastCompletedInvoiceId.HasValue;

    [RelayCommand(CanExecute = nameof(CanPrintA4))]
    private async Task PrintA4()
    {
        try
        {
            // The document type follows the current quotation mode, not the mode in effect when
            // the invoice was completed.
            if (IsQuotationMode)
            {
                await _a4Print.ShowQuotationAsync(LastCompletedInvoiceId!.Value);
            }
            else
            {
                await _a4Print.ShowSalesInvoiceAsync(LastCompletedInvoiceId!.Value);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"A4 invoice could not be printed: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanPrintA4))]
    private async Task PrintDeliveryNote()
    {
        try
        {
            await _a4Print.ShowDeliveryNoteAsync(LastCompletedInvoiceId!.Value);
        }
        catch (Exception ex)
        {
            StatusMessage = $"The delivery note could not be printed: {ex.Message}";
        }
    }

    /// <summary>
    /// The total is rounded to 2 decimals when prices include VAT or _chargesExactHalalas is set,
    /// and to whole units otherwise. Midpoints round away from zero, so 104.50 becomes 105 and
    /// 104.49 becomes 104.
    /// </summary>
    public decimal NetTotal => Math.Round(NetTotalBeforeRounding, PricesIncludeVat || _chargesExactHalalas ? 2 : 0, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Change is never negative. When cash received is below the net total, it shows 0.
    /// </summary>
    public decimal ChangeDue => Math.Max(0m, CashReceived - NetTotal);

    public int TotalItems => CartLines.Count;
    public decimal TotalQty => CartLines.Sum(l => l.Qty);
    public string CartItemsHeaderText => string.Format(_loc["SalesInvoice.CartItems"], TotalItems);

    protected void RecalculateTotals()
    {
        // In percent mode the amount is derived from the current SubTotal. It is recomputed here
        // so that cart edits keep it in step, for example 10% of 250.00 gives 25.00.
        if (IsDiscountModePercent)
        {
            OverallDiscountAmount = Math.Round(SubTotal * DiscountPercentInput / 100m, 2);
        }

        // These are computed properties with no backing fields, so the bindings refresh only
        // through these explicit notifications.
        OnPropertyChanged(nameof(SubTotal));
        OnPropertyChanged(nameof(TaxAmount));
        OnPropertyChanged(nameof(NetTotalBeforeRounding));
        OnPropertyChanged(nameof(NetTotal));
        OnPropertyChanged(nameof(ChangeDue));
        OnPropertyChanged(nameof(TotalItems));
        OnPropertyChanged(nameof(TotalQty));
        OnPropertyChanged(nameof(CartItemsHeaderText));
    }

    [RelayCommand]
    private Task ReloadScreenAsync() => RunExclusiveAsync(InitializeAsync);

    private async Task InitializeAsync()
    {
        try
        {
            var customerList = await _customerApi.SearchAsync();
            CustomerOptions.Clear();
            foreach (var customer in customerList)
            {
                CustomerOptions.Add(customer);
            }
            // The walk-in customer is preferred, then the first customer. With an empty list the
            // selection is null.
            SelectedCustomer = CustomerOptions.FirstOrDefault(c => c.CustomerType == "WalkIn") ?? CustomerOptions.FirstOrDefault();

            var warehouses = await _warehouseApi.GetWarehousesAsync();
            WarehouseOptions.Clear();
            foreach (var warehouse in warehouses)
            {
                WarehouseOptions.Add(warehouse);
            }
            // The main warehouse is preferred, then the first warehouse.
            SelectedWarehouse = WarehouseOptions.FirstOrDefault(w => w.IsMainWarehouse) ?? WarehouseOptions.FirstOrDefault();

            OpenShiftId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            // Quotations never require an open shift; sales do when the terminal has none.
            NeedsShiftOpen = !IsQuotationMode && OpenShiftId is null;

            var activeCategories = await _categoryApi.GetAllAsync();
            GridCategories.Clear();
            foreach (var category in activeCategories.Where(c => c.IsActive).OrderBy(c => c.DisplayOrder))
            {
                GridCategories.Add(category);
            }

            try
            {
                var zatcaSettings = await _zatcaApi.GetSettingsAsync();
                // The "== true" test means missing settings count as exclusive pricing and as
                // _chargesExactHalalas being off.
                PricesIncludeVat = zatcaSettings?.PricesIncludeVat == true;
                _chargesExactHalalas = zatcaSettings?.IsEnabled == true;
            }
            catch (Exception ex)
            {
                // Only PricesIncludeVat is reset here; _chargesExactHalalas keeps whatever value
                // it had before.
                PricesIncludeVat = false;
                StatusMessage = $"Could not confirm this shop's VAT pricing mode (defaulted to Exclusive) - use Reload before selling if you're on Inclusive/Saudi pricing: {ex.Message}";
            }

            var savedGridMode = await _settingsApi.GetValueAsync("Sales.VisualGridMode");
            var savedFormMode = await _settingsApi.GetValueAsync("Sales.FormEntryMode");
            // If both modes were saved as true, grid mode wins. Form mode is ignored in that case.
            if (bool.TryParse(savedGridMode, out var grid) && grid)
            {
                IsVisualGridMode = true;
                await LoadGridProductsAsync();
            }
            else if (bool.TryParse(savedFormMode, out var useForm) && useForm)
            {
                IsFormEntryMode = true;
                await LoadFormEntryProductsAsync();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this screen: {ex.Message} - use Reload to try again.";
        }
    }

    [RelayCommand]
    private Task OpenShiftAsync() => RunExclusiveAsync(OpenShiftCoreAsync);

    private async Task OpenShiftCoreAsync()
    {
        // IsBusy is always reset in finally, including when opening the shift fails.
        IsBusy = true;
        try
        {
            // When the session has no user id, 1 is sent as the user id.
            var shiftId = await _shiftApi.OpenShiftAsync(new OpenShiftRequestDto(_session.TerminalId, _session.UserId ?? 1, OpeningCashInput));
            OpenShiftId = shiftId;
            _session.SetOpenShift(shiftId);
            NeedsShiftOpen = false;
            StatusMessage = $"Shift opened with {RetailPOS.Client.Wpf.Converters.CurrencyDisplay.Symbol} {OpeningCashInput:N2} starting cash.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not open shift: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadCustomerBalanceAsync(int? customerId)
    {
        if (customerId is null)
        {
            // With no customer the balance shows 0. If the lookup fails, the previous balance
            // stays on screen.
            CustomerBalance = 0m;
            return;
        }
        try
        {
            var balance = await _customerApi.GetBalanceAsync(customerId.Value);
            CustomerBalance = balance;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this customer's balance: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task ScanOrSearchAsync() => RunExclusiveAsync(ScanOrSearchCoreAsync);

    private async Task ScanOrSearchCoreAsync()
    {
        // The exact barcode is tried first. The substring search only runs when no barcode
        // matches, and it returns at most 200 results.
        var query = ScanInput.Trim();
        if (string.IsNullOrEmpty(query))
        {
            return;
        }

        try
        {
            var byBarcode = await _productApi.GetByBarcodeAsync(query);
            if (byBarcode is not null)
            {
                // The unit abbreviation is fixed to "Pcs" on this path, and on the prescription
                // path, instead of using the product's own unit.
                await AddProductToCartAsync(byBarcode.Id, byBarcode.Name, byBarcode.Barcode, byBarcode.SalesUnitId, "Pcs", byBarcode.SalePrice, byBarcode.TaxRatePercent);
                ScanInput = string.Empty;
                ShowSearchResults = false;
                return;
            }

            // No exact barcode match: fall back to a substring search.
            var results = await _productApi.SearchAsync(query, null, null, default, 200);
            SearchResults.Clear();
            foreach (var product in results)
            {
                SearchResults.Add(product);
            }
            ShowSearchResults = SearchResults.Count > 0;
            if (SearchResults.Count == 0)
            {
                StatusMessage = $"No product found for \"{query}\".";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Search failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task SelectSearchResultAsync(ProductListItemDto product) => RunExclusiveAsync(() => SelectSearchResultCoreAsync(product));

    private async Task SelectSearchResultCoreAsync(ProductListItemDto product)
    {
        try
        {
            await AddProductToCartAsync(product.Id, product.Name, product.Barcode, product.SalesUnitId, product.UnitAbbreviation, product.SalePrice, product.TaxRatePercent);
            ScanInput = string.Empty;
            ShowSearchResults = false;
            SearchResults.Clear();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not add \"{product.Name}\" to the cart: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task SelectGridProductAsync(ProductListItemDto product) => RunExclusiveAsync(() => SelectGridProductCoreAsync(product));

    private async Task SelectGridProductCoreAsync(ProductListItemDto product)
    {
        try
        {
            await AddProductToCartAsync(product.Id, product.Name, product.Barcode, product.SalesUnitId, product.UnitAbbreviation, product.SalePrice, product.TaxRatePercent);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not add \"{product.Name}\" to the cart: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task ToggleGridModeAsync() => RunExclusiveAsync(ToggleGridModeCoreAsync);

    private async Task ToggleGridModeCoreAsync()
    {
        // Each press cycles the mode: none, then grid, then form, then back to none.
        if (!IsVisualGridMode && !IsFormEntryMode)
        {
            await SetEntryModeAsync(grid: true, form: false);
        }
        else if (IsVisualGridMode)
        {
            await SetEntryModeAsync(grid: false, form: true);
        }
        else
        {
            await SetEntryModeAsync(grid: false, form: false);
        }
    }

    private async Task SetEntryModeAsync(bool grid, bool form)
    {
        IsVisualGridMode = grid;
        IsFormEntryMode = form;
        if (grid || form)
        {
            // Search results are hidden whenever a grid or form view is shown.
            ShowSearchResults = false;
        }
        try
        {
            await _settingsApi.SetValueAsync("Sales.VisualGridMode", grid.ToString());
            await _settingsApi.SetValueAsync("Sales.FormEntryMode", form.ToString());
            // Grid products load only when the list is empty, while form products reload on every
            // switch into form mode. The mode flags are already changed before saving, so a
            // failure leaves the new view showing.
            if (grid && GridProducts.Count == 0)
            {
                await LoadGridProductsAsync();
            }
            if (form)
            {
                await LoadFormEntryProductsAsync();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Switched view, but could not save/load: {ex.Message}";
        }
    }

    [RelayCommand]
    private void SelectGridCategory(CategoryDto category) => SelectedGridCategory = category;

    [RelayCommand]
    private void SelectAllGridCategory() => SelectedGridCategory = null;

    private async Task LoadGridProductsAsync()
    {
        try
        {
            var products = await _productApi.SearchAsync(null, SelectedGridCategory?.Id);
            GridProducts.Clear();
            foreach (var product in products.Where(p => p.IsActive))
            {
                GridProducts.Add(product);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load products: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task SearchPrescriptionsAsync() => RunExclusiveAsync(SearchPrescriptionsCoreAsync);

    private async Task SearchPrescriptionsCoreAsync()
    {
        if (string.IsNullOrWhiteSpace(PrescriptionSearchText))
        {
            PrescriptionSearchResults.Clear();
            return;
        }
        try
        {
            // Only prescriptions from the last three months up to today are searched.
            var results = await _prescriptionApi.SearchAsync(PrescriptionSearchText, DateTime.Today.AddMonths(-3), DateTime.Today);
            PrescriptionSearchResults.Clear();
            // A Fulfilled prescription has already been dispensed - loading its lines again would risk a double-dispense.
            foreach (var r in results.Where(p => p.Status != "Fulfilled"))
            {
                PrescriptionSearchResults.Add(r);
            }
            if (PrescriptionSearchResults.Count == 0)
            {
                StatusMessage = "No pending prescription found for that patient.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Prescription search failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task LoadPrescriptionAsync(PrescriptionResultDto prescription) => RunExclusiveAsync(() => LoadPrescriptionCoreAsync(prescription));
#endif

    private async Task LoadPrescriptionCoreAsync(PrescriptionResultDto prescription)
    {
        IsBusy = true;
        try
        {
            foreach (var line in prescription.Lines)
            {
                // Remaining is prescribed minus dispensed. A line that is already fully dispensed,
                // or over-dispensed, adds nothing.
                var remaining = line.QuantityPrescribed - line.QuantityDispensed;
                if (remaining <= 0)
                {
                    continue;
                }
                var product = await _productApi.GetByIdAsync(line.ProductId);
                if (product is not null)
                {
                    await AddProductToCartAsync(product.Id, product.Name, product.Barcode, product.SalesUnitId, "Pcs", product.SalePrice, product.TaxRatePercent);
                    var cartLine = CartLines.FirstOrDefault(l => l.ProductId == product.Id);
                    if (cartLine is not null)
                    {
                        // The cart line is set to the remaining amount, for example 10 prescribed
                        // with 4 dispensed gives 6. This replaces any quantity the product already
                        // had in the cart.
                        cartLine.Qty = remaining;
                    }
                    // The pair is recorded only when the product was found, so skipped lines are
                    // never linked to the sale.
                    _linkedPrescriptionLines.Add((line.Id, remaining));
                }
            }
            LoadedPrescriptionId = prescription.Id;
            LoadedPrescriptionPatientName = prescription.PatientName;
            PrescriptionSearchResults.Clear();
            PrescriptionSearchText = string.Empty;
            StatusMessage = $"Loaded {prescription.Lines.Count(l => l.QuantityDispensed < l.QuantityPrescribed)} medicine(s) from {prescription.PatientName}'s prescription.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not fully load this prescription: {ex.Message} - check the cart before completing this sale.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task CompleteSaleAsync() => RunExclusiveAsync(CompleteSaleCoreAsync);

    [RelayCommand]
    private Task HoldSaleAsync() => RunExclusiveAsync(HoldSaleCoreAsync);
}
