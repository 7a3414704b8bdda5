using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

/// <summary>
/// The purchase invoice screen's services, lists and working state, and its constructor; the
/// other pieces hold the commands and rules that use them.
/// </summary>
public partial class PurchaseInvoiceViewModel
{
    private readonly IPurchaseInvoiceApiClient _purchaseApi;
    private readonly ISupplierApiClient _supplierApi;
    private readonly IProductApiClient _productApi;
    private readonly ICategoryApiClient _categoryApi;
    private readonly IStockTransferApiClient _warehouseApi;
    private readonly IPurchaseOrderApiClient _orderApi;
    private readonly ISystemSettingsApiClient _settingsApi;
    private readonly IA4InvoicePrintService _a4Print;
    private readonly UserSessionService? _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private readonly BusinessModeContext _businessMode;
    /// <summary>Reads GS1 batch barcodes (batch, expiry, GTIN, serial) for the batch scan line.</summary>
    private readonly IControlledSubstanceApiClient _gs1Api;

    /// <summary>One database operation at a time: every load and save queues on this gate.</summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>The history row of the bill open read-only, kept for its print and void actions.</summary>
    private PurchaseHistoryItemDto? _viewedListItem;
    /// <summary>The held draft this bill was resumed from; it is dropped once the bill saves.</summary>
    private string? _resumedDraftId;
    /// <summary>The saved bill being modified: its id, number, reason, date and purchase order.</summary>
    private (int InvoiceId, string InvoiceNo, string Reason, DateTime PaymentDate, int? OrderId)? _modifying;
    private bool _supplierHasVat;
    private IReadOnlyList<PaymentPartDto>? _splitParts;
    private List<FormEntryProductOption> _allFormEntryProducts = new();
    private bool _syncingSupplierPick;
    private readonly List<PurchaseLineViewModel> _sampleLines = new();
    private bool _printChoiceLoaded;

    public ObservableCollection<PurchaseLineViewModel> CartLines { get; } = new();
    public ObservableCollection<ProductListItemDto> SearchResults { get; } = new();
    public ObservableCollection<SupplierListItemDto> SupplierOptions { get; } = new();
    public ObservableCollection<SupplierListItemDto> SupplierMatches { get; } = new();
    public ObservableCollection<WarehouseDto> WarehouseOptions { get; } = new();
    public ObservableCollection<PurchaseOrderListItemDto> OpenOrderOptions { get; } = new();
    public ObservableCollection<CategoryDto> GridCategories { get; } = new();
    public ObservableCollection<ProductListItemDto> GridProducts { get; } = new();
    public ObservableCollection<FormEntryProductOption> FormEntryProducts { get; } = new();
    public BankAccountChoice BankChoice { get; } = new();

    [ObservableProperty] private string? nextInvoiceNo;
    [ObservableProperty] private string? successMessage;
    [ObservableProperty] private int heldDraftCount;
    [ObservableProperty] private bool isTodaySummaryVisible = true;
    [ObservableProperty] private int todayBillCount;
    [ObservableProperty] private decimal todayPurchaseTotal;
    [ObservableProperty] private bool isVisualGridMode;
    [ObservableProperty] private bool isFormEntryMode;
    [ObservableProperty] private CategoryDto? selectedGridCategory;
    [ObservableProperty] private FormEntryProductOption? selectedFormProduct;

    /// <summary>The number shown on the bill: the open bill's own while viewing, else the next one.</summary>
    /// <summary>The payment modes a bill can carry; the names PaymentMode parses on save.</summary>
    public IReadOnlyList<string> PaymentModeOptions { get; } = ["Cash", "Card", "Bank", "Credit", "Split"];

    /// <summary>True while a saved bill is being modified.</summary>
    public bool IsModifying => _modifying is not null;

    public string SupplierLabel => _businessMode.Terminology.SupplierLabel;

    /// <summary>Neither the visual grid nor the form entry: the scan/search line.</summary>
    public bool IsSearchMode => !IsVisualGridMode && !IsFormEntryMode;

    public string EntryModeButtonText => IsVisualGridMode ? "Search" : "Grid";

    /// <summary>Products take the stored share of the height in grid mode; the cart the rest.</summary>
    public System.Windows.GridLength ProductRowHeight => IsVisualGridMode
        ? new System.Windows.GridLength(Layout.Current.ProductAreaShare ?? 2, System.Windows.GridUnitType.Star)
        : System.Windows.GridLength.Auto;

    public System.Windows.GridLength CartRowHeight =>
        IsVisualGridMode && Layout.Current.ProductAreaShare is { } share
            ? new System.Windows.GridLength(1 - share, System.Windows.GridUnitType.Star)
            : new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);

    public string NextInvoiceNoDisplay => ViewedInvoice?.InvoiceNo ?? NextInvoiceNo ?? _loc["SalesInvoice.InvoiceNoPending"];

    public PurchaseInvoiceViewModel(
        IPurchaseInvoiceApiClient purchaseApi,
        ISupplierApiClient supplierApi,
        IProductApiClient productApi,
        ICategoryApiClient categoryApi,
        IStockTransferApiClient warehouseApi,
        IPurchaseOrderApiClient orderApi,
        ISystemSettingsApiClient settingsApi,
        IA4InvoicePrintService a4Print,
        IControlledSubstanceApiClient gs1Api,
        BusinessModeContext businessMode,
        UserSessionService session,
        PermissionContext permissions,
        LocalizationService loc,
        PurchaseLayoutViewModel? layout = null)
    {
        _purchaseApi = purchaseApi;
        _supplierApi = supplierApi;
        _productApi = productApi;
        _categoryApi = categoryApi;
        _warehouseApi = warehouseApi;
        _orderApi = orderApi;
        _settingsApi = settingsApi;
        _a4Print = a4Print;
        _gs1Api = gs1Api;
        _businessMode = businessMode;
        _session = session;
        _permissions = permissions;
        _loc = loc;

        InitializeMirror(layout);
        // The first load queues behind the print-choice load on the same gate.
        _ = RunExclusiveAsync(InitializeAsync);
    }

    /// <summary>Runs one database operation at a time; a failure ends in the status line.</summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { _dbGate.Release(); }
    }

    private async Task RefreshNextInvoiceNoAsync()
    {
        try { NextInvoiceNo = await _purchaseApi.PreviewNextInvoiceNoAsync(); }
        catch { NextInvoiceNo = null; }
    }

    /// <summary>Today's bills on this screen: how many and their total, from the purchase history.</summary>
    private async Task LoadTodaySummaryAsync()
    {
        try
        {
            var today = await _purchaseApi.SearchHistoryAsync(DateTime.Today, DateTime.Today, null);
            var kept = today.Where(b => b.Status != "Cancelled").ToList();
            TodayBillCount = kept.Count;
            TodayPurchaseTotal = kept.Sum(b => b.TotalAmount);
        }
        catch
        {
            // The summary is informational; the screen works without it.
        }
    }

    private Task PrintPurchaseInvoiceAsync(int invoiceId) => _a4Print.ShowPurchaseInvoiceAsync(invoiceId);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _dbGate.Dispose();
    }
}
