using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.ViewModels.Pharmacy;
using RetailPOS.Client.Wpf.ViewModels.Sales;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Client.Wpf.Views.Customers;
using RetailPOS.Domain.Branding;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Evaluated once, when the screen is built: fifteen days from that day.
    /// </summary>
    [ObservableProperty] private DateTime? quotationValidUntil = DateTime.Today.AddDays(15);

    public BankAccountChoice BankChoice { get; } = new();

    /// <summary>
    /// All database access from this screen — first load, invoice search, sale,
    /// pharmacy scans and the quotation paths — runs through one context, and
    /// two operations interleaving on it fail.
    /// <see cref="RunExclusiveAsync"/> queues them one after another.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ObservableCollection<CartLineViewModel> CartLines { get; } = [];

    public ObservableCollection<CustomerListItemDto> CustomerOptions { get; } = [];

    /// <summary>Matches shown under the search box as the cashier types.</summary>
    public ObservableCollection<CustomerListItemDto> CustomerMatches { get; } = [];

    [ObservableProperty] private string customerSearchText = string.Empty;

    public ObservableCollection<ProductListItemDto> SearchResults { get; } = [];

    public ObservableCollection<WarehouseDto> WarehouseOptions { get; } = [];

    public ObservableCollection<CategoryDto> GridCategories { get; } = [];

    public ObservableCollection<ProductListItemDto> GridProducts { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GridPageInfo), nameof(CanGoGridPrevious), nameof(CanGoGridNext))]
    [NotifyCanExecuteChangedFor(nameof(GridPreviousPageCommand), nameof(GridNextPageCommand),
        nameof(GridFirstPageCommand), nameof(GridLastPageCommand))]
    private int gridPage = 1;

    [ObservableProperty] private string gridSearchText = string.Empty;

    /// <summary>
    /// On the simple screen the Today box can collapse so the cart gets its
    /// height. Header toggle; default expanded.
    /// </summary>
    [ObservableProperty] private bool isTodaySummaryExpanded = true;

    [ObservableProperty] private bool printOnPayThermal = true;

    /// <summary>Layout customize floats these few demo rows over the grids so every block has something to show and handles to grab.</summary>
    private readonly List<CartLineViewModel> _sampleLines = [];

    [ObservableProperty] private string scanInput = string.Empty;

    public ObservableCollection<FormEntryProductOption> FormEntryProducts { get; } = [];

    /// <summary>All products offered to the form picker.</summary>
    private List<FormEntryProductOption> _allFormEntryProducts = [];

    [ObservableProperty] private string formSearchText = string.Empty;
    [ObservableProperty] private string formQtyText = "1";
    [ObservableProperty] private string formPriceText = string.Empty;
    [ObservableProperty] private string formDiscountText = "0";

    /// <summary>
    /// The same string SimplePayAsync compares against to decide whether tendered cash follows the
    /// total.
    /// </summary>
    [ObservableProperty] private string paymentMode = "Cash";

    [ObservableProperty] private string terminalDisplay = string.Empty;
    [ObservableProperty] private string cashierDisplay = string.Empty;
    [ObservableProperty] private string currentDateTimeDisplay = string.Empty;

    [ObservableProperty] private string prescriptionSearchText = string.Empty;
    public ObservableCollection<PrescriptionResultDto> PrescriptionSearchResults { get; } = [];

    /// <summary>
    /// Product and quantity of each line scanned from a prescription.
    /// </summary>
    private readonly List<(int ProductId, decimal Qty)> _linkedPrescriptionLines = [];

    /// <summary>
    /// Today's opening cash.
    /// </summary>
    [ObservableProperty] private decimal openingCashInput = 5000;

    /// <summary>Price level the whole cart sells at.</summary>
    public IReadOnlyList<PriceLevelOption> PriceLevels { get; } =
    [
        new("Retail Price",  "Units.LevelRetail"),
        new("Wholesale Price", "Units.LevelWholesale"),
        new("Special Price", "Units.LevelSpecial"),
    ];

    /// <summary>
    /// Must match one of the PriceLevels keys above.
    /// </summary>
    [ObservableProperty] private string priceLevel = "Retail Price";

    public SalesInvoiceViewModel(
        IProductApiClient productApi,
        ICustomerApiClient customerApi,
        ISalesApiClient salesApi,
        ISmsApiClient smsApi,
        IWhatsAppApiClient whatsAppApi,
        IReceiptPrinter receiptPrinter,
        UserSessionService session,
        IShiftApiClient shiftApi,
        IStockTransferApiClient warehouseApi,
        IPrescriptionApiClient prescriptionApi,
        PermissionContext permissions,
        ICategoryApiClient categoryApi,
        ISystemSettingsApiClient settingsApi,
        IReportApiClient reportApi,
        IShellNavigationService nav,
        BusinessModeContext businessMode,
        LocalizationService loc,
        INumberingApiClient numberingApi,
        IZatcaApiClient zatcaApi,
        IA4InvoicePrintService a4Print,
        SalesLayoutViewModel? layout = null,
        IInvoiceAmendApiClient? amendApi = null,
        IQuotationApiClient? quotationApi = null,
        IAccountingApiClient? accountingApi = null,
        IPharmacyApiClient? pharmacyApi = null,
        IDrugLabelPrinter? drugLabelPrinter = null,
        IProductUnitApiClient? productUnitApi = null,
        ProductUnitContext? productUnitContext = null,
        IUserManagementApiClient? userApi = null)
    {
        _userApi  = userApi;
        _unitApi = productUnitApi;
        _unitContext  = productUnitContext;
        // The price-level picker's visibility depends on the unit context, so it is re-announced
        // whenever that context changes.
        if (_unitContext is not null)
            _unitContext.Changed += (_, _) => OnPropertyChanged(nameof(ShowPriceLevel));

        // Pharmacy counter services.
        _pharmacyApi = pharmacyApi;
        _drugLabelPrinter = drugLabelPrinter;

        // Bank accounts for this till.
        _accountingApi = accountingApi;
        // Fire-and-forget. The load itself queues behind the gate, and any failure is swallowed
        // inside.
        _ = LoadBankAccountsAsync();

        // A quotation is the same selling screen saving to a different place.
        _quotationApi = quotationApi;

        _a4Print = a4Print;

        _amendApi = amendApi;

        // Without a shell-supplied layout the screen builds its own for this terminal.
        Layout = layout ?? new SalesLayoutViewModel(null, session.TerminalId, permissions.CanEdit(RetailPOS.Domain.Enums.PermissionModule.ScreenLayout));
        Layout.LayoutChanged += (_, _) =>
        {
            // The Auto height depends on the chosen density, so it has to be
            // recomputed whenever the layout changes.
            OnPropertyChanged(nameof(ProductRowHeight));
            OnPropertyChanged(nameof(CartRowHeight));
        };
        // Demo rows show only while the layout is being customised.
        Layout.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SalesLayoutViewModel.IsCustomizing))
                ShowSampleLines(Layout.IsCustomizing);
        };
        // Not awaited. The layout applies itself when it finishes loading.
        Layout.LoadAsync();

        _productApi = productApi;
        _customerApi = customerApi;
        _salesApi = salesApi;
        _smsApi = smsApi;
        _whatsAppApi = whatsAppApi;
        _receiptPrinter = receiptPrinter;
        _session = session;
        _shiftApi = shiftApi;
        _warehouseApi = warehouseApi;
        _prescriptionApi = prescriptionApi;
        _permissions = permissions;
        _categoryApi = categoryApi;
        _settingsApi = settingsApi;
        _reportApi = reportApi;
        _nav = nav;
        _businessMode = businessMode;
        _loc = loc;
        _numberingApi = numberingApi;
        _zatcaApi = zatcaApi;

        // The counter exists only for pharmacy shops with a pharmacy client, and never on the
        // quotation screen.
        if (IsPharmacyBusiness && _pharmacyApi is not null && this is not QuotationViewModel)
        {
            Pharmacy = new PharmacyCounterViewModel(_pharmacyApi);
            Pharmacy.PanelChanged += (_, panel) => ApplyPharmacyPanel(panel);
            // A pack scanned on the pharmacy counter is added through the
            // queue, like every other entry point.
            Pharmacy.PackScanned += (_, productId) => _ = RunExclusiveAsync(() => AddScannedPackProductAsync(productId));
        }

        // These texts come from the language service, so they are re-announced
        // whenever the language changes.
        WeakEvents.Language<SalesInvoiceViewModel>(_loc, this, vm =>
        {
            vm.OnPropertyChanged(nameof(CompleteSaleButtonText));
            vm.OnPropertyChanged(nameof(InvoiceNoCaption));
            vm.OnPropertyChanged(nameof(DiscountModeButtonText));
            vm.OnPropertyChanged(nameof(CartItemsHeaderText));
            vm.OnPropertyChanged(nameof(CustomerBalanceText));
            vm.OnPropertyChanged(nameof(NextInvoiceNoDisplay));
            vm.OnPropertyChanged(nameof(EntryModeButtonText));
        });

        // Each startup load waits its turn on the gate, so none of them touches the context at the
        // same time as another or as LoadBankAccountsAsync.
        _ = RunExclusiveAsync(InitializeAsync);
        _ = RunExclusiveAsync(LoadTodaySummaryAsync);
        _ = RunExclusiveAsync(RefreshHeldOrderCountAsync);
        _ = RunExclusiveAsync(RefreshNextInvoiceNoAsync);
        _ = RunExclusiveAsync(LoadPrintChoiceAsync);
        StartClock();
    }

    // ---------------------------------------------------------------
    // Quotation mode — the overridable surface
    //
    // Everything a tax invoice does differently in the quotation screen lives
    // here as small virtuals with safe tax-invoice defaults:
    //     IsQuotationMode        -> labels, numbering sequence
    //     SaveQuotationCoreAsync -> the save action and button
    //     ShowQuotationsCoreAsync -> the quotation-history action
    // ---------------------------------------------------------------

    public string CompleteSaleButtonText => IsBusy
        ? _loc["SalesInvoice.Processing"]
        : IsQuotationMode
            ? _loc["UI.Quotation.Save"]
            : _loc["SalesInvoice.CompleteSale"];

    public virtual bool IsQuotationMode => false;
    public bool IsNotQuotationMode => !IsQuotationMode;

    public string InvoiceNoCaption => IsQuotationMode
        ? _loc["UI.Quotation.No"]
        : _loc["SalesInvoice.InvoiceNo"];

    /// <summary>
    /// The quotation screen always shows history, whether or not HasHistory is set.
    /// </summary>
    public bool ShowHistoryButton => HasHistory || IsQuotationMode;

    /// <summary>Save As Quotation's body - overridden by the quotation screen.</summary>
    protected virtual Task SaveQuotationCoreAsync() => Task.CompletedTask;

    /// <summary>Opens the quotation history - overridden by the quotation screen.</summary>
    protected virtual Task ShowQuotationsCoreAsync() => Task.CompletedTask;

    /// <summary>
    /// Recalls a saved quotation into this screen: its lines, pricing level,
    /// discounts and customer. Queued behind the DB gate.
    /// </summary>
