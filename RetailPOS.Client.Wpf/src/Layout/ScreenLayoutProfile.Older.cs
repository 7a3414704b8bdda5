namespace RetailPOS.Client.Wpf.Layout;

/// <summary>What differs between screens that share the sales layout editor. <see cref="ScreenLayoutProfile.Sales"/>
/// is the baseline (the POS screen); <see cref="ScreenLayoutProfile.Quotation"/> hides the counter
/// items (Hold, Recall, today's figures, payment methods, messaging) and labels Pay as Save;
/// <see cref="ScreenLayoutProfile.Purchase"/> adapts the same screen to receiving stock
/// (suppliers, cost, GRN).</summary>
public sealed class ScreenLayoutProfile
{
    /// <summary>
    /// Item keys match SalesItemInfo.Key, e.g. "Header.Hold"; a key listed twice collapses to one
    /// entry in the set.
    /// </summary>
    private readonly HashSet<string> _hiddenItems;
    /// <summary>
    /// Column keys tested by HasCartColumn; any key not listed counts as present.
    /// </summary>
    private readonly HashSet<string> _hiddenColumns;
    /// <summary>
    /// Maps a catalogue key to the key shown instead; held as given, so the profile dictionaries
    /// must not be changed after construction.
    /// </summary>
    private readonly Dictionary<string, string> _labels;

    private ScreenLayoutProfile(string screen, IEnumerable<string> hiddenItems,
        IEnumerable<string> hiddenColumns, Dictionary<string, string> labels)
    {
        Screen = screen;
        // Copied into sets so the Items filter and HasCartColumn lookups are constant time.
        _hiddenItems = hiddenItems.ToHashSet();
        _hiddenColumns = hiddenColumns.ToHashSet();
        _labels = labels;
    }

    /// <summary>The layout-store screen key (<c>Sales</c> / <c>Quotation</c> / <c>Purchase</c>).</summary>
    public string Screen { get; }

    /// <summary>The item palette, with the screen's exclusions removed.</summary>
    public IEnumerable<SalesItemInfo> Items => SalesItems.All.Where(i => !_hiddenItems.Contains(i.Key));

    /// <summary>Whether a cart column exists on this screen (the Columns property group).</summary>
    public bool HasCartColumn(string key) => !_hiddenColumns.Contains(key);

    /// <summary>The editor's own UI label key for this screen; keys without an override come back
    /// unchanged.</summary>
    public string Label(string locKey) => _labels.TryGetValue(locKey, out var v) ? v : locKey;

    /// <summary>Items that belong to the purchase screen only; hidden on Sales and Quotation.</summary>
    private static readonly string[] PurchaseOnlyItems =
        ["Customer.PurchaseOrder", "Customer.ReferenceNo", "Totals.OtherCharges",
            "Payment.Bank", "Payment.Cheque"];

    /// <summary>The POS screen: purchase-only items and the Expiry column hidden.</summary>
    public static ScreenLayoutProfile Sales { get; } =
        new("Sales", PurchaseOnlyItems, ["Expiry"], new Dictionary<string, string>());

    /// <summary>
    /// Counter machinery off (nothing is being held, recalled or paid), no delivery note, and
    /// Save in place of Pay.
    /// </summary>
    public static ScreenLayoutProfile Quotation { get; } = new(
        "Quotation",
        [.. PurchaseOnlyItems, "Header.Hold", "Header.Recall", "Today.TotalSales", "Today.TotalOrders",
            "Today.TotalDiscounts", "Today.TotalTax", "Today.NetSales", "Today.AverageOrder",
            "Payment.Card", "Payment.UpiQr", "Payment.Wallet", "Payment.StoreCredit", "Payment.Split",
            "Payment.QuickCash", "Payment.ChangeDue", "Payment.WhatsApp", "Payment.Sms",
            "Actions.Hold", "Actions.DeliveryNote"],
        ["Expiry"],
        new Dictionary<string, string>
        {
            ["UI.Layout.Item.Header.InvoiceNo"] = "UI.Layout.Quotation.Item.Number",
            ["UI.Layout.Item.Header.History"] = "UI.Layout.Quotation.Item.History",
            ["UI.Layout.Item.Actions.Pay"] = "UI.Layout.Quotation.Item.Save",
            ["UI.Layout.Panel.Actions"] = "UI.Layout.Quotation.Panel.Actions"
        });

    /// <summary>The purchase screen: suppliers, cost, GRN, with sales-only items hidden.</summary>
    public static ScreenLayoutProfile Purchase { get; } = new(
        "Purchase",
        ["Today.TotalDiscounts", "Today.TotalTax",
            "Payment.UpiQr", "Payment.Wallet",
            "Payment.WhatsApp", "Payment.Sms"],
        [],
        new Dictionary<string, string>
        {
            ["UI.Layout.Panel.Customer"] = "UI.Layout.Purchase.Panel.Supplier",
            ["UI.Layout.Panel.Actions"] = "UI.Layout.Purchase.Panel.Actions",
            ["UI.Layout.Item.Header.Cashier"] = "UI.Layout.Purchase.Item.Operator",
            ["UI.Layout.Item.Header.Hold"] = "UI.Layout.Purchase.Item.Hold",
            ["UI.Layout.Item.Header.Recall"] = "UI.Layout.Purchase.Item.Recall",
            ["UI.Layout.Item.Today.TotalSales"] = "UI.Layout.Purchase.Item.TodayTotal",
            ["UI.Layout.Item.Today.TotalOrders"] = "UI.Layout.Purchase.Item.TodayCount",
            ["UI.Layout.Item.Today.NetSales"] = "UI.Layout.Purchase.Item.TodayPaid",
            ["UI.Layout.Item.Today.AverageOrder"] = "UI.Layout.Purchase.Item.TodayDue",
            ["UI.Layout.Item.Customer.Balance"] = "UI.Layout.Purchase.Item.SupplierBalance",
            ["UI.Layout.Item.Totals.Discount"] = "UI.Layout.Purchase.Item.BillDiscount",
            ["UI.Layout.Item.Totals.NetTotal"] = "UI.Layout.Purchase.Item.Total",
            ["UI.Layout.Item.Payment.StoreCredit"] = "UI.Layout.Purchase.Item.OnAccount",
            ["UI.Layout.Item.Payment.QuickCash"] = "UI.Layout.Purchase.Item.QuickPay",
            ["UI.Layout.Item.Payment.ChangeDue"] = "UI.Layout.Purchase.Item.Due",
            ["UI.Layout.Item.Actions.Pay"] = "UI.Layout.Purchase.Item.Save",
            ["UI.Layout.Item.Actions.DeliveryNote"] = "UI.Layout.Purchase.Item.Grn",
            ["UI.Layout.Col.Price"] = "UI.Layout.Purchase.Col.Cost"
        });
}
