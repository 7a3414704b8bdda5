using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Pricing;
using System.Printing;
using System.Windows;
using BubbleSheetStudio.Models;
using QRCoder;


namespace RetailPOS.Client.Wpf.ViewModels.Sales;



public partial class SalesInvoiceViewModel : ObservableObject
{
    /// <summary>
    /// Every line uses the screen-wide PricesIncludeVat, not the flag each line copied when it was
    /// created.
    /// </summary>
    public decimal SubTotal => CartLines.Sum(l =>
        VatLineCalculator.Compute(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct, PricesIncludeVat).TaxableAmount);

    public decimal TaxAmount => CartLines.Sum(l =>
        VatLineCalculator.Compute(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct, PricesIncludeVat).TaxAmount);

    /// <summary>
    /// The overall discount comes off after VAT has been added, so tax is worked out on the lines
    /// before that discount. For example, subtotal 100 + VAT 15 - discount 10 = 105.
    /// </summary>
    public decimal NetTotalBeforeRounding => SubTotal + TaxAmount - OverallDiscountAmount;

    // Sales Document Printing: only shown/enabled once this screen's current bill/quotation has actually
    // been saved/confirmed (LastCompletedInvoiceId set) - no point offering a print path against a
    // document that doesn't exist in the database yet.
    private bool CanPrintA4() => LastCompletedInvoiceId.HasValue;

