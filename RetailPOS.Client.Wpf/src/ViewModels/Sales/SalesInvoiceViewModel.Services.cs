using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Client.Wpf.ViewModels.Shared;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
    protected readonly IProductApiClient _productApi;
    private readonly ICustomerApiClient _customerApi;
    private readonly ISalesApiClient _salesApi;
    private readonly ISmsApiClient _smsApi;
    private readonly IWhatsAppApiClient _whatsAppApi;
    private readonly IReceiptPrinter _receiptPrinter;
    protected readonly UserSessionService _session;
    private readonly IShiftApiClient _shiftApi;
    private readonly IStockTransferApiClient _warehouseApi;
    private readonly IPrescriptionApiClient _prescriptionApi;
    protected readonly PermissionContext _permissions;
    private readonly ICategoryApiClient _categoryApi;
    private readonly ISystemSettingsApiClient _settingsApi;
    private readonly IReportApiClient _reportApi;
    protected readonly IShellNavigationService _nav;
    private readonly BusinessModeContext _businessMode;
    protected readonly LocalizationService _loc;
    private readonly INumberingApiClient _numberingApi;
    private readonly IZatcaApiClient _zatcaApi;
    protected readonly IQuotationApiClient? _quotationApi;
    private int? _sourceQuotationId;
    /// <summary>
    /// Defaults to 15 days from the date the view model is created.
    /// </summary>
#if LEGACY_DUPLICATE
    [ObservableProperty] private DateTime? quotationValidUntil = DateTime.Today.AddDays(15);
#endif

    [ObservableProperty] private string? nextInvoiceNo;

    private IAccountingApiClient? _accountingApi;

    // Optional services the constructor takes (unit packs and prices, pharmacy counter, approvers).
    private readonly IUserManagementApiClient? _userApi;
    private readonly IProductUnitApiClient? _unitApi;
    private readonly ProductUnitContext? _unitContext;
    private readonly IPharmacyApiClient? _pharmacyApi;
    private readonly IDrugLabelPrinter? _drugLabelPrinter;

    /// <summary>The pharmacy counter (patient, doctor, panel, scanned packs); null outside pharmacy shops.</summary>
    public RetailPOS.Client.Wpf.ViewModels.Pharmacy.PharmacyCounterViewModel? Pharmacy { get; }

    /// <summary>Active products counted once by GetCatalogueSizeAsync; null until then.</summary>
    private int? _catalogueSize;
    /// <summary>Above this many active products the item lists search the server instead of loading everything.</summary>
    private const int BigCatalogueThreshold = 1000;
    /// <summary>Cards a page of the advanced screen's visual grid.</summary>
    private const int GridPageSize = 24;
    /// <summary>Cards a page of the simple screen's grid: its layout's columns × rows.</summary>
    private int SimpleGridPageSize => Math.Max(1, Layout.Current.Simple.PageSize);
    /// <summary>Pending debounced searches of the form picker and the grid filter.</summary>
    private CancellationTokenSource? _formSearchDelay;
    private CancellationTokenSource? _gridSearchDelay;

    /// <summary>
    /// Initial and maximum count of 1, so at most one operation holds the gate at any time.
    /// </summary>
#if LEGACY_DUPLICATE
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public BankAccountChoice BankChoice { get; } = new BankAccountChoice();

    public ObservableCollection<CartLineViewModel> CartLines { get; } = new();
    public ObservableCollection<CustomerListItemDto> CustomerOptions { get; } = new();
#endif
    [ObservableProperty] private CustomerListItemDto? customerPick;
#if LEGACY_DUPLICATE
    [ObservableProperty] private string customerSearchText = string.Empty;
    public ObservableCollection<CustomerListItemDto> CustomerMatches { get; } = new();
#endif
    [ObservableProperty] private bool isCustomerDropDownOpen;
    private bool _syncingCustomerPick;
#if LEGACY_DUPLICATE
    public ObservableCollection<ProductListItemDto> SearchResults { get; } = new();
#endif

    [ObservableProperty] private bool isVisualGridMode;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPrescriptionSearch))] private bool isFormEntryMode;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsB2C))] private bool isB2B;
#if LEGACY_DUPLICATE
    public ObservableCollection<WarehouseDto> WarehouseOptions { get; } = new();
    public ObservableCollection<CategoryDto> GridCategories { get; } = new();
    public ObservableCollection<ProductListItemDto> GridProducts { get; } = new();

    [ObservableProperty] private bool isTodaySummaryExpanded = true;
#endif
    [ObservableProperty] private bool printOnPayA4;
#if LEGACY_DUPLICATE
    [ObservableProperty] private bool printOnPayThermal = true;
#endif
    private bool _printChoiceLoaded;

    private bool _customerHasVat;

