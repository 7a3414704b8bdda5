namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// The element kinds used as move targets. A move names a kind even when an
/// element has no <c>x:Name</c>.
/// </summary>
public static class MoveKinds
{
    /// <summary>
    /// Each value equals its constant's name, so a kind reads the same in code and as text.
    /// </summary>
    public const string SidePanel = "SidePanel";
    public const string Header = "Header";
    public const string ProductCards = "ProductCards";
    public const string Section = "Section";

    // Simple-screen move targets: one kind per moveable element of the simple screen.
    public const string SimpleCart = "SimpleCart";
    public const string SimpleToolbar = "SimpleToolbar";
    public const string SimpleCategories = "SimpleCategories";
    public const string SimpleSearch = "SimpleSearch";
}