#if LEGACY_DUPLICATE // another version of LoadQuotationAsync (written against quotation fields QuotationResultDto lacks); the one in SalesInvoiceViewModel.LoadQuotation.cs stands
    public Task LoadQuotationAsync(QuotationResultDto quotation)
        => RunExclusiveAsync(async () =>
        {
            // Relies on a quotation client being supplied. Without one the preview call throws,
            // and the error ends up in the status message below.
            try
            {
                CartLines.Clear();
                // A quotation saved without a level sells at Retail.
                PriceLevel = string.IsNullOrEmpty(quotation.PriceLevel) ? "Retail Price" : quotation.PriceLevel;

                foreach (var line in quotation.Lines)
                    CartLines.Add(new CartLineViewModel(line.ProductId, ProductDisplayName(line.ProductNameEn, line.ProductNameAr), line.UnitPrice,
                        this, units: OrderUnits(null, line.UnitLevel))
                    {
                        Qty = line.Qty,
                        DiscountPercent = line.DiscountPercent,
                        UnitCostBasis = line.UnitCostBasis,
                    });

                // A customer missing from the loaded options leaves the sale as walk-in.
                SelectedCustomer = quotation.CustomerId.HasValue
                    ? CustomerOptions.FirstOrDefault(c => c.Id == quotation.CustomerId.Value)
                    : null;

                // Run after both lines and customer are in place, so the totals see the final
                // cart.
                RecalculateTotals();

                // A recalled quotation saved again gets its own number.
                QuotationNumber = null;
                NextInvoiceNo = await _quotationApi!.PreviewNextNoAsync();

                SearchText = string.Empty;
                SearchResults.Clear();
                StatusMessage = $"Quotation {quotation.QuotationNumber} loaded - complete the sale to convert it.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Could not load the quotation: " + ex.Message;
            }
        });
