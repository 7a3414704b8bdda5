using System.Text.Json.Serialization;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// Per-panel presentation overrides. Nullable / defaulted properties mean "inherit the global look" — so a
/// fresh layout with nothing overridden is exactly the standard appearance.
/// </summary>
public sealed class PanelStyle
{
    public string? Background { get; set; }            // hex, or null = inherit
    public string? TextColor { get; set; }              // hex, or null = inherit
    public string? AccentColor { get; set; }            // hex, or null = inherit
    public string? FontFamily { get; set; }              // WPF font family name, or null = inherit
    public double TextScale { get; set; } = 1.0;         // 0.8–1.6 multiplier
    public double? Padding { get; set; }                 // uniform px, or null
    public double? CornerRadius { get; set; }            // px, or null
    public bool? ShowBorder { get; set; }                // null = inherit card vs plain

    /// <summary>
    /// True only when every override is unset and TextScale is within 0.001 of 1.0, so a scale that
    /// drifted by floating-point rounding still counts as standard; the tolerance check keeps
    /// rounding from marking an untouched panel as customized.
    /// </summary>
    [JsonIgnore]
    public bool IsStandard =>
        string.IsNullOrWhiteSpace(Background) && string.IsNullOrWhiteSpace(TextColor)
        && string.IsNullOrWhiteSpace(AccentColor) && string.IsNullOrWhiteSpace(FontFamily)
        && System.Math.Abs(TextScale - 1.0) < 0.001 && !Padding.HasValue && !CornerRadius.HasValue && !ShowBorder.HasValue;

    /// <summary>
    /// Bounds for TextScale. The property itself does not clamp, so a deserialized value outside
    /// 0.8–1.6 is kept as stored.
    /// </summary>
    public const double MinScale = 0.8;
    public const double MaxScale = 1.6;
}

/// <summary>Product-card grid configuration (the card grid's "page/sub-layout" options).</summary>
public sealed class CardOptions
{
    /// <summary>0 = responsive "Auto"; otherwise a fixed 1–8 column wrap grid.</summary>
    public int Columns { get; set; } = 0;
    public double? CardWidth { get; set; }               // px, or null ⇒ Auto
    public double? ImageHeight { get; set; }             // px, or null ⇒ default
    public bool ShowImage { get; set; } = true;
    public int NameLines { get; set; } = 2;              // 1 | 2 | 3
    public bool ShowPrice { get; set; } = true;
    public bool ShowStock { get; set; }
    public bool ShowCode { get; set; }
    public double? NameFontSize { get; set; }            // card name font px, or null
    public double? PriceFontSize { get; set; }           // card price font px, or null

    /// <summary>
    /// Each term mirrors a property default above, so changing any default without updating this
    /// check makes a fresh CardOptions report itself as non-standard.
    /// </summary>
    [JsonIgnore]
    public bool IsStandard => Columns == 0 && !CardWidth.HasValue && !ImageHeight.HasValue && ShowImage && NameLines == 2 && ShowPrice && !ShowStock && !ShowCode && !NameFontSize.HasValue && !PriceFontSize.HasValue;
    /// <summary>
    /// Upper bound for Columns; the setter does not enforce it, and 0 is reserved for Auto rather
    /// than meaning no columns.
    /// </summary>
    public const int MaxColumns = 8;            // the practical row-fit ceiling
}

/// <summary>
/// The category tabs strip configuration: height and font size.
/// </summary>
public sealed class CategoryTabOptions
{
    public double? Height { get; set; }                  // px, or null ⇒ default
    public double? FontSize { get; set; }                // px, or null ⇒ default
    [JsonIgnore]
    public bool IsStandard => !Height.HasValue && !FontSize.HasValue;
}

/// <summary>One cart grid column's presentation overrides. Key references <see cref="SalesCartColumns"/>.</summary>
public sealed class CartColumnOption
{
    /// <summary>
    /// Empty by default, which matches no entry in SalesCartColumns, so a Find on it returns null.
    /// </summary>
    public string Key { get; set; } = "";
    public bool Visible { get; set; } = true;
    public double? Width { get; set; }                   // px, or null ⇒ default
}

/// <summary>Per-item presentation overrides (visibility, font size, weight, colour and height).</summary>
public sealed class ItemStyle
{
    public bool Hidden { get; set; }                     // hide this individual item
    public double? FontSize { get; set; }                 // px, or null ⇒ inherit
    public bool? Bold { get; set; }                       // null ⇒ inherit
    public string? Color { get; set; }                    // hex, or null ⇒ inherit theme
    public double? Height { get; set; }                   // px, or null ⇒ inherit
    /// <summary>
    /// Hidden counts as an override here, so a hidden item with no other settings is still
    /// non-standard.
    /// </summary>
    [JsonIgnore]
    public bool IsStandard => !Hidden && !FontSize.HasValue && !Bold.HasValue && string.IsNullOrWhiteSpace(Color) && !Height.HasValue;
}
