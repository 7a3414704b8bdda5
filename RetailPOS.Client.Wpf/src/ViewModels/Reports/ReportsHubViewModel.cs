/*
 * Builds the Reports Hub screen: a fixed set of categories chosen by business type, followed by
 * library report definitions fetched from the API client and filtered by business type, country
 * and user permission. The full set of categories is built once in the constructor and kept in
 * _all, while the bound Categories collection is a filtered view that ApplySearch rebuilds from
 * _all whenever SearchText changes. Each tile only holds a factory, and OpenTile runs that factory
 * and passes the new screen to the navigation service with the tile's title.
 */
namespace RetailPOS.Client.Wpf.ViewModels.Reports;

using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Accounting;
using RetailPOS.Client.Wpf.ViewModels.Employees;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;
using RetailPOS.Client.Wpf.ViewModels.Pharmacy;
using RetailPOS.Client.Wpf.ViewModels.Purchase;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Client.Wpf.ViewModels.Stock;
using RetailPOS.Domain.Enums;

/// <summary>
/// The single place to open reports. Every tile opens an already-existing screen; library report
/// definitions are added after the hand-written categories.
/// </summary>
public partial class ReportsHubViewModel : ObservableObject
{
    private readonly IShellNavigationService _nav;
    /// <summary>
    /// Master list of every category, built only in the constructor; ApplySearch reads it but never
    /// changes it, so clearing the search always brings back the full set.
    /// </summary>
    private readonly List<ReportCategoryViewModel> _all = [];

    // Display order of the library groups; unrecognised group names sort after these.
    private static readonly string[] LibraryGroupOrder =
        ["Sales", "Purchases", "Inventory", "Customers", "Suppliers", "Cash", "Accounts", "Tax",
            "Staff", "Restaurant", "PetrolPump", "Pharmacy", "Distribution", "FuelDistribution", "Production"];

    /// <summary>
    /// Bound to the view and cleared and refilled by ApplySearch; during construction
    /// BuildCategories also uses it briefly as a staging list before ApplySearch replaces its
    /// contents.
    /// </summary>
    public ObservableCollection<ReportCategoryViewModel> Categories { get; } = [];
    public string LibraryCountText { get; } = string.Empty;

    /// <summary>
    /// The toolkit generates a public SearchText property from this field and calls
    /// OnSearchTextChanged after each change.
    /// </summary>
    [ObservableProperty]
    private string searchText = string.Empty;

    /// <summary>
    /// Order matters here: hand-written categories are copied into _all before library groups are
    /// appended, so that the split point can be recorded; ApplySearch must run last, because
    /// library categories are added only to _all and would not appear in Categories otherwise.
    /// </summary>
    public ReportsHubViewModel(
        IShellNavigationService nav,
        BusinessModeContext businessMode,
        CountryContext country,
        PermissionContext permissions,
        IReportLibraryApiClient library,
        LocalizationService loc)
    {
        _nav = nav;
        // Both permission flags are read once here and do not update if permissions change while
        // the Hub is open.
        CanOpenStudio = permissions.CanView(PermissionModule.ReportStudio);
        CanOpenBilling = permissions.CanView(PermissionModule.CustomerAccount);
        BuildCategories(businessMode);
        _all.AddRange(Categories);

        // For example, if seven hand-written categories were built, Skip(7) below leaves only the
        // library categories, and their tile counts are summed.
        var handWrittenCategories = _all.Count;
        AddLibrary(businessMode, country, permissions, library, loc);
        LibraryCount = _all.Skip(handWrittenCategories).Sum(c => c.Tiles.Count);
        // The localized template receives LibraryCount as its {0} argument.
        LibraryCountText = string.Format(loc["UI.ReportLibraryCount"], LibraryCount);

        ApplySearch();
    }

    /// <summary>How many library report definitions this Hub is actually showing the current user.</summary>
    public int LibraryCount { get; }

    public bool CanOpenStudio { get; }
    public bool CanOpenBilling { get; }

    /// <summary>
    /// Every change, each keystroke included, rebuilds the visible categories from _all.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplySearch();

