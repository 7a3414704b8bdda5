/*
 * Command handlers and property-change hooks for the sales invoice screen, as one part of the view
 * model class. Most commands check that the invoice is ready, then hand off to core methods of the
 * class such as AddProductToCartAsync, PrintA4DocumentAsync and CompleteSaleCoreAsync. Many are
 * wrapped in the class's RunLocked, RunLockedAsync, RunExclusiveAsync or
 * RunInCriticalOperationAsync helpers. Discount state feeds a single value: the percent input,
 * coupons and manual edits all write OverallDiscountAmount, whose hook calls RecalculateTotals.
 * Cart edits, category picks and payment-mode changes also update shared objects such as
 * ProductPickupSession and BankChoice, so those objects stay in step with this invoice.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Client.Core.Cashier;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Infrastructure;
using RetailPOS.Client.Wpf.Security;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Interfaces;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
    [RelayCommand]
    private Task AddCustomer() => AddCustomerAsync(SearchText);

    [RelayCommand]
    private void ToggleTodaySummary() => TodaySummarySession.Toggle();

    /// <summary>
    /// Null customers are allowed: both loaders then get a null id. The RunExclusiveAsync tasks are
    /// not awaited, so the setter returns before the balance and VAT loads finish. VAT is fetched
    /// only while the B2B switch is shown.
    /// </summary>
    partial void OnSelectedCustomerChanged(CustomerListItemDto? value)
    {
        ResetCustomerSearch();
        CustomerPhoneForReceipt = value?.Phone;
        RunExclusiveAsync(() => LoadCustomerBalanceAsync(value?.Id));
        if (ShowB2BSwitch)
            RunExclusiveAsync(() => LoadCustomerVatAsync(value?.Id));
    }

    /// <summary>
    /// CustomerBalanceText is derived from CustomerBalance, so bindings to the text need this extra
    /// notification.
    /// </summary>
    partial void OnCustomerBalanceChanged(decimal value) => OnPropertyChanged(nameof(CustomerBalanceText));

    /// <summary>
    /// A negative amount is replaced by 0. That assignment fires this hook again with 0, and the
    /// second call runs RecalculateTotals, so the early return avoids recalculating twice.
    /// </summary>
    partial void OnOverallDiscountAmountChanged(decimal value)
    {
        if (value < 0)
        {
            OverallDiscountAmount = 0m;
            return;
        }

        RecalculateTotals();
    }

    partial void OnIsDiscountModePercentChanged(bool value) => OnPropertyChanged(nameof(DiscountModeButtonText));

    /// <summary>
    /// Values are clamped to the range 0 to 100, and the reassignment re-enters this hook with the
    /// clamped value. In amount mode the percent is kept but does not change the discount. Example:
    /// SubTotal 249.99 at 15% gives 37.4985, which rounds to 37.50.
    /// </summary>
    partial void OnDiscountPercentInputChanged(decimal value)
    {
        if (value < 0)
        {
            DiscountPercentInput = 0m;
            return;
        }
        if (value > 100m)
        {
            DiscountPercentInput = 100m;
            return;
        }

        if (IsDiscountModePercent) OverallDiscountAmount = Math.Round(SubTotal * value / 100m, 2);
    }

    /// <summary>
    /// IsSplitPayment is derived from the mode, so it is re-raised here. Leaving "Split" discards
    /// the stored split parts and their summary, so old split amounts do not carry over to a
    /// single-mode payment.
    /// </summary>
    partial void OnPaymentModeChanged(string value)
    {
        BankChoice.SetMode(value);
        OnPropertyChanged(nameof(IsSplitPayment));
        if (value == "Split") return;

        _splitParts = null;
        SplitSummary = null;
    }

    /// <summary>
    /// ChangeDue is computed from CashReceived, so it must be re-raised on every edit.
    /// </summary>
    partial void OnCashReceivedChanged(decimal value) => OnPropertyChanged(nameof(ChangeDue));

    /// <summary>
    /// The input is normalized before the comparison, so a different spelling that maps to the
    /// current kind leaves InvoiceKind untouched.
    /// </summary>
    [RelayCommand]
    private void SetInvoiceKind(string? invoiceKind) { if (POSInvoiceKind.Normalize(invoiceKind) != InvoiceKind) InvoiceKind = POSInvoiceKind.Normalize(invoiceKind); }

    /// <summary>
    /// Despite the command name, only a status line is set after the POS options sync. Example: 3
    /// queued invoices gives "3 invoice(s) saved offline - will sync when online".
    /// </summary>
    [RelayCommand]
    private async Task ShowHistoryAsync()
    {
        await SyncPOSOptionsAsync();
        if (OfflineInvoices.Count > 0)
        {
            SyncStockStatus = $"{OfflineInvoices.Count} invoice(s) saved offline - will sync when online";
            return;
        }
        SyncStockStatus = "All invoices synced.";
    }

    /// <summary>
    /// The sale button label is re-raised after leaving view mode, so it shows the normal
    /// completion text again.
    /// </summary>
    [RelayCommand]
    private void CloseViewedInvoice() { IsViewing = false; OnPropertyChanged(nameof(CompleteSaleButtonText)); }

    /// <summary>
    /// Each viewed-invoice command does nothing while LastViewedInvoice is null.
    /// </summary>
    [RelayCommand]
    private async Task ReprintViewedAsync() { if (LastViewedInvoice is not null) await PrintReceiptAsync(LastViewedInvoice); }
    [RelayCommand]
    private async Task PrintViewedA4Async() { if (LastViewedInvoice is not null) await PrintA4DocumentAsync(LastViewedInvoice, "Sales Invoice"); }
    [RelayCommand]
    private async Task PrintViewedDeliveryNoteAsync() { if (LastViewedInvoice is not null) await PrintA4DocumentAsync(LastViewedInvoice, "Delivery Note"); }
    [RelayCommand]
    private async Task ModifyViewedAsync() { if (LastViewedInvoice is not null) await ModifyInvoiceAsync(LastViewedInvoice); }

    /// <summary>
    /// The cart, search results and user must all exist. The pickup target is set to this invoice's
    /// CartLines, so picks made in the form window land in this cart. The window is created once
    /// and reused.
    /// </summary>
    [RelayCommand]
    private async Task AddFormEntry()
    {
        if (CartLines is null || ProductSearchResults is null || CurrentUser is null)
        {
            _toast?.Warning("Invoice is not ready yet.");
            return;
        }

        FormEntryProductPickupSession.Target = CartLines;
        _formEntryWindow ??= new FormEntryWindow();
        if (!_formEntryWindow.IsVisible) _formEntryWindow.Show();
        _formEntryWindow.Activate();

        // Products are loaded at Background priority, so the window can appear first. With no WPF
        // application there is no dispatcher, and the window stays empty.
        var dispatcher = global::System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null)
        {
            await dispatcher.InvokeAsync(
                async () =>
                {
                    // The service field is used with "!", so it must already have been resolved
                    // earlier. Only lines with stock above zero are offered.
                    await ProductPickupSession.LoadRecentLinesAsync(_product_svc!, CurrentUser.BranchId, CancellationToken.None).ConfigureAwait(true);
                    var items = ProductPickupSession.Lines
                        .Where(p => p.StockQty > 0)
                        .Select(p => new FormEntryProductOption(p.Id, p.Name, p.Barcode, p.UnitId, p.UnitsPerSellUnit, p.StockQty, p.UnitPrice, p.TaxPct))
                        .ToList();
                    _formEntryWindow.SetProducts(items);
                },
                global::System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    [RelayCommand]
    private void ToggleDiscountMode() => IsDiscountModePercent = !IsDiscountModePercent;
    [RelayCommand]
    private void SetDiscountModePercent() => IsDiscountModePercent = true;
    [RelayCommand]
    private void SetDiscountModeAmount() => IsDiscountModePercent = false;

    /// <summary>
    /// Builds a cart line from the note/service dialog. The unit is the base unit, or else the
    /// first unit, or else Guid.Empty. The warehouse is the first one listed, or else id 1.
    /// </summary>
    [RelayCommand]
    private void ToggleNoteEntry() => _ = RunLockedAsync(async () =>
    {
        if (CartLines is null || CurrentUser is null) { _toast?.Warning("Invoice is not ready yet."); return; }
        var dialog = new NoteEntryDialogWindow { Owner = global::System.Windows.Application.Current.MainWindow, EditQty = 0m };
        var result = await dialog.ShowDialogAsync(null);
        // A cancelled dialog returns null. Nothing is added, and only an info toast is shown.
        if (result is null) { _toast?.Info("Note/Service entry cancelled."); return; }
        _product_svc ??= Services?.GetRequiredService<ProductService>();
        var units = await _product_svc!.GetProductUnitsAsync(result.ProductId, CancellationToken.None).ConfigureAwait(true);
        var saleUnit = units.FirstOrDefault(u => u.IsBaseUnit) ?? units.FirstOrDefault();
        var warehouses = await _product_svc.GetWarehousesAsync(CancellationToken.None).ConfigureAwait(true);
        var warehouseId = warehouses.FirstOrDefault()?.Id ?? 1;
        await AddProductToCartAsync(new ProductListItemDto(result.ProductId, Guid.Empty, result.Description, null, result.UnitPrice, result.TaxPct, 0m, null, StockStatus.Good, 0, null, null, false, false, null, null, "Yes", "Active", saleUnit?.Id ?? Guid.Empty, null, warehouseId), result.Qty, result.Description, result.ToCartNotes);
    });

    /// <summary>
    /// A blank code, or one the service rejects, removes the coupon. OverallDiscountAmount is
    /// zeroed only when a coupon was applied before, so a manual discount survives.
    /// </summary>
    [RelayCommand]
    private void ApplyCoupon() => _ = RunLockedAsync(async () =>
    {
        var code = (CouponCode ?? string.Empty).Trim();
        if (code.Length == 0) { CouponDiscountAmount = 0m; if (SelectedCoupon is not null) OverallDiscountAmount = 0m; SelectedCoupon = null; RecalculateTotals(); return; }
        _coupon_svc ??= Services?.GetRequiredService<CouponService>();
        if (_coupon_svc is null) return;
        var coupon = await _coupon_svc.ValidateCouponAsync(code, CancellationToken.None).ConfigureAwait(true);
        if (coupon is null) { CouponDiscountAmount = 0m; if (SelectedCoupon is not null) OverallDiscountAmount = 0m; SelectedCoupon = null; SyncStockStatus = "Invalid or expired coupon code."; RecalculateTotals(); return; }
        // The coupon's amount replaces any manual discount. RecalculateTotals is called explicitly
        // because the change hook does not fire when the amount is the same as before.
        SelectedCoupon = coupon; OverallDiscountAmount = coupon.DiscountAmount; SyncStockStatus = $"Coupon {coupon.Code} applied: -{coupon.DiscountAmount:N2}"; RecalculateTotals();
    });

    /// <summary>
    /// The "!" depends on CanPrintA4 keeping the command disabled while no invoice is being viewed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrintA4))]
    private Task PrintA4() => PrintA4DocumentAsync(LastViewedInvoice!, "Sales Invoice");

    [RelayCommand(CanExecute = nameof(CanPrintA4))]
    private Task PrintDeliveryNote() => PrintA4DocumentAsync(LastViewedInvoice!, "Delivery Note");

    [RelayCommand]
    private Task ReloadScreenAsync() => RefreshInvoiceMetadataAsync();

    /// <summary>
    /// Does nothing without a user. IsBusy stays set for the whole call and is cleared in finally,
    /// even after an exception.
    /// </summary>
    [RelayCommand]
    private Task OpenShiftAsync() => RunExclusiveAsync(async () =>
    {
        if (CurrentUser is null) return;

        IsBusy = true;
        try
        {
            // CurrentShiftId is set inside the delegate, so it changes only if InvokeGatedAsync
            // actually runs it under the "pos.shift.open" key.
            var opened = await InvokeGatedAsync(
                "pos.shift.open",
                async () =>
                {
                    var result = await Services!.GetRequiredService<ISaleOrchestrationService>()
                        .OpenShiftAsync(CurrentUser.Id, CurrentUser.BranchId, OpeningCash, null, CancellationToken.None).ConfigureAwait(true);
                    CurrentShiftId = result.ShiftId;
                    return result;
                });
            // A failure result and a thrown exception are reported differently. Only the exception
            // also writes its message to SyncStockStatus.
            if (!opened.Ok)
            {
                _toast?.Error(opened.ErrorMessage ?? "Shift operation failed.");
                return;
            }

            SyncStockStatus = $"Shift opened with cash {OpeningCash:N2}.";
        }
        catch (Exception ex)
        {
            _toast?.Error($"Shift operation failed: {ex.Message}");
            SyncStockStatus = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    });

    /// <summary>
    /// A trimmed phrase shorter than SearchTextMinimumLength only shows a warning.
    /// </summary>
    [RelayCommand]
    private Task ScanOrSearchAsync() => RunInCriticalOperationAsync(async () =>
    {
        var phrase = (SearchText ?? string.Empty).Trim();
        if (phrase.Length < SearchTextMinimumLength)
        {
            _toast?.Warning($"أدخل {SearchTextMinimumLengthMessage} على الأقل للبحث.");
            return;
        }
        var hasBarcode = false;
        // On an English layout the phrase is sent as typed, and hasBarcode stays false. On other
        // layouts the first table's replacements run before the barcode test.
        if (InputLanguage.CurrentInputLanguage.Culture.TwoLetterISOLanguageName != "en")
        {
            foreach (var nextAscii in AsciiToArabicTable)
            {
                phrase = phrase.Replace(nextAscii.Key, nextAscii.Value, StringComparison.Ordinal);
            }

            // The phrase counts as a barcode only if barcode search is allowed and every character
            // is a digit or appears among the table's keys or values.
            hasBarcode = AllowBarcodeSearch &&
                             phrase
                                .All(sc =>
                                    AsciiToArabicTable.Keys.Any(key => key.Equals(sc)) ||
                                    AsciiToArabicTable.Values.Any(value => value.Equals($"{sc}", StringComparison.Ordinal)) ||
                                    char.IsDigit(sc));

            // Only phrases that are not barcodes get the second table's replacements, so a
            // barcode's characters are left as they are.
            if (!hasBarcode)
            {
                foreach (var nextAscii in AsciiToEnglishTable)
                {
                    phrase = phrase.Replace(nextAscii.Key, nextAscii.Value, StringComparison.Ordinal);
                }
            }
        }
        var barcode = phrase;
        await SendSearchCoreAsync(barcode, SearchByMethodType.Contains, SearchByMethodType.ExactMatch, hasBarcode).ConfigureAwait(true);
    });

    [RelayCommand]
    private async Task SelectSearchResultAsync(ProductListItemDto? item)
    {
        // A later Enter keystroke must not silently pick/cache the first stale row again.
        SearchResults = [];
        if (item is null) return;
        // SearchText is kept when the add fails, so the operator can correct and retry.
        // CanSelectSearchResult is recomputed from whatever SearchResults holds after the add.
        var ok = await AddProductToCartAsync(item).ConfigureAwait(true);
        // A Down-arrow + Enter pick sets the panel's PendingKeyboardFocus, which
        // is consumed on the panel's next SelectionChanged. Once the panel itself
        // has been pruned from VisualTree, that pending role would migrate onto
        // the next unrelated ListBox the operator visits. Clear it here.
        // The grid picker never uses keyboard bridging.
        LastKeyboardProductResults?.HasKeyboardFocus = false;
        CanSelectSearchResult = SearchResults.Any(r => r.StockQty > 0);
        if (ok) SearchText = string.Empty;
    }

    /// <summary>
    /// Unlike list selection, grid picks leave SearchResults as they are.
    /// </summary>
    [RelayCommand]
    private async Task SelectGridProductAsync(ProductListItemDto? item)
    {
        if (item is null) return;
        var ok = await AddProductToCartAsync(item).ConfigureAwait(true);
        CanSelectSearchResult = SearchResults.Any(r => r.StockQty > 0);
        if (ok) SearchText = string.Empty;
    }

    /// <summary>
    /// Recent lines are reloaded only when grid mode is turned on. This needs a resolved product
    /// service and a user.
    /// </summary>
    [RelayCommand]
    private async Task ToggleGridModeAsync()
    {
        ShowMobileSearchResults = !ShowMobileSearchResults;
        if (ShowMobileSearchResults)
            await ProductPickupSession.LoadRecentLinesAsync(_product_svc!, CurrentUser!.BranchId, CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// The view model's category and the shared pickup session are set together, so the grid filter
    /// and the highlighted button agree. A null category is ignored here.
    /// </summary>
    [RelayCommand]
    private void SelectGridCategory(CategoryDto? category)
    {
        if (category is null) return;
        SelectedGridCategory = category;
        ProductPickupSession.SelectedCategory = category;
    }

    /// <summary>
    /// A null category in both places stands for the "all categories" filter.
    /// </summary>
    [RelayCommand]
    private void SelectAllGridCategory()
    {
        SelectedGridCategory = null;
        ProductPickupSession.SelectedCategory = null;
    }

    /// <summary>
    /// Line indexes are renumbered before totals are recalculated, so the remaining lines stay
    /// numbered in sequence.
    /// </summary>
    [RelayCommand]
    private void RemoveLine(CartLineViewModel? line)
    {
        if (line is null || CartLines is null) return;
        CartLines.Remove(line);
        UpdateCartIndexes();
        RecalculateTotals();
    }

    /// <summary>
    /// An empty cart returns early, leaving the discount, coupon and prescription as they are.
    /// </summary>
    [RelayCommand]
    private void ClearCart()
    {
        if (CartLines is null || CartLines.Count == 0) return;
        CartLines.Clear();
        OverallDiscountAmount = 0m;
        CouponCode = null;
        ClearLoadedPrescription("Cart was cleared.");
        RecalculateTotals();
        if (CurrentUser is null) return;
        // Deleting the user's stored active cart session runs in the background. Errors there are
        // swallowed, so clearing the cart does not wait on or fail with the repository.
        _ = Task.Run(async () =>
        {
            try
            {
                var sessions = Services?.GetService<RetailPOS.Domain.Interfaces.IActiveCartSessionRepository>();
                if (sessions is not null)
                    await sessions.DeleteByUserAsync(CurrentUser.Id, CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        });
    }

    /// <summary>
    /// Searches prescriptions in the NotUploaded scope. When exactly one result comes back, it is
    /// loaded straight into the cart.
    /// </summary>
    [RelayCommand]
    private Task SearchPrescriptionsAsync() => RunInCriticalOperationAsync(async () =>
    {
        if (OnDuty is null) return;
        var query = (new PrescriptionSearchQuery(null, null, null, true, PrescriptionSearchScope.NotUploaded)) with { AutoOpenSingle = true };
        await RunExclusiveAsync(async () => { SearchResults = await OnDuty.SearchAsync(query, CancellationToken.None).ConfigureAwait(true); }).ConfigureAwait(true);
        if (SearchResults is not null && SearchResults.Count == 1)
            await LoadPrescriptionAsync(SearchResults[0]).ConfigureAwait(false);
    });

    [RelayCommand]
    private Task LoadPrescriptionAsync(PrescriptionResultDto? result) => RunInCriticalOperationAsync(async () =>
    {
        if (result is null) return;
        // Only prescription lines that carry a ProductId are kept. When none do, a warning is
        // shown and the cart is left as it was.
        var lines = await RunExclusiveAsync(async () => (await OnDuty!.GetLinesAsync(result.Id, CancellationToken.None).ConfigureAwait(true)).Where(l => l.ProductId is not null).ToList()).ConfigureAwait(true);
        if (lines.Count == 0) { _toast?.Warning("This prescription has no linked products."); return; }
        _product_svc ??= Services?.GetRequiredService<ProductService>();
        var products = _product_svc is null ? new List<ProductListItemDto>() : await _product_svc.GetListAsync(new ProductListQueryDto(), CancellationToken.None).ConfigureAwait(true);
        // Each line is matched against the full product list fetched above. Lines with no matching
        // product are skipped silently, and a quantity of zero or less becomes 1.
        foreach (var line in lines)
        {
            var product = products.FirstOrDefault(p => p.Id == line.ProductId);
            if (product is null) continue;
            await AddProductToCartAsync(product, line.Qty <= 0 ? 1m : line.Qty, line.ProductName ?? product.Name).ConfigureAwait(true);
        }
        // The prescription is marked loaded and the panel is closed even if some lines were
        // skipped.
        IsOnDutyPrescriptionLoaded = true;
        PrescriptionId = result.Id;
        PrescriptionCode = result.PrescriptionCode ?? string.Empty;
        _toast?.Success($"Loaded prescription {result.PrescriptionCode}.");
        IsSearchOnDutyOpen = false;
    });

    [RelayCommand]
    private Task CompleteSaleAsync() => CompleteSaleCoreAsync(false);

    [RelayCommand]
    private Task HoldSaleAsync() => HoldSaleCoreAsync();

    [RelayCommand]
    private void NewInvoice() => PrimaryActionCommand.Execute(null);

    /// <summary>
    /// The panel opens before the held sales load. The flag is raised again after the load so
    /// bindings refresh.
    /// </summary>
    [RelayCommand]
    private void RecallInvoice() => RunLockedAsync(async () =>
    {
        IsSearchHoldSaleByUserOpen = true;
        await HoldPanel.LoadRecentHoldSales().ConfigureAwait(true);
        OnPropertyChanged(nameof(IsSearchHoldSaleByUserOpen));
    });

    /// <summary>
    /// Parsing uses the current culture. Text that cannot be parsed leaves CashReceived unchanged;
    /// for example "50" sets it to 50.
    /// </summary>
    [RelayCommand]
    private void QuickCash(string? amount) => RunLocked(() =>
    {
        if (decimal.TryParse(amount, out var value)) CashReceived = value;
    });

    [RelayCommand]
    private void SetPaymentMode(string? mode) => RunLocked(() =>
    {
        // BankChoice is shared between invoices. When it targets another view model, the change is
        // refused, and a null mode falls back to "Cash".
        if (!object.ReferenceEquals(BankChoice.Target, this)) { _toast?.Error("Payment method is being selected for another invoice. Please click the button again."); return; }
        PaymentMode = mode ?? "Cash";
    });

    /// <summary>
    /// The completion button label depends on the busy state.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CompleteSaleButtonText));
}
