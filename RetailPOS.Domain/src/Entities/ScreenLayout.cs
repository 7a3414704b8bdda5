namespace RetailPOS.Domain.Entities;

/// <summary>
/// The two distinct things an API transaction can be sent to, applied to every screen layout in
/// this phase. <see cref="Shop"/> and <see cref="Terminal"/> are genuinely separate custom device data — a shop
/// operates multiple terminals at once, possibly different form factors, and no single published
/// API's transaction set is exhaustive — so the receiving side reports what applied per-side
/// rather than this side assuming a shared vocabulary.
/// </summary>
public static class ScreenLayoutScopes
{
    /// <summary>
    /// These strings are the scope values themselves. Changing either text stops matching data
    /// keyed by the old text.
    /// </summary>
    public const string Shop = "Shop";
    public const string Terminal = "Terminal";
}

/// <summary>
/// The screens a layout can be scoped to — the key in <c>ScreenLayout.ScreenKeysJson</c>.
/// </summary>
public static class ScreenLayoutScreens
{
    /// <summary>
    /// Each string is a key inside ScreenLayout.ScreenKeysJson. Editing one stops matching layouts
    /// saved under the old text.
    /// </summary>
    public const string Sales = "Sales";
    public const string Restaurant = "Restaurant";
    public const string Purchase = "Purchase";
    public const string Quotation = "Quotation";
}

/// <summary>
/// One saved POS screen layout, for the whole shop or for one terminal.
/// </summary>
public class ScreenLayout : RetailPOS.Domain.Common.BaseEntity
{
    public string Screen { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    public int? TerminalId { get; set; }
    public string LayoutJson { get; set; } = string.Empty;
}
