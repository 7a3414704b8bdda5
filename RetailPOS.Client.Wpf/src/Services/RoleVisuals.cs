using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>Colour, glyph and text helpers for the role cards of the role studio.</summary>
public static class RoleVisuals
{
    // Roles saved without a colour get one of these, picked by name so a role keeps its colour.
    private static readonly string[] Palette =
        ["#6D5EF5", "#2563EB", "#0891B2", "#16A34A", "#CA8A04", "#EA580C", "#DC2626", "#DB2777", "#7C3AED", "#475569"];

    private const string DefaultGlyph = "\uE77B"; // contact

    /// <summary>The saved "#RRGGBB"/"#RRGGBBAA" colour, or a palette colour chosen by the role name.</summary>
    public static string ColorOf(string? hex, string name)
    {
        if (!string.IsNullOrWhiteSpace(hex) && TryParse(hex, out _)) return hex.Trim();
        var hash = 0;
        foreach (var ch in name ?? string.Empty) hash = unchecked(hash * 31 + char.ToUpperInvariant(ch));
        return Palette[(hash & 0x7FFFFFFF) % Palette.Length];
    }

    /// <summary>A frozen brush of the colour with the given alpha (255 = solid).</summary>
    public static Brush Brush(string hex, byte alpha)
    {
        if (!TryParse(hex, out var color)) color = (Color)ColorConverter.ConvertFromString(Palette[0]);
        var brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }

    /// <summary>The saved icon glyph, or the person glyph when none is saved.</summary>
    public static string GlyphOf(string? iconKey, string name)
        => string.IsNullOrWhiteSpace(iconKey) ? DefaultGlyph : iconKey.Trim();

    /// <summary>The text for the key in the current language, or the English fallback when no table holds it.</summary>
    public static string T(string key, string fallback)
    {
        var text = LocalizationService.Current?[key];
        return string.IsNullOrEmpty(text) || text == key ? fallback : text;
    }

    private static bool TryParse(string hex, out Color color)
    {
        color = default;
        try
        {
            color = (Color)ColorConverter.ConvertFromString(hex.Trim());
            return true;
        }
        catch (FormatException) { return false; }
    }
}