    [RelayCommand]
    private void OpenBilling() =>
        _nav.ShowViewModel(_nav.CreateInNewScope<BillingViewModel>(), LocalizationService.Current?["Nav.CustomerBilling"] ?? "Billing");

    [RelayCommand]
    private void OpenStudio() =>
        _nav.ShowViewModel(_nav.CreateInNewScope<ReportStudioViewModel>(), LocalizationService.Current?["Nav.ReportStudio"] ?? "Report Studio");

    /// <summary>
    /// Adds the library report definitions the current business, country and user may see, grouped by
    /// <see cref="ReportDefinitionDto.Group"/> in <see cref="LibraryGroupOrder"/> order.
    /// </summary>
    private void AddLibrary(BusinessModeContext businessMode, CountryContext country, PermissionContext permissions,
        IReportLibraryApiClient library, LocalizationService loc)
    {
        // Business type and country are passed as their enum names. The query is deferred and is
        // enumerated once, by the GroupBy below.
        var visible = library.GetDefinitions()
            .Where(d => d.AppliesTo(businessMode.CurrentType.ToString(), country.CurrentCountry.ToString()) && permissions.CanView(d.Permission));

        foreach (var group in visible.GroupBy(d => d.Group)
                     .OrderBy(g => { var i = Array.IndexOf(LibraryGroupOrder, g.Key); return i >= 0 ? i : int.MaxValue; }))
        {
            var category = new ReportCategoryViewModel
            {
                Title = loc[group.First().GroupKey],
                Icon = "\uE9F9",
            };

            foreach (var def in group)
            {
                // Each tile closes over its own def, because the foreach variable is fresh on each
                // iteration, so each tile opens the definition it was built for.
                category.Tiles.Add(new ReportTileViewModel
                {
                    Title = loc[def.NameKey],
                    Description = loc[def.QuestionKey],
                    CreateViewModel = () =>
                    {
                        // A new scope is created on every open, so opening the same tile twice
                        // gives two independent runner instances.
                        var runner = _nav.CreateInNewScope<ReportRunnerViewModel>();
                        // Fire-and-forget: the runner finishes loading after it has been handed to the shell.
                        _ = runner.OpenAsync(def);
                        return runner;
                    },
                });
            }

            // Appended to _all only; it becomes visible once ApplySearch runs at the end of the
            // constructor.
            _all.Add(category);
        }
    }

