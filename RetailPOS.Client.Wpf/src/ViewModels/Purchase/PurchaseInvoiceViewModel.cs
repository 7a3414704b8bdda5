using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Views.Purchase;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

/// <summary>
/// Purchase Invoice screen: supplier selection (pick existing or quick-add inline), product entry
/// (scan/search, visual category grid or inline form), loading lines from an open purchase order,
/// a bill-level discount and the running totals.
/// </summary>
public partial class PurchaseInvoiceViewModel : ObservableObject, IDisposable
{
    [RelayCommand]
    private Task ToggleEntryModeAsync() => RunExclusiveAsync(async () =>
    {
        // One button cycles the entry modes: search -> visual grid -> inline form -> back to neither.
        if (IsSearchMode)
            await SetEntryModeAsync(grid: true, form: false);
        else if (IsVisualGridMode)
            await SetEntryModeAsync(grid: false, form: true);
        else
            await SetEntryModeAsync(grid: false, form: false);
    });

    [RelayCommand]
    private Task ToggleFormEntryModeAsync() =>
        RunExclusiveAsync(() => SetEntryModeAsync(grid: false, form: !IsFormEntryMode));

    private async Task SetEntryModeAsync(bool grid, bool form)
    {
        // Grid and form flags are set before the saves, so the view switches even when saving the
        // setting fails.
        IsVisualGridMode = grid;
        IsFormEntryMode = form;
        if (grid || form)
            ShowSearchResults = false;

        try
        {
            await _settingsApi.SetValueAsync("Purchase.VisualGridMode", grid.ToString());
            await _settingsApi.SetValueAsync("Purchase.FormEntryMode", form.ToString());
            // Grid products are loaded only the first time; later toggles reuse the list already
            // in GridProducts.
            if (grid && GridProducts.Count == 0) await LoadGridProductsAsync();
            // LoadFormEntryProductsAsync returns early once its cache is filled, so calling it on
            // every switch is cheap.
            if (form) await LoadFormEntryProductsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Switched view, but could not save/load: " + ex.Message;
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
            var all = await _productApi.SearchAsync(null, SelectedGridCategory?.Id);
            GridProducts.Clear();
            // Services and inactive products are left out of the grid.
            foreach (var p in all.Where(p => p.IsActive && !p.IsService))
                GridProducts.Add(p);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load products: " + ex.Message;
        }
    }

    [RelayCommand]
    private Task SelectGridProductAsync(ProductListItemDto product) =>
        RunExclusiveAsync(() => AddFromListItemAsync(product));

    // The inline form's line amount: quantity x cost, less the discount percent.
    public decimal FormAmount
    {
        get
        {
            var quantity = ParseOrZero(FormQtyText);
            var cost = ParseOrZero(FormCostText);
            var discount = ParseOrZero(FormDiscountText);
            var gross = quantity * cost;
            // Example: qty 3, cost 10, discount 5 gives 30 - 1.5 = 28.50. Unparseable text counts
            // as 0, so the amount shows 0 instead of throwing.
            return Math.Round(gross - (gross * discount / 100), 2);
        }
    }

    public string FormProductInfo => SelectedFormProduct is { } p
        ? $"Stock: {p.CurrentStock:N2} {p.UnitAbbreviation}   ·   Sale price: {p.SalePrice:N2}   ·   Last avg cost: {p.CostPrice:N2}"
        : string.Empty;

    /// <summary>
    /// Any text that does not parse, including null or empty, reads as 0; callers must validate the
    /// result, not rely on parse failure.
    /// </summary>
    private static decimal ParseOrZero(string? text) => decimal.TryParse(text, out var v) ? v : 0;

