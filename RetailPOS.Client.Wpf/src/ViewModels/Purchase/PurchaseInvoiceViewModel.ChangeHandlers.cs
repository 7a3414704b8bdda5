using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using Task = System.Threading.Tasks.Task;

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

public partial class PurchaseInvoiceViewModel : ObservableObject, IDisposable
{
    private bool _disposed;

    /// <summary>One-line summary of how a split payment is divided across banks/cash.</summary>
    [ObservableProperty]
    private string? _splitSummary;

    /// <summary>True when the form is in B2B (Tax Invoice) entry mode. Bound to the toggle
    /// switch in the header — the same title-bar-switch pattern as Cash/On-Account.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsB2C))]
    private bool _isB2B;

    /// <summary>Inverse of IsB2B, kept as its own bound property for the switch.</summary>
#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    public bool IsB2C
    {
        // The setter writes through IsB2B, so IsB2C needs no backing field; the
        // NotifyPropertyChangedFor on _isB2B raises its change.
        get => !IsB2B;
        set => IsB2B = !value;
    }
#endif

    /// <summary>
    /// NextInvoiceNoDisplay is derived from NextInvoiceNo and has no change notification of its
    /// own.
    /// </summary>
    partial void OnNextInvoiceNoChanged(string? value) => OnPropertyChanged(nameof(NextInvoiceNoDisplay));