    /// <summary>
    /// With an empty query, the original category objects are shown. Otherwise new category copies
    /// are made that share the tile instances. A tile matches if its title or description contains
    /// the query, or if its category title does. A category-title match therefore keeps all of that
    /// category's tiles. Matching ignores case under the current culture.
    /// </summary>
    private void ApplySearch()
    {
        Categories.Clear();
        // SearchText is compared after trimming, so a query of only spaces counts as empty and
        // shows every category.
        var q = SearchText?.Trim() ?? string.Empty;
        foreach (var cat in _all)
        {
            if (q.Length == 0) { Categories.Add(cat); continue; }
            var matchingTiles = cat.Tiles.Where(t =>
                t.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                t.Description.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                cat.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
            // Categories with no matching tile are left out entirely, rather than shown empty.
            if (matchingTiles.Count == 0) continue;
            var filtered = new ReportCategoryViewModel { Title = cat.Title, Icon = cat.Icon };
            foreach (var t in matchingTiles) filtered.Tiles.Add(t);
            Categories.Add(filtered);
        }
    }

    /// <summary>
    /// Adds the fixed categories straight into Categories, in display order. The Fuel &amp;
    /// Forecourt, Pharmacy, Fuel Distribution and Distribution categories appear only for their
    /// matching business type. These titles and descriptions are literal strings, not localization
    /// keys.
    /// </summary>
    private void BuildCategories(BusinessModeContext businessMode)
    {
        var sales = new ReportCategoryViewModel { Title = "Sales & Customers", Icon = "\uE7BF" };
        sales.Tiles.Add(new ReportTileViewModel
        {
            Title = "Sales History (Reprint Slip)",
            Description = "Find and reprint any past invoice by date, invoice number, or customer.",
            CreateViewModel = () => _nav.CreateInNewScope<SalesHistoryViewModel>(),
        });
        sales.Tiles.Add(new ReportTileViewModel
        {
            Title = "Sales & Purchase Summary",
            Description = "Totals and trends across a date range.",
            CreateViewModel = () => _nav.CreateInNewScope<ReportsViewModel>(),
        });
        // For fuel distribution businesses this tile also appears in the Fuel Distribution
        // category; each call to FuelPeriodStatementTile builds a separate tile instance.
        if (businessMode.CurrentType == BusinessType.FuelDistribution)
            sales.Tiles.Add(FuelPeriodStatementTile());
        sales.Tiles.Add(new ReportTileViewModel
        {
            Title = "Accounts Receivable Aging",
            Description = "Who owes you money, and for how long.",
            CreateViewModel = () => _nav.CreateInNewScope<ReceivablesAgingViewModel>(),
        });
        Categories.Add(sales);

        var purchases = new ReportCategoryViewModel { Title = "Purchasing & Suppliers", Icon = "\uE7BF" };
        purchases.Tiles.Add(new ReportTileViewModel
        {
            Title = "Accounts Payable Aging",
            Description = "What you owe suppliers, and for how long.",
            CreateViewModel = () => _nav.CreateInNewScope<PayablesAgingViewModel>(),
        });
        purchases.Tiles.Add(new ReportTileViewModel
        {
            Title = "Supplier Statement / Ledger",
            Description = "Every purchase, payment, and return for one supplier, with a running balance.",
            CreateViewModel = () => _nav.CreateInNewScope<SupplierLedgerViewModel>(),
        });
        Categories.Add(purchases);

        // Only the current business type is checked, so at most one of the type-specific
        // categories below is added.
        if (businessMode.CurrentType == BusinessType.PetrolPump)
        {
            var fuel = new ReportCategoryViewModel { Title = "Fuel & Forecourt", Icon = "\uE706" };
            fuel.Tiles.Add(new ReportTileViewModel
            {
                Title = "Fuel Sales Report",
                Description = "Sales broken down by pump, nozzle, and product.",
                CreateViewModel = () => _nav.CreateInNewScope<FuelSalesReportViewModel>(),
            });
            fuel.Tiles.Add(new ReportTileViewModel
            {
                Title = "Fuel Gain/Loss Monitor",
                Description = "Tank reconciliation - dip readings vs. expected stock.",
                CreateViewModel = () => _nav.CreateInNewScope<FuelGainLossViewModel>(),
            });
            fuel.Tiles.Add(new ReportTileViewModel
            {
                Title = "Attendant Accountability",
                Description = "Per-attendant shifts worked, fuel dispensed, and cash variance.",
                CreateViewModel = () => _nav.CreateInNewScope<AttendantAccountabilityViewModel>(),
            });
            Categories.Add(fuel);
        }

        var inventory = new ReportCategoryViewModel { Title = "Inventory", Icon = "\uE7B8" };
        inventory.Tiles.Add(new ReportTileViewModel
        {
            Title = "Stock Reports",
            Description = "Valuation and movement, by product or warehouse.",
            CreateViewModel = () => _nav.CreateInNewScope<StockReportsViewModel>(),
        });
        inventory.Tiles.Add(new ReportTileViewModel
        {
            Title = "Low Stock Center",
            Description = "What's below reorder level right now.",
            CreateViewModel = () => _nav.CreateInNewScope<LowStockViewModel>(),
        });
        Categories.Add(inventory);

        var financial = new ReportCategoryViewModel { Title = "Financial Statements", Icon = "\uE9D9" };
        financial.Tiles.Add(new ReportTileViewModel
        {
            Title = "Profit & Loss, Balance Sheet, Trial Balance, Cash Flow",
            Description = "The four core financial statements in one screen.",
            CreateViewModel = () => _nav.CreateInNewScope<FinancialReportsViewModel>(),
        });
        financial.Tiles.Add(new ReportTileViewModel
        {
            Title = "General Ledger",
            Description = "Every transaction, by account.",
            CreateViewModel = () => _nav.CreateInNewScope<LedgerViewModel>(),
        });
        financial.Tiles.Add(new ReportTileViewModel
        {
            Title = "General Journal",
            Description = "Every journal entry, automated or manual, with full line detail.",
            CreateViewModel = () => _nav.CreateInNewScope<GeneralJournalViewModel>(),
        });
        Categories.Add(financial);

        var closing = new ReportCategoryViewModel { Title = "Closing & Periods", Icon = "\uE9D9" };
        closing.Tiles.Add(new ReportTileViewModel
        {
            Title = "Daily/Monthly/Yearly Closing",
            Description = "Sales, P&L, cash, and stock value combined into one dashboard.",
            CreateViewModel = () => _nav.CreateInNewScope<PeriodClosingViewModel>(),
        });
        closing.Tiles.Add(new ReportTileViewModel
        {
            Title = "Monthly Business Report Package",
            Description = "Every report for the month in one PDF - save, print, or send via WhatsApp.",
            CreateViewModel = () => _nav.CreateInNewScope<MonthlyReportPackageViewModel>(),
        });
        Categories.Add(closing);

        var staff = new ReportCategoryViewModel { Title = "Payroll & Employees", Icon = "\uE77B" };
        staff.Tiles.Add(new ReportTileViewModel
        {
            Title = "Payroll",
            Description = "Generate and pay salaries for the current period.",
            CreateViewModel = () => _nav.CreateInNewScope<PayrollViewModel>(),
        });
        staff.Tiles.Add(new ReportTileViewModel
        {
            Title = "Attendance",
            Description = "Mark and review daily attendance.",
            CreateViewModel = () => _nav.CreateInNewScope<AttendanceViewModel>(),
        });
        Categories.Add(staff);

        if (businessMode.CurrentType == BusinessType.Pharmacy)
        {
            var pharmacy = new ReportCategoryViewModel { Title = "Pharmacy", Icon = "\uE95E" };
            pharmacy.Tiles.Add(new ReportTileViewModel
            {
                Title = "Batch & Expiry Report",
                Description = "What's expiring soon, and every batch currently in stock.",
                CreateViewModel = () => _nav.CreateInNewScope<PharmacyStockReportViewModel>(),
            });
            Categories.Add(pharmacy);
        }

        if (businessMode.CurrentType == BusinessType.FuelDistribution)
        {
            var fuelDistribution = new ReportCategoryViewModel { Title = "Fuel Distribution", Icon = "\uE806" };
            fuelDistribution.Tiles.Add(new ReportTileViewModel
            {
                Title = "Fuel Dashboard & Reports",
                Description = "Tankers, trips, loadings, deliveries, station and depot litres, reconciliation and shortages.",
                CreateViewModel = () => _nav.CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.FuelDistribution.FuelDashboardViewModel>(),
            });
            // Second instance of the fuel period statement tile; the first was added under Sales
            // when the business type is FuelDistribution.
            fuelDistribution.Tiles.Add(FuelPeriodStatementTile());
            Categories.Add(fuelDistribution);
        }

        if (businessMode.CurrentType == BusinessType.Distribution)
        {
            var distribution = new ReportCategoryViewModel { Title = "Distribution", Icon = "\uE8F4" };
            distribution.Tiles.Add(new ReportTileViewModel
            {
                Title = "Route, Outlet & Order Booker Performance",
                Description = "Which routes and outlets are generating sales, and which bookers' orders the office actually approves.",
                CreateViewModel = () => _nav.CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.Distribution.DistributionReportsViewModel>(),
            });
            Categories.Add(distribution);
        }
    }

    // Shown under Sales and Fuel Distribution for fuel distribution businesses: a period statement of
    // fuel purchased from suppliers vs. sold to customers.
    private ReportTileViewModel FuelPeriodStatementTile() => new()
    {
        Title = LocalizationService.Current?["UI.FuelPeriodStatement"] ?? "Fuel Purchase, Sales & Variance",
        Description = LocalizationService.Current?["UI.FuelPeriodStatementHint"] ?? string.Empty,
        CreateViewModel = () => _nav.CreateInNewScope<RetailPOS.Client.Wpf.ViewModels.FuelDistribution.FuelPeriodStatementViewModel>(),
    };

    [RelayCommand]
    private void OpenTile(ReportTileViewModel tile)
    {
        var screen = tile.CreateViewModel();
        _nav.ShowViewModel(screen, tile.Title);
    }
}
