using RetailPOS.Client.Wpf.ViewModels.Shell;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Icon + badge color for every navigation destination, by area and key, so the
/// module menus and quick-access tiles read as one consistent set.
///
/// Glyphs are all from Segoe MDL2 Assets. Anything missing falls back to its area's
/// glyph. A destination that carries its own Icon wins.
/// </summary>
public static class NavGlyphs
{
    /// <summary>Per-destination glyph. Only where the area fallback would be misleading.</summary>
    private static readonly Dictionary<string, string> Glyphs = new()
    {
        // Sales
        ["SalesInvoice"] = "\uE7BF",       // cart
        ["RestaurantFloor"] = "\uE80F",    // home
        ["TableManagement"] = "\uE8FD",    // table editor
        ["Quotation"] = "\uE8A5",          // document
        ["SalesReturn"] = "\uE7A7",        // back
        ["HoldOrders"] = "\uE769",         // pause
        ["CloseShift"] = "\uE8C7",         // payment
        ["ShiftHistory"] = "\uE81C",       // history
        // Purchase
        ["PurchaseInvoice"] = "\uE719",    // shopping bag
        ["PurchaseReturn"] = "\uE7A7",     // back
        ["PurchaseOrders"] = "\uE8A5",     // document
        ["RecordSupplierPayment"] = "\uE8C7", // payment
        // Stock
        ["StockAdjustment"] = "\uE70F",    // edit
        ["StockTransfer"] = "\uE8AB",      // switch branch
        ["StockReports"] = "\uE9F9",       // chart
        ["StockCount"] = "\uE9D5",         // trackers
        ["StockReorder"] = "\uE7BA",       // sync
        // Products
        ["ProductList"] = "\uE7B8",        // barcode
        ["Categories"] = "\uE8FD",         // category
        ["Brands"] = "\uE8EC",             // tag
        ["Units"] = "\uE8EF",              // money
        ["TaxRates"] = "\uE8EF",           // money
        ["BarcodeStickerPrinting"] = "\uE749", // print
        ["ProductImport"] = "\uE8B5",      // download
        // Customers
        ["CustomerList"] = "\uE716",       // people
        ["CustomerLedger"] = "\uE82D",     // ledger
        ["Receivables"] = "\uE9D2",        // report warning
        ["RecordCustomerPayment"] = "\uE8C7", // payment
        // Suppliers
        ["Suppliers"] = "\uE77B",          // contact
        // Expenses
        ["Expenses"] = "\uE8A5",           // document
        // Accounting
        ["CashBook"] = "\uE8C7",           // payment
        ["BankBook"] = "\uE825",           // bank
        ["Ledger"] = "\uE82D",             // ledger
        ["ChartOfAccounts"] = "\uE8FD",    // category
        ["ManualJournalEntry"] = "\uE70F", // edit
        ["GeneralJournal"] = "\uE82D",     // ledger
        ["PeriodClosing"] = "\uE72E",      // lock
        ["CustomerBilling"] = "\uE8C7",    // payment
        // Reports
        ["ReportStudio"] = "\uE9F9",       // chart
        ["ReportsDashboard"] = "\uE9D2",   // report warning
        ["MonthlyReportPackage"] = "\uE9F9", // chart
        ["SalesHistory"] = "\uE81C",       // history
        ["VoidedSales"] = "\uE74D",        // cancel
        ["VatSummary"] = "\uE8EF",         // money
        ["SalesPurchaseSummary"] = "\uE9F9", // chart
        ["FinancialStatements"] = "\uE9D2", // report warning
        // Administration
        ["UserManagement"] = "\uE716",     // people
        ["RolesPermissions"] = "\uE72E",   // lock
        ["AuditTrail"] = "\uE81C",         // history
        ["BackupCenter"] = "\uE8F1",       // save
        ["DataMigration"] = "\uE8B5",      // download
        // Settings
        ["ZatcaSubmissionQueue"] = "\uE8A5", // document
        ["ZatcaSettings"] = "\uE713",      // settings
        ["ZatcaOnboarding"] = "\uE8D7",    // globe
        ["FbrSubmissionQueue"] = "\uE8A5", // document
        ["AppearanceTheme"] = "\uE790",    // color
        ["GeneralSettings"] = "\uE713",    // settings
        ["PrinterSettings"] = "\uE749",    // print
        ["InvoiceStudio"] = "\uE8A5",      // document
        // Fuel
        ["FuelShiftWorkflow"] = "\uE768",  // play
    };

    /// <summary>Area fallback glyph + badge color.</summary>
    private static readonly Dictionary<string, (string Glyph, string Accent)> Areas = new()
    {
        ["Sales"] = ("\uE7BF", "#146C94"),
        ["Purchase"] = ("\uE719", "#7C3AED"),
        ["Kitchen Purchases"] = ("\uE719", "#7C3AED"),
        ["Stock"] = ("\uE7B8", "#B45309"),
        ["Products"] = ("\uE7B8", "#0E7490"),
        ["Customers"] = ("\uE716", "#15803D"),
        ["Suppliers"] = ("\uE77B", "#4338CA"),
        ["Vendors"] = ("\uE77B", "#4338CA"),
        ["Expenses"] = ("\uE8A5", "#BE123C"),
        ["Accounting"] = ("\uE825", "#1D4ED8"),
        ["Reports"] = ("\uE9F9", "#0F766E"),
        ["Employees"] = ("\uE77B", "#9333EA"),
        ["Administration"] = ("\uE7EF", "#475569"),
        ["Settings"] = ("\uE713", "#64748B"),
        ["PdfToUbl"] = ("\uE8A5", "#0F766E"),
        ["Fuel & Forecourt"] = ("\uE804", "#C2410C"),
        ["Fuel Station Setup"] = ("\uE713", "#C2410C"),
        ["Fuel Reports"] = ("\uE9F9", "#C2410C"),
        ["Quick Tank Sale"] = ("\uE804", "#C2410C"),
        ["Pharmacy"] = ("\uE95E", "#0891B2"),
        ["Distribution"] = ("\uE806", "#4D7C0F"),
        ["Production"] = ("\uE90F", "#A16207"),
    };

    /// <summary>Glyph and badge color for an area; unknown areas get a default pair.</summary>
    public static (string Glyph, string Accent) ForArea(string areaKey)
        => Areas.TryGetValue(areaKey, out var v) ? v : ("\uE8A5", "#146C94");

    /// <summary>Tile for a leaf destination, using its area as the fallback group.</summary>
    public static NavTile TileFor(NavItem item, string areaKey)
    {
        // The accent always comes from the area, even when the glyph comes from the item or the
        // key table.
        var (fallback, accent) = ForArea(areaKey);
        // Precedence: the item's own Icon, then the per-key glyph, then the area glyph.
        var glyph = !string.IsNullOrEmpty(item.Icon) ? item.Icon!
            : Glyphs.TryGetValue(item.Key, out var g) ? g : fallback;
        // Titles are trimmed so padded labels in the tree don't misalign the tile text.
        return new NavTile { Item = item, Title = item.Title.Trim(), Glyph = glyph, Accent = accent };
    }
}