    /// <summary>
    /// The row heights, search mode and button text all derive from the grid-mode flag, so each
    /// must be re-raised here or the bindings go stale.
    /// </summary>
    partial void OnIsVisualGridModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ProductRowHeight));
        OnPropertyChanged(nameof(CartRowHeight));
        OnPropertyChanged(nameof(IsSearchMode));
        OnPropertyChanged(nameof(EntryModeButtonText));
    }

    partial void OnIsFormEntryModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSearchMode));
        OnPropertyChanged(nameof(EntryModeButtonText));
    }

    /// <summary>
    /// The discard `_ =` starts the grid reload without awaiting it; RunExclusiveAsync governs
    /// overlap with other loads.
    /// </summary>
    partial void OnSelectedGridCategoryChanged(CategoryDto? value) => _ = RunExclusiveAsync(LoadGridProductsAsync);

    partial void OnSelectedFormProductChanged(FormEntryProductOption? value)
    {
        OnPropertyChanged(nameof(FormProductInfo));
        if (value is not null)
            FormCostText = value.EstimatedPurchaseUnitCost.ToString("0.##");
        OnPropertyChanged(nameof(FormAmount));
    }

    partial void OnFormSearchTextChanged(string? value)
    {
        // picking a product writes its name back into the box — don't re-filter on that
        if (SelectedFormProduct is not null && value == SelectedFormProduct.Name) return;
        ApplyFormFilter(value);
    }

    partial void OnFormQtyTextChanged(string? value) => OnPropertyChanged(nameof(FormAmount));

    partial void OnFormCostTextChanged(string? value) => OnPropertyChanged(nameof(FormAmount));

    partial void OnFormDiscountTextChanged(string? value) => OnPropertyChanged(nameof(FormAmount));

    partial void OnSupplierSearchTextChanged(string? value)
    {
        // _syncingSupplierPick suppresses re-filtering while the code itself is writing the pick
        // and its name into the box.
        if (_syncingSupplierPick || SupplierPick is not null && value == SupplierPick.Name) return;
        FilterSuppliers(value);
    }

    partial void OnSupplierPickChanged(SupplierListItemDto? value)
    {
        // A null pick (the box cleared) never clears SelectedSupplier. The ReferenceEquals check
        // avoids re-firing the balance, kind and order loads for the same instance.
        if (_syncingSupplierPick || value is null) return;
        if (!ReferenceEquals(value, SelectedSupplier))
            SelectedSupplier = value;
    }

    partial void OnSelectedSupplierChanged(SupplierListItemDto? value)
    {
        // All loads go through RunExclusiveAsync and are fire-and-forget; a null supplier still
        // passes a null id to each loader.
        ResetSupplierSearch();
        _ = RunExclusiveAsync(() => LoadSupplierBalanceAsync(value?.Id));
        if (ShowB2BSwitch)
            _ = RunExclusiveAsync(() => LoadSupplierKindAsync(value?.Id));
        // When modifying, open purchase orders are not offered, so the edited invoice's lines are
        // not replaced from an order.
        if (!IsModifying)
            _ = RunExclusiveAsync(() => LoadOpenOrdersAsync(value?.Id));
    }

    partial void OnSelectedPurchaseOrderChanged(PurchaseOrderListItemDto? value)
    {
        // Choosing an order replaces the cart lines only for a new entry; view and modify ignore
        // the selection.
        if (value is null || IsModifying || IsViewingInvoice) return;
        _ = RunExclusiveAsync(() => LoadLinesFromOrderAsync(value.Id));
    }

    partial void OnSupplierBalanceChanged(decimal value) => OnPropertyChanged(nameof(SupplierBalanceText));

    partial void OnOtherChargesChanged(decimal value) => RecalculateTotals();

    partial void OnPaidAmountChanged(decimal value) => OnPropertyChanged(nameof(DueAmount));

    partial void OnSelectedPaymentModeChanged(string value)
    {
        BankChoice.SetMode(value);
        OnPropertyChanged(nameof(IsSplitPayment));
        OnPropertyChanged(nameof(IsOnAccount));
        OnPropertyChanged(nameof(IsPaidAmountReadOnly));
        // Switching to Credit zeroes the paid amount. Switching away from Split drops the stored
        // split parts and summary; staying on Split keeps them.
        if (value == "Credit")
            PaidAmount = 0;
        if (value == "Split") return;
        _splitParts = null;
        SplitSummary = null;
    }

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(SaveButtonText));

    partial void OnBillDiscountInputChanged(decimal value) => RecalculateTotals();

    partial void OnBillDiscountIsPercentChanged(bool value)
    {
        OnPropertyChanged(nameof(BillDiscountModeText));
        OnPropertyChanged(nameof(IsDiscountModePercent));
        RecalculateTotals();
    }

    // ── Print on Save ───────────────────────────────────────────────
    // Two independent "print on save" choices (A4 / GRN). Each is a
    // local UI preference that survives invoice resets. BOTH default
    // to OFF so a first-time user isn't hit with surprise prints —
    // the choice is sticky from then on, until the user changes it.

    [ObservableProperty]
    private bool _printOnSaveA4;

    /// <summary>
    /// Every toggle persists immediately, so the choice survives resets and restarts.
    /// </summary>
    partial void OnPrintOnSaveA4Changed(bool value) => SavePrintChoice();

    [ObservableProperty]
    private bool _printOnSaveGrn;

    partial void OnPrintOnSaveGrnChanged(bool value) => SavePrintChoice();

    [RelayCommand]
    private void ToggleTodaySummary() => IsTodaySummaryVisible = !IsTodaySummaryVisible;

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task ToggleEntryModeAsync()
    {
        IsVisualGridMode = !IsVisualGridMode;

        // Categories are fetched lazily the first time grid mode is entered; an empty list also
        // triggers a reload.
        if (IsVisualGridMode && GridCategories.Count == 0)
            await LoadGridCategoriesAsync();
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task ToggleFormEntryModeAsync()
    {
        IsFormEntryMode = !IsFormEntryMode;
        if (IsFormEntryMode)
            await LoadFormEntryProductsAsync();
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private void SelectGridCategory(CategoryDto? category)
    {
        SelectedGridCategory = category;
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private void SelectAllGridCategory() => SelectedGridCategory = null;
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task SelectGridProductAsync(ProductListItemDto? product)
    {
        if (product is null) return;
        await AddLineByProductAsync(product);
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task AddFormEntry()
    {
        if (SelectedFormProduct is null) return;

        // Parsing uses the invariant culture, so the decimal separator is always '.', whatever the
        // machine's locale.
        if (!decimal.TryParse(FormQtyText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var qty) || qty <= 0)
        {
            ErrorMessage = "Enter a valid quantity";
            return;
        }
        if (!decimal.TryParse(FormCostText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var cost) || cost <= 0)
        {
            ErrorMessage = "Enter a valid Cost";
            return;
        }
        // An unparseable or empty discount is not rejected; TryParse leaves disc at 0.
        decimal.TryParse(FormDiscountText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var disc);

        // row already in cart? accumulate qty, same as grid-card entry
        var existing = Lines.FirstOrDefault(l => l.ProductId == SelectedFormProduct.Id);
        if (existing is not null)
        {
            // A merged row takes the newly typed cost and discount, not the existing ones; only
            // quantity accumulates. Example: 5 in cart plus 3 at cost 12 gives one row of 8 at 12.
            var newQty = existing.Quantity + qty;
            // The row is removed and rebuilt rather than edited in place, so the merged line moves
            // to the end of the cart. It needs its own PropertyChanged hookup, like a new line.
            Lines.Remove(existing);
            var merged = new PurchaseLineViewModel
            {
                ProductId = existing.ProductId,
                ProductName = existing.ProductName,
                Quantity = newQty,
                UnitCost = cost,
                TaxRatePercent = existing.TaxRatePercent,
                DiscountPer = disc
            };
            // Every line must recalculate totals on any property change; without this, editing the
            // qty or cost in the grid leaves the totals stale.
            merged.PropertyChanged += (_, _) => RecalculateTotals();
            Lines.Add(merged);
        }
        else
        {
            var line = new PurchaseLineViewModel
            {
                ProductId = SelectedFormProduct.Id,
                ProductName = SelectedFormProduct.Name,
                Quantity = qty,
                UnitCost = cost,
                DiscountPer = disc
            };
            line.PropertyChanged += (_, _) => RecalculateTotals();
            Lines.Add(line);
        }

        RecalculateTotals();

        // loop the same row for the next batch — field layout unchanged
        SelectedFormProduct = null;
        FormCostText = null;
        FormQtyText = null;
        FormDiscountText = null;
        FormSearchText = string.Empty;
        ApplyFormFilter(string.Empty);
        FormQuantityFocusRequested?.Invoke();
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task AddSupplierAsync()
    {
        var dialog = new NewSupplierDialog { Owner = System.Windows.Application.Current.MainWindow };
        // Only an OK result carries on; cancelling the dialog creates nothing.
        if (dialog.ShowDialog() != true) return;
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var supplierService = scope.ServiceProvider.GetRequiredService<ISupplierService>();
            var created = await supplierService.CreateAsync(new CreateSupplierRequest
            {
                Name = dialog.SupplierName!,
                Phone = dialog.Phone,
                Address = dialog.Address,
                Vatin = dialog.Vatin,
                ContactPerson = dialog.ContactPerson
            });
            if (created is not null)
            {
                // The new supplier goes to both the visible list and _supplierSource, so it
                // survives the next filter pass.
                var item = new SupplierListItemDto(
                    created.Id, created.Name, created.Phone, created.Address, created.ContactPerson,
                    null, IsActive: true, HasAccount: true, HasPurchases: false);
                Suppliers.Insert(0, item);
                _supplierSource.Add(item);
                SelectedSupplier = item;
            }
            else ErrorMessage = "Selected supplier no longer exists. Switch to Cash for ad-hoc suppliers, or pick another supplier.";
        }
        catch (Exception ex) { ErrorMessage = ErrorHandler.GetMessage(ex); }
        finally
        {
            // This runs in finally so the setup check happens whether creation succeeded or threw.
            ErrorHandler.IsSetupNeeded(suppressAlert: true);
            IsBusy = false;
        }
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task ReloadScreenAsync()
    {
        try
        {
            // The reload only asks for confirmation when lines exist. Header-only state, such as a
            // supplier or a paid amount, is cleared without asking.
            if (Lines.Count > 0
                && !Confirm.Ask("New Purchase",
                    $"Reload Purchase Entry? The {Lines.Count} unsaved line item(s) "
                    + "will be cleared. The last saved purchase and other data pull fresh."))
                return;

            IsLoading = true;
            var master = await DataReloader.ReloadMasterDataAsync();

            using (var scope = _scopeFactory.CreateScope())
            {
                const string categoryCacheKey = "offline:purchase-products:v2";
                // Cached lists are used only in offline mode; the ten-year window means any cache
                // age is accepted.
                var cachedCategories = OfflineCacheManager.IsOfflineMode
                    ? (await OfflineCacheManager.LoadAsync<List<CategoryDto>>(
                        categoryCacheKey, TimeSpan.FromDays(3650)))?.Cached
                    : null;
                const string supplierCacheKey = "offline:purchase-suppliers";
                var cachedSuppliers = OfflineCacheManager.IsOfflineMode
                    ? (await OfflineCacheManager.LoadAsync<List<SupplierListItemDto>>(
                        supplierCacheKey, TimeSpan.FromDays(3650)))?.Cached
                    : null;
                const string bankCacheKey = "offline:purchase-banks";
                var cachedBanks = OfflineCacheManager.IsOfflineMode
                    ? (await OfflineCacheManager.LoadAsync<List<BankAccountDto>>(
                        bankCacheKey, TimeSpan.FromDays(3650)))?.Cached
                    : null;

                // The cached lists and the service calls are started together and awaited with
                // WhenAll, so the four fetches overlap.
                var categoryTask = cachedCategories is not null
                    ? Task.FromResult(cachedCategories)
                    : scope.ServiceProvider.GetRequiredService<IProductService>().GetCategoriesAsync();
                var supplierTask = cachedSuppliers is not null
                    ? Task.FromResult(cachedSuppliers)
                    : scope.ServiceProvider.GetRequiredService<ISupplierService>()
                        .GetAllAsync(null, includeInactive: true);
                var invoiceService = scope.ServiceProvider.GetRequiredService<IPurchaseInvoiceService>();
                var bankTask = cachedBanks is not null
                    ? Task.FromResult(cachedBanks)
                    : invoiceService.GetBanksAsync();
                var invoicesTask = invoiceService.GetRecentAsync(200);

                await Task.WhenAll(categoryTask, supplierTask, bankTask, invoicesTask);

                GridCategories.Clear();
                foreach (var c in await categoryTask) GridCategories.Add(c);

                // A list is written back to the cache only when it came from the service, never
                // when it was read from the cache.
                if (cachedCategories is null
                    && OfflineCacheManager.ShouldPersist(PurchaseCacheScope.Snapshot))
                    await OfflineCacheManager.SaveAsync(categoryCacheKey, GridCategories.ToList());

                _supplierSource.Clear();
                foreach (var s in await supplierTask) _supplierSource.Add(s);
                ApplySupplierFilter(string.Empty);
                if (cachedSuppliers is null
                    && OfflineCacheManager.ShouldPersist(PurchaseCacheScope.Snapshot))
                    await OfflineCacheManager.SaveAsync(supplierCacheKey, _supplierSource.ToList());
                OpenInvoices.Clear();
                foreach (var inv in await invoicesTask) OpenInvoices.Add(inv);

                Banks.Clear();
                foreach (var b in await bankTask) Banks.Add(b);
                if (cachedBanks is null
                    && OfflineCacheManager.ShouldPersist(PurchaseCacheScope.Snapshot))
                    await OfflineCacheManager.SaveAsync(bankCacheKey, Banks.ToList());
                ShowBankPicker = Banks.Count >= _appSettings.MinBanksForPicker;
                // Both branches clear the bank; in modify mode the bank is cleared only when it no
                // longer exists in the reloaded list.
                if (IsModifying && !System.Linq.Enumerable.Any(Banks, b => b.Id == SelectedBankId))
                    SelectedBankId = null;
                else if (!IsModifying)
                    SelectedBankId = null;
            }

            // pick up new user rights / number formats saved elsewhere
            _session.Reload();
            ApplyRoleRights();
            // The formatters are rebuilt after _session.Reload() so that new decimal-place
            // settings take effect.
            _countDisplay = new NumberDisplayFormatter(_session.CurrentSettings,
                nameof(OrgSettingsDto.CountDecimalPlaces));
            _priceDisplay = new NumberDisplayFormatter(_session.CurrentSettings,
                nameof(OrgSettingsDto.RateDecimalPlaces));
            _amountDisplay = new NumberDisplayFormatter(_session.CurrentSettings,
                nameof(OrgSettingsDto.AmountDecimalPlaces));

            // a reload from scratch starts a fresh purchase entry
            IsModifying = false;
            EditedLinkedPaymentId = null;
            SelectedBankId = null;
            RefNumber = null;
            RefDate = null;
            LoadLines([]);
            OtherCharges = 0;
            PaidAmount = 0;
            Remarks = null;
            ErrorMessage = null;
            SuccessMessage = null;
            InvoiceNoOverride = null;

            // A master-data error does not fail the reload; it is shown as a partial note inside
            // the success message.
            var partial = string.IsNullOrEmpty(master.ErrorMessage)
                ? null : $"master data: {master.ErrorMessage}";
            SuccessMessage = MasterDataReloader.BuildStatusMessage("Purchase reloaded",
                master.OfflineFallback, partial);
        }
        catch (Exception ex) { ErrorMessage = ErrorHandler.GetMessage(ex); }
        finally
        {
            ErrorHandler.IsSetupNeeded(suppressAlert: true);
            IsLoading = false;
        }
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private void SetPaymentMode(string? mode)
    {
        // Any other mode string is ignored, so SelectedPaymentMode stays one of these three
        // values.
        if (mode is "Cash" or "Credit" or "Split") SelectedPaymentMode = mode;
    }
#endif

    /// <summary>Toggle the Remarks/Notes field open/closed (relocated from the
    /// top shortcut row to the Misc. charges row). Collapsing clears the text.</summary>
#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private void ToggleNoteEntry()
    {
        IsNoteEntryVisible = !IsNoteEntryVisible;
        // keep the button's active highlight in sync with the field's visibility
        System.Windows.Application.Current.Dispatcher.Invoke(() => _toggleNoteButton?.IsChecked = IsNoteEntryVisible);
        if (IsNoteEntryVisible)
        {
            // Focus is deferred to Input priority so the text box is visible before it is focused.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Action(() => _noteTextBox?.Focus()),
                System.Windows.Threading.DispatcherPriority.Input);
        }
        else
        {
            Remarks = null;
        }
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task ScanOrSearchAsync()
    {
        var query = ProductQuery;
        if (string.IsNullOrWhiteSpace(query)) return;
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var invoiceService = scope.ServiceProvider.GetRequiredService<IPurchaseInvoiceService>();
            var results = await invoiceService.SearchProductsAsync(query.Trim());

            // Only the first result is added; extra matches are ignored.
            if (results.Count == 0) { ErrorMessage = $"No product found for \"{query.Trim()}\""; return; }

            await AddLineByProductAsync(results[0]);
        }
        catch (Exception ex) { ErrorMessage = ErrorHandler.GetMessage(ex); }
        finally { IsBusy = false; }
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task SelectSearchResultAsync(ProductListItemDto? product)
    {
        if (product is null) return;
        await AddLineByProductAsync(product);
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task ScanBatchBarcodeAsync()
    {
        // true async barcode scans are fine: the service now scopes its
        // DbContext per operation, so no RunExclusive needed
        var query = ProductQuery;
        if (string.IsNullOrWhiteSpace(query)) return;
        IsBusy = true;
        try
        {
            List<ProductListItemDto> results;
            // The scope is disposed before the line is added, so the service lives only for the
            // search.
            using (var scope = _scopeFactory.CreateScope())
            {
                var invoiceService = scope.ServiceProvider.GetRequiredService<IPurchaseInvoiceService>();
                results = await invoiceService.SearchProductsAsync(query.Trim());
            }
            if (results.Count == 0)
            {
                ErrorMessage = $"No product found for \"{query.Trim()}\"";
                StatusMessage = ErrorMessage;
                return;
            }
            await AddLineByProductAsync(results[0]);
            ErrorMessage = null;
            SuccessMessage = null;
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorHandler.GetMessage(ex);
            StatusMessage = ErrorMessage;
            // Only a thrown error triggers the warning sound; an empty result does not.
            ScanNotifier.Warn();
        }
        finally { IsBusy = false; }
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private void RemoveLine(PurchaseLineViewModel? line)
    {
        if (line is null) return;
        Lines.Remove(line);
        // If the row being edited was just removed, reset to Add mode before recalculating.
        if (EditingLine is not null && ReferenceEquals(EditingLine, line))
            CancelLineEdit();
        RecalculateTotals();
    }
#endif

    /// <summary>True once the cart has something worth confirming a wipe for
    /// — a New Purchase Entry or a stale Esc press should NOT ask.</summary>
#if LEGACY_DUPLICATE // written against another version's Lines collection; only its ClearCart, which stays out, asks it
    private bool HasUnsavedPurchase =>
        Lines.Count > 0 || PaidAmount > 0 || OtherCharges > 0
        || BillDiscountInput > 0 || SelectedSupplier is not null;
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private void ClearCart()
    {
        // Hardening: when a purchase is actually in progress, Esc must ask
        // — one stray key must not wipe a typed cart. A fresh/empty screen
        // clears silently (nothing to protect).
        if (HasUnsavedPurchase && !Confirm.Ask("New Purchase",
                $"Clear this purchase entry? The {Lines.Count} line item(s), "
                + "supplier and split choices will be discarded."))
            return;

        // The unlink and revert are started without awaiting, so the cart resets at once.
        if (IsModifying && EditedLinkedPaymentId is not null)
            _ = UnlinkAndRevertAsync();

        LoadLines([]);
        OtherCharges = 0;
        PaidAmount = 0;
        SelectedPaymentMode = "Cash";
        SelectedSupplier = null;
        Remarks = null;
        ErrorMessage = null;
        SuccessMessage = null;
        StatusMessage = null;
        SelectedPurchaseOrder = null;
        IsNoteEntryVisible = false;
        System.Windows.Application.Current.Dispatcher.Invoke(() => _toggleNoteButton?.IsChecked = false);
        SupplierQuery = string.Empty;
        // Banks stay loaded; user picks per invoice.
        SelectedBankId = null;
        ChequeNo = null;
        ChequeDate = null;
        InvoiceNoOverride = null;
        BillDiscountInput = 0;
        // Both the backing field and the property are written, so the field is correct even when
        // the property value does not change and no change handler runs.
        BillDiscountIsPercent = false;
        _billDiscountIsPercent = false;
        RefNumber = null;
        RefDate = null;
        _splitParts = null;
        DueAmount = 0;
        RecalculateTotals();

        // Focus returns to the product search box, ready for the next scan.
        System.Windows.Input.Keyboard.Focus(_productSearchBox);
    }
#endif

    // ── View / Modify a previous purchase ──

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task ShowHistoryAsync()
    {
        var dialog = new PurchaseDetailDialog { Owner = System.Windows.Application.Current.MainWindow };
        if (dialog.ShowDialog() != true || dialog.SelectedInvoiceId is null) return;
        // The busy check comes after the dialog, so the dialog can still open during a busy
        // operation, but no load starts.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var invoiceService = scope.ServiceProvider.GetRequiredService<IPurchaseInvoiceService>();
            var invoice = await invoiceService.GetForUpdateAsync(dialog.SelectedInvoiceId.Value);
            if (invoice is null)
            {
                ErrorMessage = "Could not load that purchase.";
                return;
            }
            // Re-opening the invoice we're already editing: bumping its version
            // under the lock would make our own SaveChangesAsync fail as "modified
            // by another transaction". Just close the dialog — state is untouched.
            if (IsModifying && invoice.Id == EditingInvoiceId)
                return;
            await PopulateFromInvoiceAsync(invoice);
        }
        catch (Exception ex) { ErrorMessage = ErrorHandler.GetMessage(ex); }
        finally
        {
            ErrorHandler.IsSetupNeeded(suppressAlert: true);
            IsBusy = false;
        }
    }
#endif

    /// <summary>
    /// Fill the cart/header with an existing invoice — either to view it
    /// (ReadOnlyMode: fields locked, Save hidden, Close only) or to modify
    /// it (Save becomes "Save changes"; on save the old accounting is
    /// reversed and the edited invoice re-posted).
    /// </summary>
#if LEGACY_DUPLICATE // written against PurchaseInvoiceDto, which 002 does not hold; the other pieces open a bill through PurchaseInvoiceResultDto
    private async Task PopulateFromInvoiceAsync(PurchaseInvoiceDto invoice)
    {
        LoadLines(invoice.Lines.Select(l => new PurchaseLineViewModel
        {
            ProductId = l.ProductId,
            ProductName = l.ProductName,
            Quantity = l.Quantity,
            UnitCost = l.UnitCost,
            TaxRatePercent = l.TaxRatePercent,
            DiscountPer = l.DiscountPer
        }));
        RecalculateTotals();

        // header
        SelectedSupplier = invoice.SupplierId is null ? null : AllSuppliers.FirstOrDefault(s => s.Id == invoice.SupplierId);
        ShowBankPicker = Banks.Count >= _appSettings.MinBanksForPicker;
        SelectedBankId = invoice.BankAccountId;
        // An offline invoice still Pending has no reliable stored payment mode, so the mode is
        // inferred: no bank name and nothing paid reads as Cash, anything else as Credit.
        var reflectMode = OfflineCacheManager.IsOfflineMode
            && invoice.Status == PurchaseInvoiceStatus.Pending;
        SelectedPaymentMode = reflectMode
            ? (string.IsNullOrEmpty(invoice.BankName) && invoice.PaidAmount <= 0 ? "Cash" : "Credit")
            : (invoice.PaymentMode == "Credit" ? "Credit"
               : invoice.PaymentMode == "Split" ? "Split" : "Cash");
        _splitParts = null;
        SplitSummary = null;
        if (reflectMode)
        {
            DisplayDate = invoice.OfflineDueAt.HasValue
                ? invoice.OfflineDueAt.Value.Date
                : invoice.InvoiceDate.Date;
            var timeSource = invoice.OfflineDueAt ?? invoice.InvoiceDate;
            // "hh" is a 12-hour clock, so the hour alone is used for the AM or PM suffix.
            DisplayTime = $"{timeSource:hh:mm}{(timeSource.Hour < 12 ? "AM" : "PM")}";
        }
        else
        {
            DisplayDate = invoice.InvoiceDate.Date;
            var displayedAt = invoice.OfflineDueAt ?? invoice.InvoiceDate;
            DisplayTime = $"{displayedAt:hh:mm}{(displayedAt.Hour < 12 ? "AM" : "PM")}";
        }
        // On-account has no paid-in-hand BY DEFINITION — read the balance off the
        // total rather than trusting the stored field, which writers can leave
        // stale once later partial payments are applied. The balance is the
        // billed total less what the applied PaymentLinks already adjust it by.
        if (invoice.PaymentMode == "Credit")
        {
            var adjusted = invoice.LinkedAdjustmentTotal ?? 0;
            // Worked example: total 1000, CreditLimit 600, adjustments 250 gives min(1000, max(0,
            // 350)) = 350. With no CreditLimit the same invoice gives min(1000, 750) = 750. Max(0,
            // …) keeps over-adjusted invoices from going negative.
            PaidAmount = invoice.CreditLimit > 0
                ? Math.Min(invoice.TotalAmount, Math.Max(0, invoice.CreditLimit - adjusted))
                : Math.Min(invoice.TotalAmount, Math.Max(0, invoice.TotalAmount - adjusted));
        }
        else
            PaidAmount = invoice.PaidAmount;

        OtherCharges = invoice.OtherCharges;
        RefNumber = invoice.RefNumber;
        RefDate = invoice.RefDate;
        Remarks = invoice.Remarks;

        // remember the originally-recorded bank + the payment rows we tagged,
        // so a modify at the SAME bank updates the link instead of duplicating
        EditedOriginalBankId = invoice.BankAccountId;
        EditedLinkedPaymentId = invoice.LinkedPaymentId;

        // bill-level discount, as originally keyed + header state
        BillDiscountInput = invoice.BillDiscountInput ?? invoice.DiscountAmount ?? 0;
        BillDiscountIsPercent = invoice.BillDiscountIsPercent == true;
        _billDiscountIsPercent = BillDiscountIsPercent;
        // Held (Pending) invoices always load as B2C here.
        IsB2B = invoice.Status != PurchaseInvoiceStatus.Pending && invoice.IsB2B == true;

        EditingInvoiceId = invoice.Id;
        // Example: invoice 42 displays as PI-000042, or ADH-000042 for an ad-hoc invoice.
        ViewedInvoiceNo = (invoice.InvoiceSource == InvoiceSource.AdHoc ? "ADH-" : "PI-")
                          + invoice.InvoiceNumber.ToString("D6");
        IsModifying = true;
        DueAmount = CreditDueBase(invoice.TotalAmount);
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand] private void CloseViewedInvoice() => StartNew();
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task PrintViewedA4Async()
    {
        if (EditingInvoiceId is null) return;
        IsPrinting = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IPurchaseInvoiceService>();
            var copies = _appSettings.AutoPrintA4 ? _appSettings.CopiesA4 : 1;
            if (_appSettings.ShowPrintPreview)
                await PrintService.PrintOrPreviewAsync(
                    () => svc.GetA4BytesAsync(EditingInvoiceId.Value),
                    ViewedInvoiceNo ?? "Purchase Invoice", previewTitle: ViewedInvoiceNo ?? "Purchase Invoice");
            else
                await PrintService.PrintPdfAsync(
                    () => svc.GetA4BytesAsync(EditingInvoiceId.Value), ViewedInvoiceNo ?? "Purchase Invoice", copies);
        }
        catch (Exception ex) { ErrorMessage = ErrorHandler.GetMessage(ex); }
        finally { IsPrinting = false; }
    }
#endif

    /// <summary>Re-open the viewed purchase in edit mode — same cart, new
    /// numbers typed; Save reverses the old accounting exactly and posts the
    /// edited invoice in its place.</summary>
#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task ModifyViewedAsync()
    {
        if (EditingInvoiceId is null) return;

        // Modifying re-prices the stock as it was CURRENTLY priced — stale if
        // other sales/purchases have moved it since this invoice. Offer a
        // one-click sync first; nothing is modified behind the user's back.
        try
        {
            using var priceScope = _scopeFactory.CreateScope();
            var priceSvc = priceScope.ServiceProvider
                .GetRequiredService<IPurchaseInvoiceService>();
            var current = await priceSvc.GetCurrentPricesAsync(EditingInvoiceId.Value);
            // A product counts as stale when either its cost or its sale price differs from what
            // was recorded.
            var stale = current.Where(c => c.CurrentCost != c.RecordedCost
                                         || c.CurrentSale != c.RecordedSale).ToList();
            if (stale.Count > 0)
            {
                // At most three names are listed. Example: five stale products show three names
                // followed by "+2 more".
                var names = string.Join(", ", stale.Take(3).Select(s => s.ProductName))
                    + (stale.Count > 3 ? $" +{stale.Count - 3} more" : "");
                if (Confirm.Ask("Products Priced Differently Now",
                        $"{stale.Count} of this purchase's product(s) have been re-priced since "
                        + $"it was recorded ({names}). Sync them to their CURRENT prices before "
                        + "modifying? Choose No to edit without syncing."))
                    SyncPricesRequested?.Invoke(current);
            }
        }
        catch (Exception ex)
        {
            // The price preflight is a convenience — if it fails (offline, service
            // hiccup), modify normally rather than strand the user. But DON'T
            // swallow it blind: a genuine problem (e.g. schema drift breaking the
            // query) should reach the user, not silently skip.
            ErrorMessage = $"Could not check current prices ({ErrorHandler.GetMessage(ex)}) — modifying without price sync.";
        }

        // Editing is enabled whether the price check succeeded, failed or was declined.
        ReadOnlyMode = false;
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private void CancelModify() => ResetToNewEntry("Modification cancelled.");
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand] private void OpenVoidPrompt() => IsVoidPromptOpen = true;
    [RelayCommand] private void CancelVoidPrompt() => IsVoidPromptOpen = false;
#endif

    // ── Hold / Recall ────────────────────────────────────────────────────────

    /// <summary>Park the current in-progress entry as a pending purchase so it can be
    /// recalled later and altered/edited before saving. Nothing is posted to accounts.</summary>
#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task HoldPurchaseAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        SuccessMessage = null;
        try
        {
            EnsureSupplierOrAdHoc();

            // Every line gets a batch number before the request is built, one per line; unlike the
            // save path, nothing is shared between rows of the same product.
            foreach (var l in Lines)
                if (string.IsNullOrWhiteSpace(l.BatchNo))
                    l.BatchNo = BatchNoService.Generate(l.ProductId);

            (IsCutOffBlocked, CutOffMessage) = CutOff.Check(DisplayDate);
            if (IsCutOffBlocked) return;

            var request = BuildRequest();

            using var scope = _scopeFactory.CreateScope();
            var invoiceService = scope.ServiceProvider.GetRequiredService<IPurchaseInvoiceService>();
            FreshNumberResult? fresh = null;
            PurchaseInvoiceDto held;
            // This is the same override restore pattern as in SaveAsync: the override is restored
            // whether HoldAsync succeeds or fails.
            try
            {
                fresh = await ApplyFreshNumberAsync(request);
                held = await invoiceService.HoldAsync(request);
            }
            finally { RestoreNumberOverride(fresh); }

            // ── Success: clear current state but keep the bank
            // ── selection alive (user usually wants to chain another)
            EditingInvoiceId = null;
            InvoiceHistory.Insert(0, new PurchaseInvoiceListItemDto(
                held.Id, held.InvoiceNumber, held.InvoiceDate,
                held.SupplierName, held.TotalAmount, held.PaymentMode, held.BillNo,
                held.BankName, held.ChequeNo, DateTime.Now, held.CreatedBy,
                held.InvoiceType, held.Status,
                held.DayNumber, held.TotalLineDiscount, held.TotalInvoiceDiscount,
                held.TaxTotal, held.PaidAmount, held.CreditLimit, held.CreatedByName,
                held.IsB2B));
            // The list is capped at 15 entries, newest first.
            if (InvoiceHistory.Count > 15) InvoiceHistory.RemoveAt(InvoiceHistory.Count - 1);
            UpdateTodayStats();

            if (ShowSuccessAlert($"Purchase #{held.InvoiceNumber} held. Recall it from Open Purchases."
                                 + (fresh is null ? "" : $" This may come in as #{held.InvoiceNumber}; someone else saved "
                                                         + $"#{fresh.IntendedNumber} meanwhile.")))
                CloseViewedInvoice();
            else
                AfterSave(additionalMessage:
                    fresh is null ? null : $"Someone else saved #{fresh.IntendedNumber} meanwhile — this is #{held.InvoiceNumber}.");
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorHandler.GetMessage(ex);
            ScanNotifier.Warn();
        }
        finally { IsBusy = false; }
    }
#endif

    /// <summary>Load an open (pending) purchase back into the cart to continue editing. No ledger impact.</summary>
#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task RecallPurchaseAsync()
    {
        if (SelectedOpenInvoice is not { } open) return;
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var invoiceService = scope.ServiceProvider.GetRequiredService<IPurchaseInvoiceService>();
            var invoice = await invoiceService.GetForUpdateAsync(open.Id);
            if (invoice is null)
            {
                ErrorMessage = "That open purchase was not found (it may have been deleted or saved).";
                await ReloadOpenInvoicesAsync();
                return;
            }
            if (invoice.Status != PurchaseInvoiceStatus.Pending)
            {
                ErrorMessage = "That purchase is no longer pending — it has already been posted or voided.";
                await ReloadOpenInvoicesAsync();
                return;
            }
            await PopulateFromInvoiceAsync(invoice);
            // Recall restores the stored B2B flag, which PopulateFromInvoiceAsync forced to false
            // for Pending invoices, so the totals are recomputed afterwards.
            IsB2B = invoice.IsB2B == true;
            RecalculateTotals();   // recompute tax split for the current Reg/Unreg state
        }
        catch (Exception ex) { ErrorMessage = ErrorHandler.GetMessage(ex); }
        finally { IsBusy = false; }
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Final guard — the SaveCommand's CanExecute normally prevents this,
        // but if it somehow fires (e.g. an external Command.Execute call)
        // we don't want to double-post an in-flight payment.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        SuccessMessage = null;
        try
        {
            EnsureSupplierOrAdHoc();

            // split "0064-30707" so both halves land in their own columns
            var parsed = SupplierInvoiceNumberParser.TryParse(RefNumber);
            // The split happens only when the parser finds a suffix; otherwise RefNumber is left
            // as typed.
            if (parsed.Suffix is not null) { RefNumber = parsed.Prefix; RefNumber2 = parsed.Suffix; }

            // Auto-assign a batch no. on any line that doesn't already
            // carry one. One per product per save: the FIRST line of that
            // product in this invoice gets a fresh number; its sibling
            // rows (other cost / FIFO layer) SHARE it — handing each its
            // own would display one product under several batches. The
            // user can still override any line's BatchNo before saving.
            var assignedToProduct = new Dictionary<Guid, string>(Lines.Count);
            foreach (var l in Lines)
            {
                if (!string.IsNullOrWhiteSpace(l.BatchNo)) continue;
                // TryGetValue and then assigning inside one condition generates only the first
                // time a product is met; later rows of the same product reuse the batch number
                // already stored.
                if (!assignedToProduct.TryGetValue(l.ProductId, out var batchNo))
                    assignedToProduct[l.ProductId] = batchNo = BatchNoService.Generate(l.ProductId);
                l.BatchNo = batchNo;
            }

            // LOCAL cut-off pre-check: refuse a LOCKED-period save before any
            // POST round-trip. Care: the CURSOR date must not trip this even
            // with the cut-off active — modifying a purchase OF a locked
            // period against today's sale day is a legitimate correction and
            // the Account Editor's cashier-must-reason gate funnels it into
            // the period reopen flow.
            (IsCutOffBlocked, CutOffMessage) = CutOff.Check(DisplayDate);
            if (IsCutOffBlocked) return;

            var request = BuildRequest();

            // Print flags are sent now so the invoice detail query at the
            // backend reflects this save attempt — even if nothing prints
            // afterwards because the post ultimately failed.
            if (OfflineCacheManager.IsOfflineMode
                && PaidAmount > 0
                && request.PaymentMode == "Cash"
                && request.BankAccountId is null)
            {
                if (!Confirm.Ask("Pay Cash Supplier",
                        "This will complete the bill as PAID by cash. Continue?"))
                    return;

                request = new CreatePurchaseInvoiceRequest(
                    request.CompanyId, request.LocationId, request.SupplierId, request.PurchaseOrderId,
                    request.InvoiceDate, request.BillNo, request.BillDate,
                    request.PaymentMode, request.CreditLimit, request.BankAccountId,
                    request.ChequeNo, request.ChequeDate, request.RefNumber, request.RefDate, request.Remarks,
                    request.Lines, request.OtherCharges, request.BillDiscountInput,
                    request.BillDiscountIsPercent, request.TotalInvoiceDiscount, request.PaidAmount,
                    Print.WantPrintA4, Print.WantPrintThermal,
                    request.InvoiceNoOverride, request.RefNumber2, SplitSummary);
            }
            else
            {
                request = new CreatePurchaseInvoiceRequest(
                    request.CompanyId, request.LocationId, request.SupplierId, request.PurchaseOrderId,
                    request.InvoiceDate, request.BillNo, request.BillDate,
                    request.PaymentMode, request.CreditLimit, request.BankAccountId,
                    request.ChequeNo, request.ChequeDate, request.RefNumber, request.RefDate, request.Remarks,
                    request.Lines, request.OtherCharges, request.BillDiscountInput,
                    request.BillDiscountIsPercent, request.TotalInvoiceDiscount, request.PaidAmount,
                    Print.WantPrintA4, Print.WantPrintThermal,
                    request.InvoiceNoOverride, request.RefNumber2, SplitSummary);
            }

            using var scope = _scopeFactory.CreateScope();
            var invoiceService = scope.ServiceProvider.GetRequiredService<IPurchaseInvoiceService>();
            FreshNumberResult? fresh = null;
            PurchaseInvoiceDto saved;
            // RestoreNumberOverride runs in finally so the typed invoice number override is put
            // back even when ApplyFreshNumberAsync or the save throws. A null fresh result means
            // no renumbering happened.
            try
            {
                // null = no number was entered → backend auto-assigns as
                // DayNumber + Sequence (1-003 etc).
                fresh = await ApplyFreshNumberAsync(request);

                // Modifying a purchase is "edit the invoice, done": the client
                // reverses the old postings (with its new OldSnapshot) itself,
                // so it must NOT redo the figure-inferred payment unlink — that
                // would wipe a legitimately re-pointed bank for reasons the user
                // didn't just choose.
                if (IsModifying && EditingInvoiceId is not null)
                    saved = await invoiceService.UpdateWithSnapshotAsync(EditingInvoiceId.Value, request);
                else if (OfflineCacheManager.IsOfflineMode)
                    saved = await invoiceService.QueueAsync(request);
                else
                    saved = await invoiceService.CreateAsync(request);
            }
            finally { RestoreNumberOverride(fresh); }

            if (_appSettings.ForcedPrintWarn
                && OfflineCacheManager.ShouldPersist(PurchaseCacheScope.Snapshot))
                await OfflineCacheManager.SaveAsync(OutboxManager.PrintPendingCacheKey(saved.Id),
                    new { Purchase = true, A4 = Print.WantPrintA4, Grn = Print.WantPrintThermal });
            // mirror into Open Purchases / History without DB re-fetch
            OpenInvoices.Insert(0, new PurchaseInvoiceListItemDto(
                saved.Id, saved.InvoiceNumber, saved.InvoiceDate,
                saved.SupplierName, saved.TotalAmount, saved.PaymentMode, saved.BillNo,
                saved.BankName, saved.ChequeNo, DateTime.Now, saved.CreatedBy,
                saved.InvoiceType, saved.Status,
                saved.DayNumber, saved.TotalLineDiscount, saved.TotalInvoiceDiscount,
                saved.TaxTotal, saved.PaidAmount, saved.CreditLimit, saved.CreatedByName,
                saved.IsB2B));
            // This keeps the same 15-entry cap as the held-invoice history.
            if (OpenInvoices.Count > 15) OpenInvoices.RemoveAt(OpenInvoices.Count - 1);
            UpdateTodayStats();

            EditingInvoiceId = null;
            // Unified format: always `<DayKey>-<Sequence>` (e.g. 3-049). DayKey
            // is the global "z-day" number, so the same value monotonically
            // identifies every sale + purchase. Decimal saves keep the decimal.
            var userTag = $"[{_session.CurrentUser?.Username}]";
            // Only Posted or AdHoc counts as released; any other status falls through to the
            // pretend-offline or localhost messages.
            var released   = saved.Status == PurchaseInvoiceStatus.Posted || saved.Status == PurchaseInvoiceStatus.AdHoc;
            var wasPretending = AppConfig.Load().PretendOfflineEnabled;

            if (released)
            {
                var successPrefix = $"Purchase #{saved.InvoiceNumber} saved";
                var released2 = saved.CreditLimit; 
                if (IsInvoicePaid(saved) || PaidAmount <= 0) successPrefix = $"✅ Credit Purchase #{saved.InvoiceNumber} - {saved.CreditLimit:0.##} is fully Paid";
                else
                {
                    successPrefix = $"✅ Partial Cash complete (PI-{saved.InvoiceNumber}). {released2:0.##} sent to offline asset queue";
                }

                if (ShowSuccessAlert($"{successPrefix} {userTag}"
                                     + (fresh is null ? "" : $" Registered as #{saved.InvoiceNumber}; #{fresh.IntendedNumber} was taken meanwhile.")))
                    CloseViewedInvoice();
                else
                    AfterSave(additionalMessage:
                        fresh is null ? null : $"Someone else saved #{fresh.IntendedNumber} meanwhile — this is #{saved.InvoiceNumber}.");
            }
            else if (wasPretending)
            {
                ShowSuccessAlert($"Purchase {saved.InvoiceNumber} queued for verification "
                        + "(pretend-offline — backend was reachable). "
                        + "Disable the Localhost Mode flag in appsettings.json "
                        + "to post invoices with full accounting impact.");
            }
            else
            {
                ShowSuccessAlert($"✅ Purchase {saved.InvoiceNumber} saved " + userTag + " . Released to inventory without accounting impact. Localhost mode is on.");
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorHandler.GetMessage(ex);
            ScanNotifier.Warn();
        }
        finally
        {
            ErrorHandler.IsSetupNeeded(suppressAlert: true);
            IsBusy = false;
        }
    }
#endif

    /// <summary>
    /// A previous purchase is editable only when it's FULLY paid. Any
    /// remaining CreditLimit (un-settled supplier balance) blocks the Modify
    /// button — the user has to settle the supplier first so the reversal
    /// doesn't have to also unwind a payment.
    /// </summary>
#if LEGACY_DUPLICATE // written against PurchaseInvoiceDto, which 002 does not hold
    private static bool HasOutstandingCredit(PurchaseInvoiceDto invoice) =>
        invoice.CreditLimit > 0.01m;
#endif

    /// <summary>Drop back to a blank "New Purchase" state.</summary>
#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private void StartNew()
    {
        EditingInvoiceId = null;
        EditedOriginalBankId = null;
        IsModifying = false;
        IsViewingInvoice = false;
        ViewedInvoiceNo = null;
        LoadLines([]);
        PaidAmount = 0;
        OtherCharges = 0;
        InvoiceNoOverride = null;
        RefNumber = null;
        RefDate = null;
        Remarks = null;
        SelectedSupplier = null;
        BillDiscountInput = 0;
        BillDiscountIsPercent = false;
        _billDiscountIsPercent = false;
        IsB2B = false;
        SelectedPaymentMode = "Cash";
        _splitParts = null;
        SplitSummary = null;
        SelectedBankId = null;
        ChequeNo = null;
        ChequeDate = null;
        ErrorMessage = null;
        SuccessMessage = null;
        StatusMessage = null;
        SelectedPurchaseOrder = null;
        RecalculateTotals();
        System.Windows.Input.Keyboard.Focus(_productSearchBox);
    }
#endif

    /// <summary>Reset back to a fresh New Purchase state after a successful equal-cancel.</summary>
    private void ResetToNewEntry(string message)
    {
        // StartNew clears SuccessMessage, so the message must be set after it runs.
        StartNew();
        SuccessMessage = message;
    }

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private async Task ConfirmVoidAsync()
    {
        if (EditingInvoiceId is null) return;
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var invoiceService = scope.ServiceProvider.GetRequiredService<IPurchaseInvoiceService>();
            await invoiceService.VoidAsync(EditingInvoiceId.Value);
            ShowSuccessAlert($"Purchase  #{ViewedInvoiceNo} has been voided.");
            CloseViewedInvoice();
        }
        catch (Exception ex)
        {
            var message = ErrorHandler.GetMessage(ex);
            ErrorMessage = message;
            IsVoidPromptOpen = false;
            // If the void is blocked (most commonly because the supplier's
            // running balance is under ₹0.01 below cash paid — server error
            // message prefixed BALANCE_MISMATCH:), offer an inline adjustment
            // so the user can resolve the residue without leaving this dialog.
            // First surface the discrepancy to the operator (toast + single-blip
            // synthesised "ding-of-shame" via ScanNotifier).
            if (message.Contains("BALANCE_MISMATCH"))
            {
                SuccessMessage = null;

                ScanNotifier.ND();
            }

            // The balance adjustment is offered only when the message carries BALANCE_MISMATCH, a
            // supplier id is known and the user answers OK; a failing adjustment replaces the void
            // error with its own message.
            if (message.Contains("BALANCE_MISMATCH")
                && ViewedSupplierId is Guid sid
                && MessageBox.Show(message + "\n\nAdjust the supplier's balance to 0 now? "
                                   + "The difference will be recorded as an opposite ledger "
                                   + "entry — no change to any invoice.",
                                   "Cannot Void — Balance Mismatch",
                                   MessageBoxButton.OKCancel, MessageBoxImage.Warning)
                    == MessageBoxResult.OK)
            {
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var supplierService = scope.ServiceProvider.GetRequiredService<ISupplierService>();
                    var newDue = await supplierService.AdjustSupplierDueToZeroAsync(sid);
                    ShowSuccessAlert($"Supplier due adjusted. New balance: ₹{newDue:0.##}");
                    IsVoidPromptOpen = false;
                    ErrorMessage = null;
                }
                catch (Exception adjEx)
                {
                    ErrorMessage = ErrorHandler.GetMessage(adjEx);
                }
            }
        }
        finally { IsBusy = false; }
    }
#endif

    /// <summary>
    /// CanExecute also depends on IsPrinting, so a second print cannot start while one is running.
    /// </summary>
#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    private bool CanPrintA4(PurchaseInvoiceListItemDto? dto) => dto is not null && !IsPrinting;
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand(CanExecute = nameof(CanPrintA4))]
    private async Task PrintA4(PurchaseInvoiceListItemDto? dto)
    {
        if (dto is null) return;
        IsPrinting = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IPurchaseInvoiceService>();
            var pdf = await svc.GetA4BytesAsync(dto.Id);
            // D6 zero-pads the file name, for example 42 becomes 000042.
            var baseName = $"{dto.InvoiceNumber:D6}";
            var settings = AppConfig.Load();
            if (settings.ShowA4Preview)
            {
                PdfPreviewWindow.Show(pdf, baseName + ".pdf",
                    printer: _sessionState.A4PrinterId);
            }
            else
            {
                await PrintService.PrintAsync(pdf, baseName);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorHandler.GetMessage(ex);
            ScanNotifier.Warn();
        }
        finally { IsPrinting = false; }
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand]
    private void SetInvoiceKind(string? kind)
    {
        // Only the two known kinds are accepted; anything else is ignored.
        if (kind == PurchaseInvoiceType.Regular || kind == PurchaseInvoiceType.AdHoc)
            SelectedInvoiceKind = kind;
    }
#endif

#if LEGACY_DUPLICATE // repeats a member that stands in another piece
    [RelayCommand] private void SetDiscountModePercent() => BillDiscountIsPercent = true;
    [RelayCommand] private void SetDiscountModeAmount() => BillDiscountIsPercent = false;
#endif
}