#endif

    /// <summary>Caption of the discount-mode toggle, in the current language.</summary>
    public string DiscountModeButtonText => IsDiscountModePercent
        ? _loc["SalesInvoice.PercentDiscount"]
        : _loc["SalesInvoice.AmountDiscount"];

    /// <summary>Preview only - the real number is drawn from the server at save time.</summary>
    public string NextInvoiceNoDisplay => NextInvoiceNo ?? _loc["SalesInvoice.InvoiceNoPending"];

    protected async Task RefreshNextInvoiceNoAsync()
    {
        try
        {
            // Without a quotation client even the quotation screen previews the sales-invoice
            // sequence.
            NextInvoiceNo = IsQuotationMode && _quotationApi is not null
                ? await _quotationApi.PreviewNextNoAsync()
                : await _numberingApi.PreviewNextNumberAsync("SalesInvoice");
        }
        catch
        {
            // Preview is cosmetic - a failure just leaves the placeholder showing.
        }
    }

    /// <summary>
    /// Runs a database-touching operation in turn with every other one (see
    /// <see cref="_dbGate"/>). Code already running inside the gate must not
    /// use this — it would wait on its own gate.
    /// </summary>
    protected async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    /// <summary>Loads the bank-account choice.</summary>
    private async Task LoadBankAccountsAsync()
    {
        if (_accountingApi is null) return;
        // Goes through the gate like every other context use. A failure only leaves the choice
        // empty.
        try { await RunExclusiveAsync(() => BankChoice.LoadAsync(_accountingApi)); }
        catch { /* optional detail - never block the screen */ }
    }

    private void FilterCustomers(string? text)
    {
        // A null or blank query lists every customer. Phone matching drops spaces on both sides,
        // so "050 12" matches "05012…".
        var query = text?.Trim() ?? string.Empty;
        var matches = string.IsNullOrEmpty(query)
            ? CustomerOptions.ToList()
            : CustomerOptions.Where(c => c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || c.Code.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (c.Phone?.Replace(" ", "").Contains(query.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) ?? false)).ToList();

        CustomerMatches.Clear();
        // Capped at 100 rows to keep the drop-down short.
        foreach (var m in matches.Take(100))
            CustomerMatches.Add(m);
        // No drop-down when the box is empty - it returns to the plain walk-in view.
        IsCustomerDropDownOpen = !string.IsNullOrEmpty(query) && CustomerMatches.Count > 0;
    }

    /// <summary>
    /// Restores the customer list and the box's text to the current selection,
    /// so typed text does not linger.
    /// </summary>
    public void ResetCustomerSearch()
    {
        // Raised for the writes below and always lowered in finally, even if a setter throws.
        _syncingCustomerPick = true;
        try
        {
            CustomerMatches.Clear();
            foreach (var c in CustomerOptions.Take(100))
                CustomerMatches.Add(c);
            // A selected customer beyond the first 100 is put at the top so the box can still show
            // it.
            if (SelectedCustomer is not null && !CustomerMatches.Contains(SelectedCustomer))
                CustomerMatches.Insert(0, SelectedCustomer);

            CustomerPick = SelectedCustomer;
            CustomerSearchText = SelectedCustomer?.Name ?? string.Empty;
            IsCustomerDropDownOpen = false;
        }
        finally
        {
            _syncingCustomerPick = false;
        }
    }

    public void PickTopCustomerMatch()
    {
        // An explicit pick wins over the top match. With neither, the selection is kept and only
        // the box is reset.
        var first = CustomerPick ?? CustomerMatches.FirstOrDefault();
        if (first is not null)
            SelectedCustomer = first;

        // The box now shows the chosen customer - drop the typed matches.
        ResetCustomerSearch();
    }

    // ---------------------------------------------------------------
    // Quick-add customer (walk-in + add anytime)
    // ---------------------------------------------------------------

    [RelayCommand]
    private async Task AddCustomer()
    {
        var typed = CustomerSearchText?.Trim();
        // The typed text is only the name when there is no chosen customer - if one is already
        // selected, the dialog should be blank rather than pre-filled with that customer's name.
        var initialName = SelectedCustomer is not null && typed == SelectedCustomer.Name ? null : typed;

        // Each code is read from its first digit onward, and the highest number plus one is padded
        // to four digits. "CUS-0042" gives 42, so the next code is "CUS-0043". A code whose tail
        // isn't all digits (e.g. "C12A") or too large for an int counts as 0. With no customers
        // the result is "CUS-0001", and past 9999 it simply grows to five digits.
        var nextCode = "CUS-" + ((CustomerOptions.Select(c =>
        {
            var digits = new string(c.Code.SkipWhile(ch => !char.IsDigit(ch)).ToArray());
            return int.TryParse(digits, out var n) ? n : 0;
        }).DefaultIfEmpty(0).Max()) + 1).ToString("0000");

        var dialog = new QuickAddCustomerWindow(_customerApi, nextCode, initialName)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        // Cancelled, or closed without a new id: the box goes back to the current customer and
        // nothing is refetched.
        if (dialog.ShowDialog() != true || dialog.CreatedCustomerId is not int newId)
        {
            ResetCustomerSearch();
            return;
        }

        try
        {
            // Re-fetch the whole list and select the newly added customer.
            var fresh = await _customerApi.SearchAsync();
            CustomerOptions.Clear();
            foreach (var c in fresh) CustomerOptions.Add(c);
            // If the new id is not in the refetched list, the previous selection is kept.
            SelectedCustomer = CustomerOptions.FirstOrDefault(c => c.Id == newId) ?? SelectedCustomer;
            StatusMessage = "Customer added: " + SelectedCustomer?.Name;
        }
        catch (Exception ex)
        {
            StatusMessage = "Customer was saved, but the list could not be refreshed: " + ex.Message;
        }
        ResetCustomerSearch();
    }

    public int ActiveGridPageSize => IsSimpleScreen ? SimpleGridPageSize : GridPageSize;
    /// <summary>
    /// Ceiling division: 1,000 products at 24 per page gives (1000 + 23) / 24 = 42 pages. The Max
    /// keeps an empty catalogue at one page, not zero.
    /// </summary>
    public int GridPageCount => Math.Max(1, (GridTotalCount + ActiveGridPageSize - 1) / ActiveGridPageSize);
    public bool CanGoGridPrevious => GridPage > 1;
    public bool CanGoGridNext => GridPage < GridPageCount;
    public bool ShowGridPager => GridTotalCount > ActiveGridPageSize;

    /// <summary>"Page 2 of 4 · 1,000 products" - cashiers lose count going next.</summary>
    public string GridPageInfo => string.Format(_loc["SalesInvoice.GridPageInfo"], GridPage, GridPageCount, GridTotalCount.ToString("N0"));

    [RelayCommand(CanExecute = nameof(CanGoGridPrevious))]
    private Task GridPreviousPage() => GoToGridPageAsync(GridPage - 1);

    [RelayCommand(CanExecute = nameof(CanGoGridNext))]
    private Task GridNextPage() => GoToGridPageAsync(GridPage + 1);

    [RelayCommand(CanExecute = nameof(CanGoGridPrevious))]
    private Task GridFirstPage() => GoToGridPageAsync(1);

    [RelayCommand(CanExecute = nameof(CanGoGridNext))]
    private Task GridLastPage() => GoToGridPageAsync(GridPageCount);

    private Task GoToGridPageAsync(int page)
    {
        // Clamped so a stale count or a last-page jump can never ask for page 0 or a page past the
        // end.
        GridPage = Math.Clamp(page, 1, GridPageCount);
        return RunExclusiveAsync(LoadGridProductsAsync);
    }

    /// <summary>
    /// How many products are active - one cheap page-of-one call. Cached while
    /// the screen is open; a failed call counts as zero.
    /// </summary>
    private async Task<int> GetCatalogueSizeAsync()
    {
        // A zero stored after a failed call is cached too, so the size is not asked again while
        // the screen stays open.
        if (_catalogueSize is { } known) return known;
        try
        {
            _catalogueSize = (await _productApi.SearchPageAsync(null, null, true, page: 1, pageSize: 1))?.TotalCount ?? 0;
        }
        catch
        {
            // Undecidable: treat as a small catalogue.
            _catalogueSize = 0;
        }
        return _catalogueSize.Value;
    }

    /// <summary>
    /// False until GetCatalogueSizeAsync has run once, because the size is still null then.
    /// </summary>
    private bool IsBigCatalogue => _catalogueSize is { } n && n > BigCatalogueThreshold;

    // ---------------------------------------------------------------
    // Simple screen — a query box that is both the scan line and the item
    // grid's filter, a full-height cart beside it, and buttons that pay.
    // Same selling operations underneath as the full screen; only the face
    // and the defaults differ.
    // ---------------------------------------------------------------

    public bool IsAdvancedScreen => !IsSimpleScreen;

    public string ScreenStyleButtonText => IsSimpleScreen
        ? _loc["SalesInvoice.AdvancedScreen"]
        : _loc["SalesInvoice.SimpleScreen"];

    [RelayCommand]
    private Task ToggleScreenStyleAsync()
        => RunExclusiveAsync(() => SetScreenStyleAsync(!IsSimpleScreen, save: true));

    private async Task SetScreenStyleAsync(bool simple, bool save)
    {
        // The simple screen always restarts its grid at page 1. The advanced screen reloads only
        // when the visual grid is open.
        IsSimpleScreen = simple;
        if (simple)
        {
            GridPage = 1;
            await LoadGridProductsAsync();
        }
        else if (IsVisualGridMode)
        {
            // The grid page size and scope change with the screen — a switch
            // while the grid is open reloads under the new rules.
            GridPage = 1;
            await LoadGridProductsAsync();
        }

        // False when applying the stored choice at startup, so reading it doesn't write it back.
        if (!save) return;
        try { await _settingsApi.SetValueAsync("Sales.ScreenStyle", simple ? "Simple" : "Advanced"); }
        catch (Exception ex)
        {
            // The screen is already switched for this session — only the
            // memory is missing. Say so rather than failing silently.
            StatusMessage = "Switched screen, but could not save the choice: " + ex.Message;
        }
    }

    /// <summary>
    /// The device-level screen choice. Saved (explicit pick wins), else the
    /// shop-type default: Arabian retail till opens simple.
    /// </summary>
    private async Task<bool> ReadSimpleScreenChoiceAsync()
    {
        string? saved = null;
        try { saved = await _settingsApi.GetValueAsync("Sales.ScreenStyle"); }
        catch { /* fall back to the default */ }

        if (string.Equals(saved, "Simple", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(saved, "Advanced", StringComparison.OrdinalIgnoreCase)) return false;
        // With no saved choice only an Arabian retail till opens simple, and every other shop
        // opens advanced.
        return AppBrand.IsArabian && _businessMode.CurrentType == BusinessType.Retail;
    }

    /// <summary>
    /// Scan line on the simple screen: resolves exactly like the advanced
    /// screen's scan. A single search hit sells at once and clears the line;
    /// several hits filter the products grid instead.
    /// </summary>
    [RelayCommand]
    private Task SimpleScanAsync() => RunExclusiveAsync(SimpleScanCoreAsync);

    private async Task SimpleScanCoreAsync()
    {
        // The query is captured before the full-screen scan runs, so the grid filter gets what the
        // cashier typed whatever that scan does to the scan line.
        var query = ScanInput.Trim();
        if (query.Length == 0) return;

        // Already inside the gate, so this calls the core scan directly; going through
        // SimpleScanAsync or RunExclusiveAsync here would wait on the gate this call holds.
        await ScanOrSearchCoreAsync();                             // full-screen logic
        if (!ShowSearchResults) return;                   // a direct sale went through

        // The simple screen shows no separate result list. Several hits go to the grid instead.
        ShowSearchResults = false;

        if (SearchResults.Count == 1)
        {
            // Core variant for the same reason: the gate is already held, and the queued command
            // would never start.
            await SelectSearchResultCoreAsync(SearchResults[0]);      // sell it and clear the line
            return;
        }

        // Also reached with zero hits, so the grid then shows the typed filter.
        ScanInput = string.Empty;
        GridSearchText = query;                                  // filtered list instead of an empty one
    }

    [RelayCommand]
    private void ClearSimpleFilter() => GridSearchText = string.Empty;

    [RelayCommand]
    private void SimpleQtyPlus()
    {
        if (SelectedSimpleLine is not { } line || BlockedWhileViewing()) return;
        line.Qty += 1;
        RecalculateTotals();
    }

    [RelayCommand]
    private void SimpleQtyMinus()
    {
        if (SelectedSimpleLine is not { } line || BlockedWhileViewing()) return;
        // Going below one removes the line instead of leaving it at zero.
        if (line.Qty > 1) line.Qty -= 1;
        else CartLines.Remove(line);
        RecalculateTotals();
    }

    [RelayCommand]
    private void SimpleDeleteLine()
    {
        // Goes through RemoveLine, unlike the minus button, which removes the line directly.
        if (SelectedSimpleLine is { } line) RemoveLine(line);
    }

    /// <summary>
    /// One tile, one sale: switch the payment mode (tendered cash follows the
    /// total), then the existing complete-sale path.
    /// </summary>
    [RelayCommand]
    private Task SimplePayAsync(string mode) => RunExclusiveAsync(async () =>
    {
        // An empty cart does nothing, and the payment mode stays as it was.
        if (CartLines.Count == 0) return;
        PaymentMode = mode;
        // Tendered cash is only raised to the total, never lowered. With a net of 87.50 and
        // nothing tendered it becomes 87.50, while 100 stays 100 so change can be given.
        if (mode == "Cash" && CashReceived < NetTotal) CashReceived = NetTotal;
        // The core path, because SimplePayAsync already holds the gate.
        await CompleteSaleCoreAsync();
    });

    /// <summary>
    /// Collapses or restores the Today box on the simple screen.
    /// </summary>
    [RelayCommand]
    private void ToggleTodaySummary() => IsTodaySummaryExpanded = !IsTodaySummaryExpanded;

    public bool ShowPrescriptionSearch => IsPharmacyBusiness && IsSearchMode;

    /// <summary>
    /// Search mode is neither the visual grid nor the form entry.
    /// </summary>
    public bool IsSearchMode => !IsVisualGridMode && !IsFormEntryMode;

    /// <summary>
    /// Caption of the entry-mode toggle.
    /// </summary>
    public string EntryModeButtonText => IsSearchMode
        ? _loc["UI.SearchModeButton"]
        : IsFormEntryMode ? _loc["UI.VisualGrid"] : _loc["UI.BarcodeModeButton"];

    // B2C / B2B switch — Arabian tax invoices only. A B2B invoice needs a
    // customer with a VAT number.
    public bool ShowB2BSwitch => AppBrand.IsArabian;
    public bool IsB2C => !IsB2B;

    [RelayCommand]
    private void SetInvoiceKind(string kind)
    {
        // A B2B tax invoice carries the buyer's VAT registration - a customer
        // without one is refused.
        if (kind == "B2B" && !_customerHasVat)
        {
            StatusMessage = "A B2B tax invoice needs the customer's VAT number - choose a business customer with a VAT number, or switch to B2C.";
            // A counter rather than a flag, so every refusal raises a new value even when the last
            // one hasn't been reset.
            ShakeSignal++;
            IsB2B = false;
            return;
        }

        // Any kind other than "B2B" means B2C.
        IsB2B = kind == "B2B";
    }

    /// <summary>
    /// Whether the customer has a VAT number - what a B2B tax invoice is FOR.
    /// </summary>
    private async Task LoadCustomerVatAsync(int? customerId)
    {
        // Cleared first, so no customer or a failed lookup both leave B2B off.
        _customerHasVat = false;
        if (customerId is { } id)
        {
            try
            {
                var customer = await _customerApi.GetByIdAsync(id);
                _customerHasVat = !string.IsNullOrWhiteSpace(customer?.VatNumber);
            }
            catch
            {
                // The screen works without it - B2B just stays off.
            }
        }

        // The invoice kind follows the customer: one with a VAT number switches to B2B, and one
        // without it switches back to B2C.
        IsB2B = _customerHasVat;
    }

    // ---------------------------------------------------------------
    // What prints after a sale — Thermal and A4 are checkboxes. The pair is
    // remembered per terminal.
    // ---------------------------------------------------------------

    /// <summary>Settings key for the post-sale receipt — per till, since printers differ per terminal.</summary>
    private string PrintChoiceKey => $"Sales.PrintAfterSale.T{_session.TerminalId}";

    /// <summary>
    /// Reads the saved pair. With nothing saved, or on a failed read, the
    /// defaults stay (Thermal on).
    /// </summary>
    private async Task LoadPrintChoiceAsync()
    {
        try
        {
            var saved = await _settingsApi.GetValueAsync(PrintChoiceKey);
            if (!string.IsNullOrWhiteSpace(saved))
            {
                // Matched by substring, so "Thermal,A4" turns both on, and a saved value naming
                // neither turns both off. A blank or whitespace value counts as nothing saved.
                PrintOnPayThermal = saved.Contains("Thermal", StringComparison.OrdinalIgnoreCase);
                PrintOnPayA4 = saved.Contains("A4", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { /* keep defaults */ }

        // Set even when the read failed, so the defaults count as the loaded choice.
        _printChoiceLoaded = true;
    }
}