#if LEGACY_DUPLICATE
    private readonly List<CartLineViewModel> _sampleLines = new();

    [ObservableProperty] private string scanInput = string.Empty;

    public ObservableCollection<FormEntryProductOption> FormEntryProducts { get; } = new();
    private List<FormEntryProductOption> _allFormEntryProducts = new();

    [ObservableProperty] private string formSearchText = string.Empty;
    [ObservableProperty] private string formQtyText = "1";
    [ObservableProperty] private string formPriceText = string.Empty;
    [ObservableProperty] private string formDiscountText = "0";
#endif
    [ObservableProperty] private FormEntryProductOption? selectedFormProduct;
    [ObservableProperty] private bool isFormDropDownOpen;

#if LEGACY_DUPLICATE
    [ObservableProperty] private string paymentMode = "Cash";

    [ObservableProperty] private string terminalDisplay = string.Empty;
    [ObservableProperty] private string cashierDisplay = string.Empty;
    [ObservableProperty] private string currentDateTimeDisplay = string.Empty;
    public ObservableCollection<RetailPOS.Application.DTOs.PrescriptionResultDto> PrescriptionSearchResults { get; }
        = new();
    [ObservableProperty] private string prescriptionSearchText = string.Empty;

    private readonly List<(int pid, decimal qty)> _linkedPrescriptionLines = new();
#endif
    [ObservableProperty] private System.Nullable<int> loadedPrescriptionId;
    [ObservableProperty] private string? loadedPrescriptionPatientName;
    /// <summary>
    /// Pre-filled opening cash amount offered when a shift must be opened.
    /// </summary>
#if LEGACY_DUPLICATE
    [ObservableProperty] private decimal openingCashInput = 5000m;
#endif
    private int? _resumingHeldInvoiceId;

    [ObservableProperty] private bool isBusy;

    [ObservableProperty] private int shakeSignal;

    [ObservableProperty] private bool sendWhatsAppReceipt;

    [ObservableProperty] private bool sendSmsReceipt;

    [ObservableProperty] private string? customerPhoneForReceipt;
    [ObservableProperty] private System.Nullable<int> openShiftId;
    [ObservableProperty] private bool needsShiftOpen;

    protected readonly IA4InvoicePrintService _a4Print;

    protected bool _chargesExactHalalas;

#if LEGACY_DUPLICATE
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
        IAccountingApiClient? accountingApi = null)
    {
        _accountingApi = accountingApi;
        // Starts before the remaining dependencies are assigned; it only needs _accountingApi, set
        // on the line above. It also takes the _dbGate queue ahead of the RunExclusiveAsync calls
        // below, so the bank-account load runs first.
        _ = LoadBankAccountsAsync();
        _quotationApi = quotationApi;
        _a4Print = a4Print;
        _amendApi = amendApi;

        // Falls back to a layout built from the session's terminal when none is injected, so
        // Layout is never null after construction.
        Layout = layout ?? new SalesLayoutViewModel(null, session.TerminalId, false, null);
        // Row heights come from the layout, so they must be re-raised when it changes for bound
        // rows to resize.
        Layout.LayoutChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(ProductRowHeight));
            OnPropertyChanged(nameof(CartRowHeight));
        };
        Layout.PropertyChanged += (_, e) =>
        {
            // Sample lines are shown only while the layout is in customizing mode and are hidden
            // when it leaves that mode.
            if (e.PropertyName == "IsCustomizing")
                ShowSampleLines(Layout.IsCustomizing);
        };
        // Fire-and-forget, and not run through _dbGate, so the layout load can overlap the queued
        // server calls.
        _ = Layout.LoadAsync();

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

        // Subscribed weakly so the localization service does not keep this view model alive. The
        // handler gets the instance as vm instead of capturing this. Every localized text property
        // is re-raised when the language changes.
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

        // Each startup load is queued through RunExclusiveAsync, so they run one at a time, each
        // starting only after the previous holder of _dbGate releases it. The tasks are discarded,
        // so any exception after the gate is released is not observed here.
        _ = RunExclusiveAsync(InitializeAsync);
        _ = RunExclusiveAsync(LoadTodaySummaryAsync);
        _ = RunExclusiveAsync(RefreshHeldOrderCountAsync);
        _ = RunExclusiveAsync(RefreshNextInvoiceNoAsync);
        _ = RunExclusiveAsync(LoadPrintChoiceAsync);
        StartClock();
    }

    /// <summary>
    /// Changes with IsBusy, so IsBusy changes must also raise this property for the button text to
    /// update.
    /// </summary>
    public string CompleteSaleButtonText => IsBusy
        ? _loc["SalesInvoice.Processing"]
        : IsQuotationMode ? _loc["UI.Quotation.Save"] : _loc["SalesInvoice.CompleteSale"];

    /// <summary>
    /// False here. A derived type overrides it to switch captions, numbering and the save path to
    /// quotations.
    /// </summary>
    public virtual bool IsQuotationMode => false;

    public bool IsNotQuotationMode => !IsQuotationMode;

    public string InvoiceNoCaption => IsQuotationMode
        ? _loc["UI.Quotation.No"]
        : _loc["SalesInvoice.InvoiceNo"];

    /// <summary>
    /// In quotation mode the history button shows even with no history.
    /// </summary>
    public bool ShowHistoryButton => HasHistory || IsQuotationMode;

    protected virtual Task SaveQuotationCoreAsync() => Task.CompletedTask;

    protected virtual Task ShowQuotationsCoreAsync() => Task.CompletedTask;

    public string DiscountModeButtonText => IsDiscountModePercent
        ? _loc["SalesInvoice.PercentDiscount"]
        : _loc["SalesInvoice.AmountDiscount"];
