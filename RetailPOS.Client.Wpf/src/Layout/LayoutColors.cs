using System.Windows;
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// Colour helpers for screen layouts: layouts store colours as hex text ("#RRGGBB"), and the
/// screen turns them into brushes, shades and readable text colours.
/// </summary>
public static class LayoutColors
{
    /// <summary>Reads a stored colour (hex or a WPF colour name); false for empty or unreadable text.</summary>
    public static bool TryParse(string? value, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        try
        {
            if (ColorConverter.ConvertFromString(value.Trim()) is Color parsed)
            {
                color = parsed;
                return true;
            }
        }
        catch (FormatException)
        {
        }
        return false;
    }

    /// <summary>The colour as it is stored: "#RRGGBB", or "#AARRGGBB" when it is not opaque.</summary>
    public static bool TryNormalize(string? value, out string? hex)
    {
        hex = null;
        if (!TryParse(value, out var c)) return false;
        hex = c.A == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
        return true;
    }

    /// <summary>The colour of a theme brush resource, or null when the theme has no such brush.</summary>
    public static Color? FromTheme(string key)
        => System.Windows.Application.Current?.TryFindResource(key) is SolidColorBrush brush ? brush.Color : null;

    /// <summary>Black or white text, whichever reads better on the fill.</summary>
    public static string ReadableTextOn(Color fill)
    {
        // Perceived brightness (ITU-R BT.601 weights); light fills take black text.
        var brightness = 0.299 * fill.R + 0.587 * fill.G + 0.114 * fill.B;
        return brightness > 150 ? "#000000" : "#FFFFFF";
    }

    /// <summary>A frozen brush of the colour at the given opacity.</summary>
    public static SolidColorBrush Brush(Color color, double opacity = 1d)
    {
        var brush = new SolidColorBrush(color) { Opacity = opacity };
        brush.Freeze();
        return brush;
    }

    /// <summary>Lighter (factor above 1) or darker (below 1) copy of the colour, alpha kept.</summary>
    public static Color Shade(Color color, double factor)
    {
        static byte Scale(byte channel, double f) => (byte)Math.Clamp(Math.Round(channel * f), 0, 255);
        return Color.FromArgb(color.A, Scale(color.R, factor), Scale(color.G, factor), Scale(color.B, factor));
    }
}

/// <summary>A panel's own background and text colours, judged together for readability.</summary>
public sealed record Readability(Color Background, Color Text);
