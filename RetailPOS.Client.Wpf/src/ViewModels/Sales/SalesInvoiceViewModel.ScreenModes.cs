using CommunityToolkit.Mvvm.ComponentModel;
using A = RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>
/// الفاتورة الاحترافية - شاشة المبيعات الموحدة
/// </summary>
public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
    // ===== نمط شاشة الأزرار =====
#if LEGACY_DUPLICATE
    [ObservableProperty] private bool _isVisualGridMode = false;

    // حقول التقسيم الديناميكي
    [NotifyPropertyChangedFor(nameof(GridPageInfo))]
    [NotifyPropertyChangedFor(nameof(CanGoGridPrevious))]
    [NotifyPropertyChangedFor(nameof(CanGoGridNext))]
    [NotifyCanExecuteChangedFor(nameof(GridPreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GridNextPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GridFirstPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GridLastPageCommand))]
    [ObservableProperty] private int _gridPage = 1;
#endif
    /// <summary>
    /// Page count, pager visibility and all four paging commands depend on the total, so each is
    /// re-raised here. The current page alone does not change the page count.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(GridPageInfo))]
    [NotifyPropertyChangedFor(nameof(GridPageCount))]
    [NotifyPropertyChangedFor(nameof(CanGoGridPrevious))]
    [NotifyPropertyChangedFor(nameof(CanGoGridNext))]
    [NotifyPropertyChangedFor(nameof(ShowGridPager))]
    [NotifyCanExecuteChangedFor(nameof(GridPreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GridNextPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GridFirstPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(GridLastPageCommand))]
    [ObservableProperty] private int _gridTotalCount = 0;
#if LEGACY_DUPLICATE
    [ObservableProperty] private string _gridSearchText = string.Empty;
#endif

    // ===== نمط الشاشة الافتراضي B2C =====
    // true = شكل بسيط (الشبكة + السلة + الدفع) | false = شكل كامل (كل أقسام الفاتورة)
    [NotifyPropertyChangedFor(nameof(IsAdvancedScreen))]
    [NotifyPropertyChangedFor(nameof(ScreenStyleButtonText))]
    [NotifyPropertyChangedFor(nameof(ActiveGridPageSize))]
    [NotifyPropertyChangedFor(nameof(GridPageCount))]
    [NotifyPropertyChangedFor(nameof(ShowGridPager))]
    [NotifyPropertyChangedFor(nameof(GridPageInfo))]
    [ObservableProperty] private bool _isSimpleScreen = true;

    // ===== سطر السلة المحدد لإزالته في الشاشة المبسطة =====
    [ObservableProperty] private CartLineViewModel? _selectedSimpleLine;

    /// <summary>
    /// Switching form entry re-raises whether the prescription search is shown.
    /// </summary>
#if LEGACY_DUPLICATE
    [NotifyPropertyChangedFor(nameof(ShowPrescriptionSearch))]
    [ObservableProperty] private bool _isFormEntryMode = false;

    [ObservableProperty] private bool _isTodaySummaryExpanded = true;

    /// <summary>
    /// IsB2C has no field of its own. It is raised from this flag, so the two always change
    /// together.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsB2C))]
    [ObservableProperty] private bool _isB2B = false;

    /// <summary>
    /// These are two independent flags, both off at start, so thermal, A4, both or neither may be
    /// chosen.
    /// </summary>
    [ObservableProperty] private bool _printOnPayThermal = false;
    [ObservableProperty] private bool _printOnPayA4 = false;

    /// <summary>
    /// Setting this, or clearing it to null, re-raises both view-mode flags and the summary, note
    /// and modify permission that depend on it.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsViewingInvoice))]
    [NotifyPropertyChangedFor(nameof(IsNotViewingInvoice))]
    [NotifyPropertyChangedFor(nameof(ViewedInvoiceSummary))]
    [NotifyPropertyChangedFor(nameof(ViewedInvoiceNote))]
    [NotifyPropertyChangedFor(nameof(CanModifyViewed))]
    [ObservableProperty] private A.SalesInvoiceResultDto? _viewedInvoice;

    [ObservableProperty] private A.CategoryDto? _selectedGridCategory;

    [ObservableProperty] private bool _pricesIncludeVat = false;

    [ObservableProperty] private RetailPOS.Client.Wpf.ViewModels.Sales.FormEntryProductOption? _selectedFormProduct;

    [ObservableProperty] private string _formSearchText = string.Empty;
    /// <summary>
    /// The entry boxes hold their values as text. A fresh entry starts at one unit with zero price
    /// and zero discount.
    /// </summary>
    [ObservableProperty] private string _formQtyText = "1";
    [ObservableProperty] private string _formPriceText = "0";
    [ObservableProperty] private string _formDiscountText = "0";

    [ObservableProperty] private bool _isFormDropDownOpen;

    // ===== Customer Search & B2B Credit controls =====
    [ObservableProperty] private RetailPOS.Application.DTOs.CustomerListItemDto? _selectedCustomer;

    [ObservableProperty] private decimal _customerBalance = 0m;

    // ===== Location selection =====
    [ObservableProperty] private RetailPOS.Application.DTOs.WarehouseDto? _selectedWarehouse;

    // ===== Overall discount =====
    [ObservableProperty] private decimal _overallDiscountAmount = 0m;

    [ObservableProperty] private string _scanInput = string.Empty;
    [ObservableProperty] private bool _showSearchResults;
#endif
}
