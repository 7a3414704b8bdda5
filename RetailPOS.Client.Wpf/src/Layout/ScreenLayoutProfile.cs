namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// Declares which parts of the shared <see cref="SalesItems"/> catalogue a bill screen uses,
/// which optional cart columns it shows and how it words its labels.
/// </summary>
public sealed class ScreenLayoutProfile
{
    /// <summary>
    /// Catalogue item keys this screen leaves out. Items filters SalesItems.All against them, so
    /// catalogue order is kept and a key absent from the catalogue has no effect.
    /// </summary>
    private readonly HashSet<string> _hiddenItems;
    /// <summary>
    /// Optional cart columns this screen hides. HasCartColumn answers true for any key not in this
    /// set, even a misspelt one. Sales and Quotation hide Expiry; Purchase hides none.
    /// </summary>
    private readonly HashSet<string> _hiddenColumns;
    /// <summary>
    /// Maps a catalogue resource key to this screen's resource key. Label returns the input key
    /// when there is no entry, so an empty map, as Sales has, keeps every catalogue wording.
    /// </summary>
    private readonly Dictionary<string, string> _labels;

    /// <summary>
    /// Private, so the Sales, Quotation and Purchase profiles declared below are the only
    /// instances, and Screen is always one of those three names.
    /// </summary>
    private ScreenLayoutProfile(string screen, IEnumerable<string> hiddenItems, IEnumerable<string> hiddenColumns,
        Dictionary<string, string> labels)
    {
        Screen = screen;
        // ToHashSet drops duplicates, so a key that is also added again after ..PurchaseOnlyItems
        // does no harm. Lookups use the default case-sensitive string comparer.
        _hiddenItems = hiddenItems.ToHashSet();
        _hiddenColumns = hiddenColumns.ToHashSet();
        // The dictionary is held by reference, not copied, so a later change to it would change
        // this profile's wording.
        _labels = labels;
    }

    /// <summary>Which bill screen this is — <c>Sales</c>, <c>Quotation</c> or <c>Purchase</c>.</summary>
    public string Screen { get; }

    /// <summary>The catalogue items & panels this screen uses, in catalogue order.</summary>
    public IEnumerable<SalesItemInfo> Items =>
        SalesItems.All.Where(i => !_hiddenItems.Contains(i.Key));

    /// <summary>True when the cart grid shows this optional column.</summary>
    public bool HasCartColumn(string key) => !_hiddenColumns.Contains(key);

    /// <summary>The wording for a catalogue label in this screen.</summary>
    public string Label(string locKey) => _labels.TryGetValue(locKey, out var text) ? text : locKey;

    /// <summary>Purchase-only catalogue items — purchase order, reference number, other charges,
    /// bank payment, cheque — which the Sales screen doesn't have.</summary>
    private static readonly string[] PurchaseOnlyItems =
    [
        "Customer.PurchaseOrder", "Customer.ReferenceNo", "Totals.OtherCharges",
        "Payment.Bank", "Payment.Cheque",
    ];

    /// <summary>The full Sales screen: every catalogue item except the Purchase-only ones.</summary>
    public static ScreenLayoutProfile Sales { get; } =
        new("Sales", PurchaseOnlyItems, ["Expiry"], new Dictionary<string, string>());

    /// <summary>
    /// The Quotation screen: Sales minus hold/recall, the today figures, the non-cash payments,
    /// the WhatsApp/SMS send, the hold action and the delivery note.
    /// </summary>
    public static ScreenLayoutProfile Quotation { get; } = new("Quotation", [
            ..PurchaseOnlyItems,
            "Header.Hold", "Header.Recall",
            "Today.TotalSales", "Today.TotalOrders", "Today.TotalDiscounts",
            "Today.TotalTax", "Today.NetSales", "Today.AverageOrder",
            "Payment.Card", "Payment.UpiQr", "Payment.Wallet", "Payment.StoreCredit",
            "Payment.Split", "Payment.QuickCash", "Payment.ChangeDue",
            "Payment.WhatsApp", "Payment.Sms", "Actions.Hold", "Actions.DeliveryNote",
        ], ["Expiry"], new Dictionary<string, string>
    {
        ["UI.Layout.Item.Header.InvoiceNo"] = "UI.Layout.Quotation.Item.Number",
        ["UI.Layout.Item.Header.History"] = "UI.Layout.Quotation.Item.History",
        ["UI.Layout.Item.Actions.Pay"] = "UI.Layout.Quotation.Item.Save",
        ["UI.Layout.Panel.Actions"] = "UI.Layout.Quotation.Panel.Actions",
    });

    /// <summary>
    /// The Purchase screen: every panel and cart column is kept; the today discount/tax figures,
    /// UPI, wallet and WhatsApp/SMS are hidden, and the wording is the supplier's — customer →
    /// supplier, cashier → operator, customer balance → supplier balance, delivery note → GRN,
    /// pay → save, price → cost.
    /// </summary>
    public static ScreenLayoutProfile Purchase { get; } = new("Purchase", [
            "Today.TotalDiscounts", "Today.TotalTax",
            "Payment.UpiQr", "Payment.Wallet", "Payment.WhatsApp", "Payment.Sms",
        ], [], new Dictionary<string, string>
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
        ["UI.Layout.Col.Price"] = "UI.Layout.Purchase.Col.Cost",
    });
}