#endif

    private readonly IInvoiceAmendApiClient? _amendApi;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsViewingInvoice), nameof(IsNotViewingInvoice), nameof(ViewedInvoiceSummary), nameof(ViewedInvoiceNote), nameof(CanModifyViewed))]
    private SalesInvoiceResultDto? viewedInvoice;
    private ShiftInvoiceDto? _viewedListItem;

    [ObservableProperty] private CategoryDto? selectedGridCategory;
    [ObservableProperty] private bool showSearchResults;
    [ObservableProperty] private bool pricesIncludeVat;

    [ObservableProperty] private CustomerListItemDto? selectedCustomer;
    [ObservableProperty] private decimal customerBalance;
    [ObservableProperty] private WarehouseDto? selectedWarehouse;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private bool showNoteEntry;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private int heldOrderCount;
    private IReadOnlyList<PaymentPartDto>? _splitParts;
    [ObservableProperty] private string? splitSummary;

    public bool IsPharmacyBusiness => _businessMode.CurrentType == BusinessType.Pharmacy;
    [ObservableProperty] private decimal todayTotalSales;
    [ObservableProperty] private int todayOrderCount;
    [ObservableProperty] private decimal todayTotalDiscount;
    [ObservableProperty] private decimal todayTotalTax;
    [ObservableProperty] private decimal todayNetSales;
    [ObservableProperty] private decimal todayAverageOrder;

    [ObservableProperty] private decimal overallDiscountAmount;
    [ObservableProperty] private bool isDiscountModePercent;
    [ObservableProperty] private decimal discountPercentInput;

    [ObservableProperty] private decimal cashReceived;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PrintA4Command)),
     NotifyCanExecuteChangedFor(nameof(PrintDeliveryNoteCommand))]
    private System.Nullable<int> lastCompletedInvoiceId;

    private DispatcherTimer? _clockTimer;
    private EventHandler? _clockTick;

    /// <summary>
    /// Until the first preview arrives, or when every refresh has failed, a localized pending
    /// caption is shown instead of a number.
    /// </summary>
#if LEGACY_DUPLICATE
    public string NextInvoiceNoDisplay => NextInvoiceNo ?? _loc["SalesInvoice.InvoiceNoPending"];

    // Live next-number preview for the invoice screen.
    protected async Task RefreshNextInvoiceNoAsync()
    {
        try
        {
            // Quotation numbering is used only when in quotation mode and a quotation client was
            // supplied. Otherwise the sales-invoice sequence is previewed, even in quotation mode
            // without that client.
            string next = IsQuotationMode && _quotationApi != null
                ? await _quotationApi.PreviewNextNoAsync()
                : await _numberingApi.PreviewNextNumberAsync("SalesInvoice");
            // Set only after a successful call, so a failure leaves the previous number in place.
            NextInvoiceNo = next;
        }
        catch
        {
            // pure cosmetic preview: a failed refresh never blocks or unsets anything
        }
    }

    /// <summary>
    /// Serializes server calls through a one-slot semaphore: a second caller waits until the first
    /// operation finishes. The slot is released in finally, so an operation that throws still lets
    /// the next caller in, and the exception goes back to the awaiting caller. Calling this again
    /// from inside an operation would wait on itself forever, because the gate is not reentrant.
    /// </summary>
    protected async Task RunExclusiveAsync(Func<Task> operation)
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

    private async Task LoadBankAccountsAsync()
    {
        // The accounting client is optional. Without it no bank accounts are loaded and the choice
        // stays empty.
        if (_accountingApi is null)
            return;

        try
        {
            await RunExclusiveAsync(() => BankChoice.LoadAsync(_accountingApi));
        }
        catch
        {
            // optional accounts endpoint; a failed load just leaves the dropdown as-is
        }
    }
#endif
}
