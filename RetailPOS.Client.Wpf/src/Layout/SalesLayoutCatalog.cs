using System.Collections.Generic;
using System.Linq;

namespace RetailPOS.Client.Wpf.Layout;

public sealed record SalesPanelInfo(string Key, string LocKey);

/// <summary>The customizable panels in the sales screen. Stable keys; the layout editor iterates this for its tree.</summary>
public static class SalesPanels
{
    /// <summary>
    /// These strings are the stable keys referenced by SalesItemInfo.Panel and built into
    /// localization keys, so renaming one changes both stored panel references and the lookup key.
    /// </summary>
    public const string Header = "Header", Search = "Search", FormEntry = "FormEntry", Categories = "Categories", ProductCards = "ProductCards", Cart = "Cart", CartFooter = "CartFooter",
        SidePanel = "SidePanel", TodaySummary = "TodaySummary", Customer = "Customer", Totals = "Totals", Payment = "Payment", Actions = "Actions";

    /// <summary>Containing panel of <paramref name="key"/>. Null = the panel sits directly in the sales
    /// window (header, cart, search, cards, …).</summary>
    public static string? ParentOf(string key) =>
        key is TodaySummary or Customer or Totals or Payment or Actions ? SidePanel : null;

    /// <summary>
    /// Built once at type initialization. The array order is the order the editor tree receives,
    /// and each LocKey is "UI.Layout.Panel." plus the key, e.g. "UI.Layout.Panel.Cart".
    /// </summary>
    public static IReadOnlyList<SalesPanelInfo> All { get; } = new[]
    {
        Header, Search, FormEntry, Categories, ProductCards, Cart, CartFooter, SidePanel,
        TodaySummary, Customer, Totals, Payment, Actions
    }.Select(k => new SalesPanelInfo(k, "UI.Layout.Panel." + k)).ToList();
}

/// <summary>
/// CanHide false means the editor must not offer hiding; CanResize defaults to false, so only
/// entries passing a fifth argument are resizable.
/// </summary>
public sealed record SalesItemInfo(string Key, string Panel, bool CanHide, bool CanStyle, bool CanResize = false)
{
    /// <summary>
    /// Computed from Key each time, e.g. "Totals.NetTotal" gives "UI.Layout.Item.Totals.NetTotal".
    /// </summary>
    public string LocKey => "UI.Layout.Item." + Key;
}

/// <summary>
/// The finer elements inside each panel that can be hidden (and, where the element has its own font control,
/// restyled). Keys are namespaced as "Panel.Item" so one set covers every panel without clashing.
/// </summary>
public static class SalesItems
{
    /// <summary>
    /// The Panel values are literal strings rather than SalesPanels constants, so they must match
    /// those keys exactly. The "Today." prefix differs from its panel key "TodaySummary", so a
    /// key's prefix cannot be used to find its panel.
    /// </summary>
    public static IReadOnlyList<SalesItemInfo> All { get; } = new SalesItemInfo[]
    {
        // Header
        new("Header.InvoiceNo", "Header", true, false),
        new("Header.Terminal",  "Header", true, false),
        new("Header.Cashier",   "Header", true, false),
        new("Header.Clock",     "Header", true, false),
        new("Header.EntryMode", "Header", true, false),
        new("Header.Hold",      "Header", true, false),
        new("Header.Recall",    "Header", true, false),
        new("Header.History",   "Header", true, false),
        // Today summary
        new("Today.TotalSales", "TodaySummary", true, true),
        new("Today.TotalOrders","TodaySummary", true, true),
        new("Today.TotalDiscounts","TodaySummary", true, true),
        new("Today.TotalTax",   "TodaySummary", true, true),
        new("Today.NetSales",   "TodaySummary", true, true),
        new("Today.AverageOrder","TodaySummary",true, true),
        // Customer
        new("Customer.Balance",  "Customer", true, true),
        new("Customer.Warehouse","Customer", true, false),
        new("Customer.PurchaseOrder","Customer", true, false),
        new("Customer.ReferenceNo","Customer", true, false),
        // Totals
        new("Totals.Heading",   "Totals", true, true),
        new("Totals.SubTotal",  "Totals", true, true),
        new("Totals.Discount",  "Totals", true, false),
        new("Totals.Tax",       "Totals", true, true),
        new("Totals.OtherCharges","Totals", true, false),
        new("Totals.NetTotal",  "Totals", false, true),  // Can't be hidden - it's the most important figure
        // Payment
        new("Payment.Card",     "Payment", true, false),
        new("Payment.UpiQr",    "Payment", true, false),
        new("Payment.Wallet",   "Payment", true, false),
        new("Payment.Bank",     "Payment", true, false),
        new("Payment.Cheque",   "Payment", true, false),
        new("Payment.StoreCredit","Payment", true, false),
        new("Payment.Split",    "Payment", true, false),
        new("Payment.QuickCash","Payment", true, false),
        new("Payment.ChangeDue","Payment", false, true), // Can't be hidden - real time payment info
        // Whatsapp/sms (Hide only)
        new("Payment.WhatsApp", "Payment", true, false),
        new("Payment.Sms",      "Payment", true, false),
        // Buttons
        new("Actions.Pay",        "Actions", false, true, true), // Can't be hidden, but can be resized
        new("Actions.Hold",       "Actions", true, true, true),
        new("Actions.New",        "Actions", true, true, true),
        new("Actions.A4",         "Actions", true, true, true),
        new("Actions.DeliveryNote","Actions", true, true)
    };

    /// <summary>
    /// Linear scan with ordinal equality; returns null for an unknown or differently cased key.
    /// With duplicate keys only the first entry would be found.
    /// </summary>
    public static SalesItemInfo? Find(string key) => All.FirstOrDefault(i => i.Key == key);
}

public sealed record SalesCartColumnInfo(string Key, string LocKey, bool CanHide);

/// <summary>The default column catalog. (Keys stored in <see cref="CartColumnOption.Key"/>.)</summary>
public static class SalesCartColumns
{
    /// <summary>
    /// This reads All, which is declared below; the call only runs after type initialization, so
    /// All is already set by then. Returns null for keys no longer in the catalog.
    /// </summary>
    public static SalesCartColumnInfo? Find(string key) => All.FirstOrDefault(c => c.Key == key);

    /// <summary>
    /// Product, Qty and Total have CanHide false, so a stored CartColumnOption with Visible false
    /// for them is not backed by the catalog.
    /// </summary>
    public static IReadOnlyList<SalesCartColumnInfo> All { get; } = new SalesCartColumnInfo[]
    {
        new("Product",  "UI.Layout.Col.Product",  false),
        new("Batch",    "UI.Layout.Col.Batch",    true),
        new("Expiry",   "UI.Layout.Col.Expiry",   true),
        new("Unit",     "UI.Layout.Col.Unit",     true),
        new("Qty",      "UI.Layout.Col.Qty",      false),
        new("Price",    "UI.Layout.Col.Price",    true),
        new("Discount", "UI.Layout.Col.Discount", true),
        new("Tax",      "UI.Layout.Col.Tax",      true),
        new("Total",    "UI.Layout.Col.Total",    false),
        new("Remove",   "UI.Layout.Col.Remove",   true)
    };
}