    [RelayCommand(CanExecute = nameof(CanPrintA4))]
    private async Task PrintA4()
    {
        // Edit menu > Print A4 (Ctrl+P): on demand, from the just-completed document
        try
        {
            // The same id opens a quotation or an invoice depending on the mode at the time of
            // printing.
            if (IsQuotationMode)
                await _a4Print.ShowQuotationAsync(LastCompletedInvoiceId!.Value);
            else
                await _a4Print.ShowSalesInvoiceAsync(LastCompletedInvoiceId!.Value);
        }
        catch (Exception ex)
        {
            // Print failures surface in the status line, and the command never throws.
            StatusMessage = $"A4 invoice could not be printed: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanPrintA4))]
    private async Task PrintDeliveryNote()
    {
        // Edit menu > Print Delivery Note (Ctrl+D): same on-demand source, DN template.
        try { await _a4Print.ShowDeliveryNoteAsync(LastCompletedInvoiceId!.Value); }
        catch (Exception ex) { StatusMessage = $"The delivery note could not be printed: {ex.Message}"; }
    }

    // Rounded to halalas when prices include VAT or the shop charges exact halalas, otherwise to whole units.
    public decimal NetTotal => Math.Round(NetTotalBeforeRounding, PricesIncludeVat || _chargesExactHalalas ? 2 : 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Clamped at zero, so underpayment shows no change instead of a negative amount. For example,
    /// receiving 100 against 104.57 gives 0.
    /// </summary>
    public decimal ChangeDue => Math.Max(0, CashReceived - NetTotal);

    /// <summary>
    /// This counts lines, not units. Two lines of qty 3 and 2 give TotalItems 2 and TotalQty 5.
    /// </summary>
    public int TotalItems => CartLines.Count;
    public decimal TotalQty => CartLines.Sum(l => l.Qty);
    public string CartItemsHeaderText => string.Format(_loc["SalesInvoice.CartItems"], TotalItems);

    /// <summary>
    /// In percent mode the discount is taken from the pre-VAT subtotal. For example, a 200.00
    /// subtotal at 5% gives 10.00.
    /// </summary>
    protected void RecalculateTotals()
    {
        // Recompute the percentage-mode discount amount from the latest subtotal before
        // exposing totals to the UI - in amount-mode this just leaves OverallDiscountAmount untouched.
        if (IsDiscountModePercent)
            OverallDiscountAmount = Math.Round(SubTotal * DiscountPercentInput / 100, 2);

        // These are computed properties with no backing field, so the UI refreshes them only
        // through these notifications.
        OnPropertyChanged(nameof(SubTotal));
        OnPropertyChanged(nameof(TaxAmount));
        OnPropertyChanged(nameof(NetTotalBeforeRounding));
        OnPropertyChanged(nameof(NetTotal));
        OnPropertyChanged(nameof(ChangeDue));
        OnPropertyChanged(nameof(TotalItems));
        OnPropertyChanged(nameof(TotalQty));
        OnPropertyChanged(nameof(CartItemsHeaderText));
    }

    /// <summary>
    /// Reloads the screen's customers, warehouses, shift, categories, pricing settings and entry mode from scratch.
    /// </summary>
    [RelayCommand]
    private Task ReloadScreenAsync() => RunExclusiveAsync(InitializeAsync);

    private async Task InitializeAsync()
    {
        try
        {
            // A null query lists every customer.
            var customers = await _customerApi.SearchAsync(null);
            CustomerOptions.Clear();
            foreach (var c in customers) CustomerOptions.Add(c);
            // The walk-in customer is the default, then the first customer. If the list is empty,
            // this is null.
            SelectedCustomer = CustomerOptions.FirstOrDefault(c => c.CustomerType == "WalkIn") ?? CustomerOptions.FirstOrDefault();

            var warehouses = await _warehouseApi.GetWarehousesAsync();
            WarehouseOptions.Clear();
            foreach (var w in warehouses) WarehouseOptions.Add(w);
            SelectedWarehouse = WarehouseOptions.FirstOrDefault(w => w.IsMainWarehouse) ?? WarehouseOptions.FirstOrDefault();

            OpenShiftId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            // Quotations never require an open shift.
            NeedsShiftOpen = !IsQuotationMode && OpenShiftId == null;

            // Warn a cashier who opens the sales window while ANOTHER user's shift is open on this till - their
            // sales would otherwise silently count toward that other cashier's cash-drawer expectation instead.
            if (OpenShiftId is { } openId && _session.UserId is { } me)
            {
                // This has its own try, so a failed summary lookup does not abort loading the rest
                // of the screen.
                try
                {
                    var shift = await _shiftApi.GetShiftSummaryAsync(openId);
                    // A shift with no known opener raises no warning.
                    if (shift.OpenedByUserId is { } openerId && openerId != me)
                    {
                        StatusMessage = $"Shift #{openId} on this till was opened by {shift.OpenedByName}. Your sales will count in their cash - close that shift (Sales > Close Shift) and open your own.";
                        var w = System.Windows.Application.Current?.MainWindow;
                        // The dialog appears only over a visible main window. The status message
                        // carries the warning either way.
                        if (w is not null && w.IsVisible)
                            AppDialog.Show(StatusMessage, _loc["Shift.OtherUsersShiftTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch { /* non-fatal - keep going; checkout's own open-shift check is still the real authority */ }
            }

            // Only active categories, ordered by DisplayOrder.
            var categories = await _categoryApi.GetAllAsync();
            GridCategories.Clear();
            // Inactive categories never reach the grid.
            foreach (var c in categories.Where(c => c.IsActive).OrderBy(c => c.DisplayOrder))
                GridCategories.Add(c);

            // Load the tenant's VAT pricing convention up front - every cart line added from here on copies it.
            try
            {
                var zatcaSettings = await _zatcaApi.GetSettingsAsync();
                // Null settings count as VAT-exclusive pricing.
                PricesIncludeVat = zatcaSettings?.PricesIncludeVat ?? false;
                // Exact-halala charging, which NetTotal uses for 2-decimal rounding, is on for the
                // Arabian brand or when ZATCA is enabled.
                _chargesExactHalalas = RetailPOS.Domain.Branding.AppBrand.IsArabian || (zatcaSettings?.IsEnabled ?? false);
            }
            catch (Exception settingsEx)
            {
                // Fail safe: default to Exclusive (never silently charges what a cashier sees differently from the till's receipt).
                PricesIncludeVat = false;
                StatusMessage = $"Could not confirm this shop's VAT pricing mode (defaulted to Exclusive) - use Reload before selling if you're on Inclusive/Saudi pricing: {settingsEx.Message}";
            }

            // Restore the simple screen style when that was the chosen one.
            if (await ReadSimpleScreenChoiceAsync())
                await SetScreenStyleAsync(true, false);

            // Restore the last saved entry mode; the visual grid only while the catalogue is within
            // BigCatalogueThreshold.
            var savedGridMode = await _settingsApi.GetValueAsync("Sales.VisualGridMode");
            var savedFormMode = await _settingsApi.GetValueAsync("Sales.FormEntryMode");
            bool gridPreferred = bool.TryParse(savedGridMode, out var gp) && gp;
            // The catalogue size is fetched only when the grid was saved as on. Above the
            // threshold the saved grid choice is ignored at startup without asking.
            if (gridPreferred) gridPreferred = await GetCatalogueSizeAsync() <= BigCatalogueThreshold;

            // The grid mode wins if both flags were saved as true - never both on at once.
            if (gridPreferred)
            {
                IsVisualGridMode = true;
                await LoadGridProductsAsync();
            }
            else if (bool.TryParse(savedFormMode, out var fp) && fp)
            {
                IsFormEntryMode = true;
                await LoadFormEntryProductsAsync();
            }
        }
        catch (Exception ex)
        {
            // Any failure above ends initialization here, and every later step is skipped until
            // Reload.
            StatusMessage = $"Could not load this screen: {ex.Message} - use Reload to try again.";
        }
    }

    [RelayCommand]
    private Task OpenShiftAsync() => RunExclusiveAsync(OpenShiftCoreAsync);

    private async Task OpenShiftCoreAsync()
    {
        IsBusy = true;
        try
        {
            var request = new OpenShiftRequestDto(_session.TerminalId, _session.UserId ?? 1, OpeningCashInput);
            var shiftId = await _shiftApi.OpenShiftAsync(request);
            OpenShiftId = shiftId;
            _session.SetOpenShift(shiftId);
            NeedsShiftOpen = false;
            StatusMessage = $"Shift opened with {Converters.CurrencyDisplay.Symbol} {OpeningCashInput:N2} starting cash.";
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
        // With no customer, the balance is zero. On a failed fetch, the previous balance stays on
        // screen.
        if (customerId is null)
        {
            CustomerBalance = 0m;
            return;
        }
        try
        {
            CustomerBalance = await _customerApi.GetBalanceAsync(customerId.Value);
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
        // Blank input does nothing and shows no message.
        if (string.IsNullOrWhiteSpace(ScanInput)) return;

        try
        {
            // First, try an exact barcode scan (the common case for USB barcode scanners). This always
            // requires an exact barcode match regardless of whether server-side prefix search is enabled.
            var byBarcode = await _productApi.GetByBarcodeAsync(ScanInput.Trim());
            // A barcode hit adds straight to the cart and clears the box. A miss falls through to
            // the name search.
            if (byBarcode is not null)
            {
                await AddProductToCartAsync(byBarcode.Id, byBarcode.Name, byBarcode.Barcode, byBarcode.SalesUnitId, byBarcode.AvailableUnits?.FirstOrDefault(u => u.Id == byBarcode.SalesUnitId)?.Abbreviation ?? "Pcs",
                    byBarcode.SalePrice, byBarcode.TaxRatePercent);
                ScanInput = string.Empty;
                ShowSearchResults = false;
                SearchResults.Clear();
                return;
            }

            // Otherwise, a manual grid search by name/barcode - populate the results dropdown.
            SearchResults.Clear();
            // SearchAsync is paged; this box keeps its whole-match-set UX by walking every page until
            // exhausted, same small page size throughout.
            const int searchPageSize = 50;
            var searchResults = (await _productApi.SearchPageAsync(ScanInput.Trim(), null, false, 1, searchPageSize)).Items.ToList();
            // Keeps fetching pages only while the running total is an exact multiple of 50, which
            // means the last page came back full. For 120 matches that is 50, then 100, then 120,
            // and it stops at 120 because 120 % 50 = 20. For exactly 100 matches, page 3 returns
            // nothing and the break ends the loop.
            for (var page = 2; searchResults.Count % searchPageSize == 0 && searchResults.Count > 0; page++)
            {
                var nextPage = (await _productApi.SearchPageAsync(ScanInput.Trim(), null, false, page, searchPageSize)).Items;
                if (nextPage.Count == 0) break;
                searchResults.AddRange(nextPage);
            }
            foreach (var product in searchResults)
                SearchResults.Add(product);
            ShowSearchResults = SearchResults.Count > 0;
            if (SearchResults.Count == 0)
                StatusMessage = "No product found for that barcode/name.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Product lookup failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task SelectSearchResultAsync(ProductListItemDto product) => RunExclusiveAsync(() => SelectSearchResultCoreAsync(product));

    private async Task SelectSearchResultCoreAsync(ProductListItemDto product)
    {
        try
        {
            await AddProductToCartAsync(product.Id, product.Name, product.Barcode, product.SalesUnitId, product.UnitAbbreviation,
                product.SalePrice, product.TaxRatePercent);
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
            await AddProductToCartAsync(product.Id, product.Name, product.Barcode, product.SalesUnitId, product.UnitAbbreviation,
                product.SalePrice, product.TaxRatePercent);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not add \"{product.Name}\" to the cart: {ex.Message}";
        }
    }

    /// <summary>
    /// Cycles the entry mode: search-only -> categories grid -> visual grid (after confirmation for a
    /// big catalogue, otherwise search-only) -> search-only.
    /// </summary>
    [RelayCommand]
    private Task ToggleGridModeAsync() => RunExclusiveAsync(ToggleGridModeCoreAsync);

    private async Task ToggleGridModeCoreAsync()
    {
        if (IsSearchMode) await SetEntryModeAsync(grid: false, form: true); // search-only -> categories grid
        else if (IsFormEntryMode)
        {
            // Declining the big-catalogue prompt drops to search-only rather than staying on the
            // categories grid.
            if (!await ConfirmVisualGridAsync()) { await SetEntryModeAsync(grid: false, form: false); return; }
            await SetEntryModeAsync(grid: true, form: false);
        }
        else await SetEntryModeAsync(grid: false, form: false); // visual grid -> search-only
    }

    private async Task<bool> ConfirmVisualGridAsync()
    {
        var itemCount = await GetCatalogueSizeAsync();
        // The prompt is shown only above BigCatalogueThreshold, because of the short-circuit.
        return itemCount <= BigCatalogueThreshold || AskSwitchToVisualGrid(itemCount);
    }

    protected virtual bool AskSwitchToVisualGrid(int itemCount) =>
        AppDialog.Show(string.Format(_loc["SalesInvoice.VisualGridManyItems"], itemCount.ToString("N0"), GridPageSize),
            _loc["UI.VisualGrid"], MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// Sets the mutually exclusive entry-mode flags, persists both as Sales.VisualGridMode/Sales.FormEntryMode,
    /// and loads the products of the mode that is on afterward.
    /// </summary>
    private async Task SetEntryModeAsync(bool grid, bool form)
    {
        IsVisualGridMode = grid;
        IsFormEntryMode = form;
        // Any grid mode hides the search dropdown. Search-only leaves it as it was.
        if (grid | form) ShowSearchResults = false;
        try
        {
            // The flags switch before saving. If saving fails, the mode is on screen but its
            // products are not loaded.
            await _settingsApi.SetValueAsync("Sales.VisualGridMode", grid.ToString());
            await _settingsApi.SetValueAsync("Sales.FormEntryMode", form.ToString());
            // The grid resets to page 1 and reloads only when it holds no products. Turning the
            // grid back on with products still loaded keeps them and their page.
            if (grid && GridProducts.Count == 0) // start fresh on every turn ON (page wasn't persisted)
            {
                GridPage = 1;
                await LoadGridProductsAsync();
            }
            if (form)
                await LoadFormEntryProductsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Switched view, but could not save/load: {ex.Message}";
        }
    }


    [RelayCommand]
    private void SelectGridCategory(CategoryDto category) { SelectedGridCategory = category; }

    [RelayCommand]
    private void SelectAllGridCategory() { SelectedGridCategory = null; }

    /// <summary>
    /// Loads one server-side page of grid products for the current search text and category.
    /// </summary>
    private async Task LoadGridProductsAsync()
    {
        try
        {
            var search = string.IsNullOrWhiteSpace(GridSearchText) ? null : GridSearchText.Trim();
            var page = await _productApi.SearchPageAsync(
                search, SelectedGridCategory?.Id, true, GridPage, ActiveGridPageSize)
                ?? new ProductPageDto([], 0);
            GridTotalCount = page.TotalCount;
            if (GridPage > GridPageCount) GridPage = GridPageCount; // filter narrowed past the last page
            GridProducts.Clear();
            foreach (var product in page.Items)
                GridProducts.Add(product);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load products: {ex.Message}";
        }
    }

    /// <summary>
    /// The price level selector is shown only when the unit context prices per unit.
    /// </summary>
    public bool ShowPriceLevel => _unitContext is { UnitPrices: true };

    /// <summary>
    /// Adds one of the product to the cart, or increments the matching line when one already exists.
    /// <paramref name="preferUnitId"/> = the entry point's explicit unit intent - null = default unit.
    /// </summary>
    protected async Task AddProductToCartAsync(int productId, string name, string? barcode, int unitId, string unitAbbr, decimal salePrice,
        decimal taxPercent = 0m, int? preferUnitId = null)
    {
        if (BlockedWhileViewing()) return;
        // An explicit unit wins. In pack mode the scanned unit must match. Otherwise matchUnit is
        // null and any existing line of the product takes the increment, whatever its unit.
        var matchUnit = preferUnitId ?? (_unitContext is { Packs: true } ? unitId : null); // the barcode's unit in pack mode
        var existing = CartLines.FirstOrDefault(l => l.ProductId == productId && (matchUnit is null || l.UnitId == matchUnit));
        if (existing is not null) existing.Qty += 1m;
        else
        {
            // The first available batch only - never blocks on a failed fetch.
            int? batchId = null;
            string? batchLabel = null;
            try
            {
                // The first batch in the order the API returns them. A failed fetch leaves the
                // line without a batch.
                var firstBatch = (await _productApi.GetAvailableBatchesAsync(productId)).FirstOrDefault();
                if (firstBatch is not null)
                {
                    batchId = firstBatch.Id;
                    batchLabel = firstBatch.ExpiryDate is { } ex
                        ? $"Batch {firstBatch.BatchNo} (exp. {ex:d})"
                        : $"Batch {firstBatch.BatchNo}";
                }
            }
            catch { /* non-fatal - checkout's own batch-required rule is the authority */ }
            var line = new CartLineViewModel
            {
                ProductId = productId, ProductName = name, Barcode = barcode,
                UnitId = unitId, UnitAbbreviation = unitAbbr, UnitPrice = salePrice, ProductBatchId = batchId, BatchLabel = batchLabel,
                TaxPct = taxPercent,
                // The new line copies the cart's VAT pricing mode at creation.
                PricesIncludeVat = PricesIncludeVat
            };
            // This handler is attached before the line joins the cart, so every later property
            // change on it recomputes totals. A bonus refresh runs only for Qty or UnitId changes
            // with sale schemes on, and it is queued, not awaited.
            line.PropertyChanged += (_, e) =>
            {
                RecalculateTotals();
                if (_unitContext is { SaleSchemes: true } && (e.PropertyName == nameof(CartLineViewModel.Qty)
                    || e.PropertyName == nameof(CartLineViewModel.UnitId))) _ = RunExclusiveAsync(() => RefreshBonusCoreAsync(line));
            };
            line.ExtraPartsEntered += (_, extra) => _ = RunExclusiveAsync(() => AddMixedPartsAsync(line, extra));
            CartLines.Add(line);
            // The line is already in the cart before the pharmacy and unit lookups, so it shows
            // while they run.
            if (Pharmacy is not null) await EnrichPharmacyLineAsync(line);
            await EnrichUnitsAsync(line, preferUnitId);
        }
        // This also runs after a plain increment, which the line's own handler has already
        // recomputed.
        RecalculateTotals();
        StatusMessage = null;
    }
    /// <summary>
    /// Each extra part typed in another unit joins as its OWN cart line
    /// (folded into an existing same-product+unit line when one exists).
    /// </summary>
    private async Task AddMixedPartsAsync(CartLineViewModel line,
        IReadOnlyList<(RetailPOS.Domain.Units.PackLevel, decimal)> extra)
    {
        foreach (var (level, qty) in extra)
        {
            var option = line.UnitOptions?.FirstOrDefault(o =>
                string.Equals(o.Abbreviation, level.Abbreviation, StringComparison.OrdinalIgnoreCase));
            // A part whose abbreviation matches none of the line's unit options is dropped.
            if (option is null) continue;
            // The source line itself is excluded, so a part only ever merges into a different
            // line.
            var existing = CartLines.FirstOrDefault(l => l != line && l.ProductId == line.ProductId && l.UnitId == option.UnitId);
            if (existing is not null) existing.Qty += qty;
            else
            {
                await AddProductToCartAsync(line.ProductId, line.ProductName, line.Barcode,
                    option.UnitId, option.Abbreviation, option.SalePrice, line.TaxPct, preferUnitId: option.UnitId);
                var added = CartLines.LastOrDefault(l => l.ProductId == line.ProductId && l.UnitId == option.UnitId);
                // This overwrites the new line's starting quantity with the part's quantity.
                // LastOrDefault picks the line just added.
                if (added is not null) added.Qty = qty;
            }
        }
    }

    private async Task EnrichUnitsAsync(CartLineViewModel line, int? preferUnitId, bool keepPriceOfSameUnit = true)
    {
        if (_unitContext is not { UnitPrices: true }) return;
#if UNIT_PART_LADDER // written against a part-based unit ladder (ProductUnitContext.PartBased, CartLineViewModel.UnitNav/ChargeCells, Domain.Units.LevelRank/PartSplit/PharmacyContext, Domain.Tax.PackSplitMode) that no file of this model holds and no unit feature turns on
        // A split happens only when no unit was asked for explicitly, the context is part-based
        // and the line holds more than one.
        if (preferUnitId is null && _unitContext.PartBased && line.Qty > decimal.One)
        {
            var part = line.UnitOptions?.FirstOrDefault(o => o.UnitId == line.UnitId);
            if (part is not null && RetailPOS.Domain.Units.LevelRank.TryFromAbbreviation(part.Abbreviation, out var tappedRank))
            {
                // Big-first split against this tenant's own ladder: whole bigger parts first,
                // the remainder in smaller units.
                var splitMode = line.ChargeCells?.SplitMode ?? RetailPOS.Domain.Tax.PackSplitMode.On;
                var refContext = new RetailPOS.Domain.Units.PharmacyContext(line.UnitNav.PartLevels, splitMode);
                var split = RetailPOS.Domain.Units.PartSplit.SplitBigFirst(line.Qty, tappedRank,
                    line.UnitNav.UnitLevels, refContext, line.UnitNav.RoundingMode);
                if (split.Segments.Count > 1)
                {
                    line.Qty = split.Segments[0].Qty;
                    // The remaining segments are queued, not awaited, so this method returns
                    // before they reach the cart. The first segment has already replaced the
                    // tapped line's quantity.
                    _ = RunExclusiveAsync(async () =>
                    {
                        foreach (var segment in split.Segments.Skip(1))
                        {
                            var opt = line.UnitOptions!.FirstOrDefault(o => string.Equals(o.Abbreviation, segment.Level.Abbreviation, StringComparison.OrdinalIgnoreCase));
                            if (opt == null) continue;
                            var existing = CartLines.FirstOrDefault(l => l != line && l.ProductId == line.ProductId && l.UnitId == opt.UnitId);
                            if (existing != null) existing.Qty += segment.Qty;
                            else
                            {
                                await AddProductToCartAsync(line.ProductId, line.ProductName, line.Barcode, opt.UnitId, opt.Abbreviation, opt.SalePrice, line.TaxPct, preferUnitId: opt.UnitId);
                                var added = CartLines.LastOrDefault(l => l.ProductId == line.ProductId && l.UnitId == opt.UnitId);
                                if (added != null) added.Qty = segment.Qty;
                            }
                        }
                    });
                    // A split line skips EnrichUnitsCoreAsync here.
                    return;
                }
            }
        }
#endif
        await EnrichUnitsCoreAsync(line, preferUnitId, keepPriceOfSameUnit);
    }
    private async Task RefreshBonusCoreAsync(CartLineViewModel line)
    {
        // Without a unit API or sale schemes, the line's current bonus is left as it is.
        if (_unitApi is null || _unitContext is not { SaleSchemes: true }) return;
        try
        {
            // Schemes are resolved against the till's local date.
            var bonus = await _unitApi.GetBonusAsync(line.ProductId, line.UnitId, line.Qty, DateTime.Today);
            line.BonusQty = bonus.FreeQty;
            // When there is no free quantity, the unit and scheme ids are cleared so an earlier
            // bonus does not stay on the line.
            line.BonusUnitId = bonus.FreeQty > 0 ? bonus.FreeUnitId : (int?)null;
            line.SalesSchemeId = bonus.FreeQty > 0 ? bonus.SchemeId : (int?)null;
            // The built-in format is used when the localized text is empty or comes back as the
            // key itself.
            line.BonusText = bonus.FreeQty > 0
                ? string.Format(LocalizationService.Current?["Units.BonusFreeFormat"] is { Length: > 0 } bonusFormat && bonusFormat != "Units.BonusFreeFormat" ? bonusFormat : "+ {0} {1} free ({2})",
                    bonus.FreeQty.ToString("0.##"), bonus.FreeUnitAbbreviation, bonus.SchemeName)
                : null;
        }
        catch { line.BonusQty = 0m; line.BonusText = null; } // presentation never blocks - worst case a stale zero
    }

    [RelayCommand]
    private void RemoveLine(CartLineViewModel line)
    {
        if (BlockedWhileViewing()) return;
        CartLines.Remove(line);
        RecalculateTotals();
    }

    [RelayCommand]
    private void ClearCart()
    {
        CartLines.Clear();
        RecalculateTotals();
    }

    [RelayCommand]
    private Task SearchPrescriptionsAsync() => RunExclusiveAsync(SearchPrescriptionsCoreAsync);

    private async Task SearchPrescriptionsCoreAsync()
    {
        // Blank text clears the list without calling the API.
        if (string.IsNullOrWhiteSpace(PrescriptionSearchText)) { PrescriptionSearchResults.Clear(); return; }
        try
        {
            // Only the last three months, counted back from today.
            var results = await _prescriptionApi.SearchAsync(
                PrescriptionSearchText, DateTime.Today.AddMonths(-3), DateTime.Today);
            PrescriptionSearchResults.Clear();
            // Fulfilled prescriptions stay listed only while refills remain. Allowed 2 and used 1
            // is kept; allowed 2 and used 2 is dropped.
            foreach (var r in results.Where(r => r.Status != "Fulfilled" || r.RefillsAllowed > r.RefillsUsed))
                PrescriptionSearchResults.Add(r);
            if (PrescriptionSearchResults.Count == 0)
                StatusMessage = "No pending prescription found for that patient.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Prescription search failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task LoadPrescriptionAsync(PrescriptionResultDto prescription) => RunExclusiveAsync(() => LoadPrescriptionCoreAsync(prescription));


}
