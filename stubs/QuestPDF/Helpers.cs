// Plain stand-in for the QuestPDF layout engine (not served): page sizes and named colours.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>Page size in points.</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    private const float Mm = 72f / 25.4f;
    public static PageSize A3 => new(297 * Mm, 420 * Mm);
    public static PageSize A4 => new(210 * Mm, 297 * Mm);
    public static PageSize A5 => new(148 * Mm, 210 * Mm);
    public static PageSize Letter => new(612, 792);
    public static PageSize Legal => new(612, 1008);
}

public static class PageSizeExtensions
{
    public static PageSize Landscape(this PageSize size) =>
        size.Width > size.Height ? size : new PageSize(size.Height, size.Width);

    public static PageSize Portrait(this PageSize size) =>
        size.Width < size.Height ? size : new PageSize(size.Height, size.Width);
}

public static class Colors
{
    public static readonly Color White = "#FFFFFF";
    public static readonly Color Black = "#000000";

    public static class Grey
    {
        public static readonly Color Lighten5 = "#FAFAFA";
        public static readonly Color Lighten4 = "#F5F5F5";
        public static readonly Color Lighten3 = "#EEEEEE";
        public static readonly Color Lighten2 = "#E0E0E0";
        public static readonly Color Lighten1 = "#BDBDBD";
        public static readonly Color Medium = "#9E9E9E";
        public static readonly Color Darken1 = "#757575";
        public static readonly Color Darken2 = "#616161";
        public static readonly Color Darken3 = "#424242";
        public static readonly Color Darken4 = "#212121";
    }

    /// <summary>
    /// Only three shades are defined here; QuestPDF's palette also has the other Lighten, Darken
    /// and Accent steps, so code naming one of those does not compile against this stub.
    /// </summary>
    public static class Blue
    {
        public static readonly Color Lighten5 = "#E3F2FD";
        public static readonly Color Medium = "#2196F3";
        public static readonly Color Darken2 = "#1976D2";
    }

    public static class Green
    {
        public static readonly Color Medium = "#4CAF50";
        public static readonly Color Darken2 = "#388E3C";
    }

    public static class Red
    {
        public static readonly Color Medium = "#F44336";
        public static readonly Color Darken2 = "#D32F2F";
    }
}
