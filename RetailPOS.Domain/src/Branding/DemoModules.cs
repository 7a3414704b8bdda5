namespace RetailPOS.Domain.Branding;

/// <summary>The module keys shared by <see cref="IDemoLimiter"/> and the shedding rails.
/// The service layer spells modules with these names via
/// <c>DemoMode.Check(DemoModules.SalesInvoices)</c> at the top of each creating method, keeping
/// wire format, limiter, and UI banner in lockstep. <see cref="All"/> drives that banner
/// (client-side remaining count + disable-at-cap button shedding); add a row when a new
/// module's method gains its Check call.</summary>
public static class DemoModules
{
    /// <summary>
    /// Each value equals its own name and is the key the limiter and the banner share. CapOf and
    /// Noun compare it with case-sensitive ordinal equality.
    /// </summary>
    public const string Products = "Products";
    public const string Customers = "Customers";
    public const string Suppliers = "Suppliers";
    public const string SalesInvoices = "SalesInvoices";
    public const string SalesReturns = "SalesReturns";
    public const string PurchaseInvoices = "PurchaseInvoices";
    public const string PurchaseReturns = "PurchaseReturns";
    public const string Expenses = "Expenses";
    public const string Users = "Users";
    public const string Employees = "Employees";
    public const string PayrollRuns = "PayrollRuns";
    public const string StockAdjustments = "StockAdjustments";
    public const string StockCounts = "StockCounts";
    public const string StockTransfers = "StockTransfers";
    public const string FuelReadings = "FuelReadings";
    public const string Prescriptions = "Prescriptions";
    public const string ProductionOrders = "ProductionOrders";

    /// <summary>The locked demo's per-module caps — the ONE source of truth. The limiter
    /// reads its enforcement caps straight from this list (via <see cref="CapOf"/>), so editing a
    /// wording amount here changes enforcement in lockstep — no drifting twin table.</summary>
    public static readonly IReadOnlyList<(string Module, int Cap, string Noun, string WordKey)> All =
        new (string Module, int Cap, string Noun, string WordKey)[]
        {
            (Products, 10, "products", "Demo.Module.Products"),
            (SalesInvoices, 20, "sales invoices", "Demo.Module.SalesInvoices"),
            (Customers, 5, "customers", "Demo.Module.Customers"),
            (Suppliers, 3, "suppliers", "Demo.Module.Suppliers"),
            (PurchaseInvoices, 5, "purchase invoices", "Demo.Module.PurchaseInvoices"),
            (SalesReturns, 3, "sales returns", "Demo.Module.SalesReturns"),
            (PurchaseReturns, 2, "purchase returns", "Demo.Module.PurchaseReturns"),
            (Expenses, 10, "expenses", "Demo.Module.Expenses"),
            (Users, 3, "users", "Demo.Module.Users"),
            (Employees, 3, "employees", "Demo.Module.Employees"),
            (PayrollRuns, 1, "payroll runs", "Demo.Module.PayrollRuns"),
            (StockAdjustments, 5, "stock adjustments", "Demo.Module.StockAdjustments"),
            (StockCounts, 5, "stock counts", "Demo.Module.StockCounts"),
            (StockTransfers, 5, "stock transfers", "Demo.Module.StockTransfers"),
            (FuelReadings, 3, "fuel shifts", "Demo.Module.FuelReadings"),
            (Prescriptions, 5, "prescriptions", "Demo.Module.Prescriptions"),
            (ProductionOrders, 2, "production orders", "Demo.Module.ProductionOrders"),
        };

    /// <summary>
    /// A key with no row in All gets the default tuple from FirstOrDefault, so its cap is 0. If a
    /// key has two rows, the first wins. Example: CapOf("Products") is 10, but CapOf("products") is
    /// 0.
    /// </summary>
    public static int CapOf(string module) =>
        All.FirstOrDefault(m => m.Module == module).Cap;

    /// <summary>Entity-noun spelling of the module for the locked-cap 403 body.</summary>
    public static string Noun(string module) =>
        All.FirstOrDefault(m => m.Module == module).Noun ?? module;
}