    private void ApplyFormFilter(string? text)
    {
        var query = text?.Trim() ?? string.Empty;
        var matches = string.IsNullOrEmpty(query)
            ? _allFormEntryProducts
            : _allFormEntryProducts.Where(p =>
                p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || p.Code.Contains(query, StringComparison.OrdinalIgnoreCase)
                || p.Barcode.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        FormEntryProducts.Clear();
        // The list is capped at 50 entries; the drop-down opens only when something is typed and
        // matches.
        foreach (var option in matches.Take(50))
            FormEntryProducts.Add(option);
        IsFormDropDownOpen = !string.IsNullOrEmpty(query) && FormEntryProducts.Count > 0;
    }

    private async Task LoadFormEntryProductsAsync()
    {
        // The full item list is fetched once and cached; filtering afterwards works on the cache
        // only.
        if (_allFormEntryProducts.Count > 0) return;
        try
        {
            var all = await _productApi.SearchAsync(null);
            _allFormEntryProducts = all.Where(p => p.IsActive)
                .Select(p => new FormEntryProductOption(p))
                .ToList();
            ApplyFormFilter(FormSearchText);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load the item list: " + ex.Message;
        }
    }

    [RelayCommand]
    private Task AddFormEntry() => RunExclusiveAsync(AddFormEntryCoreAsync);

    private async Task AddFormEntryCoreAsync()
    {
        if (BlockedWhileViewing()) return;

        var product = SelectedFormProduct;
        if (product is null)
        {
            StatusMessage = "Pick an item first.";
            ShakeSignal++;
            return;
        }

        var quantity = ParseOrZero(FormQtyText);
        if (quantity <= 0)
        {
            StatusMessage = "Quantity must be greater than zero.";
            ShakeSignal++;
            return;
        }
        var cost = ParseOrZero(FormCostText);
        // Zero cost is accepted; only a negative cost is rejected.
        if (cost < 0)
        {
            StatusMessage = "Cost cannot be negative.";
            ShakeSignal++;
            return;
        }
        var discountPct = ParseOrZero(FormDiscountText);
        // Bounded to 0-100 so the line amount can never turn negative.
        if (discountPct < 0 || discountPct > 100)
        {
            StatusMessage = "Discount must be between 0 and 100 percent.";
            ShakeSignal++;
            return;
        }

        ProductDetailDto? detail;
        try
        {
            detail = await _productApi.GetByIdAsync(product.Id);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not add \"" + product.Name + "\": " + ex.Message;
            ShakeSignal++;
            return;
        }
        if (detail is null)
        {
            StatusMessage = "\"" + product.Name + "\" could not be found - it may have been deleted.";
            ShakeSignal++;
            return;
        }

        // Reuses AddProductToCart and then overwrites just the three values this mode entered directly.
        AddProductToCart(detail.Id, product.Name, detail.PurchaseUnitId, detail.PurchaseUnitAbbreviation,
            cost, detail.TracksBatches, detail.TaxRatePercent, detail.AvailableUnits);

        // Looks the line up by product id because AddProductToCart may merge into an existing line
        // rather than add a new one; the form's values then replace that line's quantity, cost and
        // discount.
        var line = CartLines.FirstOrDefault(l => l.ProductId == detail.Id);
        if (line is not null)
        {
            line.Qty = quantity;
            line.UnitCost = cost;
            line.DiscountPct = discountPct;
        }

        RecalculateTotals();
        ResetFormEntry();
    }

    private void ResetFormEntry()
    {
        SelectedFormProduct = null;
        FormSearchText = string.Empty;
        FormQtyText = "1";
        FormCostText = string.Empty;
        FormDiscountText = "0";
        ApplyFormFilter(string.Empty);
        // FormAmount is computed from the text fields, so it has to be raised explicitly after the
        // reset.
        OnPropertyChanged(nameof(FormAmount));
    }

    private void FilterSuppliers(string? text)
    {
        var query = text?.Trim() ?? string.Empty;
        var matches = string.IsNullOrEmpty(query)
            ? SupplierOptions.ToList()
            : SupplierOptions.Where(s =>
                s.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || s.Code.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (s.Phone?.Replace(" ", "").Contains(query.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) ?? false)).ToList();

        SupplierMatches.Clear();
        foreach (var option in matches.Take(100))
            SupplierMatches.Add(option);
        IsSupplierDropDownOpen = !string.IsNullOrEmpty(query) && SupplierMatches.Count > 0;
    }

    /// <summary>
    /// Collapses the supplier dropdown back down, restoring its full options list and showing the
    /// currently selected supplier, without touching anything else on the bill.
    /// </summary>
    public void ResetSupplierSearch()
    {
        // Restores the dropdown's own options list + closes it; the bill's SelectedSupplier is left
        // untouched and kept in the list even when it falls outside the first 100 options.
        _syncingSupplierPick = true;
        try
        {
            SupplierMatches.Clear();
            foreach (var option in SupplierOptions.Take(100))
                SupplierMatches.Add(option);
            // The selected supplier is put first when the 100-entry cap would otherwise drop it,
            // so the combo can still show it.
            if (SelectedSupplier is not null && !SupplierMatches.Contains(SelectedSupplier))
                SupplierMatches.Insert(0, SelectedSupplier);
            // _syncingSupplierPick is set around these assignments so setting SupplierPick and the
            // search text is not handled as a fresh pick by the user.
            SupplierPick = SelectedSupplier;
            SupplierSearchText = SelectedSupplier?.Name ?? string.Empty;
            IsSupplierDropDownOpen = false;
        }
        finally
        {
            _syncingSupplierPick = false;
        }
    }

    /// <summary>
    /// Picks whichever supplier the search highlighted (or the first match), then restores the
    /// combo to its closed look.
    /// </summary>
    public void PickTopSupplierMatch()
    {
        // The highlighted entry first; FirstOrDefault is the no-highlight fallback.
        var top = SupplierPick ?? SupplierMatches.FirstOrDefault();
        // With no highlight and no match the current selection is kept.
        if (top is not null)
            SelectedSupplier = top;
        ResetSupplierSearch();
    }

    /// <summary>
    /// Opens <see cref="QuickAddSupplierWindow"/> pre-filled with whatever's typed in the supplier
    /// search box, then re-selects the newly-created supplier in this screen's own dropdown, so a
    /// supplier that doesn't exist yet can be created without leaving the purchase screen.
    /// </summary>
    [RelayCommand]
    private Task AddSupplierAsync() => RunExclusiveAsync(async () =>
    {
        var typed = SupplierSearchText?.Trim();
        // If the box only shows the already-selected supplier's name, that name is not offered as
        // the new supplier's name.
        var prefillName = SelectedSupplier is not null && typed == SelectedSupplier.Name
            ? null : typed;

        // The suggested code is one past the highest number found in the existing supplier codes.
        var generatedCode = "SUP-" + (SupplierOptions
            .Select(s => int.TryParse(new string(s.Code.SkipWhile(ch => !char.IsDigit(ch)).ToArray()), out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max() + 1)
            .ToString("0000");

        var dialog = new QuickAddSupplierWindow(_supplierApi, generatedCode, prefillName)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        // Cancelling, or a dialog that reports no created id, changes nothing except closing the
        // dropdown.
        if (dialog.ShowDialog() != true || dialog.CreatedSupplierId is not { } newId)
        {
            ResetSupplierSearch(); // close the dropdown even when the user cancelled
            return;
        }

        try
        {
            var suppliers = await _supplierApi.SearchAsync(null);
            SupplierOptions.Clear();
            foreach (var supplier in suppliers)
                SupplierOptions.Add(supplier);
            // Falls back to the previous selection if the new id is not in the refreshed list.
            SelectedSupplier = SupplierOptions.FirstOrDefault(s => s.Id == newId) ?? SelectedSupplier;
            StatusMessage = "Supplier added: " + SelectedSupplier?.Name;
        }
        catch (Exception ex)
        {
            StatusMessage = "Supplier was saved, but the list could not be refreshed: " + ex.Message;
        }
        ResetSupplierSearch();
    });

    /// <summary>Manual "Reload Screen" - refreshes suppliers/warehouses/etc without a full restart.</summary>
    [RelayCommand]
    private Task ReloadScreenAsync() => RunExclusiveAsync(InitializeAsync);

    [RelayCommand]
    private void SetPaymentMode(string mode) => ChoosePaymentMode(mode);

    /// <summary>The preset amount buttons: "Full" pays the total, "None" pays nothing, a number pays
    /// that amount capped at the total. Split and on-account modes fall back to cash first.</summary>
    [RelayCommand]
    private void QuickPay(string what)
    {
        // A preset amount means a single payment, so split and on-account modes are switched to
        // cash first.
        if (IsSplitPayment || IsOnAccount)
            SelectedPaymentMode = "Cash";
        var amount = what switch
        {
            "Full" => TotalAmount,
            "None" => 0m,
            _ => decimal.TryParse(what, out var preset) ? Math.Min(preset, TotalAmount) : PaidAmount,
        };
        PaidAmount = amount;
    }

    [RelayCommand]
    private void ToggleNoteEntry() => ShowNoteEntry = !ShowNoteEntry;

    // Bill-level discount

    public string BillDiscountModeText =>
        BillDiscountIsPercent ? "%" : CurrencyDisplay.Symbol;

    public bool HasBillDiscount => BillDiscountAmount > 0m;

    // Sum of the lines' own line-discounted net - the base the bill-level discount applies to before tax.
    public decimal LinesNet => CartLines.Sum(l => l.Qty * l.UnitCost * (1 - l.DiscountPct / 100m));

    /// <summary>
    /// Bill discount is capped: a percent at 100, a fixed amount at LinesNet, so it never exceeds
    /// the lines' net. Returns 0 when the net or the input is zero or negative. Example: net 200,
    /// 15% gives 30.00; a fixed 250 gives 200.00.
    /// </summary>
    public decimal BillDiscountAmount
    {
        get
        {
            var net = LinesNet;
            if (net <= 0m || BillDiscountInput <= 0m) return 0m;
            return Math.Round(
                BillDiscountIsPercent ? net * Math.Min(BillDiscountInput, 100m) / 100m : Math.Min(BillDiscountInput, net),
                2, MidpointRounding.AwayFromZero);
        }
    }

    // Derives an effective per-line discount % (the line's own % combined with its share of the
    // bill-level discount, applied after the line's own). SubTotal/TaxAmount below consume it instead
    // of l.DiscountPct directly; the line's stored DiscountPct is never overwritten. A zero bill-level
    // discount leaves every line exactly as before.
    private decimal EffectiveDiscountPct(PurchaseLineViewModel l)
    {
        // The bill discount is spread in proportion to each line's net, applied after the line's
        // own percent. Example: line 10%, bill discount 20 on net 200: 100*(1 - 0.9*(1 - 0.1)) =
        // 19%.
        var net = LinesNet;
        // With no bill discount, or a non-positive net, the line's own percent is returned
        // unchanged.
        if (net <= 0m || BillDiscountAmount <= 0m) return l.DiscountPct;
        var lineNet = 1 - (l.DiscountPct / 100m);
        return Math.Round(100m * (1 - (lineNet * (1 - (BillDiscountAmount / net)))), 4,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Uses the effective percent, so SubTotal equals LinesNet less BillDiscountAmount, up to the
    /// 4-place rounding of EffectiveDiscountPct.
    /// </summary>
    public decimal SubTotal => CartLines.Sum(l => l.Qty * l.UnitCost * (1 - EffectiveDiscountPct(l) / 100m));

    /// <summary>
    /// Tax is charged per line on the post-discount amount, so the bill discount also lowers tax in
    /// each line's own rate.
    /// </summary>
    public decimal TaxAmount => CartLines.Sum(l =>
        l.Qty * l.UnitCost * (1 - EffectiveDiscountPct(l) / 100m) * (l.TaxPct / 100m));

    public decimal TotalAmount => SubTotal + TaxAmount + OtherCharges;

    /// <summary>
    /// Floors at zero; an overpayment shows as nothing due rather than a negative due.
    /// </summary>
    public decimal DueAmount => Math.Max(0, TotalAmount - PaidAmount);

    public int TotalItems => CartLines.Count;

    public string ItemsHeaderText => string.Format(_loc["PurchaseInvoice.ItemsCount"], TotalItems);

    public string SupplierBalanceText => string.Format(
        _loc["PurchaseInvoice.SupplierBalancePrefix"], $"{CurrencyDisplay.Symbol} {SupplierBalance:N2}");

    /// <summary>
    /// Every total here is a computed property with no backing field, so each one must be raised by
    /// name whenever a line or a discount input changes, or the bound view keeps stale values.
    /// </summary>
    private void RecalculateTotals()
    {
        OnPropertyChanged(nameof(LinesNet));
        OnPropertyChanged(nameof(BillDiscountAmount));
        OnPropertyChanged(nameof(HasBillDiscount));
        OnPropertyChanged(nameof(SubTotal));
        OnPropertyChanged(nameof(TaxAmount));
        OnPropertyChanged(nameof(TotalAmount));
        OnPropertyChanged(nameof(DueAmount));
        OnPropertyChanged(nameof(TotalItems));
        OnPropertyChanged(nameof(ItemsHeaderText));
    }

    private async Task InitializeAsync()
    {
        try
        {
            var suppliers = await _supplierApi.SearchAsync(null);
            SupplierOptions.Clear();
            foreach (var s in suppliers) SupplierOptions.Add(s);
            // The current supplier survives a reload only if it is still in the refreshed list;
            // otherwise the first supplier, or null for an empty list, is selected.
            if (SelectedSupplier is null || SupplierOptions.All(s => s.Id != SelectedSupplier.Id))
                SelectedSupplier = SupplierOptions.FirstOrDefault();
            // Otherwise seed the visible picker with the supplier that's already selected.
            else
                ResetSupplierSearch();

            var warehouses = await _warehouseApi.GetWarehousesAsync();
            WarehouseOptions.Clear();
            foreach (var w in warehouses) WarehouseOptions.Add(w);
            // The main warehouse is preferred, then the first one listed.
            SelectedWarehouse = WarehouseOptions.FirstOrDefault(w => w.IsMainWarehouse) ?? WarehouseOptions.FirstOrDefault();

            // Fills the category tabs regardless of which entry mode is shown initially.
            if (_categoryApi is not null)
            {
                var categories = await _categoryApi.GetAllAsync();
                GridCategories.Clear();
                foreach (var c in categories.Where(c => c.IsActive).OrderBy(c => c.DisplayOrder))
                    GridCategories.Add(c);
            }

            await RefreshNextInvoiceNoAsync();
            await LoadTodaySummaryAsync();
            await RefreshHeldDraftCountAsync();
            var savedGridMode = await _settingsApi.GetValueAsync("Purchase.VisualGridMode");
            var savedFormMode = await _settingsApi.GetValueAsync("Purchase.FormEntryMode");

            // Grid mode wins if both saved flags are true; missing or unparseable values leave
            // both modes off.
            if (bool.TryParse(savedGridMode, out var grid) && grid)
            {
                IsVisualGridMode = true;
                await LoadGridProductsAsync();
            }
            else if (bool.TryParse(savedFormMode, out var form) && form)
            {
                IsFormEntryMode = true;
                await LoadFormEntryProductsAsync();
            }
        }
        catch (Exception ex)
        {
            // Surface the failure instead of leaving the screen silently blank.
            StatusMessage = "Could not load this screen's data: " + ex.Message
                            + " - reopen the screen to try again.";
        }
    }

    private async Task LoadOpenOrdersAsync(int? supplierId)
    {
        // Clearing first means a null supplier or a failed load leaves no orders from the previous
        // supplier behind.
        OpenOrderOptions.Clear();
        SelectedPurchaseOrder = null;
        if (supplierId is null)
            return;

        try
        {
            foreach (var o in await _orderApi.GetOpenOrdersForSupplierAsync(supplierId.Value))
                OpenOrderOptions.Add(o);
        }
        catch (Exception ex) { StatusMessage = "Could not load open purchase orders for this supplier: " + ex.Message; }
    }

    /// <summary>
    /// A purchase order can be picked only while creating a fresh bill - not while modifying one
    /// (<see cref="IsModifying"/>) or viewing a received invoice.
    /// </summary>
    public bool CanPickPurchaseOrder => !IsModifying && !IsViewingInvoice;

    private async Task LoadLinesFromOrderAsync(int purchaseOrderId)
    {
        try
        {
            var order = await _orderApi.GetByIdAsync(purchaseOrderId);
            if (order is null)
                return;

            // Loading an order replaces every line already on the bill.
            CartLines.Clear();
            foreach (var line in order.Lines)
            {
                // A line with nothing left to deliver is skipped.
                var remainingQty = line.QtyOrdered - line.QtyReceived;
                if (remainingQty <= 0)
                    continue;

                var detail = await _productApi.GetByIdAsync(line.ProductId);
                // Products that no longer exist are skipped silently, so the loaded count can be
                // lower than the order's open lines.
                if (detail is null) continue;

                var cartLine = NewLine(detail, line.ProductName, detail.PurchaseUnitId,
                    detail.PurchaseUnitAbbreviation, line.UnitCost);

                // Default to the remaining balance, not the order's original quantity.
                cartLine.Qty = remainingQty;

                CartLines.Add(cartLine);
            }

            RecalculateTotals();
            StatusMessage = "Loaded " + CartLines.Count + " item(s) from " + order.PoNo + ".";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load lines from this purchase order: " + ex.Message;
        }
    }

    private async Task LoadSupplierBalanceAsync(int? supplierId)
    {
        if (supplierId is null)
        {
            SupplierBalance = 0;
            return;
        }
        try
        {
            SupplierBalance = await _supplierApi.GetBalanceAsync(supplierId.Value);
        }
        catch (Exception ex)
        {
            // Surface the failure itself, distinct from a legitimately-zero balance.
            StatusMessage = "Could not load this supplier's balance: " + ex.Message;
        }
    }

    [RelayCommand]
    private Task ScanOrSearchAsync() => RunExclusiveAsync(ScanOrSearchCoreAsync);

    private async Task ScanOrSearchCoreAsync()
    {
        if (BlockedWhileViewing()) return;

        // Trimmed only on the resulting lookup - the box itself keeps showing exactly what was typed.
        var query = ScanInput.Trim();
        if (string.IsNullOrEmpty(query))
            return;

        try
        {
            // An exact barcode hit adds the product directly; only a miss falls through to the
            // text search, capped at 200 results.
            var exact = await _productApi.GetByBarcodeAsync(query);
            if (exact is not null)
            {
                AddProductToCart(exact.Id, exact.Name, exact.PurchaseUnitId,
                    exact.PurchaseUnitAbbreviation, exact.EstimatedPurchaseUnitCost,
                    exact.TracksBatches, exact.TaxRatePercent, exact.AvailableUnits);
                ScanInput = string.Empty;
                ShowSearchResults = false;
                return;
            }

            var results = await _productApi.SearchAsync(query, null, null, default, 200);
            SearchResults.Clear();
            foreach (var r in results)
                SearchResults.Add(r);
            ShowSearchResults = SearchResults.Count > 0;
            if (SearchResults.Count == 0)
                StatusMessage = "No product found for \"" + query + "\".";
        }
        catch (Exception ex) { StatusMessage = "Search failed: " + ex.Message; }
    }

    [RelayCommand]
    private Task SelectSearchResultAsync(ProductListItemDto product) =>
        RunExclusiveAsync(async () =>
        {
            await AddFromListItemAsync(product);
            ScanInput = string.Empty;
            ShowSearchResults = false;
            SearchResults.Clear();
        });

    private async Task AddFromListItemAsync(ProductListItemDto product)
    {
        if (BlockedWhileViewing()) return;

        try
        {
            var detail = await _productApi.GetByIdAsync(product.Id);
            if (detail is null) return;

            AddProductToCart(detail.Id, product.Name, detail.PurchaseUnitId,
                detail.PurchaseUnitAbbreviation, detail.EstimatedPurchaseUnitCost,
                detail.TracksBatches, detail.TaxRatePercent, detail.AvailableUnits);
        }
        catch (Exception ex) { StatusMessage = "Could not add \"" + product.Name + "\": " + ex.Message; }
    }
}
