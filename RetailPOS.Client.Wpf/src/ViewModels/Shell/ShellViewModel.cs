using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Services.MultiPc;
using RetailPOS.Client.Wpf.ViewModels.Catering;
using RetailPOS.Client.Wpf.ViewModels.Customers;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;
using RetailPOS.Client.Wpf.ViewModels.Reports;
using RetailPOS.Client.Wpf.ViewModels.Restaurant;
using RetailPOS.Client.Wpf.Views.Auth;
using RetailPOS.Domain.Enums;
using System.Windows;
using System.Windows.Threading;

namespace RetailPOS.Client.Wpf.ViewModels.Shell;

public partial class ShellViewModel : ObservableObject, IShellNavigationService, IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly UserSessionService _session;
    private readonly BusinessModeContext _businessMode;
    private readonly CountryContext _country;
    private readonly ProductionModuleContext _productionModule;
    private readonly ProductUnitContext? _unitContext;
    private readonly QuickTankSaleModuleContext _quickTankSaleModule;
    private readonly FuelWorkflowModeContext _fuelWorkflowMode;
    private readonly PermissionContext _permissions;
    private readonly IMobileSyncBackgroundService _mobileSyncBackground;
    private readonly LicenseGateService _licenseGate;
    private readonly IAnimationSettingsService _animationSettings;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly LocalizationService _loc;
    private readonly ISystemSettingsApiClient _settingsApi;
    private IServiceScope? _currentScope;

    [ObservableProperty] private int pendingSyncCount;
    [ObservableProperty] private string? licenseExpiryWarning;
    [ObservableProperty] private bool isShiftOpen;

    private readonly DispatcherTimer _shiftCheckTimer;
    private readonly DispatcherTimer _licenseCheckTimer;

    [ObservableProperty] private bool isSidebarCollapsed;
    [ObservableProperty] private bool isFocusMode;

    private readonly RibbonStyleService _ribbonStyle;
    private readonly QuickAccessService _quickAccess;

    private void AddCateringNav(List<NavItem> catering)
    {
        // The catering dashboard shows with either calendar or booking rights.
        if (_permissions.CanView(PermissionModule.CateringCalendar) || _permissions.CanView(PermissionModule.CateringBooking))
            catering.Add(new NavItem(_loc["Nav.Cat.Dashboard"], "", () => CreateInNewScope<CateringDashboardViewModel>(), key: "CateringDashboard"));
        if (_permissions.CanView(PermissionModule.CateringBooking))
        {
            catering.Add(new NavItem(_loc["Nav.Cat.NewBooking"], "", () => CreateInNewScope<CateringBookingWizardViewModel>(), key: "CateringNewBooking"));
            catering.Add(new NavItem(_loc["Nav.Cat.Calendar"], "", () => CreateInNewScope<CateringCalendarViewModel>(), key: "CateringCalendar"));
            catering.Add(new NavItem(_loc["Nav.Cat.Events"], "", () => CreateInNewScope<CateringEventsViewModel>(), key: "CateringEvents"));
        }
        if (_permissions.CanView(PermissionModule.CateringBilling))
            catering.Add(new NavItem(_loc["Nav.Cat.Billing"], "", () => CreateInNewScope<CateringBillingViewModel>(), key: "CateringBilling"));
        if (_permissions.CanView(PermissionModule.CateringKitchen))
            catering.Add(new NavItem(_loc["Nav.Cat.Kitchen"], "", () => CreateInNewScope<CateringKitchenViewModel>(), key: "CateringKitchen"));
        if (_permissions.CanView(PermissionModule.CateringResources))
        {
            catering.Add(new NavItem(_loc["Nav.Cat.EventDay"], "", () => CreateInNewScope<CateringResourcesViewModel>(), key: "CateringEventDay"));
            catering.Add(new NavItem(_loc["Nav.Cat.Staff"], "", () => CreateInNewScope<CateringStaffViewModel>(), key: "CateringStaff"));
            catering.Add(new NavItem(_loc["Nav.Cat.HireItems"], "", () => CreateInNewScope<CateringHireItemsViewModel>(), key: "CateringHireItems"));
        }
        if (_permissions.CanView(PermissionModule.CateringMenu))
        {
            catering.Add(new NavItem(_loc["Nav.Cat.Dishes"], "", () => CreateInNewScope<CateringDishesViewModel>(), key: "CateringDishes"));
            catering.Add(new NavItem(_loc["Nav.Cat.Packages"], "", () => CreateInNewScope<CateringPackagesViewModel>(), key: "CateringPackages"));
        }
        // The client ledger reuses the customer ledger screen and its permission.
        if (_permissions.CanView(PermissionModule.CustomerLedger))
            catering.Add(new NavItem(_loc["Nav.Cat.ClientLedger"], "", () => CreateInNewScope<CustomerLedgerViewModel>(), key: "CateringClientLedger"));
        if (_permissions.CanView(PermissionModule.CateringSetup))
            catering.Add(new NavItem(_loc["Nav.Cat.Setup"], "", () => CreateInNewScope<CateringSetupViewModel>(), key: "CateringSetup"));
    }

    [RelayCommand]
    private void ToggleFocusMode()
    {
        IsFocusMode = !IsFocusMode;
    }

    public bool AnimationsEnabled => _animationSettings.AnimationsEnabled;

    /// <summary>Client-server link status — null when the service is not registered.</summary>
    public ConnectionMonitorService? Connection { get; }

    [ObservableProperty] private string shiftStatusText = "Checking shift...";

    /// <summary>
    /// At most one <see cref="RefreshShiftStatusAsync"/> at a time. The refresh runs from a 20-second
    /// timer AND from every <see cref="ShiftSignal"/>; a refresh that finds one already running simply skips.
    /// </summary>
    private readonly SemaphoreSlim _shiftCheckGate = new(1, 1);

    /// <summary>
    /// The list order sets the fallback: the first entry left after brand filtering is the one used
    /// when Urdu is not offered.
    /// </summary>
    public List<LanguageOption> AvailableLanguages { get; } = new List<LanguageOption>
    {
        new LanguageOption(AppLanguage.English, "English"),
        new LanguageOption(AppLanguage.Urdu, "اردو"),
        new LanguageOption(AppLanguage.Arabic, "العربية"),
    }.Where(o => RetailPOS.Domain.Branding.AppBrand.UiLanguages.Contains(o.Value.ToString())).ToList();

    [ObservableProperty] private List<NavItem> ribbonItems = new();
    [ObservableProperty] private List<NavItem> navItems = new();
    [ObservableProperty] private string currentPageTitle = "Dashboard";

    /// <summary>The modern ribbon's flat tabs (Dashboard + one per top-level nav item). Built from
    /// <see cref="RibbonItems"/>/<see cref="NavItems"/> on every rebuild. Harmless until <see cref="IsModernRibbon"/> shows them.</summary>
    public System.Collections.ObjectModel.ObservableCollection<RibbonTab> ModernTabs { get; } = new();

    [ObservableProperty] private string companyName = "QuadeLia";

    [ObservableProperty] private string modernSearchText = string.Empty;

    public ShellViewModel(IServiceProvider serviceProvider, UserSessionService session,
                          BusinessModeContext businessMode,
                          CountryContext country, PermissionContext permissions,
                          IMobileSyncBackgroundService mobileSyncBackground,
                          LicenseGateService licenseGate,
                          IAnimationSettingsService animationSettings, ProductionModuleContext productionModule,
                          QuickTankSaleModuleContext quickTankSaleModule,
                          IServiceScopeFactory scopeFactory, LocalizationService loc,
                          ScopedSettingsClient settingsApi,
                          LicenseEnforcementContext licenseEnforcement, UpdateService updateService,
                          FuelWorkflowModeContext fuelWorkflowMode, RibbonStyleService ribbonStyle, QuickAccessService quickAccess)
    {
        _ribbonStyle = ribbonStyle;
        _quickAccess = quickAccess;
        // Quick access opens items through Navigate, so the page title, tab highlight and menu
        // selection follow as if the item had been clicked.
        _quickAccess.Open = item => Navigate(item);
        _ribbonStyle.Changed += (_, _) => OnRibbonStyleChanged();
        LicenseEnforcement = licenseEnforcement;
        // Both services are optional. Demo and Connection stay null when they are not registered,
        // and bindings must allow for that.
        Demo = serviceProvider.GetService(typeof(TrialService)) as TrialService;   // optional — null when not registered
        Connection = serviceProvider.GetService(typeof(ConnectionMonitorService)) as ConnectionMonitorService;
        Update = updateService;
        _serviceProvider = serviceProvider;
        _session        = session;
        _businessMode   = businessMode;
        _country        = country;
        _permissions    = permissions;
        _mobileSyncBackground = mobileSyncBackground;
        _mobileSyncBackground.PendingCountChanged += OnMobileSyncBackground_PendingCountChanged;
        _licenseGate = licenseGate;
        _animationSettings = animationSettings;
        _productionModule = productionModule;
        _quickTankSaleModule = quickTankSaleModule;
        _fuelWorkflowMode = fuelWorkflowMode;
        _scopeFactory   = scopeFactory;
        _loc            = loc;
        _settingsApi    = settingsApi;

        CheckLicenseExpiryWarning();
        _ = RefreshShiftStatusAsync();
        _ = LoadUserPhotoAsync();

        RetailPOS.Client.Wpf.Services.UserPhotoSignal.Changed += (_, _) => LoadUserPhotoAsync();

        // Refresh shift indicator every 20 seconds
        _shiftCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // Raising DateLine on every tick is what moves the displayed date forward without any
        // other trigger.
        _shiftCheckTimer.Tick += (_, _) => { _ = RefreshShiftStatusAsync(); OnPropertyChanged(nameof(DateLine)); };
        _shiftCheckTimer.Start();

        // Instant refresh when any form (re)opens a shift or closes one
        ShiftSignal.Changed += (_, _) => _ = System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => RefreshShiftStatusAsync());

        // Re-check license every 30 minutes
        _licenseCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _licenseCheckTimer.Tick += (_, _) => CheckLicenseExpiryWarning();
        _licenseCheckTimer.Start();

        _businessMode.CurrentTypeChanged += (_, _) => RebuildNav();
        _country.CurrentCountryChanged   += (_, _) => RebuildNav();
        _productionModule.IsEnabledChanged += (_, _) => RebuildNav();
        // Optional as well. When it is missing, Break Pack and Sales Schemes never appear, and
        // unit changes cause no rebuild.
        _unitContext = serviceProvider.GetService(typeof(ProductUnitContext)) as ProductUnitContext;   // optional
        if (_unitContext != null) _unitContext.Changed += (_, _) => RebuildNav();
        _quickTankSaleModule.IsEnabledChanged += (_, _) => RebuildNav();
        _fuelWorkflowMode.Changed += (_, _) => RebuildNav();
        _loc.LanguageChanged += (_, _) =>
        {
            // The nav is rebuilt first, so that RefreshTilePageForLanguage finds tabs whose titles
            // and Source items already carry the new language's strings.
            RebuildNav();
            RefreshTilePageForLanguage();
            OnPropertyChanged(nameof(WelcomeText));
            OnPropertyChanged(nameof(RoleText));
            OnPropertyChanged(nameof(FlowDirection));
            // Shift status text is also localized — refresh it so it doesn't stay stuck in the previous language.
            _ = RefreshShiftStatusAsync();
        };

        // Seed the switcher's selected item WITHOUT re-applying the language
        // (plain field assignment, not the property setter).
        selectedLanguage = _loc.CurrentLanguage;

        // The first CreateDashboard call opens the first screen scope.
        RebuildNav();
        CurrentViewModel = CreateDashboard();
        CurrentPageTitle = _loc["Nav.Dashboard"];
        _ = LoadCompanyNameAsync();
    }

    public RetailPOS.Client.Wpf.Services.LicenseEnforcementContext LicenseEnforcement { get; }
    public RetailPOS.Client.Wpf.Services.TrialService? Demo { get; }
    public RetailPOS.Client.Wpf.Services.UpdateService Update { get; }

    [RelayCommand]
    private void ActivateDemo()
    {
        var window = _serviceProvider.GetRequiredService<ActivationWindow>();
        // With no trial service registered, the window is told 0 days remain.
        window.ShowAsDemoRunning(Demo?.Current.DaysLeft ?? 0);
        window.Owner = System.Windows.Application.Current?.MainWindow;
        // Cancel or closing the window (false or null) leaves the app running.
        if (window.ShowDialog() != true) return;
        RetailPOS.Client.Wpf.Services.AppDialog.Show(
            "Activated - thank you! The software will now close. Open it again to carry on with your licence; everything you entered is kept.",
            "Activated", MessageBoxButton.OK, MessageBoxImage.Information);
        // The app quits after activation; the activated licence takes effect on the next start.
        System.Windows.Application.Current?.Shutdown();
    }

    [RelayCommand]
    private void RestartAndUpdate()
    {
        var version = Update.ReadyVersion;
        // With no downloaded version ready, the command does nothing.
        if (string.IsNullOrWhiteSpace(version)) return;

        // Explicit confirmation. Quitting silently while a cashier is mid-sale would be unforgivable,
        // so this always asks rather than trusting the caller.
        if (RetailPOS.Client.Wpf.Services.AppDialog.Show(
                $"QuadeLia will close and update to version {version}, then start again. This usually takes a few seconds.\n\nFinish any sale in progress first. Your data, licence and settings are not affected.\n\nUpdate now?",
                "Install Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The app closes only after the updater has started. On failure it keeps running and the
        // user is told.
        if (!Update.LaunchUpdaterAndExit(version))
        {
            RetailPOS.Client.Wpf.Services.AppDialog.Show(
                "The update could not be started. It will be offered again next time the app checks in.",
                "Install Update", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        System.Windows.Application.Current.Shutdown();
    }

    private void CheckLicenseExpiryWarning()
    {
        var result = _licenseGate.CheckCurrentLicense();
        // An invalid licence or one without a payload leaves the warning untouched.
        if (result.IsValid && result.Payload != null)
        {
            // The days are fractional and the cast truncates them: 12.7 days shows as 12, and an
            // already expired licence (say -3) is clamped to 0. Beyond 30 days the existing text
            // is left as it is.
            var daysLeft = (result.Payload.ExpiresAtUtc - DateTime.UtcNow).TotalDays;
            if (daysLeft <= 30)
                LicenseExpiryWarning = $"License expires in {(int)Math.Max(0, daysLeft)} day(s) — contact your provider to renew.";
        }
    }

    private void OnMobileSyncBackground_PendingCountChanged(int count)
    {
        // The count event may come from a background thread. Invoke applies the value on the UI
        // thread and blocks the sender until then.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            PendingSyncCount = count;
            // HasPendingSync is computed, so its change is raised by hand alongside
            // PendingSyncCount.
            OnPropertyChanged(nameof(HasPendingSync));
        });
    }

    public bool HasPendingSync => PendingSyncCount > 0;

    [RelayCommand]
    private void OpenMobileSyncInbox()
    {
        CurrentViewModel = CreateInNewScope<ViewModels.FuelStation.MobileSyncInboxViewModel>();
    }

    private List<NavItem> BuildAdministrationChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(PermissionModule.BelgiumVatComplianceModules)) items.Add(Nav("TaxComplianceModules", () => CreateInNewScope<ViewModels.Administration.TaxComplianceModulesViewModel>()));
        if (_permissions.CanView(PermissionModule.SubscriptionManagement)) items.Add(Nav("OptionalModules", () => CreateInNewScope<ViewModels.Administration.OptionalModulesViewModel>()));
        if (_permissions.CanView(PermissionModule.WhatsAppSettings)) items.Add(Nav("WhatsAppBusiness", () => CreateInNewScope<ViewModels.Administration.WhatsAppSettingsViewModel>()));
        if (_permissions.CanView(PermissionModule.SmsSettings)) items.Add(Nav("SmsSim", () => CreateInNewScope<ViewModels.Administration.SmsSettingsViewModel>()));
        if (_permissions.CanView(PermissionModule.AutomationSettings)) items.Add(Nav("AutomationCenter", () => CreateInNewScope<ViewModels.Administration.AutomationSettingsViewModel>()));
        if (_permissions.CanView(PermissionModule.RecurringExpenses)) items.Add(Nav("RecurringExpenses", () => CreateInNewScope<ViewModels.Administration.RecurringExpensesViewModel>()));
        if (_permissions.CanView(PermissionModule.Users)) items.Add(Nav("UserManagement", () => CreateInNewScope<ViewModels.Administration.UserManagementViewModel>()));
        if (_permissions.CanView(PermissionModule.Roles)) items.Add(Nav("RolesPermissions", () => CreateInNewScope<ViewModels.Administration.RolePermissionsViewModel>()));
        if (_permissions.CanView(PermissionModule.AuditTrail)) items.Add(Nav("AuditTrail", () => CreateInNewScope<ViewModels.Administration.AuditTrailViewModel>()));
        if (_permissions.CanView(PermissionModule.BackupRestore)) items.Add(Nav("BackupCenter", () => CreateInNewScope<ViewModels.Administration.BackupCenterViewModel>()));
        if (_permissions.CanView(PermissionModule.DataMigration)) items.Add(Nav("DataMigration", () => CreateInNewScope<ViewModels.Administration.DataMigrationViewModel>()));
        // Tax authority screens appear only for their own country. Changing the country rebuilds
        // the nav.
        if (_country.CurrentCountry == TaxCountry.Pakistan)
        {
            if (_permissions.CanView(PermissionModule.FbrSettings)) items.Add(Nav("FbrSettings", () => CreateInNewScope<ViewModels.Administration.FbrSettingsViewModel>()));
            if (_permissions.CanView(PermissionModule.FbrQueue)) items.Add(Nav("FbrSubmissionQueue", () => CreateInNewScope<ViewModels.Administration.FbrSubmissionQueueViewModel>()));
        }
        if (_country.CurrentCountry == TaxCountry.SaudiArabia)
        {
            if (_permissions.CanView(PermissionModule.ZatcaSettings)) items.Add(Nav("ZatcaOnboarding", () => CreateInNewScope<ViewModels.Administration.ZatcaOnboardingViewModel>()));
            if (_permissions.CanView(PermissionModule.ZatcaQueue)) items.Add(Nav("ZatcaSubmissionQueue", () => CreateInNewScope<ViewModels.Administration.ZatcaSubmissionQueueViewModel>()));
        }
        if (_permissions.CanView(PermissionModule.Terminals)) items.Add(Nav("TerminalManagement", () => CreateInNewScope<ViewModels.Administration.TerminalManagementViewModel>()));
        if (_permissions.CanView(PermissionModule.ModuleEntitlements)) items.Add(Nav("ModuleEntitlements", () => CreateInNewScope<ViewModels.Administration.ModuleEntitlementsViewModel>()));
        return items;
    }

    private List<NavItem> BuildEmployeesChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(PermissionModule.Employees))   items.Add(Nav("EmployeeSetup", () => CreateInNewScope<ViewModels.Employees.EmployeeSetupViewModel>()));
        if (_permissions.CanView(PermissionModule.Attendance))  items.Add(Nav("Attendance", () => CreateInNewScope<ViewModels.Employees.AttendanceViewModel>()));
        if (_permissions.CanView(PermissionModule.Payroll))     items.Add(Nav("Payroll", () => CreateInNewScope<ViewModels.Employees.PayrollViewModel>()));
        if (_permissions.CanView(PermissionModule.PerformanceReviews)) items.Add(Nav("PerformanceReviews", () => CreateInNewScope<ViewModels.Employees.PerformanceReviewViewModel>()));
        if (_permissions.CanView(PermissionModule.EmployeeLoans)) items.Add(Nav("EmployeeLoans", () => CreateInNewScope<ViewModels.Employees.EmployeeLoanViewModel>()));
        return items;
    }

    private string PurchaseDocumentNavLabel()
    {
        // Only the default reading gets the localized label — any admin-customised
        // label is shown exactly as they set it.
        return _businessMode.Terminology.PurchaseDocumentLabel == "Create Purchase Invoice"
            ? _loc["Nav.CreatePurchaseInvoice"]
            : _businessMode.Terminology.PurchaseDocumentLabel;
    }

    private List<NavItem> BuildPurchaseChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(PermissionModule.PurchaseInvoice))
            items.Add(new NavItem(PurchaseDocumentNavLabel(), "", () => CreateInNewScope<ViewModels.Purchase.PurchaseInvoiceViewModel>(), key: "PurchaseInvoice"));
        if (_permissions.CanView(PermissionModule.PurchaseReturn))
            items.Add(Nav("PurchaseReturn", () => CreateInNewScope<ViewModels.Purchase.PurchaseReturnViewModel>()));
        if (_permissions.CanView(PermissionModule.PurchaseOrders))
            items.Add(Nav("PurchaseOrders", () => CreateInNewScope<ViewModels.Purchase.PurchaseOrderViewModel>()));
        if (_permissions.CanView(PermissionModule.SupplierPayments))
            items.Add(Nav("RecordSupplierPayment", () => CreateInNewScope<ViewModels.Suppliers.SupplierPaymentViewModel>()));
        return items;
    }

    private List<NavItem> BuildStockChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(PermissionModule.StockAdjustment)) items.Add(Nav("StockAdjustment", () => CreateInNewScope<ViewModels.Stock.StockAdjustmentViewModel>()));
        if (_permissions.CanView(PermissionModule.StockTransfer)) items.Add(Nav("StockTransfer", () => CreateInNewScope<ViewModels.Stock.StockTransferViewModel>()));
        // Needs both the optional unit context with Break Pack turned on and stock adjustment
        // rights.
        if (_unitContext is { BreakPack: true } && _permissions.CanView(PermissionModule.StockAdjustment)) items.Add(Nav("BreakPack", () => CreateInNewScope<ViewModels.Stock.BreakPackViewModel>()));
        if (_permissions.CanView(PermissionModule.StockReports)) items.Add(Nav("StockReports", () => CreateInNewScope<ViewModels.Stock.StockReportsViewModel>()));
        if (_permissions.CanView(PermissionModule.StockCount)) items.Add(Nav("StockCount", () => CreateInNewScope<ViewModels.Stock.StockCountViewModel>()));
        if (_permissions.CanView(PermissionModule.StockReorder)) items.Add(Nav("StockReorder", () => CreateInNewScope<ViewModels.Stock.LowStockViewModel>()));
        return items;
    }

    private List<NavItem> BuildProductsChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(PermissionModule.Products)) items.Add(Nav("ProductList", () => CreateInNewScope<ViewModels.Products.ProductListViewModel>()));
        if (_permissions.CanView(PermissionModule.Categories)) items.Add(Nav("Categories", () => CreateInNewScope<ViewModels.Products.CategoryListViewModel>()));
        if (_permissions.CanView(PermissionModule.Brands)) items.Add(Nav("Brands", () => CreateInNewScope<ViewModels.Products.BrandListViewModel>()));
        if (_permissions.CanView(PermissionModule.Units)) items.Add(Nav("Units", () => CreateInNewScope<ViewModels.Products.UnitListViewModel>()));
        if (_permissions.CanView(PermissionModule.TaxRates)) items.Add(Nav("TaxRates", () => CreateInNewScope<ViewModels.Products.TaxRateListViewModel>()));
        if (_permissions.CanView(PermissionModule.BarcodeStickers)) items.Add(Nav("BarcodeStickerPrinting", () => CreateInNewScope<ViewModels.Products.BarcodeStickerViewModel>()));
        if (_permissions.CanView(PermissionModule.Products)) items.Add(Nav("ProductImport", () => CreateInNewScope<ViewModels.Products.ProductImportViewModel>()));
        if (_unitContext is { SaleSchemes: true } && _permissions.CanView(PermissionModule.Products))
            items.Add(Nav("SalesSchemes", () => CreateInNewScope<ViewModels.Products.SalesSchemesViewModel>()));
        return items;
    }

    private List<NavItem> BuildCustomersChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(PermissionModule.Customers)) items.Add(Nav("CustomerList", () => CreateInNewScope<ViewModels.Customers.CustomerListViewModel>()));
        if (_permissions.CanView(PermissionModule.CustomerLedger)) items.Add(Nav("CustomerLedger", () => CreateInNewScope<ViewModels.Customers.CustomerLedgerViewModel>()));
        if (_permissions.CanView(PermissionModule.Receivables)) items.Add(Nav("Receivables", () => CreateInNewScope<ViewModels.Customers.ReceivablesViewModel>()));
        if (_permissions.CanView(PermissionModule.CustomerPayments)) items.Add(Nav("RecordCustomerPayment", () => CreateInNewScope<ViewModels.Customers.CustomerPaymentViewModel>()));
        return items;
    }

    private List<NavItem> BuildSuppliersChildren()
    {
        var t = _businessMode.Terminology;
        // Only the default English label is localized. A custom label is shown as typed, with
        // English "List" or "Ledger" appended.
        var isSupplier = t.SupplierLabel == "Supplier";
        var items = new List<NavItem>();
        if (_permissions.CanView(PermissionModule.Suppliers))
        {
            // Explicit keys are given because the titles vary with terminology; search and tab
            // lookup rely on the key.
            items.Add(new NavItem(isSupplier ? _loc["Nav.SupplierList"] : $"{t.SupplierLabel} List", "", () => CreateInNewScope<ViewModels.Purchase.SupplierListViewModel>(), key: "SupplierList"));
            items.Add(new NavItem(isSupplier ? _loc["Nav.SupplierLedger"] : $"{t.SupplierLabel} Ledger", "", () => CreateInNewScope<ViewModels.Purchase.SupplierLedgerViewModel>(), key: "SupplierLedger"));
            items.Add(Nav("Payables", () => CreateInNewScope<ViewModels.Suppliers.PayablesViewModel>()));
        }
        if (_permissions.CanView(PermissionModule.SupplierPayments)) items.Add(new NavItem(_loc["Nav.RecordSupplierPayment"], "", () => CreateInNewScope<ViewModels.Suppliers.SupplierPaymentViewModel>(), key: "SupplierPayment"));
        return items;
    }

    private List<NavItem> BuildAccountingChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(PermissionModule.CashBook))
            items.Add(Nav("CashBook", () => { var vm = CreateInNewScope<ViewModels.Accounting.LedgerViewModel>(); vm.LockToAccountAsync("1000", _loc["Nav.CashBook"]); return vm; }));
        if (_permissions.CanView(PermissionModule.BankBook))
            items.Add(Nav("BankBook", () => { var vm = CreateInNewScope<ViewModels.Accounting.LedgerViewModel>(); vm.LockToAccountGroupAsync("1010", _loc["Nav.BankBook"]); return vm; }));
        // Money transfers share the bank book permission.
        if (_permissions.CanView(PermissionModule.BankBook))
            items.Add(Nav("MoneyTransfers", () => CreateInNewScope<ViewModels.Accounting.MoneyTransferViewModel>()));
        if (_permissions.CanView(PermissionModule.AccountLedger))
            items.Add(Nav("Ledger", () => CreateInNewScope<ViewModels.Accounting.LedgerViewModel>()));
        if (_permissions.CanView(PermissionModule.ChartOfAccounts))
            items.Add(Nav("ChartOfAccounts", () => CreateInNewScope<ViewModels.Accounting.ChartOfAccountsViewModel>()));
        if (_permissions.CanView(PermissionModule.ManualJournalEntry))
            items.Add(Nav("ManualJournalEntry", () => CreateInNewScope<ViewModels.Accounting.ManualJournalEntryViewModel>()));
        if (_permissions.CanView(PermissionModule.GeneralJournal))
            items.Add(Nav("GeneralJournal", () => CreateInNewScope<ViewModels.Accounting.GeneralJournalViewModel>()));
        if (_permissions.CanView(PermissionModule.PeriodClosing))
            items.Add(Nav("PeriodClosing", () => CreateInNewScope<ViewModels.Accounting.PeriodClosingManagementViewModel>()));
        return items;
    }

    private List<NavItem> BuildReportsChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(PermissionModule.Reports)) items.Add(Nav("ReportsDashboard", () => CreateInNewScope<ViewModels.Reports.ReportsHubViewModel>()));
        if (_permissions.CanView(PermissionModule.ReportStudio)) items.Add(Nav("ReportStudio", () => CreateInNewScope<ViewModels.Reports.ReportStudioViewModel>()));
        if (_permissions.CanView(PermissionModule.CustomerBilling)) items.Add(Nav("CustomerBilling", () => CreateInNewScope<ViewModels.Reports.BillingViewModel>()));
        if (_permissions.CanView(PermissionModule.MonthlyReportPackage)) items.Add(Nav("MonthlyReportPackage", () => CreateInNewScope<ViewModels.Reports.MonthlyReportPackageViewModel>()));
        if (_permissions.CanView(PermissionModule.SalesHistory)) items.Add(Nav("SalesHistory", () => CreateInNewScope<ViewModels.Reports.SalesHistoryViewModel>()));
        if (_permissions.CanView(PermissionModule.VoidedSales)) items.Add(Nav("VoidedSales", () => CreateInNewScope<ViewModels.Reports.VoidedSalesReportViewModel>()));
        // The VAT summary needs both Saudi Arabia as the country and the summary permission.
        if (_country.CurrentCountry == TaxCountry.SaudiArabia && _permissions.CanView(PermissionModule.ZatcaSummaryReport)) items.Add(Nav("VatSummary", () => CreateInNewScope<ViewModels.Reports.VatSummaryReportViewModel>()));
        if (_permissions.CanView(PermissionModule.SalesPurchaseSummary)) items.Add(Nav("SalesPurchaseSummary", () => CreateInNewScope<ViewModels.Reports.ReportsViewModel>()));
        if (_permissions.CanView(PermissionModule.FinancialReports)) items.Add(Nav("FinancialStatements", () => CreateInNewScope<ViewModels.Reports.FinancialReportsViewModel>()));
        if (_permissions.CanView(PermissionModule.PeriodClosingReport)) items.Add(Nav("PeriodClosingReport", () => CreateInNewScope<ViewModels.Reports.PeriodClosingViewModel>()));
        if (_permissions.CanView(PermissionModule.ReceivablesAging)) items.Add(Nav("ReceivablesAging", () => CreateInNewScope<ViewModels.Reports.ReceivablesAgingViewModel>()));
        if (_permissions.CanView(PermissionModule.PayablesAging)) items.Add(Nav("PayablesAging", () => CreateInNewScope<ViewModels.Reports.PayablesAgingViewModel>()));
        return items;
    }

    private List<NavItem> BuildSettingsChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(PermissionModule.UiTheme)) items.Add(Nav("AppearanceTheme", () => CreateInNewScope<ViewModels.Settings.AppearanceSettingsViewModel>()));
        // Vendor-only: the buyer's business kind. Holding a vendor panel login
        // (not merely a Settings-role tenant account) is what gates this.
        if (_permissions.IsVendorSuperAdmin) items.Add(Nav("BusinessType", () => CreateInNewScope<ViewModels.Settings.BusinessTypeSettingsViewModel>()));
        if (_permissions.CanView(PermissionModule.Settings)) items.Add(Nav("GeneralSettings", () => CreateInNewScope<ViewModels.Settings.GeneralSettingsViewModel>()));
        // A technician sees product unit settings even without the Settings permission.
        if (_permissions.CanView(PermissionModule.Settings) || _session.IsTechnician) items.Add(Nav("ProductUnits", () => CreateInNewScope<ViewModels.Administration.ProductUnitSettingsViewModel>()));
        if (_permissions.CanView(PermissionModule.MobileSync)) items.Add(Nav("MobileSync", () => CreateInNewScope<ViewModels.Settings.SyncApiKeysViewModel>()));
        if (_permissions.CanView(PermissionModule.MultiPc)) items.Add(Nav("ClientProfiles", () => CreateInNewScope<ViewModels.Settings.ClientProfilesViewModel>()));
        if (_permissions.CanView(PermissionModule.MultiPc)) items.Add(Nav("NetworkSetup", () => CreateInNewScope<ViewModels.Settings.NetworkSetupViewModel>()));
        if (_permissions.CanView(PermissionModule.MultiPc)) items.Add(Nav("DatabaseUpgrade", () => CreateInNewScope<ViewModels.Settings.DatabaseUpgradeViewModel>()));
        // Technician-only tools.
        if (_session.IsTechnician) items.Add(Nav("TechnicianTools", () => CreateInNewScope<ViewModels.Settings.TechnicianToolsViewModel>()));
        if (_permissions.CanView(PermissionModule.PrinterSettings)) items.Add(Nav("PrinterSettings", () => CreateInNewScope<ViewModels.Settings.PrinterSettingsViewModel>()));
        if (_permissions.CanView(PermissionModule.InvoiceStudio)) items.Add(Nav("InvoiceStudio", () => CreateInNewScope<ViewModels.Settings.InvoiceStudioViewModel>()));
        if (_permissions.CanView(PermissionModule.AiAssistedEntry)) items.Add(Nav("AiAssistedEntrySettings", () => CreateInNewScope<ViewModels.Settings.AiAssistedEntrySettingsViewModel>()));
        return items;
    }

    // ── Derived display properties ────────────────────────────────────────────
    public string WelcomeText  => string.Format(_loc["Shell.WelcomeBack"], _session.FullName ?? "User");
    public string RoleText     => _session.RoleName ?? string.Empty;
    public string UserFullName => _session.FullName ?? string.Empty;
    /// <summary>
    /// Takes the first letter of up to two words: "ali raza khan" → "AR". An empty or blank name
    /// gives "?". RemoveEmptyEntries with TrimEntries guarantees each word has a first character.
    /// </summary>
    public string UserInitials => new string((_session.FullName ?? "")
        .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray()) switch { "" => "?", string s => s };

    [ObservableProperty]
    private string? userPhoto;

    private async Task LoadUserPhotoAsync()
    {
        // Skips the load when UserId is absent or not positive.
        if (_session.UserId is not (> 0 and var id)) return;
        try
        {
            // The photo load uses its own short-lived scope for the same reason: going through
            // CreateInNewScope would tear down the open screen's services. The scope is disposed
            // when the method returns.
            using var scope = _serviceProvider.CreateScope();
            UserPhoto = await scope.ServiceProvider.GetRequiredService<IUserManagementApiClient>()
                .GetUserPhotoAsync(id);
        }
        catch { UserPhoto = null; }
    }

    [ObservableProperty] private AppLanguage selectedLanguage;
    public FlowDirection FlowDirection => _loc.FlowDirection;

    [ObservableProperty] private object? currentViewModel;

    /// <summary>
    /// Runs only through the property setter. The constructor seeds the backing field directly, so
    /// start-up does not re-apply or re-save the language.
    /// </summary>
    partial void OnSelectedLanguageChanged(AppLanguage value) => _ = ApplyLanguageAsync(value);

    private async Task ApplyLanguageAsync(AppLanguage language)
    {
        // Urdu falls back to the first language the brand allows, which is English when English is
        // listed. AvailableLanguages must hold at least one entry, or this index throws.
        if (language == AppLanguage.Urdu && !RetailPOS.Domain.Branding.AppBrand.UiLanguages.Contains("Urdu"))
            language = AvailableLanguages[0].Value;

        _loc.SetLanguage(language);
        // A failed save is ignored. The new language is already applied locally and stays for this
        // session.
        try { await _settingsApi.SetValueAsync("General.AppLanguage", language.ToString()); }
        catch { }
    }

    private async Task RefreshShiftStatusAsync()
    {
        // Skip rather than queue: another refresh is already running.
        if (!await _shiftCheckGate.WaitAsync(0)) return;
        try
        {
            // This goes through the scope factory, not CreateInNewScope. CreateInNewScope would
            // dispose the scope of the screen on display every 20 seconds.
            var shiftId = await ScopedCalls.RunScopedAsync<IShiftApiClient, int?>(_scopeFactory,
                c => c.GetOpenShiftIdForTerminalAsync(_session.TerminalId));

            IsShiftOpen = shiftId.HasValue;
            // The open shift id fills the format string from the table, e.g. id 42 into
            // "Shell.ShiftOpen". On failure the previous text and IsShiftOpen stay as they were.
            ShiftStatusText = shiftId.HasValue
                ? string.Format(_loc["Shell.ShiftOpen"], shiftId)
                : _loc["Shell.NoShiftOpen"];
        }
        catch
        {
            /* silent — status indicator is non-critical */
        }
        finally
        {
            _shiftCheckGate.Release();
        }
    }

    private void RebuildNav()
    {
        // Both lists are assigned before Publish and BuildModernTabs, because both of those read
        // RibbonItems and NavItems.
        RibbonItems = FilterByPermission(BuildRibbonItems());
        NavItems = FilterByPermission(BuildSidebarItems());
        _quickAccess.Publish(RibbonItems.Concat(NavItems)); // for quick-access search
        BuildModernTabs();
    }

    /// <summary>Nav item whose label resolves through the string table:
    /// key "SupplierList" → "Nav.SupplierList".</summary>
    private NavItem Nav(string locKey, Func<object> factory, string? key = null)
        => new(_loc["Nav." + locKey], "", factory, key: key ?? locKey);

    [RelayCommand]
    private void ToggleSidebar()
    {
        IsSidebarCollapsed = !IsSidebarCollapsed;
    }

    [RelayCommand]
    private void Navigate(NavItem item)
    {
        // An item without a factory is a group header. Clicking it only expands or collapses it;
        // the current screen stays.
        if (item.ViewModelFactory == null)
        {
            item.IsExpanded = !item.IsExpanded;
            return;
        }

        CurrentViewModel = item.ViewModelFactory();
        CurrentPageTitle = item.Title;
        // The tab is marked before the selection loop. Selection is reset over top-level items and
        // their direct children only.
        MarkActiveTab(item);

        foreach (var navItem in NavItems.Concat(RibbonItems))
        {
            navItem.IsSelected = ReferenceEquals(navItem, item);
            if (navItem.Children != null)
            {
                foreach (var child in navItem.Children)
                    child.IsSelected = ReferenceEquals(child, item);
            }
        }
    }

    public bool IsModernRibbon => _ribbonStyle.IsModern;

    private object CreateDashboard()
    {
        if (_ribbonStyle.IsModern)
            return CreateInNewScope<ViewModels.Dashboard.ModernDashboardViewModel>();
        return CreateInNewScope<ViewModels.Dashboard.DashboardViewModel>();
    }

    private void OnRibbonStyleChanged()
    {
        OnPropertyChanged(nameof(IsModernRibbon));
        // Only pages whose look depends on the ribbon style are replaced. A form the user is
        // working in is left open.
        if (CurrentViewModel is ViewModels.Dashboard.DashboardViewModel or ViewModels.Dashboard.ModernDashboardViewModel or ModuleTilesViewModel)
#if LEGACY_DUPLICATE // the test from before the modern dashboard was in the build
        if (CurrentViewModel is ViewModels.Dashboard.DashboardViewModel or ModuleTilesViewModel)
#endif
            GoHome();
    }

    /// <summary>Today's Gregorian date plus its Hijri (Umm al-Qura) equivalent, in the current UI language.</summary>
    public string DateLine
    {
        get
        {
            var arabic = _loc.CurrentLanguage == AppLanguage.Arabic;
            CultureInfo culture;
            if (arabic)
            {
                // The default calendar of ar-SA in .NET is Umm al-Qura. It is replaced with
                // Gregorian so the first half of the line stays Gregorian and the Hijri half is
                // not printed twice.
                culture = new CultureInfo("ar-SA");
                culture.DateTimeFormat.Calendar = new GregorianCalendar();
            }
            else
            {
                culture = new CultureInfo("en-US");
            }
            // Example in English: "Monday 3 March 2025   |   3 Ramadan 1446 AH". The 20-second
            // timer and the language change raise DateLine again, so the date rolls over within 20
            // seconds of midnight.
            return DateTime.Now.ToString("dddd d MMMM yyyy", culture) + "   |   " + HijriDate(DateTime.Now, arabic);
        }
    }

    private static string HijriDate(DateTime date, bool arabic)
    {
        try
        {
            // UmAlQuraCalendar covers only a fixed range of Gregorian dates. Outside it the calls
            // throw and the method returns an empty Hijri part, leaving the line ending after the
            // separator.
            var calendar = new UmAlQuraCalendar();
            var month = calendar.GetMonth(date);
            // GetMonth returns 1–12, hence month - 1 into the name tables.
            return calendar.GetDayOfMonth(date) + " "
                + (arabic ? HijriMonthsAr[month - 1] : HijriMonthsEn[month - 1]) + " "
                + calendar.GetYear(date) + (arabic ? " هـ" : " AH");
        }
        catch
        {
            return string.Empty;
        }
    }

    private async Task LoadCompanyNameAsync()
    {
        try
        {
            var name = await _settingsApi.GetValueAsync("General.BusinessName");
            // A blank setting or a failed call keeps the default name.
            if (!string.IsNullOrWhiteSpace(name))
                CompanyName = name;
        }
        catch { }
    }

    private void BuildModernTabs()
    {
        // The active key is read before Clear, so the highlighted tab survives rebuilds caused by
        // language, business type, country or module changes. If no tab was active, or the active
        // area no longer exists after the rebuild, Home is used.
        var activeKey = ModernTabs.FirstOrDefault(t => t.IsActive)?.Key ?? "Home";
        ModernTabs.Clear();
        ModernTabs.Add(new RibbonTab(_loc["Nav.Dashboard"], "Home", "\uE80F", null));
        foreach (var item in RibbonItems.Concat(NavItems))
        {
            // The Dashboard item is skipped because the fixed Home tab added above already stands
            // for it.
            if (item.Key == "Dashboard") continue;
            // Only areas with an empty child list are dropped, for example a menu whose every
            // entry was filtered out by permissions. Items with null Children are single screens
            // and still become tabs that navigate directly.
            if (item.Children is { Count: 0 }) continue;
            ModernTabs.Add(new RibbonTab(item.Title, item.Key, NavGlyphs.ForArea(item.Key).Item1, item));
        }
        foreach (var tab in ModernTabs)
            tab.IsActive = tab.Key == activeKey;
        // ModernTabs[0] always exists here because the Home tab is added before the loop.
        if (!ModernTabs.Any(t => t.IsActive))
            ModernTabs[0].IsActive = true;
    }

    [RelayCommand]
    private void SelectModernTab(RibbonTab tab)
    {
        // When a search results page is showing, clearing the text here re-enters through
        // OnModernSearchTextChanged. That call rebuilds the still-active previous tab first. The
        // rest of this method then marks the new tab and replaces that page.
        ModernSearchText = string.Empty;
        foreach (var t in ModernTabs)
            t.IsActive = ReferenceEquals(t, tab);

        if (tab.Source is null)
        {
            GoHome();
            return;
        }
        if (tab.Source.Children == null)
        {
            Navigate(tab.Source);
            return;
        }
        // A group area opens a fresh tile page built from its current children. A single-screen
        // tab navigates straight to its screen, and Home shows the dashboard.
        ShowViewModel(new ModuleTilesViewModel(tab.Title, BuildTileGroups(tab.Source), item => Navigate(item)), tab.Title);
    }

    private void RefreshTilePageForLanguage()
    {
        OnPropertyChanged(nameof(DateLine));
        // Dashboards are recreated so their text reloads. Other forms keep their current content.
        if (CurrentViewModel is ViewModels.Dashboard.DashboardViewModel or ViewModels.Dashboard.ModernDashboardViewModel)
#if LEGACY_DUPLICATE // the test from before the modern dashboard was in the build
        if (CurrentViewModel is ViewModels.Dashboard.DashboardViewModel)
#endif
        {
            GoHome();
            return;
        }
        // A tile page, including search results, is rebuilt from the active tab so its titles come
        // out in the new language.
        if (CurrentViewModel is ModuleTilesViewModel)
        {
            var active = ModernTabs.FirstOrDefault(t => t.IsActive);
            if (active is not null)
                SelectModernTab(active);
        }
    }

    private void GoHome()
    {
        CurrentViewModel = CreateDashboard();
        CurrentPageTitle = _loc["Nav.Dashboard"];
        foreach (var tab in ModernTabs)
            tab.IsActive = tab.Source is null;
    }

    private static IReadOnlyList<NavTileGroup> BuildTileGroups(NavItem area)
    {
        var groups = new List<NavTileGroup>();
        // The first group collects direct children that open a screen, titled after the area. An
        // item with neither a factory nor children produces no tile. area.Children must be
        // non-null; SelectModernTab checks this before calling.
        var leaves = area.Children.Where(c => c.Children is not { Count: > 0 } && c.ViewModelFactory != null).ToList();
        if (leaves.Count > 0)
            groups.Add(new NavTileGroup { Title = area.Title, Tiles = leaves.Select(c => NavGlyphs.TileFor(c, area.Key)).ToList() });

        // Each child that has children becomes its own group, flattened into one tile list under
        // the child's title.
        foreach (var sub in area.Children.Where(c => c.Children is { Count: > 0 }))
            groups.Add(new NavTileGroup { Title = sub.Title, Tiles = QuickAccessService.Flatten(sub.Children).Select(c => NavGlyphs.TileFor(c, area.Key)).ToList() });

        return groups;
    }

    private void MarkActiveTab(NavItem item)
    {
        if (ModernTabs.Count == 0) return;
        // The tab is found whether the item is the tab's own source or sits inside its children.
        // This keeps the right tab lit when a screen is opened from the sidebar, search or quick
        // access.
        var target = ModernTabs.FirstOrDefault(t => t.Source is not null
            && (ReferenceEquals(t.Source, item)
                || t.Source.Children != null && QuickAccessService.Flatten(t.Source.Children).Contains(item)));
        // The Dashboard item is not the Source of any tab, so it is mapped to Home explicitly.
        if (item.Key == "Dashboard")
            target = ModernTabs[0];
        // If no tab owns the item, the current highlight is left untouched.
        if (target is null) return;
        foreach (var tab in ModernTabs)
            tab.IsActive = ReferenceEquals(tab, target);
    }

    /// <summary>
    /// This only swaps the page and its title. The caller owns the view model's lifetime, and
    /// neither menu selection nor the tab highlight changes.
    /// </summary>
    public void ShowViewModel(object viewModel, string title)
    {
        CurrentViewModel = viewModel;
        CurrentPageTitle = title;
    }

    public T CreateInNewScope<T>()
    {
        // Only one screen scope is alive at a time. The scope behind the previous screen is
        // disposed before the next one is created, so any view model from an earlier call loses
        // its scoped services once another screen opens. Nav factories call this lazily, when an
        // item is opened, so building the menus never disposes the current screen's scope.
        _currentScope?.Dispose();
        _currentScope = _serviceProvider.CreateScope();
        return _currentScope.ServiceProvider.GetRequiredService<T>();
    }

    private FuelShiftWorkflowViewModel JumpToWizardStep(FuelShiftWizardStep step)
    {
        var vm = CreateInNewScope<FuelShiftWorkflowViewModel>();
        // The view model is returned at once; the step jump finishes asynchronously after the
        // screen is shown.
        vm.JumpToStepAsync(step);
        return vm;
    }

    public void Dispose()
    {
        // Timers are stopped and the open screen's scope is released; the pending-count handler is
        // detached so the background service stops calling into this instance.
        _mobileSyncBackground.PendingCountChanged -= OnMobileSyncBackground_PendingCountChanged;
        _shiftCheckTimer.Stop();
        _licenseCheckTimer.Stop();
        _currentScope?.Dispose();
        _currentScope = null;
    }

    private List<NavItem> BuildFuelWorkflowStepShortcuts()
    {
        // Each shortcut opens a fresh workflow at its own step, in a new scope like any other
        // screen.
        NavItem Item(string label, FuelShiftWizardStep target)
            => new NavItem(label, "", () => JumpToWizardStep(target));

        // Numbering starts at 2 because the full daily workflow entry is added before these
        // shortcuts. With bubble sheets the dip is split into opening and closing steps, so the
        // list runs to 11 rather than 10.
        if (_fuelWorkflowMode.BubbleSheetsEnabled)
        {
            return new List<NavItem>
            {
                Item("    2. " + _loc["Nav.Pump.StepOpeningDip"], FuelShiftWizardStep.OpeningDip),
                Item("    3. " + _loc["Nav.Pump.StepNozzleReadings"], FuelShiftWizardStep.NozzleReadings),
                Item("    4. " + _loc["Nav.Pump.StepCreditSlips"], FuelShiftWizardStep.CreditSlips),
                Item("    5. " + _loc["Nav.Pump.StepClosingDip"], FuelShiftWizardStep.ClosingDip),
                Item("    6. " + _loc["Nav.Pump.StepReceipts"], FuelShiftWizardStep.Receipts),
                Item("    7. " + _loc["Nav.Pump.StepPayments"], FuelShiftWizardStep.Payments),
                Item("    8. " + _loc["Nav.Pump.StepExpenses"], FuelShiftWizardStep.Expenses),
                Item("    9. " + _loc["Nav.Pump.StepSettle"], FuelShiftWizardStep.Settle),
                Item("    10. " + _loc["Nav.Pump.StepReport"], FuelShiftWizardStep.Report),
                Item("    11. " + _loc["Nav.Pump.StepCloseShift"], FuelShiftWizardStep.CloseShift),
            };
        }

        return new List<NavItem>
        {
            Item("    2. " + _loc["Nav.Pump.StepTanks"], FuelShiftWizardStep.TankDip),
            Item("    3. " + _loc["Nav.Pump.StepNozzleReadings"], FuelShiftWizardStep.NozzleReadings),
            Item("    4. " + _loc["Nav.Pump.StepCreditSlips"], FuelShiftWizardStep.CreditSlips),
            Item("    5. " + _loc["Nav.Pump.StepReceipts"], FuelShiftWizardStep.Receipts),
            Item("    6. " + _loc["Nav.Pump.StepPayments"], FuelShiftWizardStep.Payments),
            Item("    7. " + _loc["Nav.Pump.StepExpenses"], FuelShiftWizardStep.Expenses),
            Item("    8. " + _loc["Nav.Pump.StepSettle"], FuelShiftWizardStep.Settle),
            Item("    9. " + _loc["Nav.Pump.StepReport"], FuelShiftWizardStep.Report),
            Item("    10. " + _loc["Nav.Pump.StepCloseShift"], FuelShiftWizardStep.CloseShift),
        };
    }

    private List<NavItem> BuildRibbonItems()
    {
        var items = new List<NavItem>
        {
            Nav("Dashboard", CreateDashboard, "Dashboard"),
            new NavItem(_loc["Nav.Employees"], "", null, BuildEmployeesChildren(), key: "Employees"),
            BuildSalesNavItem(),
            new NavItem(_businessMode.Terminology.PurchaseModuleNavLabel, "", null, BuildPurchaseChildren(), key: "Purchase"),
            new NavItem(_loc["Nav.Stock"], "", null, BuildStockChildren(), key: "Stock"),
            new NavItem(_loc["Nav.Products"], "", null, BuildProductsChildren(), key: "Products"),
            new NavItem(_loc["Nav.Customers"], "", null, BuildCustomersChildren(), key: "Customers"),
            new NavItem(_businessMode.Terminology.SupplierLabelPlural, "", null, BuildSuppliersChildren(), key: "Suppliers"),
            Nav("Expenses", () => CreateInNewScope<ViewModels.Expenses.ExpenseListViewModel>(), "Expenses"),
            new NavItem(_loc["Nav.Accounting"], "", null, BuildAccountingChildren(), key: "Accounting"),
            new NavItem(_loc["Nav.Reports"], "", null, BuildReportsChildren(), key: "Reports"),
            new NavItem(_loc["Nav.Administration"], "", null, BuildAdministrationChildren(), key: "Administration"),
            new NavItem(_loc["Nav.Settings"], "", null, BuildSettingsChildren(), key: "Settings"),
        };

        // Only the primary vendor session gets this extra ribbon entry.
        if (_session.IsPrimaryVendor)
            items.Add(Nav("PdfToUbl", () => CreateInNewScope<ViewModels.Settings.PdfToUblViewModel>(), "PdfToUbl"));

        return items;
    }

    private List<NavItem> BuildSidebarItems()
    {
        var items = new List<NavItem>();

        // The blocks below are independent: the pharmacy flag, business type and production module
        // can each add their own sections.
        if (_businessMode.CurrentType == BusinessType.PetrolPump)
        {
            var forecourt = new List<NavItem>
            {
                new NavItem(_loc["Nav.Pump.DailyShiftWorkflow"], "", () => CreateInNewScope<FuelShiftWorkflowViewModel>(), key: "FuelShiftWorkflow"),
            };
            forecourt.AddRange(BuildFuelWorkflowStepShortcuts());
            forecourt.Add(new NavItem(_loc["Nav.Pump.DaySheet"], "", () => CreateInNewScope<ViewModels.FuelStation.DaySheetViewModel>(), key: "DaySheet"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.SalesmanCash"], "", () => CreateInNewScope<ViewModels.FuelStation.SalesmanCashViewModel>(), key: "SalesmanCash"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.MissingDays"], "", () => CreateInNewScope<ViewModels.FuelStation.MissingDaysViewModel>(), key: "MissingDays"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.Handover"], "", () => CreateInNewScope<ViewModels.FuelStation.ShiftHandoverViewModel>(), key: "ShiftHandover"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.DaySignOff"], "", () => CreateInNewScope<ViewModels.FuelStation.DaySignOffViewModel>(), key: "DaySignOff"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.DeliveryQuality"], "", () => CreateInNewScope<ViewModels.FuelStation.DeliveryQualityViewModel>(), key: "DeliveryQuality"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.TankHealth"], "", () => CreateInNewScope<ViewModels.FuelStation.TankHealthViewModel>(), key: "TankHealth"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.FuelOrders"], "", () => CreateInNewScope<ViewModels.FuelStation.FuelOrdersViewModel>(), key: "FuelOrders"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.StationRegisters"], "", () => CreateInNewScope<ViewModels.FuelStation.StationRegistersViewModel>(), key: "StationRegisters"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.FuelMargins"], "", () => CreateInNewScope<ViewModels.FuelStation.FuelMarginsViewModel>(), key: "FuelMargins"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.FleetCollections"], "", () => CreateInNewScope<ViewModels.FuelStation.FleetCollectionsViewModel>(), key: "FleetCollections"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.FuelCoupons"], "", () => CreateInNewScope<ViewModels.FuelStation.FuelCouponsViewModel>(), key: "FuelCoupons"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.FleetUsage"], "", () => CreateInNewScope<ViewModels.FuelStation.FleetUsageViewModel>(), key: "FleetUsage"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.StationMoney"], "", () => CreateInNewScope<ViewModels.FuelStation.StationMoneyViewModel>(), key: "StationMoney"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.BankReconciliation"], "", () => CreateInNewScope<ViewModels.FuelStation.BankReconciliationViewModel>(), key: "BankReconciliation"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.PumpStaff"], "", () => CreateInNewScope<ViewModels.FuelStation.PumpStaffViewModel>(), key: "PumpStaff"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.EquipmentSafety"], "", () => CreateInNewScope<ViewModels.FuelStation.EquipmentSafetyViewModel>(), key: "EquipmentSafety"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.ShopServices"], "", () => CreateInNewScope<ViewModels.FuelStation.ShopServicesViewModel>(), key: "ShopServices"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.PumpAnalytics"], "", () => CreateInNewScope<ViewModels.FuelStation.PumpAnalyticsViewModel>(), key: "PumpAnalytics"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.PumpAutomation"], "", () => CreateInNewScope<ViewModels.FuelStation.PumpAutomationViewModel>(), key: "PumpAutomation"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.CardsCheques"], "", () => CreateInNewScope<ViewModels.FuelStation.CardsChequesViewModel>(), key: "CardsCheques"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.ShiftCorrections"], "", () => CreateInNewScope<ViewModels.FuelStation.PumpShiftCorrectionViewModel>(), key: "ShiftCorrections"));
            forecourt.Add(new NavItem(_loc["Nav.FastFuelSale"], "", () => CreateInNewScope<ViewModels.FuelStation.FastFuelSaleViewModel>(), key: "FastFuelSale"));
            forecourt.Add(new NavItem(_loc["Nav.CashDrops"], "", () => CreateInNewScope<ViewModels.FuelStation.CashDropsViewModel>(), key: "CashDrops"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.AiAssistedEntry"], "", () => CreateInNewScope<ViewModels.FuelStation.AiAssistedEntryViewModel>(), key: "AI Assisted Entry"));
            forecourt.Add(new NavItem(_loc["Nav.Pump.MobileSyncInbox"], "", () => CreateInNewScope<ViewModels.FuelStation.MobileSyncInboxViewModel>(), key: "Mobile Sync Inbox"));
            // The scan entry and the paper form designer at 857 exist only when bubble sheets are
            // enabled.
            if (_fuelWorkflowMode.BubbleSheetsEnabled)
                forecourt.Add(new NavItem(_loc["Nav.Pump.ScanFilledForm"], "", () => CreateInNewScope<ViewModels.FuelStation.PaperFormScanViewModel>(), key: "Scan a Filled Form"));
            items.Add(new NavItem(_loc["Nav.FuelForecourt"], "", null, forecourt, key: "Fuel & Forecourt"));

            var pumpSetupChildren = new List<NavItem>
            {
                new NavItem(_loc["Nav.Pump.TankSetup"], "", () => CreateInNewScope<ViewModels.FuelStation.TankSetupViewModel>(), key: "Tank Setup"),
                new NavItem(_loc["Nav.Pump.TankDipChart"], "", () => CreateInNewScope<ViewModels.FuelStation.TankDipChartViewModel>(), key: "Tank Dip Chart"),
                new NavItem(_loc["Nav.Pump.PumpSetup"], "", () => CreateInNewScope<ViewModels.FuelStation.PumpSetupViewModel>(), key: "Pump Setup"),
                new NavItem(_loc["Nav.Pump.NozzleSetup"], "", () => CreateInNewScope<ViewModels.FuelStation.NozzleSetupViewModel>(), key: "Nozzle Setup"),
                new NavItem(_loc["Nav.Pump.FuelPrice"], "", () => CreateInNewScope<ViewModels.FuelStation.FuelPriceViewModel>(), key: "Fuel Price"),
                new NavItem(_loc["Nav.Pump.CreditVehicles"], "", () => CreateInNewScope<ViewModels.FuelStation.CreditVehicleViewModel>(), key: "Credit Vehicles"),
                new NavItem(_loc["Nav.Pump.CreditDrivers"], "", () => CreateInNewScope<ViewModels.FuelStation.CreditDriverViewModel>(), key: "Credit Drivers"),
                new NavItem(_loc["Nav.Pump.TankReceiving"], "", () => CreateInNewScope<ViewModels.FuelStation.TankReceivingViewModel>(), key: "Tank Receiving"),
                new NavItem(_loc["Nav.Pump.TankDipReading"], "", () => CreateInNewScope<ViewModels.FuelStation.TankDipViewModel>(), key: "Tank Dip Reading"),
                new NavItem(_loc["Nav.TankDryOutCount"], "", () => CreateInNewScope<ViewModels.FuelStation.TankDryOutCountViewModel>(), key: "TankDryOutCount"),
                new NavItem(_loc["Nav.Pump.NozzleMeterTest"], "", () => CreateInNewScope<ViewModels.FuelStation.NozzleTestViewModel>(), key: "Nozzle Meter Test"),
            };
            if (_fuelWorkflowMode.BubbleSheetsEnabled)
                pumpSetupChildren.Add(new NavItem(_loc["Nav.Pump.PaperForms"], "", () => CreateInNewScope<ViewModels.FuelStation.PaperFormDesignerViewModel>(), key: "Paper Forms (Bubble Sheets)"));
            items.Add(new NavItem(_loc["Nav.FuelStationSetup"], "", null, pumpSetupChildren, key: "Fuel Station Setup"));

            // The quick tank sale area exists only inside fuel station mode and only when that
            // module is on.
            if (_quickTankSaleModule.IsEnabled)
            {
                items.Add(new NavItem(_loc["Nav.QuickTankSale"], "", null, new List<NavItem>
                {
                    new NavItem(_loc["Nav.Pump.RecordQuickSale"], "", () => CreateInNewScope<QuickTankSaleViewModel>(), key: "Record Quick Sale"),
                }, key: "Quick Tank Sale"));
            }

            items.Add(new NavItem(_loc["Nav.FuelReports"], "", null, new List<NavItem>
            {
                new NavItem(_loc["Nav.PumpDashboard"], "", () => CreateInNewScope<ViewModels.FuelStation.PumpDashboardViewModel>(), key: "PumpDashboard"),
                new NavItem(_loc["Nav.DailySalesReport"], "", () => CreateInNewScope<ViewModels.FuelStation.DailySalesReportViewModel>(), key: "DailySalesReport"),
                new NavItem(_loc["Nav.FleetAccounts"], "", () => CreateInNewScope<FleetAccountsViewModel>(), key: "FleetAccounts"),
                new NavItem(_loc["Nav.Pump.CustomerStatement"], "", () => CreateInNewScope<ViewModels.FuelStation.CustomerStatementViewModel>(), key: "Customer Statement"),
                new NavItem(_loc["Nav.Pump.MonthEndStatementSummary"], "", () => CreateInNewScope<ViewModels.FuelStation.StatementSummaryViewModel>(), key: "Month-End Statement Summary"),
                new NavItem(_loc["Nav.Pump.FuelSalesReport"], "", () => CreateInNewScope<ViewModels.FuelStation.FuelSalesReportViewModel>(), key: "Fuel Sales Report"),
                new NavItem(_loc["Nav.Pump.FuelGainLossMonitor"], "", () => CreateInNewScope<ViewModels.FuelStation.FuelGainLossViewModel>(), key: "Fuel Gain/Loss Monitor"),
                new NavItem(_loc["Nav.AttendantShortages"], "", () => CreateInNewScope<ViewModels.FuelStation.AttendantShortagesViewModel>(), key: "AttendantShortages"),
                new NavItem(_loc["Nav.TankStockControl"], "", () => CreateInNewScope<ViewModels.FuelStation.TankStockControlViewModel>(), key: "TankStockControl"),
            }, key: "Fuel Reports"));
        }

        if (_businessMode.IsPharmacy)
        {
            var pharmacyChildren = new List<NavItem>
            {
                new(_loc["Nav.Pharmacy.Prescriptions"], "", () => CreateInNewScope<ViewModels.Pharmacy.PrescriptionViewModel>(), key: "PharmacyPrescriptions"),
                new(_loc["Nav.Pharmacy.RefillsDue"], "", () => CreateInNewScope<ViewModels.Pharmacy.RefillsDueViewModel>(), key: "PharmacyRefills"),
                new(_loc["Nav.Pharmacy.MedicationHistory"], "", () => CreateInNewScope<ViewModels.Pharmacy.MedicationHistoryViewModel>(), key: "PharmacyMedicationHistory"),
                new(_loc["Nav.Pharmacy.ControlledRegister"], "", () => CreateInNewScope<ViewModels.Pharmacy.ControlledSubstanceRegisterViewModel>(), key: "PharmacyControlledRegister"),
                new(_loc["Nav.Pharmacy.ExpiryManager"], "", () => CreateInNewScope<ViewModels.Pharmacy.ExpiryManagerViewModel>(), key: "PharmacyExpiry"),
                new(_loc["Nav.Pharmacy.Reorder"], "", () => CreateInNewScope<ViewModels.Pharmacy.PharmacyReorderViewModel>(), key: "PharmacyReorder"),
                new(_loc["Nav.Pharmacy.Generics"], "", () => CreateInNewScope<ViewModels.Pharmacy.DrugGenericsViewModel>(), key: "PharmacyGenerics"),
                new(_loc["Nav.Pharmacy.Interactions"], "", () => CreateInNewScope<ViewModels.Pharmacy.DrugInteractionsViewModel>(), key: "PharmacyInteractions"),
                new(_loc["Nav.Pharmacy.TrackTrace"], "", () => CreateInNewScope<ViewModels.Pharmacy.TrackTraceViewModel>(), key: "PharmacyTrackTrace"),
                new(_loc["Nav.Pharmacy.InsuranceClaims"], "", () => CreateInNewScope<ViewModels.Pharmacy.InsuranceClaimsViewModel>(), key: "PharmacyInsurance"),
                new(_loc["Nav.Pharmacy.FridgeLog"], "", () => CreateInNewScope<ViewModels.Pharmacy.FridgeLogViewModel>(), key: "PharmacyFridge"),
            };

            // These reuse the clinic screens under keys prefixed "Pharmacy", so they stay separate
            // from the clinic menu's entries.
            if (_permissions.CanView(PermissionModule.ClinicPatients)) pharmacyChildren.Add(new NavItem(_loc["Nav.Clinic.Patients"], "", () => CreateInNewScope<ViewModels.Clinic.ClinicPatientsViewModel>(), key: "PharmacyPatients"));
            if (_permissions.CanView(PermissionModule.ClinicDoctors)) pharmacyChildren.Add(new NavItem(_loc["Nav.Clinic.Doctors"], "", () => CreateInNewScope<ViewModels.Clinic.ClinicDoctorsViewModel>(), key: "PharmacyDoctors"));
            // Pharmacy settings need edit rights, not just view rights.
            if (_permissions.CanEdit(PermissionModule.PharmacySettings)) pharmacyChildren.Add(new NavItem(_loc["Nav.Pharmacy.Settings"], "", () => CreateInNewScope<ViewModels.Pharmacy.PharmacySettingsViewModel>(), key: "PharmacySettings"));

            items.Add(new NavItem(_loc["Nav.Pharmacy"], "", null, pharmacyChildren, key: "Pharmacy"));
        }

        if (_businessMode.CurrentType == BusinessType.Distribution)
        {
            items.Add(new NavItem(_loc["Nav.Distribution"], "", null, new List<NavItem>
            {
                new("Route Management", "", () => CreateInNewScope<ViewModels.Distribution.RouteManagementViewModel>()),
                new("Booked Orders Approval", "", () => CreateInNewScope<ViewModels.Distribution.BookedOrdersApprovalViewModel>()),
                new("Deliveries", "", () => CreateInNewScope<ViewModels.Distribution.DeliveryDispatchViewModel>()),
            }, key: "Distribution"));
        }

        if (_businessMode.CurrentType == BusinessType.FuelDistribution)
        {
            var fuelDistChildren = new List<NavItem>();
            if (_permissions.CanView(PermissionModule.FuelDashboard))
                fuelDistChildren.Add(new NavItem("Fuel Dashboard & Reports", "", () => CreateInNewScope<ViewModels.FuelDistribution.FuelDashboardViewModel>()));
            if (_permissions.CanView(PermissionModule.FuelTankerLifecycle))
            {
                fuelDistChildren.Add(new NavItem("Load Tanker", "", () => CreateInNewScope<ViewModels.FuelDistribution.LoadTankerViewModel>()));
                fuelDistChildren.Add(new NavItem("Trips", "", () => CreateInNewScope<ViewModels.FuelDistribution.FuelTripsViewModel>()));
            }
            if (_permissions.CanView(PermissionModule.FuelDeliveries))
                fuelDistChildren.Add(new NavItem("Fuel Deliveries", "", () => CreateInNewScope<ViewModels.FuelDistribution.FuelDeliveryViewModel>()));
            if (_permissions.CanView(PermissionModule.FuelReconciliation))
                fuelDistChildren.Add(new NavItem("Fuel Reconciliation", "", () => CreateInNewScope<ViewModels.FuelDistribution.FuelReconciliationViewModel>()));
            if (_permissions.CanView(PermissionModule.TankerManagement))
                fuelDistChildren.Add(new NavItem("Tankers & Drivers", "", () => CreateInNewScope<ViewModels.FuelDistribution.TankerManagementViewModel>()));
            if (_permissions.CanView(PermissionModule.CustomerPayments))
                fuelDistChildren.Add(new NavItem("Station Receipts", "", () => CreateInNewScope<ViewModels.Customers.CustomerPaymentViewModel>()));
            if (_permissions.CanView(PermissionModule.SupplierPayments))
                fuelDistChildren.Add(new NavItem("Depot Payments", "", () => CreateInNewScope<ViewModels.Suppliers.SupplierPaymentViewModel>()));
            if (_permissions.CanView(PermissionModule.CustomerLedger))
                fuelDistChildren.Add(new NavItem("Station Ledger", "", () => CreateInNewScope<ViewModels.Customers.CustomerLedgerViewModel>()));
            if (_permissions.CanView(PermissionModule.Suppliers))
                fuelDistChildren.Add(new NavItem("Depot Ledger", "", () => CreateInNewScope<ViewModels.Purchase.SupplierLedgerViewModel>()));

            items.Add(new NavItem(_loc["Nav.FuelDistribution"], "", null, fuelDistChildren, key: "Fuel Distribution"));
        }

        if (_businessMode.CurrentType == BusinessType.MedicalClinic)
        {
            var medicalChildren = new List<NavItem>();
            if (_permissions.CanView(PermissionModule.ClinicDashboard)) medicalChildren.Add(new NavItem(_loc["Nav.Clinic.Dashboard"], "", () => CreateInNewScope<ViewModels.Clinic.ClinicDashboardViewModel>(), key: "ClinicDashboard"));
            if (_permissions.CanView(PermissionModule.ClinicVisits)) medicalChildren.Add(new NavItem(_loc["Nav.Clinic.Visit"], "", () => CreateInNewScope<ViewModels.Clinic.ClinicVisitViewModel>(), key: "ClinicVisit"));
            if (_permissions.CanView(PermissionModule.ClinicQueue)) medicalChildren.Add(new NavItem(_loc["Nav.Clinic.Queue"], "", () => CreateInNewScope<ViewModels.Clinic.ClinicQueueViewModel>(), key: "ClinicQueue"));
            if (_permissions.CanView(PermissionModule.ClinicPrescriptions)) medicalChildren.Add(new NavItem(_loc["Nav.Clinic.Prescriptions"], "", () => CreateInNewScope<ViewModels.Clinic.ClinicPrescriptionsViewModel>(), key: "ClinicPrescriptions"));
            if (_permissions.CanView(PermissionModule.ClinicRecords)) medicalChildren.Add(new NavItem(_loc["Nav.Clinic.PatientHistory"], "", () => CreateInNewScope<ViewModels.Clinic.ClinicPatientHistoryViewModel>(), key: "ClinicPatientHistory"));
            if (_permissions.CanView(PermissionModule.ClinicPatients)) medicalChildren.Add(new NavItem(_loc["Nav.Clinic.Patients"], "", () => CreateInNewScope<ViewModels.Clinic.ClinicPatientsViewModel>(), key: "ClinicPatients"));
            if (_permissions.CanView(PermissionModule.ClinicDoctors)) medicalChildren.Add(new NavItem(_loc["Nav.Clinic.Doctors"], "", () => CreateInNewScope<ViewModels.Clinic.ClinicDoctorsViewModel>(), key: "ClinicDoctors"));
            if (_permissions.CanView(PermissionModule.ClinicServices)) medicalChildren.Add(new NavItem(_loc["Nav.Clinic.Services"], "", () => CreateInNewScope<ViewModels.Clinic.ClinicServicesViewModel>(), key: "ClinicServices"));
            if (_permissions.CanView(PermissionModule.ClinicVisits)) medicalChildren.Add(new NavItem(_loc["Nav.Clinic.DoctorReport"], "", () => CreateInNewScope<ViewModels.Clinic.ClinicDoctorShareViewModel>(), key: "ClinicDoctorReport"));
            if (_permissions.CanView(PermissionModule.ClinicLab)) medicalChildren.Add(new NavItem(_loc["Nav.Clinic.LabOrders"], "", () => CreateInNewScope<ViewModels.Clinic.LabOrdersViewModel>(), key: "ClinicLabOrders"));
            if (_permissions.CanView(PermissionModule.ClinicLabSetup))
            {
                medicalChildren.Add(new NavItem(_loc["Nav.Clinic.LabTests"], "", () => CreateInNewScope<ViewModels.Clinic.LabTestsViewModel>(), key: "ClinicLabTests"));
                medicalChildren.Add(new NavItem(_loc["Nav.Clinic.LabPanels"], "", () => CreateInNewScope<ViewModels.Clinic.LabPanelsViewModel>(), key: "ClinicLabPanels"));
            }
            if (_permissions.CanView(PermissionModule.CustomerPayments)) medicalChildren.Add(new NavItem(_loc["Nav.Clinic.PanelReceipts"], "", () => CreateInNewScope<ViewModels.Customers.CustomerPaymentViewModel>(), key: "ClinicPanelReceipts"));
            if (_permissions.CanView(PermissionModule.CustomerLedger)) medicalChildren.Add(new NavItem(_loc["Nav.Clinic.PanelLedger"], "", () => CreateInNewScope<ViewModels.Customers.CustomerLedgerViewModel>(), key: "ClinicPanelLedger"));
            items.Add(new NavItem(_loc["Nav.MedicalClinic"], "", null, medicalChildren, key: "Medical Clinic"));
        }

        if (_businessMode.CurrentType == BusinessType.Catering)
        {
            var cateringChildren = new List<NavItem>();
            AddCateringNav(cateringChildren);
            items.Add(new NavItem(_loc["Nav.Catering"], "", null, cateringChildren, key: "Catering"));
        }

        if (_productionModule.IsEnabled)
        {
            items.Add(new NavItem(_loc["Nav.Production"], "", null, new List<NavItem>
            {
                new("Bill of Materials", "", () => CreateInNewScope<ViewModels.Production.BillOfMaterialsViewModel>()),
                new("Production Orders", "", () => CreateInNewScope<ViewModels.Production.ProductionOrdersViewModel>()),
            }, key: "Production"));
        }

        return items;
    }

    private NavItem BuildSalesNavItem()
    {
        var salesChildren = new List<NavItem>();
        if (_permissions.CanView(PermissionModule.SalesInvoice))
        {
            if (_businessMode.CurrentType == BusinessType.Restaurant)
            {
                // Restaurant mode: the table floor replaces the straight-to-POS
                // sale screen as the Sales landing page (POS is reachable from a
                // chosen table). Recipe / BOM editing lives here too — restaurant
                // owners manage their menu's ingredients without having to dig
                // through the Production module's nav section.
                salesChildren.Add(Nav("RestaurantFloor", () => CreateInNewScope<RestaurantFloorViewModel>()));
                salesChildren.Add(Nav("TableManagement", () => CreateInNewScope<RestaurantTableManagementViewModel>()));
                salesChildren.Add(Nav("Recipes", () => CreateInNewScope<ViewModels.Production.BillOfMaterialsViewModel>()));
            }
            else
            {
                salesChildren.Add(Nav("SalesInvoice", () => CreateInNewScope<ViewModels.Sales.SalesInvoiceViewModel>()));
            }
        }
        if (_permissions.CanView(PermissionModule.Quotations)) salesChildren.Add(Nav("Quotation", () => CreateInNewScope<ViewModels.Sales.QuotationViewModel>()));
        if (_permissions.CanView(PermissionModule.SalesReturn)) salesChildren.Add(Nav("SalesReturn", () => CreateInNewScope<ViewModels.Sales.SalesReturnViewModel>()));
        if (_permissions.CanView(PermissionModule.HoldOrders)) salesChildren.Add(Nav("HoldOrders", () => CreateInNewScope<ViewModels.Sales.HoldOrdersViewModel>()));
        if (_permissions.CanView(PermissionModule.CloseShift)) salesChildren.Add(Nav("CloseShift", () => CreateInNewScope<ViewModels.Sales.CloseShiftViewModel>()));
        if (_permissions.CanView(PermissionModule.ShiftHistory)) salesChildren.Add(Nav("ShiftHistory", () => CreateInNewScope<ViewModels.Sales.ShiftHistoryViewModel>()));
        return new NavItem(_loc["Nav.Sales"], "", null, salesChildren, key: "Sales");
    }

    partial void OnModernSearchTextChanged(string value)
    {
        // The query is trimmed, so a box holding only spaces counts as empty.
        var query = value.Trim();
        if (query.Length == 0)
        {
            // Clearing the box leaves the search results page and returns to the active tab.
            if (CurrentViewModel is ModuleTilesViewModel { IsSearchResults: true })
            {
                var active = ModernTabs.FirstOrDefault(t => t.IsActive);
                if (active is not null)
                {
                    SelectModernTab(active);
                    return;
                }
                // Reached only when no tab is marked active; the dashboard is shown instead.
                GoHome();
            }
            return;
        }

        // Tiles come from the list published by RebuildNav. A match on the title uses the current
        // culture. A match on the key is ordinal, so typing "ledger" still finds "CustomerLedger"
        // when the titles are in Urdu or Arabic. With no match, the page shows one empty group.
        var tiles = _quickAccess.AllTiles
            .Where(t => t.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                     || t.Item.Key.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var title = _loc["Shell.SearchResults"];
        var results = new ModuleTilesViewModel(title, new List<NavTileGroup> { new NavTileGroup { Title = title, Tiles = tiles } }, item => Navigate(item));
        // This flag is what lets clearing the box leave this page. Other tile pages stay open when
        // the text is cleared.
        results.IsSearchResults = true;
        ShowViewModel(results, title);
    }

    /// <summary>
    /// The order must follow the Hijri months, because the table is indexed by GetMonth - 1.
    /// HijriMonthsAr must keep the same order.
    /// </summary>
    private static readonly string[] HijriMonthsEn =
    {
        "Muharram", "Safar", "Rabi al-Awwal", "Rabi al-Thani", "Jumada al-Ula", "Jumada al-Akhirah",
        "Rajab", "Shaban", "Ramadan", "Shawwal", "Dhu al-Qadah", "Dhu al-Hijjah",
    };

    private static readonly string[] HijriMonthsAr =
    {
        "محرم", "صفر", "ربيع الأول", "ربيع الآخر", "جمادى الأولى", "جمادى الآخرة",
        "رجب", "شعبان", "رمضان", "شوال", "ذو القعدة", "ذو الحجة",
    };
}
