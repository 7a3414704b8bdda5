namespace RetailPOS.Client.Wpf.Layout;

/// <summary>One starting design the designer offers with one click.</summary>
public sealed record SalesLayoutPreset(string Key, Func<SalesLayout> Create)
{
    /// <summary>The resource key of the preset's shown name.</summary>
    public string NameLocKey => $"UI.Layout.Preset.{Key}";

    /// <summary>The resource key of what the preset is for, shown under its name.</summary>
    public string DescriptionLocKey => $"UI.Layout.Preset.{Key}Hint";
}

/// <summary>The ready-made designs. "Standard" is the till as it shipped -
/// reloading it removes every change - and the rest are the common asks: a
/// compact screen with more room for the goods, one with big touch targets,
/// and one with high contrast.
///
/// <para>Every preset is an edit of the shipped geometry, not a second copy of
/// it - a layout only keeps what differs from that geometry, so changing the
/// geometry changes every preset with it.</para></summary>
public static class SalesLayoutPresets
{
    /// <summary>
    /// The order here is the order the presets are offered, and each Key builds both resource keys,
    /// so a renamed key needs its texts renamed too.
    /// </summary>
    public static IReadOnlyList<SalesLayoutPreset> All { get; } =
    [
        new("Standard", SalesLayout.Standard),
        new("Compact", Compact),
        new("BigTouch", BigTouch),
        new("HighContrast", HighContrast),
    ];

    /// <summary>More goods on the screen, less till beside them: a narrower
    /// panel, a smaller text, denser product cards, and the payment buttons a
    /// shop rarely uses hidden.</summary>
    private static SalesLayout Compact()
    {
        // 0.25 gives the till panel a quarter of the width, against 0.34 in BigTouch.
        var layout = new SalesLayout { Name = "Compact", RightPanelShare = 0.25 };
        // Only the panels listed get the smaller text and padding; Payment and Totals keep their
        // shipped size so amounts stay readable.
        foreach (var key in new[] { "Header", "Search",
                 "Cart", "CartFooter", "SidePanel" })
        {
            layout.Panel(key).TextScale = 0.9;
            layout.Panel(key).Padding = 8;
        }
        layout.Cards.CardWidth = 120;
        layout.Cards.ImageHeight = 64;
        layout.Cards.NameLines = 1;
        layout.CategoryTabs.Height = 4;
        layout.CartRowHeight = 24;
        // The method buttons a shop rarely works mid-sale have no room here.
        layout.Item("Payment.WhatsApp").Hidden = true;
        layout.Item("Payment.Sms").Hidden = true;
        layout.Item("Payment.Split").Hidden = true;
        return layout;
    }

    /// <summary>Big touch targets: a wider till panel, larger cards, tabs,
    /// cart rows and action buttons, and big totals and change to pay out.</summary>
    private static SalesLayout BigTouch()
    {
        // Both shares grow here together, giving the till panel and the product area more room at
        // once.
        var layout = new SalesLayout
        {
            Name = "Big touch",
            RightPanelShare = 0.34,
            ProductAreaShare = 0.62,
        };
        layout.Panel("Payment").TextScale = 1.15;
        layout.Panel("Totals").TextScale = 1.1;
        layout.Cards.Columns = 4;
        layout.Cards.ImageHeight = 110;
        layout.Cards.NameFontSize = 15;
        layout.Cards.PriceFontSize = 17;
        layout.CategoryTabs.Height = 16;
        layout.CategoryTabs.FontSize = 16;
        layout.CartRowHeight = 44;
        layout.Item("Totals.NetTotal").FontSize = 28;
        layout.Item("Payment.ChangeDue").FontSize = 20;
        // Pay is set larger than the other action buttons, 72 against 52, so the most used button
        // is the easiest one to hit.
        layout.Item("Actions.Pay").Height = 72;
        layout.Item("Actions.Pay").FontSize = 22;
        foreach (var key in new[] { "Actions.Hold", "Actions.New", "Actions.A4" })
        {
            layout.Item(key).Height = 52;
            layout.Item(key).FontSize = 16;
        }
        return layout;
    }

    /// <summary>A till where contrast is the whole ask - dark text on light,
    /// a black header, the accent the place that says where you are and what
    /// is owed - without making the shop open the colour pickers itself.</summary>
    private static SalesLayout HighContrast()
    {
        var layout = new SalesLayout { Name = "High contrast" };
        // Every panel gets the same text, accent and border first, so the specific overrides below
        // only need to set what differs.
        foreach (var panel in SalesPanels.All)
        {
            var style = layout.Panel(panel.Key);
            style.TextColor = "#000000";
            style.AccentColor = "#0033CC";
            style.ShowBorder = true;
        }
        // The Payment and Totals panels are left out of the white background list; Totals gets its
        // own below.
        foreach (var key in new[] { "Header", "Search", "FormEntry",
                 "Cart", "CartFooter", "SidePanel" })
            layout.Panel(key).Background = "#FFFFFF";
        // Header is set after the loops on purpose: run it earlier and the loops would turn it
        // back to black text and the blue accent.
        layout.Panel("Header").Background = "#000000";
        layout.Panel("Header").TextColor = "#FFFFFF";
        layout.Panel("Header").AccentColor = "#FFD400";
        layout.Panel("Totals").Background = "#FFF3B0";
        layout.Item("Totals.NetTotal").FontSize = 24;
        layout.Item("Totals.NetTotal").Bold = true;
        layout.Item("Totals.NetTotal").Color = "#000000";
        layout.Item("Payment.ChangeDue").FontSize = 18;
        // Change due and today's sales share the same dark green, marking money counts apart from
        // the black net total.
        layout.Item("Payment.ChangeDue").Color = "#006400";
        layout.Item("Today.NetSales").Color = "#006400";
        layout.Cards.NameFontSize = 13;
        layout.Cards.PriceFontSize = 15;
        return layout;
    }
}
