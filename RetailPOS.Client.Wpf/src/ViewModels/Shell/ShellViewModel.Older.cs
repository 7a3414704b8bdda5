/*
 * Drives the main application window. It builds the navigation trees, filtered by permission and
 * business mode, and shows one page view model at a time in CurrentViewModel. It also keeps the
 * header state current: shift status, licence warning, pending mobile sync, user photo, company
 * name and date line. Pages are created through CreateInNewScope, which disposes the previous
 * page's DI scope before opening a new one, so at most one page scope opened that way is alive.
 * Context change events and language switches all lead into RebuildNav, which rebuilds the ribbon
 * and sidebar lists, republishes them to the quick-access index and regenerates the modern ribbon
 * tabs from them. Two dispatcher timers poll shift status and licence expiry until Dispose stops
 * them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using QuoteVm = RetailPOS.Client.Wpf.ViewModels.Sales.QuotationViewModel;
using RetailPOS.Client.Wpf.ViewModels.Products;
using RetailPOS.Client.Wpf.ViewModels.Purchase;
using RetailPOS.Client.Wpf.ViewModels.Sales;
using RetailPOS.Client.Wpf.ViewModels.Reports;
using RetailPOS.Client.Wpf.ViewModels.Customers;
using RetailPOS.Client.Wpf.ViewModels.Stock;
using RetailPOS.Client.Wpf.ViewModels.Accounting;
using RetailPOS.Client.Wpf.ViewModels.Expenses;
using RetailPOS.Client.Wpf.ViewModels.Dashboard;
using RetailPOS.Client.Wpf.ViewModels.Settings;
using RetailPOS.Client.Wpf.ViewModels.Accounting;
using RetailPOS.Client.Wpf.ViewModels.Administration;
using RetailPOS.Client.Wpf.ViewModels.Pharmacy;
using RetailPOS.Client.Wpf.ViewModels.Restaurant;
using RetailPOS.Client.Wpf.ViewModels.Suppliers;
using RetailPOS.Client.Wpf.ViewModels.Distribution;
using RetailPOS.Client.Wpf.ViewModels.Employees;
using RetailPOS.Client.Wpf.ViewModels.FuelDistribution;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;
using RetailPOS.Client.Wpf.ViewModels.Production;
using System.Windows;
using BillingVm = RetailPOS.Client.Wpf.ViewModels.Reports.BillingViewModel;
using FuelSalesReportVm = RetailPOS.Client.Wpf.ViewModels.FuelStation.FuelSalesReportViewModel;
using PrescriptionVm = RetailPOS.Client.Wpf.ViewModels.Pharmacy.PrescriptionViewModel;

namespace RetailPOS.Client.Wpf.ViewModels.Shell;

public partial class ShellViewModel : ObservableObject, IShellNavigationService, IDisposable
{
    /// <summary>
    /// Root provider, used to resolve dialogs and optional services, to open the one-off scope for
    /// the user photo and to open page scopes in CreateInNewScope.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly UserSessionService _session;
    private readonly BusinessModeContext _businessMode;
    private readonly CountryContext _country;
    private readonly ProductionModuleContext _productionModule;
    private readonly QuickTankSaleModuleContext _quickTankSaleModule;
    private readonly FuelWorkflowModeContext _fuelWorkflowMode;
    private readonly PermissionContext _permissions;
    private readonly IMobileSyncBackgroundService _mobileSyncBackground;
    private readonly LicenseGateService _licenseGate;
    private readonly IAnimationSettingsService _animationSettings;
    /// <summary>
    /// Read from the animation settings service on every access rather than cached here.
    /// </summary>
    public bool AnimationsEnabled => _animationSettings.AnimationsEnabled;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly LocalizationService _loc;
    private readonly RetailPOS.Client.Core.ApiClient.ISystemSettingsApiClient _settingsApi;
    /// <summary>
    /// Scope that owns the services of the page last created by CreateInNewScope; it is disposed
    /// and replaced on every call, and disposed again in Dispose.
    /// </summary>
    private IServiceScope? _currentScope;

    /// <summary>
    /// Mirrors the mobile sync backlog count; it is only set from the pending-count handler, which
    /// marshals onto the UI dispatcher.
    /// </summary>
    [ObservableProperty] private int pendingSyncCount;
    [ObservableProperty] private string? licenseExpiryWarning;
    /// <summary>
    /// Placeholder shown until the first shift refresh succeeds; a failed refresh leaves whatever
    /// text was last shown, which can still be this one.
    /// </summary>
    [ObservableProperty] private string shiftStatusText = "Checking shift...";
    [ObservableProperty] private bool isShiftOpen;
    /// <summary>
    /// Ticks every 20 seconds on the UI thread to re-query the open shift and re-announce the date
    /// line.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _shiftCheckTimer;
    /// <summary>
    /// Ticks every 30 minutes to re-run the licence expiry check.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _licenseCheckTimer;
    [ObservableProperty] private bool isSidebarCollapsed;
    [ObservableProperty] private string? userPhoto;
    /// <summary>
    /// Single-slot gate, so overlapping shift refreshes from the timer, a language switch and
    /// startup never run at the same time; a caller that finds it taken returns at once instead of
    /// queuing.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _shiftCheckGate = new(1, 1);

    /// <summary>
    /// The three built-in languages, kept only where the enum name appears in AppBrand.UiLanguages,
    /// so a brand listing just "English" shows a one-entry picker; the list is evaluated once per
    /// view model instance.
    /// </summary>
    public List<LanguageOption> AvailableLanguages { get; } =
        new List<LanguageOption>
        {
            new(AppLanguage.English, "English"),
            new(AppLanguage.Urdu,    "اردو"),
            new(AppLanguage.Arabic,  "العربية")
        }.Where(o => Domain.Branding.AppBrand.UiLanguages.Contains(o.Value.ToString())).ToList();

    /// <summary>
    /// Bound to the language picker; the generated setter calls OnSelectedLanguageChanged, which
    /// applies the choice and persists it.
    /// </summary>
    [ObservableProperty] private AppLanguage selectedLanguage;
    /// <summary>
    /// RebuildNav replaces the whole list instead of mutating it, and that replacement is what
    /// raises the change notification for bindings.
    /// </summary>
    [ObservableProperty] private List<NavItem> ribbonItems = [];
    [ObservableProperty] private List<NavItem> navItems = [];
    /// <summary>
    /// The page shown in the content area; Navigate, GoHome, ShowViewModel and the search handler
    /// replace it.
    /// </summary>
    [ObservableProperty] private object? currentViewModel;
    [ObservableProperty] private string currentPageTitle = "Dashboard";

    private readonly RibbonStyleService _ribbonStyle;
    private readonly QuickAccessService _quickAccess;

    /// <summary>
    /// BuildModernTabs clears and refills this collection in place, so bindings keep the same
    /// instance across rebuilds.
    /// </summary>
    public ObservableCollection<RibbonTab> ModernTabs { get; } = new();
    /// <summary>
    /// Default header title, kept whenever the business name setting is blank or cannot be read.
    /// </summary>
    [ObservableProperty] private string companyName = "QuadeLia";

    /// The modern shell's search box. Typing filters the app's pages by title or key - a
    /// client-side matcher over the quick-access registry, no server round-trip.
    [ObservableProperty] private string modernSearchText = string.Empty;

    /// <summary>
    /// Stores every dependency, subscribes to the context events that reshape navigation, starts
    /// both timers and fires the first asynchronous loads without awaiting them, so construction
    /// never waits on the network.
    /// </summary>
    public ShellViewModel(
        IServiceProvider serviceProvider,
        UserSessionService session,
        BusinessModeContext businessMode,
        CountryContext country,
        PermissionContext permissions,
        IMobileSyncBackgroundService mobileSyncBackground,
        LicenseGateService licenseGate,
        IAnimationSettingsService animationSettings,
        ProductionModuleContext productionModule,
        QuickTankSaleModuleContext quickTankSaleModule,
        IServiceScopeFactory scopeFactory,
        LocalizationService loc,
        ScopedSettingsClient settingsApi,
        LicenseEnforcementContext licenseEnforcement,
        UpdateService updateService,
        FuelWorkflowModeContext fuelWorkflowMode,
        RibbonStyleService ribbonStyle,
        QuickAccessService quickAccess)
    {
        _ribbonStyle = ribbonStyle;
        _quickAccess = quickAccess;
        // Lets the quick-access service open a chosen item through the same Navigate path as a
        // menu click, so the page title and tab highlighting follow.
        _quickAccess.Open = item => Navigate(item);
        // A ribbon style switch re-announces IsModernRibbon and can send the user back to the
        // matching start page.
        _ribbonStyle.Changed += (_, _) => OnRibbonStyleChanged();
        LicenseEnforcement = licenseEnforcement;
        // Resolved optionally, so Demo is null when no trial service is registered; ActivateDemo
        // then passes zero days left.
        Demo = serviceProvider.GetService<TrialService>();
        Update = updateService;
        _serviceProvider = serviceProvider;
        _session = session;
        _businessMode = businessMode;
        _country = country;
        _permissions = permissions;
        _mobileSyncBackground = mobileSyncBackground;
        // Detached again in Dispose.
        _mobileSyncBackground.PendingCountChanged += OnMobileSyncBackground_PendingCountChanged;
        _licenseGate = licenseGate;
        _animationSettings = animationSettings;
        _productionModule = productionModule;
        _quickTankSaleModule = quickTankSaleModule;
        _fuelWorkflowMode = fuelWorkflowMode;
        _scopeFactory = scopeFactory;
        _loc = loc;
        _settingsApi = settingsApi;

        // Runs synchronously, so any expiry warning is already set before the window first
        // renders.
        CheckLicenseExpiryWarning();
        // Fire-and-forget: the discarded tasks catch their own exceptions, so a failure here only
        // leaves default header values in place.
        _ = RefreshShiftStatusAsync();
        _ = LoadUserPhotoAsync();
        // Re-fetches the photo each time UserPhotoSignal raises Changed.
        UserPhotoSignal.Changed += (_, _) => _ = LoadUserPhotoAsync();

        _shiftCheckTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _shiftCheckTimer.Tick += (_, _) =>
        {
            _ = RefreshShiftStatusAsync();
            // DateLine is computed, so it is re-announced on each tick to let a change of day
            // appear without a restart.
            OnPropertyChanged(nameof(DateLine));
        };
        _shiftCheckTimer.Start();

        _licenseCheckTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _licenseCheckTimer.Tick += (_, _) => CheckLicenseExpiryWarning();
        _licenseCheckTimer.Start();

        // Each of these contexts changes which modules and pages exist, so any change rebuilds the
        // whole navigation rather than patching it.
        _businessMode.CurrentTypeChanged += (_, _) => RebuildNav();
        _country.CurrentCountryChanged += (_, _) => RebuildNav();
        _productionModule.IsEnabledChanged += (_, _) => RebuildNav();
        _quickTankSaleModule.IsEnabledChanged += (_, _) => RebuildNav();
        _fuelWorkflowMode.Changed += (_, _) => RebuildNav();
        // A language switch re-localises the menu titles, the open start or tile page, the header
        // texts and the layout direction. The shift status is fetched again because its text is
        // built from localised templates.
        _loc.LanguageChanged += (_, _) =>
        {
            RebuildNav();
            RefreshTilePageForLanguage();
            OnPropertyChanged(nameof(WelcomeText));
            OnPropertyChanged(nameof(RoleText));
            OnPropertyChanged(nameof(FlowDirection));
            _ = RefreshShiftStatusAsync();
        };

        // Assigned to the backing field rather than the property, so OnSelectedLanguageChanged
        // does not run and the startup language is not written back to the server.
        selectedLanguage = _loc.CurrentLanguage;
        // Navigation and the modern tabs are built first; the dashboard then becomes the first
        // page scope opened through CreateInNewScope.
        RebuildNav();
        CurrentViewModel = CreateDashboard();
        _ = LoadCompanyNameAsync();
    }

    /// <summary>
    /// Runs on every change to the box. Blank or whitespace-only input only acts while a search
    /// results page is showing; otherwise the current page is left alone.
    /// </summary>
    partial void OnModernSearchTextChanged(string value)
    {
        var query = value.Trim();
        if (query.Length == 0)
        {
            // Cleared after a search: leave the result set and return to the
            // selected module's own tiles.
            if (CurrentViewModel is ModuleTilesViewModel { IsSearchResults: true })
            {
                // Goes back to the tab that was active before searching, or to the dashboard when
                // no tab is active.
                var active = ModernTabs.FirstOrDefault(t => t.IsActive);
                if (active is not null) SelectModernTab(active);
                else GoHome();
            }

            return;
        }

        // Matches page titles and keys from the quick-access index.
        var matches = _quickAccess.AllTiles.Where(t =>
            t.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            t.Item.Key.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        var resultsTitle = _loc["Shell.SearchResults"];
        // Results reuse the module tile page with a single group. IsSearchResults marks the page
        // so that clearing the box can tell it apart from a real module page, and each match opens
        // through Navigate.
        ShowViewModel(new ModuleTilesViewModel(resultsTitle,
            [new NavTileGroup { Title = resultsTitle, Tiles = matches }], item => Navigate(item))
        { IsSearchResults = true }, resultsTitle);
    }

    // ---- Licensing access control (BACKLOG steps 3–4) ----
    public LicenseEnforcementContext LicenseEnforcement { get; }
    /// <summary>
    /// Null when no trial service is registered.
    /// </summary>
    public TrialService? Demo { get; }
    public UpdateService Update { get; }

    [RelayCommand]
    private void ActivateDemo()
    {
        var dlg = _serviceProvider.GetRequiredService<RetailPOS.Client.Wpf.Views.Auth.ActivationWindow>();
        dlg.ShowAsDemoRunning(Demo?.Current.DaysLeft ?? 0);
        dlg.Owner = System.Windows.Application.Current?.MainWindow;
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        AppDialog.Show("Activated - thank you! The software will now close. Open it again to carry on " +
                        "with your licence; everything you entered is kept.", "Activated",
                        MessageBoxButton.OK, MessageBoxImage.Information);
        System.Windows.Application.Current?.Shutdown();
    }

    /// <summary>The "installed and waiting" banner's button: after confirmation, hands
    /// over to the updater and closes the app.</summary>
    [RelayCommand]
    private void RestartAndUpdate()
    {
        // Without a ready version there is nothing to install, so the command does nothing.
        var version = Update.ReadyVersion;
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        if (AppDialog.Show(
                $"QuadeLia will close and update to version {version}, then start again. This usually takes a few seconds.\n\nFinish any sale in progress first. Your data, licence and settings are not affected.\n\nUpdate now?",
                "Install Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The app stays open and warns if the updater cannot be launched; it only shuts down after
        // LaunchUpdaterAndExit reports success.
        if (!Update.LaunchUpdaterAndExit(version))
        {
            AppDialog.Show("The update could not be started. It will be offered again next time the app checks in.",
                "Install Update", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        System.Windows.Application.Current!.Shutdown();
    }

    /// <summary>
    /// Sets a warning once 30 days or fewer remain. With 12.7 days left the message says 12,
    /// because the cast truncates. An expired licence, such as one at -3.2 days, truncates to -3
    /// and is clamped to 0. An invalid snapshot, or one without a payload, sets nothing, and
    /// neither does a licence with more than 30 days left.
    /// </summary>
    private void CheckLicenseExpiryWarning()
    {
        var snapshot = _licenseGate.CheckCurrentLicense();
        if (snapshot.IsValid && snapshot.Payload is not null)
        {
            var expires = snapshot.Payload.ExpiresAtUtc;
            var daysLeft = (expires - DateTime.UtcNow).TotalDays;
            if (daysLeft <= 30)
            {
                LicenseExpiryWarning = $"License expires in {Math.Max(0, (int)daysLeft)} day(s) — contact your provider to renew.";
            }
        }
    }

    // ---- Mobile sync indicator (BACKLOG step 9) ----
    private void OnMobileSyncBackground_PendingCountChanged(int count)
    {
        // The update is marshalled onto the UI dispatcher, so the bound properties change on the
        // UI thread whatever thread raises the event; without a running Application the count is
        // not applied. HasPendingSync is computed, so its change is raised by hand.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            PendingSyncCount = count;
            OnPropertyChanged(nameof(HasPendingSync));
        });
    }

    /// <summary>
    /// True from one pending item upward; it is only re-read when the handler above notifies it.
    /// </summary>
    public bool HasPendingSync => PendingSyncCount > 0;

    [RelayCommand]
    private void OpenMobileSyncInbox()
    {
        // Opening the inbox this way bypasses Navigate, so no menu item or tab is marked and the
        // page title stays as it was.
        CurrentViewModel = CreateInNewScope<MobileSyncInboxViewModel>();
    }

    /// <summary>
    /// Each entry appears only if its permission module is viewable. The FBR and ZATCA pairs also
    /// depend on the active tax country, so a country change reshapes this list through RebuildNav.
    /// An empty list still yields an Administration parent, which BuildModernTabs then gives no
    /// tab.
    /// </summary>
    private List<NavItem> BuildAdministrationChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(Domain.Enums.PermissionModule.TaxComplianceModules))
        {
            items.Add(Nav("TaxComplianceModules", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Administration.TaxComplianceModulesViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.OptionalModules))
        {
            items.Add(Nav("OptionalModules", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Administration.OptionalModulesViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.WhatsAppBusiness))
        {
            items.Add(Nav("WhatsAppBusiness", () => CreateInNewScope<WhatsAppSettingsViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.SmsSim))
        {
            items.Add(Nav("SmsSim", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Administration.SmsSettingsViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.AutomationCenter))
        {
            items.Add(Nav("AutomationCenter", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Administration.AutomationSettingsViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.RecurringExpenses))
        {
            items.Add(Nav("RecurringExpenses", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Administration.RecurringExpensesViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.UserManagement))
        {
            items.Add(Nav("UserManagement", () => CreateInNewScope<UserManagementViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.RolesPermissions))
        {
            items.Add(Nav("RolesPermissions", () => CreateInNewScope<RolePermissionsViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.AuditTrail))
        {
            items.Add(Nav("AuditTrail", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Administration.AuditTrailViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.BackupCenter))
        {
            items.Add(Nav("BackupCenter", () => CreateInNewScope<BackupCenterViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.DataMigration))
        {
            items.Add(Nav("DataMigration", () => CreateInNewScope<DataMigrationViewModel>()));
        }

        // The fiscal-submission stack is offered where its jurisdiction operates:
        // Pakistan (FBR) or Saudi Arabia (ZATCA). Each still requires its own
        // country-module right, layered on top.
        if (_country.CurrentCountry == TaxCountry.Pakistan)
        {
            if (_permissions.CanView(Domain.Enums.PermissionModule.FbrSettings))
            {
                items.Add(Nav("FbrSettings", () => CreateInNewScope<FbrSettingsViewModel>()));
            }
            if (_permissions.CanView(Domain.Enums.PermissionModule.FbrSubmissionQueue))
            {
                items.Add(Nav("FbrSubmissionQueue", () => CreateInNewScope<FbrSubmissionQueueViewModel>()));
            }
        }

        if (_country.CurrentCountry == TaxCountry.SaudiArabia)
        {
            if (_permissions.CanView(Domain.Enums.PermissionModule.ZatcaOnboarding))
            {
                items.Add(Nav("ZatcaOnboarding", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Administration.ZatcaOnboardingViewModel>()));
            }
            if (_permissions.CanView(Domain.Enums.PermissionModule.ZatcaSubmissionQueue))
            {
                items.Add(Nav("ZatcaSubmissionQueue", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Administration.ZatcaSubmissionQueueViewModel>()));
            }
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.TerminalManagement))
        {
            items.Add(Nav("TerminalManagement", () => CreateInNewScope<TerminalManagementViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.ModuleEntitlements))
        {
            items.Add(Nav("ModuleEntitlements", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Administration.ModuleEntitlementsViewModel>()));
        }
        return items;
    }

    /// <summary>
    /// Entries follow a fixed order, and each appears only when its permission module is viewable.
    /// </summary>
    private List<NavItem> BuildEmployeesChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(Domain.Enums.PermissionModule.EmployeeSetup))
        {
            items.Add(Nav("EmployeeSetup", () => CreateInNewScope<EmployeeSetupViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.EmployeeAttendance))
        {
            items.Add(Nav("Attendance", () => CreateInNewScope<AttendanceViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.EmployeePayroll))
        {
            items.Add(Nav("Payroll", () => CreateInNewScope<PayrollViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.EmployeePerformance))
        {
            items.Add(Nav("PerformanceReviews", () => CreateInNewScope<PerformanceReviewViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.EmployeeLoans))
        {
            items.Add(Nav("EmployeeLoans", () => CreateInNewScope<EmployeeLoanViewModel>()));
        }
        return items;
    }

    /// <summary>
    /// Compares against the default English label string. While the terminology still carries that
    /// exact text, the localised title is used; any other configured label is shown verbatim in
    /// every language.
    /// </summary>
    private string PurchaseDocumentNavLabel()
    {
        // Only the default label is localised; a business-specific label is shown as configured.
        return _businessMode.Terminology.PurchaseDocumentLabel == "Create Purchase Invoice"
            ? _loc["Nav.CreatePurchaseInvoice"]
            : _businessMode.Terminology.PurchaseDocumentLabel;
    }

    private List<NavItem> BuildPurchaseChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(Domain.Enums.PermissionModule.PurchaseInvoice))
        {
            // Built directly rather than through Nav because the title comes from terminology; the
            // fixed "PurchaseInvoice" key keeps search and tab matching independent of that label.
            items.Add(new NavItem(PurchaseDocumentNavLabel(), "", () => CreateInNewScope<PurchaseInvoiceViewModel>(), key: "PurchaseInvoice"));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.PurchaseReturn))
        {
            items.Add(Nav("PurchaseReturn", () => CreateInNewScope<PurchaseReturnViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.PurchaseOrders))
        {
            items.Add(Nav("PurchaseOrders", () => CreateInNewScope<PurchaseOrderViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.SupplierPayment))
        {
            items.Add(Nav("RecordSupplierPayment", () => CreateInNewScope<SupplierPaymentViewModel>()));
        }
        return items;
    }

    private List<NavItem> BuildStockChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(Domain.Enums.PermissionModule.StockAdjustment))
        {
            items.Add(Nav("StockAdjustment", () => CreateInNewScope<StockAdjustmentViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.StockTransfer))
        {
            items.Add(Nav("StockTransfer", () => CreateInNewScope<StockTransferViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.StockReports))
        {
            items.Add(Nav("StockReports", () => CreateInNewScope<StockReportsViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.StockCount))
        {
            items.Add(Nav("StockCount", () => CreateInNewScope<StockCountViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.StockReorder))
        {
            items.Add(Nav("StockReorder", () => CreateInNewScope<LowStockViewModel>()));
        }
        return items;
    }

    /// <summary>
    /// Product import shares the ProductMaster permission with the product list, so both appear or
    /// neither does.
    /// </summary>
    private List<NavItem> BuildProductsChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(Domain.Enums.PermissionModule.ProductMaster))
        {
            items.Add(Nav("ProductList", () => CreateInNewScope<ProductListViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.Categories))
        {
            items.Add(Nav("Categories", () => CreateInNewScope<CategoryListViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.Brands))
        {
            items.Add(Nav("Brands", () => CreateInNewScope<BrandListViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.Units))
        {
            items.Add(Nav("Units", () => CreateInNewScope<UnitListViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.TaxRates))
        {
            items.Add(Nav("TaxRates", () => CreateInNewScope<TaxRateListViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.BarcodePrinting))
        {
            items.Add(Nav("BarcodeStickerPrinting", () => CreateInNewScope<BarcodeStickerViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.ProductMaster))
        {
            items.Add(Nav("ProductImport", () => CreateInNewScope<ProductImportViewModel>()));
        }
        return items;
    }

    private List<NavItem> BuildCustomersChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(Domain.Enums.PermissionModule.CustomerMaster))
        {
            items.Add(Nav("CustomerList", () => CreateInNewScope<CustomerListViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.CustomerLedger))
        {
            items.Add(Nav("CustomerLedger", () => CreateInNewScope<CustomerLedgerViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.Receivables))
        {
            items.Add(Nav("Receivables", () => CreateInNewScope<ReceivablesViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.CustomerPayment))
        {
            items.Add(Nav("RecordCustomerPayment", () => CreateInNewScope<CustomerPaymentViewModel>()));
        }
        return items;
    }

    private List<NavItem> BuildAccountingChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(Domain.Enums.PermissionModule.CashBook))
        {
            // The cash book is the general ledger page. LockToAccountAsync is called on it with a
            // fixed account code and the localised cash book title, and that task is not awaited,
            // so the page is returned while the call runs.
            items.Add(Nav("CashBook", () =>
            {
                var vm = CreateInNewScope<LedgerViewModel>();
                vm.LockToAccountAsync("1000", _loc["Nav.CashBook"]);
                return vm;
            }));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.BankBook))
        {
            // The same ledger page, this time given LockToAccountGroupAsync with a different fixed
            // code, so the bank book has no view model of its own.
            items.Add(Nav("BankBook", () =>
            {
                var vm = CreateInNewScope<LedgerViewModel>();
                vm.LockToAccountGroupAsync("1010", _loc["Nav.BankBook"]);
                return vm;
            }));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.Ledger))
        {
            items.Add(Nav("Ledger", () => CreateInNewScope<LedgerViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.ChartOfAccounts))
        {
            items.Add(Nav("ChartOfAccounts", () => CreateInNewScope<ChartOfAccountsViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.ManualJournal))
        {
            items.Add(Nav("ManualJournalEntry", () => CreateInNewScope<ManualJournalEntryViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.GeneralJournal))
        {
            items.Add(Nav("GeneralJournal", () => CreateInNewScope<GeneralJournalViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.PeriodClosing))
        {
            items.Add(Nav("PeriodClosing", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Accounting.PeriodClosingManagementViewModel>()));
        }
        return items;
    }

    /// <summary>
    /// The VAT summary needs both a Saudi Arabian tax country and its permission; every other
    /// report here depends on permission alone.
    /// </summary>
    private List<NavItem> BuildReportsChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(Domain.Enums.PermissionModule.ReportsDashboard))
        {
            items.Add(Nav("ReportsDashboard", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Reports.ReportsHubViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.ReportStudio))
        {
            items.Add(Nav("ReportStudio", () => CreateInNewScope<ReportStudioViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.CustomerBilling))
        {
            items.Add(Nav("CustomerBilling", () => CreateInNewScope<BillingVm>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.MonthlyPackage))
        {
            items.Add(Nav("MonthlyReportPackage", () => CreateInNewScope<MonthlyReportPackageViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.SalesHistory))
        {
            items.Add(Nav("SalesHistory", () => CreateInNewScope<SalesHistoryViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.VoidedSales))
        {
            items.Add(Nav("VoidedSales", () => CreateInNewScope<VoidedSalesReportViewModel>()));
        }
        if (_country.CurrentCountry == TaxCountry.SaudiArabia && _permissions.CanView(Domain.Enums.PermissionModule.VatSummary))
        {
            items.Add(Nav("VatSummary", () => CreateInNewScope<VatSummaryReportViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.SalesPurchaseSummary))
        {
            items.Add(Nav("SalesPurchaseSummary", () => CreateInNewScope<ReportsViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.FinancialStatements))
        {
            items.Add(Nav("FinancialStatements", () => CreateInNewScope<FinancialReportsViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.PeriodClosingReport))
        {
            items.Add(Nav("PeriodClosingReport", () => CreateInNewScope<PeriodClosingViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.ReceivablesAging))
        {
            items.Add(Nav("ReceivablesAging", () => CreateInNewScope<ReceivablesAgingViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.PayablesAging))
        {
            items.Add(Nav("PayablesAging", () => CreateInNewScope<PayablesAgingViewModel>()));
        }
        return items;
    }

    /// <summary>
    /// Business type is gated on the vendor super-admin flag and technician tools on the session's
    /// technician flag, not on permission modules. The database upgrade entry is listed under the
    /// ClientProfiles permission.
    /// </summary>
    private List<NavItem> BuildSettingsChildren()
    {
        var items = new List<NavItem>();
        if (_permissions.CanView(Domain.Enums.PermissionModule.Appearance))
        {
            items.Add(Nav("AppearanceTheme", () => CreateInNewScope<AppearanceSettingsViewModel>()));
        }
        if (_permissions.IsVendorSuperAdmin)
        {
            items.Add(Nav("BusinessType", () => CreateInNewScope<BusinessTypeSettingsViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.GeneralSettings))
        {
            items.Add(Nav("GeneralSettings", () => CreateInNewScope<GeneralSettingsViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.MobileSync))
        {
            items.Add(Nav("MobileSync", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Settings.SyncApiKeysViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.ClientProfiles))
        {
            items.Add(Nav("ClientProfiles", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Settings.ClientProfilesViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.ClientProfiles))
        {
            items.Add(Nav("DatabaseUpgrade", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Settings.DatabaseUpgradeViewModel>()));
        }
        if (_session.IsTechnician)
        {
            items.Add(Nav("TechnicianTools", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Settings.TechnicianToolsViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.PrinterSettings))
        {
            items.Add(Nav("PrinterSettings", () => CreateInNewScope<PrinterSettingsViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.InvoiceDesign))
        {
            items.Add(Nav("InvoiceStudio", () => CreateInNewScope<InvoiceStudioViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.AiAssistedEntrySettings))
        {
            items.Add(Nav("AiAssistedEntrySettings", () => CreateInNewScope<AiAssistedEntrySettingsViewModel>()));
        }
        return items;
    }

    // ---- SPEC_ENTERPRISE_UX_POLISH: header personalisation (logged-in user) ----
    public string WelcomeText => string.Format(_loc["Shell.WelcomeBack"], _session.FullName ?? "User");

    /// <summary>
    /// Empty rather than null, so header bindings never receive null.
    /// </summary>
    public string RoleText => _session.RoleName ?? string.Empty;

    public string UserFullName => _session.FullName ?? string.Empty;

    /// <summary>Up to two initials drawn from the user's name - the profile chip's
    /// fallback avatar when no photo is set, so it stays personal and recognisable.</summary>
    public string UserInitials
    {
        get
        {
            // Splits on spaces, drops empty pieces and takes the upper-cased first letter of at
            // most two words. "red blue green" gives "RB", a single word "red" gives "R", and a
            // missing or blank name gives "?".
            var letters = (_session.FullName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray();
            return letters.Length > 0 ? new string(letters) : "?";
        }
    }

    /// <summary>Loads the signed-in user's profile photo (data-URI JPEG). Null when none is set -
    /// the header then shows a dummy avatar instead.</summary>
    private async Task LoadUserPhotoAsync()
    {
        // Without a positive user id nothing is fetched, and the current photo stays as it is.
        if (_session.UserId is not { } uid || uid <= 0)
        {
            return;
        }

        try
        {
            // Uses its own short-lived scope instead of CreateInNewScope, which would dispose the
            // scope of the page currently on screen.
            using var scope = _serviceProvider.CreateScope();
            var users = scope.ServiceProvider.GetRequiredService<RetailPOS.Client.Core.ApiClient.IUserManagementApiClient>();
            UserPhoto = await users.GetUserPhotoAsync(uid);
        }
        catch
        {
            // Any failure clears the photo, so the header falls back to its placeholder avatar.
            UserPhoto = null;
        }
    }

    public FlowDirection FlowDirection => _loc.FlowDirection;

    /// <summary>
    /// Runs when the picker changes the property; the constructor's field assignment bypasses it.
    /// </summary>
    partial void OnSelectedLanguageChanged(AppLanguage value)
    {
        _ = ApplyLanguageAsync(value);
    }

    private async Task ApplyLanguageAsync(AppLanguage language)
    {
        // Apply locally first so the UI switches instantly, then persist centrally
        // so every other machine follows on its next sign-in.
        _loc.SetLanguage(language);
        try
        {
            // Stored under "General.AppLanguage" as the enum name; choosing Urdu, for example,
            // writes "Urdu".
            await _settingsApi.SetValueAsync("General.AppLanguage", language.ToString());
        }
        catch
        {
            // Offline: the local change still applies for this session.
        }
    }

    private async Task RefreshShiftStatusAsync()
    {
        // WaitAsync(0) tries the gate without waiting. If a refresh is already in flight, this
        // call returns at once and relies on that refresh's result.
        if (!await _shiftCheckGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            // Asks the server, inside a fresh scope from the scope factory, for the open shift on
            // this session's terminal; a null id means no shift is open.
            var openShiftId = await ScopedCalls.RunScopedAsync<RetailPOS.Client.Core.ApiClient.IShiftApiClient, int?>(
                _scopeFactory, client => client.GetOpenShiftIdForTerminalAsync(_session.TerminalId));
            IsShiftOpen = openShiftId is not null;
            // The open-shift text puts the id into the localised template, so shift 42 shows "42"
            // where the template's placeholder sits.
            ShiftStatusText = openShiftId is not null
                ? string.Format(_loc["Shell.ShiftOpen"], openShiftId)
                : _loc["Shell.NoShiftOpen"];
        }
        catch
        {
            // Keep the last known status on transient API errors
        }
        finally
        {
            // Released in finally so that an exception cannot leave the gate taken and silence
            // every later refresh.
            _shiftCheckGate.Release();
        }
    }

    /// <summary>
    /// Order matters: both lists are rebuilt first, then the quick-access index is published from
    /// them, and only then are the modern tabs derived, because BuildModernTabs reads RibbonItems
    /// and NavItems.
    /// </summary>
    private void RebuildNav()
    {
        RibbonItems = FilterByPermission(BuildRibbonItems());
        NavItems = FilterByPermission(BuildSidebarItems());

        // SPEC_UX_POLISH steps 5-7: the command palette / Alt+K search reads this one
        // pre-built index instead of re-walking and re-filtering the menu trees per
        // keystroke.
        _quickAccess.Publish(RibbonItems.Concat(NavItems));

        BuildModernTabs();
    }

    /// <summary>
    /// Shorthand for a localised item: Nav("CashBook", f) gets the title _loc["Nav.CashBook"], an
    /// empty second argument and the key "CashBook". A caller-supplied key replaces only the key,
    /// not the title lookup.
    /// </summary>
    private NavItem Nav(string locKey, Func<object> factory, string? key = null)
        => new(_loc["Nav." + locKey], string.Empty, factory, key: key ?? locKey);

    [RelayCommand]
    private void ToggleSidebar()
    {
        IsSidebarCollapsed = !IsSidebarCollapsed;
    }

    [RelayCommand]
    private void Navigate(NavItem item)
    {
        // Items without a factory are parent groups; clicking one toggles its expansion and leaves
        // the current page untouched.
        if (item.ViewModelFactory == null)
        {
            item.IsExpanded = !item.IsExpanded;
            return;
        }

        // The factory runs now rather than when the menu was built, and factories here go through
        // CreateInNewScope, which disposes the previous page's scope before the new page is
        // assigned.
        CurrentViewModel = item.ViewModelFactory();
        CurrentPageTitle = item.Title;
        MarkActiveTab(item);

        // Deactivate all, then mark the clicked item (or its parent) as selected
        foreach (var top in NavItems.Concat(RibbonItems))
        {
            // Selection is reset across both trees, but only two levels deep. An item nested
            // inside a sub-group matches neither loop, so after clicking it nothing in the menus
            // is marked selected.
            top.IsSelected = top == item;
            if (top.Children != null)
            {
                foreach (var child in top.Children)
                    child.IsSelected = child == item;
            }
        }
    }

    // ---- SPEC_MODERN_RIBBON_SHELL ----
    /// <summary>Whether the modern tabbed ribbon style is chosen instead of the original
    /// ribbon/sidebar shell.</summary>
    public bool IsModernRibbon => _ribbonStyle.IsModern;

    /// <summary>
    /// Picks the dashboard that matches the current ribbon style; each call opens a new page scope.
    /// </summary>
    private object CreateDashboard() => _ribbonStyle.IsModern
        ? CreateInNewScope<ModernDashboardViewModel>()
        : CreateInNewScope<DashboardViewModel>();

    /// <summary>
    /// Only re-announces IsModernRibbon unless a start or tile page is showing; the tabs themselves
    /// are left as they are.
    /// </summary>
    private void OnRibbonStyleChanged()
    {
        OnPropertyChanged(nameof(IsModernRibbon));

        // Only the chosen shell's own starting view refreshes to match; a user who
        // navigated somewhere else keeps that page (it follows once they come Home).
        if (CurrentViewModel is DashboardViewModel or ModernDashboardViewModel or ModuleTilesViewModel)
        {
            GoHome();
        }
    }

    /// <summary>
    /// SPEC_UX_LANGUAGE_FIXES Fix D: RebuildNav already rebuilds the ModernTabs TITLES
    /// on a language switch, but the TILE PAGE content shown instead of the dashboard
    /// keeps the factory's titles until its next run.
    /// Re-run the page the user is looking at - re-entering a module keeps its module
    /// context, so it does not lose the active tab. Also refreshes the locale-formatted
    /// date line.
    /// </summary>
    private void RefreshTilePageForLanguage()
    {
        // Re-announced first, so the date line follows the new language even when the page itself
        // is not rebuilt.
        OnPropertyChanged(nameof(DateLine));
        if (CurrentViewModel is DashboardViewModel or ModernDashboardViewModel)
        {
            GoHome();
        }
        else if (CurrentViewModel is ModuleTilesViewModel)
        {
            // A search results page is also a ModuleTilesViewModel, so a language switch replaces
            // it with the active tab's tiles. With no active tab the page is left as it is.
            var active = ModernTabs.FirstOrDefault(t => t.IsActive);
            if (active is not null)
            {
                SelectModernTab(active);
            }
        }
    }

    /// <summary>
    /// Rebuilds the dashboard, which opens a new page scope, and sets the localised title. Only
    /// tabs without a source item become active, and in BuildModernTabs that is just the Home tab.
    /// </summary>
    private void GoHome()
    {
        CurrentViewModel = CreateDashboard();
        CurrentPageTitle = _loc["Nav.Dashboard"];
        foreach (var tab in ModernTabs)
        {
            tab.IsActive = tab.Source == null;
        }
    }

    /// <summary>
    /// Computed on every read; the 20-second timer and a language switch raise its change so
    /// bindings read it again.
    /// </summary>
    public string DateLine => BuildDateLine();

    private string BuildDateLine()
    {
        // For Arabic, the ar-SA culture is given an explicit Gregorian calendar in place of its
        // default Um Al-Qura calendar, so the first half of the line stays Gregorian while
        // HijriDate supplies the Hijri half. Every other language uses en-US formatting.
        var arabic = _loc.CurrentLanguage == AppLanguage.Arabic;
        var culture = arabic
            ? new System.Globalization.CultureInfo("ar-SA") { DateTimeFormat = { Calendar = new System.Globalization.GregorianCalendar() } }
            : new System.Globalization.CultureInfo("en-US");
        var gregorian = DateTime.Now.ToString("dddd d MMMM yyyy", culture);
        // The Gregorian and Hijri parts are joined by a bar padded with three spaces on each side.
        return gregorian + "   |   " + HijriDate(DateTime.Now, arabic);
    }

    /// <summary>
    /// Converts through UmAlQuraCalendar and names the month from the matching table, so month 1
    /// maps to index 0. The calendar supports only a limited span of dates and throws outside it;
    /// that returns an empty string, and the date line then ends after the separator.
    /// </summary>
    private static string HijriDate(DateTime d, bool arabic)
    {
        try
        {
            var cal = new System.Globalization.UmAlQuraCalendar();
            var month = cal.GetMonth(d);
            var day = cal.GetDayOfMonth(d);
            var year = cal.GetYear(d);
            var name = arabic ? HijriMonthsAr[month - 1] : HijriMonthsEn[month - 1];
            return day + " " + name + " " + year + (arabic ? " هـ" : " AH");
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// English month names indexed by Um Al-Qura month minus one; both tables hold exactly twelve
    /// entries in the same order.
    /// </summary>
    private static readonly string[] HijriMonthsEn =
    {
        "Muharram", "Safar", "Rabi al-Awwal", "Rabi al-Thani", "Jumada al-Ula", "Jumada al-Akhirah",
        "Rajab", "Shaban", "Ramadan", "Shawwal", "Dhu al-Qadah", "Dhu al-Hijjah"
    };

    /// <summary>
    /// Arabic counterparts of the English table, with the same order and count.
    /// </summary>
    private static readonly string[] HijriMonthsAr =
    {
        "محرم", "صفر", "ربيع الأول", "ربيع الآخر", "جمادى الأولى", "جمادى الآخرة",
        "رجب", "شعبان", "رمضان", "شوال", "ذو القعدة", "ذو الحجة"
    };

    /// <summary>
    /// Runs once from the constructor. A blank value or an unreachable server keeps the default
    /// header title.
    /// </summary>
    private async Task LoadCompanyNameAsync()
    {
        try
        {
            var name = await _settingsApi.GetValueAsync("General.BusinessName");
            if (!string.IsNullOrWhiteSpace(name))
            {
                CompanyName = name;
            }
        }
        catch
        {
            // Keep the default title - the server may be unreachable at this point.
        }
    }

    /// <summary>Ribbon tabs derived from the same permission-filtered nav tree (SPEC step 9) -
    /// a Home tab, then one tab per top-level item, skipping modules left without any page.</summary>
    private void BuildModernTabs()
    {
        // Remembers the active tab by key before clearing. A rebuild, such as after a language
        // switch, then keeps the same module selected even though every tab object is new. If no
        // tab was active, Home is assumed.
        var activeKey = ModernTabs.FirstOrDefault(t => t.IsActive)?.Key ?? "Home";
        ModernTabs.Clear();
        // The Home tab is built without a source item; SelectModernTab and GoHome recognise it by
        // that null source.
        ModernTabs.Add(new RibbonTab(_loc["Nav.Dashboard"], "Home", "\uE80F"));
        foreach (var item in RibbonItems.Concat(NavItems))
        {
            // The Dashboard item gets no tab of its own, because Home already stands for it.
            if (item.Key == "Dashboard")
            {
                continue;
            }

            // A module whose children were all filtered out gets no tab.
            if (item.Children is { Count: 0 })
            {
                continue;
            }

            // Items with no child list at all, such as Suppliers and Expenses, still get a tab,
            // and clicking it opens their page directly. The glyph is looked up from the item's
            // key.
            ModernTabs.Add(new RibbonTab(item.Title, item.Key,
                NavGlyphs.ForArea(item.Key).Glyph, item));
        }

        foreach (var tab in ModernTabs)
        {
            tab.IsActive = tab.Key == activeKey;
        }

        // If the remembered key is gone, for example after a business-type change removed its
        // module, the Home tab at index 0 becomes active.
        if (ModernTabs.All(t => !t.IsActive) && ModernTabs.Count > 0)
        {
            ModernTabs[0].IsActive = true;
        }
    }

    /// <summary>Ribbon tab clicked: its leaf tiles become large grid buttons.</summary>
    [RelayCommand]
    private void SelectModernTab(RibbonTab tab)
    {
        // A typed search is a throwaway filter - leaving it for a tab brings the
        // tab's own tiles back instead of re-filtering.
        ModernSearchText = string.Empty;
        // Clearing the text above can re-enter this method through OnModernSearchTextChanged while
        // a results page is showing. That nested call opens the previously active tab first; this
        // loop then marks the clicked tab, and its page is what remains on screen.
        foreach (var t in ModernTabs)
        {
            t.IsActive = t == tab;
        }

        if (tab.Source == null)
        {
            GoHome();
            return;
        }

        // A leaf tile (product batches, suppliers...) has no sub-tiles - open its
        // feature screen directly instead of showing an empty module page that
        // merely echoes the tile back (survey item B.9).
        if (tab.Source.Children == null)
        {
            Navigate(tab.Source);
            return;
        }

        // A module with children shows a tile page built by BuildTileGroups; its tiles open
        // through Navigate, which also keeps tab highlighting in step.
        ShowViewModel(new ModuleTilesViewModel(tab.Title, BuildTileGroups(tab.Source),
                item => Navigate(item)),
            tab.Title);
    }

    /// <summary>
    /// The tiles of a module's children, with PARENT children merged into one
    /// grouped page (survey item B.4): a module like Reports whose children are
    /// themselves groups is one page - leaf children first as a top section, then
    /// one titled section per sub-group - instead of a forced double indirection.
    /// </summary>
    private static IReadOnlyList<NavTileGroup> BuildTileGroups(NavItem area)
    {
        var groups = new List<NavTileGroup>();
        // Leaves are children with no non-empty child list and with a factory; a child with an
        // empty list and no factory falls into neither part and is dropped. Reports, whose
        // children are all leaves, becomes one group titled Reports. The caller must pass an item
        // whose Children is not null, and SelectModernTab checks this before calling.
        var leaves = area.Children!.Where(c => c.Children is not { Count: > 0 } && c.ViewModelFactory is not null).ToList();
        if (leaves.Count > 0)
        {
            // Shown under the module's own name, so a raw catch-all label does not
            // read as a nonsense second level.
            groups.Add(new NavTileGroup { Title = area.Title, Tiles = leaves.Select(c => NavGlyphs.TileFor(c, area.Key)).ToList() });
        }

        // Each sub-group becomes its own section, with its descendants flattened through
        // QuickAccessService.Flatten and its glyphs chosen by the top module's key.
        foreach (var group in area.Children!.Where(c => c.Children is { Count: > 0 }))
        {
            groups.Add(new NavTileGroup
            {
                Title = group.Title,
                Tiles = QuickAccessService.Flatten(group.Children!).Select(c => NavGlyphs.TileFor(c, area.Key)).ToList(),
            });
        }

        return groups;
    }

    private List<NavItem> BuildRibbonItems()
    {
        // Top-level modules in a fixed order. Dashboard, Suppliers and Expenses are leaves with
        // factories, and the rest are parents filled by the builders above. Dashboard's factory is
        // CreateDashboard itself, so the ribbon style in force at click time decides which
        // dashboard opens. The Purchase and Suppliers titles come from business terminology.
        var items = new List<NavItem>
        {
            Nav("Dashboard", CreateDashboard, key: "Dashboard"),
            new(_loc["Nav.Employees"], "", children: BuildEmployeesChildren(), key: "Employees"),
            BuildSalesNavItem(),
            new(_businessMode.Terminology.PurchaseModuleNavLabel, "", children: BuildPurchaseChildren(), key: "Purchase"),
            new(_loc["Nav.Stock"], "", children: BuildStockChildren(), key: "Stock"),
            new(_loc["Nav.Products"], "", children: BuildProductsChildren(), key: "Products"),
            new(_loc["Nav.Customers"], "", children: BuildCustomersChildren(), key: "Customers"),
            new(_businessMode.Terminology.SupplierLabelPlural, "", () => CreateInNewScope<SupplierListViewModel>(), key: "Suppliers"),
            Nav("Expenses", () => CreateInNewScope<ExpenseListViewModel>(), key: "Expenses"),
            new(_loc["Nav.Accounting"], "", children: BuildAccountingChildren(), key: "Accounting"),
            new(_loc["Nav.Reports"], "", children: BuildReportsChildren(), key: "Reports"),
            new(_loc["Nav.Administration"], "", children: BuildAdministrationChildren(), key: "Administration"),
            new(_loc["Nav.Settings"], "", children: BuildSettingsChildren(), key: "Settings"),
        };

        // The PdfToUbl page is appended last, and only for a primary-vendor session.
        if (_session.IsPrimaryVendor)
        {
            items.Add(Nav("PdfToUbl", () => CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Settings.PdfToUblViewModel>(), key: "PdfToUbl"));
        }

        return items;
    }

    /// <summary>The wizard step shortcuts shown under "Start Here"; the bubble-sheet mode
    /// splits the tank dip into an opening and a closing step.</summary>
    private List<NavItem> BuildFuelWorkflowStepShortcuts()
    {
        // Step items carry no key and open the workflow already jumped to their step.
        NavItem Item(string label, FuelShiftWizardStep target)
            => new NavItem(label, "", () => JumpToWizardStep(target), key: null);

        // Numbering starts at 2 because the Start Here entry in BuildSidebarItems comes first, and
        // the leading spaces indent these items under it. Bubble-sheet mode lists eight steps (2
        // to 9) with separate opening and closing dips; otherwise there are seven (2 to 8) with
        // one whole-shift tank step.
        if (_fuelWorkflowMode.BubbleSheetsEnabled)
        {
            return new List<NavItem>
            {
                Item("    2. Opening Tank Dip", FuelShiftWizardStep.OpeningDip),
                Item("    3. Nozzle Readings", FuelShiftWizardStep.NozzleReadings),
                Item("    4. Credit Slips", FuelShiftWizardStep.CreditSlips),
                Item("    5. Closing Tank Dip", FuelShiftWizardStep.ClosingDip),
                Item("    6. Payments", FuelShiftWizardStep.Payments),
                Item("    7. Expenses", FuelShiftWizardStep.Expenses),
                Item("    8. Settle Shift", FuelShiftWizardStep.Settle),
                Item("    9. Shift Report", FuelShiftWizardStep.Report),
            };
        }

        return new List<NavItem>
        {
            Item("    2. Tanks (Whole Shift)", FuelShiftWizardStep.TankDip),
            Item("    3. Nozzle Readings", FuelShiftWizardStep.NozzleReadings),
            Item("    4. Credit Slips", FuelShiftWizardStep.CreditSlips),
            Item("    5. Payments", FuelShiftWizardStep.Payments),
            Item("    6. Expenses", FuelShiftWizardStep.Expenses),
            Item("    7. Settle Shift", FuelShiftWizardStep.Settle),
            Item("    8. Shift Report", FuelShiftWizardStep.Report),
        };
    }

    private List<NavItem> BuildSidebarItems()
    {
        // CurrentType is compared with a different value in each block, so at most one of the
        // fuel, pharmacy, distribution and fuel-distribution blocks applies. Production ignores
        // business type and follows the production module flag. Many labels here are literal
        // English rather than localised.
        var items = new List<NavItem>();

        // ---- Fuel & Forecourt ----
        if (_businessMode.CurrentType == BusinessType.PetrolPump)
        {
            // Start Here, the wizard step shortcuts and the daily tools sit under ONE
            // parent, so they read as one flow in one place.
            var forecourtChildren = new List<NavItem>
            {
                new NavItem("▶ Daily Shift Workflow (Start Here)", "",
                    () => CreateInNewScope<FuelShiftWorkflowViewModel>(), key: "FuelShiftWorkflow"),
            };
            // The step shortcuts sit directly after Start Here, ahead of the daily tools.
            forecourtChildren.AddRange(BuildFuelWorkflowStepShortcuts());
            forecourtChildren.Add(new NavItem(_loc["Nav.FastFuelSale"], "", () => CreateInNewScope<FastFuelSaleViewModel>(), key: "FastFuelSale"));
            forecourtChildren.Add(new NavItem(_loc["Nav.CashDrops"], "", () => CreateInNewScope<CashDropsViewModel>(), key: "CashDrops"));
            forecourtChildren.Add(new NavItem("AI Assisted Entry", "", () => CreateInNewScope<AiAssistedEntryViewModel>()));
            forecourtChildren.Add(new NavItem("Mobile Sync Inbox", "", () => CreateInNewScope<MobileSyncInboxViewModel>()));
            // The scan page is only offered when bubble sheets are on, matching the designer entry
            // added to the setup list below.
            if (_fuelWorkflowMode.BubbleSheetsEnabled)
            {
                forecourtChildren.Add(new NavItem("Scan a Filled Form", "", () => CreateInNewScope<PaperFormScanViewModel>()));
            }

            items.Add(new NavItem(_loc["Nav.FuelForecourt"], "", children: forecourtChildren, key: "Fuel & Forecourt"));

            var setupChildren = new List<NavItem>
            {
                new NavItem("Tank Setup", "", () => CreateInNewScope<TankSetupViewModel>()),
                new NavItem("Tank Dip Chart", "", () => CreateInNewScope<TankDipChartViewModel>()),
                new NavItem("Pump Setup", "", () => CreateInNewScope<PumpSetupViewModel>()),
                new NavItem("Nozzle Setup", "", () => CreateInNewScope<NozzleSetupViewModel>()),
                new NavItem("Fuel Price", "", () => CreateInNewScope<FuelPriceViewModel>()),
                new NavItem("Credit Vehicles", "", () => CreateInNewScope<CreditVehicleViewModel>()),
                new NavItem("Credit Drivers", "", () => CreateInNewScope<CreditDriverViewModel>()),
                new NavItem("Tank Receiving", "", () => CreateInNewScope<TankReceivingViewModel>()),
                new NavItem("Tank Dip Reading", "", () => CreateInNewScope<TankDipViewModel>()),
                new NavItem("Nozzle Meter Test", "", () => CreateInNewScope<NozzleTestViewModel>()),
            };
            if (_fuelWorkflowMode.BubbleSheetsEnabled)
            {
                setupChildren.Add(new NavItem("Paper Forms (Bubble Sheets)", "", () => CreateInNewScope<PaperFormDesignerViewModel>()));
            }

            items.Add(new NavItem(_loc["Nav.FuelStationSetup"], "", children: setupChildren, key: "Fuel Station Setup"));

            // The Quick Tank Sale parent follows the quick tank sale module flag and is rebuilt
            // when that flag changes.
            if (_quickTankSaleModule.IsEnabled)
            {
                items.Add(new NavItem(_loc["Nav.QuickTankSale"], "", children: new List<NavItem>
                {
                    new NavItem("Record Quick Sale", "", () => CreateInNewScope<QuickTankSaleViewModel>()),
                }, key: "Quick Tank Sale"));
            }

            items.Add(new NavItem(_loc["Nav.FuelReports"], "", children: new List<NavItem>
            {
                new NavItem(_loc["Nav.PumpDashboard"], "", () => CreateInNewScope<PumpDashboardViewModel>(), key: "PumpDashboard"),
                new NavItem(_loc["Nav.DailySalesReport"], "", () => CreateInNewScope<DailySalesReportViewModel>(), key: "DailySalesReport"),
                new NavItem(_loc["Nav.FleetAccounts"], "", () => CreateInNewScope<FleetAccountsViewModel>(), key: "FleetAccounts"),
                new NavItem("Customer Statement", "", () => CreateInNewScope<CustomerStatementViewModel>()),
                new NavItem("Month-End Statement Summary", "", () => CreateInNewScope<StatementSummaryViewModel>()),
                new NavItem("Fuel Sales Report", "", () => CreateInNewScope<FuelSalesReportVm>()),
                new NavItem("Fuel Gain/Loss Monitor", "", () => CreateInNewScope<FuelGainLossViewModel>()),
                new NavItem(_loc["Nav.AttendantShortages"], "", () => CreateInNewScope<AttendantShortagesViewModel>(), key: "AttendantShortages"),
                new NavItem(_loc["Nav.TankStockControl"], "", () => CreateInNewScope<TankStockControlViewModel>(), key: "TankStockControl"),
            }, key: "Fuel Reports"));
        }

        // ---- Pharmacy ----
        if (_businessMode.CurrentType == BusinessType.Pharmacy)
        {
            items.Add(new NavItem(_loc["Nav.Pharmacy"], "", children: new List<NavItem>
            {
                new NavItem("Prescriptions", "", () => CreateInNewScope<PrescriptionVm>()),
                new NavItem("Controlled Substance Register", "", () => CreateInNewScope<ControlledSubstanceRegisterViewModel>()),
            }, key: "Pharmacy"));
        }

        // ---- Distribution ----
        if (_businessMode.CurrentType == BusinessType.Distribution)
        {
            items.Add(new NavItem(_loc["Nav.Distribution"], "", children: new List<NavItem>
            {
                new NavItem("Route Management", "", () => CreateInNewScope<RouteManagementViewModel>()),
                new NavItem("Booked Orders Approval", "", () => CreateInNewScope<BookedOrdersApprovalViewModel>()),
                new NavItem("Deliveries", "", () => CreateInNewScope<DeliveryDispatchViewModel>()),
            }, key: "Distribution"));
        }

        // ---- Fuel Distribution (SPEC_FUEL_DISTRIBUTION) ----
        if (_businessMode.CurrentType == BusinessType.FuelDistribution)
        {
            // Per-item permission gating (like the Employees submenu) so a cashier,
            // whose role may only hold Station Receipts + the station ledger, doesn't
            // see the whole submenu rendered empty.
            var fuelDistChildren = new List<NavItem>();
            if (_permissions.CanView(Domain.Enums.PermissionModule.FuelDistributionDashboard))
            {
                fuelDistChildren.Add(new NavItem("Fuel Dashboard & Reports", "",
                    () => CreateInNewScope<FuelDashboardViewModel>()));
            }

            if (_permissions.CanView(Domain.Enums.PermissionModule.FuelDistributionTrips))
            {
                fuelDistChildren.Add(new NavItem("Load Tanker", "", () => CreateInNewScope<LoadTankerViewModel>()));
                fuelDistChildren.Add(new NavItem("Trips", "", () => CreateInNewScope<FuelTripsViewModel>()));
            }
            if (_permissions.CanView(Domain.Enums.PermissionModule.FuelDistributionDeliveries))
            {
                fuelDistChildren.Add(new NavItem("Fuel Deliveries", "", () => CreateInNewScope<FuelDeliveryViewModel>()));
            }
            if (_permissions.CanView(Domain.Enums.PermissionModule.FuelDistributionReconciliation))
            {
                fuelDistChildren.Add(new NavItem("Fuel Reconciliation", "", () => CreateInNewScope<FuelReconciliationViewModel>()));
            }
            if (_permissions.CanView(Domain.Enums.PermissionModule.Tankers))
            {
                fuelDistChildren.Add(new NavItem("Tankers & Drivers", "", () => CreateInNewScope<TankerManagementViewModel>()));
            }
            if (_permissions.CanView(Domain.Enums.PermissionModule.CustomerPayment))
            {
                fuelDistChildren.Add(new NavItem("Station Receipts", "", () => CreateInNewScope<CustomerPaymentViewModel>()));
            }
            if (_permissions.CanView(Domain.Enums.PermissionModule.SupplierPayment))
            {
                fuelDistChildren.Add(new NavItem("Depot Payments", "", () => CreateInNewScope<SupplierPaymentViewModel>()));
            }
            if (_permissions.CanView(Domain.Enums.PermissionModule.CustomerLedger))
            {
                fuelDistChildren.Add(new NavItem("Station Ledger", "", () => CreateInNewScope<CustomerLedgerViewModel>()));
            }
            if (_permissions.CanView(Domain.Enums.PermissionModule.SupplierMaster))
            {
                fuelDistChildren.Add(new NavItem("Depot Ledger", "", () => CreateInNewScope<SupplierLedgerViewModel>()));
            }

            // The parent is added even when every check above failed; its empty child list then
            // gets no modern tab in BuildModernTabs.
            items.Add(new NavItem(_loc["Nav.FuelDistribution"], "", children: fuelDistChildren, key: "Fuel Distribution"));
        }

        // ---- Production ----
        if (_productionModule.IsEnabled)
        {
            items.Add(new NavItem(_loc["Nav.Production"], "", children: new List<NavItem>
            {
                new NavItem("Bill of Materials", "", () => CreateInNewScope<BillOfMaterialsViewModel>()),
                new NavItem("Production Orders", "", () => CreateInNewScope<ProductionOrdersViewModel>()),
            }, key: "Production"));
        }
        return items;
    }

    /// <summary>
    /// Always returns a Sales parent, possibly with no children. Quotation through Shift History
    /// depend on permission alone in every business mode.
    /// </summary>
    private NavItem BuildSalesNavItem()
    {
        var children = new List<NavItem>();
        if (_permissions.CanView(Domain.Enums.PermissionModule.SalesInvoice))
        {
            // Restaurant business mode keeps a Floor Plan in place of POS Sales,
            // alongside the Table Management tile.
            if (_businessMode.CurrentType == BusinessType.Restaurant)
            {
                children.Add(Nav("RestaurantFloor", () => CreateInNewScope<RestaurantFloorViewModel>()));
                children.Add(Nav("TableManagement", () => CreateInNewScope<RestaurantTableManagementViewModel>()));
            }
            else
            {
                children.Add(Nav("SalesInvoice", () => CreateInNewScope<SalesInvoiceViewModel>()));
            }
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.Quotation))
        {
            children.Add(Nav("Quotation", () => CreateInNewScope<QuoteVm>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.SalesReturn))
        {
            children.Add(Nav("SalesReturn", () => CreateInNewScope<SalesReturnViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.HoldOrders))
        {
            children.Add(Nav("HoldOrders", () => CreateInNewScope<HoldOrdersViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.CloseShift))
        {
            children.Add(Nav("CloseShift", () => CreateInNewScope<CloseShiftViewModel>()));
        }
        if (_permissions.CanView(Domain.Enums.PermissionModule.ShiftHistory))
        {
            children.Add(Nav("ShiftHistory", () => CreateInNewScope<ShiftHistoryViewModel>()));
        }

        return new NavItem(_loc["Nav.Sales"], "", children: children, key: "Sales");
    }

    private void MarkActiveTab(NavItem item)
    {
        // Before the first BuildModernTabs run the collection is empty, and there is nothing to
        // mark.
        if (ModernTabs.Count == 0)
        {
            return;
        }

        // Finds the tab whose source is the item itself or contains it anywhere in its flattened
        // children, so a page opened from a sub-group keeps its module tab lit.
        var activeTab = ModernTabs.FirstOrDefault(t =>
            t.Source != null && (t.Source == item ||
                (t.Source.Children != null && QuickAccessService.Flatten(t.Source.Children).Contains(item))));

        // The Dashboard item always maps to the Home tab at index 0.
        if (item.Key == "Dashboard")
        {
            activeTab = ModernTabs[0];
        }

        // An item that no tab owns leaves the current highlighting untouched.
        if (activeTab == null)
        {
            return;
        }

        foreach (var t in ModernTabs)
        {
            t.IsActive = t == activeTab;
        }
    }

    /// <summary>
    /// Shows a view model without touching tabs, menu selection or scopes; the caller decides how
    /// it was created and how long its services live.
    /// </summary>
    public void ShowViewModel(object viewModel, string title)
    {
        CurrentViewModel = viewModel;
        CurrentPageTitle = title;
    }

    /// <summary>
    /// Disposes the previous page scope before creating the new one, so anything still holding
    /// services from the old scope finds them disposed. Call it only when the result is about to
    /// replace the current page. Resolution throws if T is not registered.
    /// </summary>
    public T CreateInNewScope<T>() where T : notnull
    {
        _currentScope?.Dispose();
        _currentScope = _serviceProvider.CreateScope();
        return _currentScope.ServiceProvider.GetRequiredService<T>();
    }

    /// <summary>Guided menus: opens the shift workflow and forwards the chosen step, so
    /// it lands on THAT step instead of the first open one.</summary>
    private FuelShiftWorkflowViewModel JumpToWizardStep(FuelShiftWizardStep step)
    {
        // JumpToStepAsync is started but not awaited, so Navigate can show the workflow page at
        // once while the step change completes.
        var vm = CreateInNewScope<FuelShiftWorkflowViewModel>();
        _ = vm.JumpToStepAsync(step);
        return vm;
    }

    /// <summary>
    /// Detaches the sync handler, stops both timers and disposes the live page scope. Nulling the
    /// field means a repeated Dispose does not dispose that scope again.
    /// </summary>
    public void Dispose()
    {
        _mobileSyncBackground.PendingCountChanged -= OnMobileSyncBackground_PendingCountChanged;
        _shiftCheckTimer.Stop();
        _licenseCheckTimer.Stop();
        _currentScope?.Dispose();
        _currentScope = null;
    }
}
