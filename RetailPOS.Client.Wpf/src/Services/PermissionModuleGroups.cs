using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Shared source of truth for how <see cref="PermissionModule"/> values
/// group together in any UI that lets a user pick module-level access
/// for a role. Lifted out of the <c>RolePermissionsViewModel</c> so the
/// per-edit modal dialog and the dedicated Settings → Roles &amp;
/// Permissions page can both consume the same shape — add or rename a
/// module once, both surfaces update.
///
/// Order matters: chips render left-to-right per row. Keep related
/// modules together (e.g. everything sale-shaped in Sales, everything
/// stock-shaped in Inventory, persona switches in System). The
/// "Other" row is the catch-all for any module not yet placed in the
/// canonical layout.
/// </summary>
public static class PermissionModuleGroups
{
    /// <summary>
    /// Each tuple is a row label plus its modules in display order.
    /// </summary>
    public static readonly (string Group, PermissionModule[] Modules)[] Groups =
    {
        ("Sales",     new[] { PermissionModule.Sales, PermissionModule.Quotation, PermissionModule.SalesReturn }),
        ("Purchase",  new[] { PermissionModule.Purchase, PermissionModule.GoodsReceivedNote, PermissionModule.PurchaseReturn, PermissionModule.ImportExcel }),
        ("Inventory", new[] { PermissionModule.ProductPurchasePriceRate, PermissionModule.ProductTax, PermissionModule.Barcode, PermissionModule.StockAdjustment, PermissionModule.StockTransfer, PermissionModule.PhysicalCount }),
        ("Master Data",   new[] { PermissionModule.Customer, PermissionModule.Supplier, PermissionModule.Area, PermissionModule.CustomerCategory }),
        ("Delivery",  new[] { PermissionModule.DeliveryNote, PermissionModule.DeliveryOrder }),
        ("Accounting",new[] { PermissionModule.CostSheet, PermissionModule.Expense, PermissionModule.Vat, PermissionModule.CashTransfer, PermissionModule.Cheque, PermissionModule.Bank, PermissionModule.PartyPayment, PermissionModule.BankChequeReceiving }),
        ("Admin",     new[] { PermissionModule.ManageUsers, PermissionModule.ManageRoles, PermissionModule.ManageCategories, PermissionModule.ManageBrands,
                              PermissionModule.ModuleController, PermissionModule.TaskManager,
                              PermissionModule.RestaurantDashboard, PermissionModule.PetrolPumpDashboard, PermissionModule.FuelManufacturingDashboard }),
        ("System",    new[] { PermissionModule.ManagerController, PermissionModule.CompanyProfile }),
        ("Other",     new[] { PermissionModule.UserManual, PermissionModule.LoyaltyProgram })
    };
}
