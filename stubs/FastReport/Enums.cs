// Plain stand-in for the FastReport engine (not served): enums, fills, borders and the watermark.
using System.Drawing;

namespace FastReport
{
    public enum HorzAlign { Left, Center, Right, Justify }
    public enum VertAlign { Top, Center, Bottom }

    [Flags]
    public enum BorderLines { None = 0, Left = 1, Right = 2, Top = 4, Bottom = 8, All = 15 }

    public enum LineStyle { Solid, Dash, Dot, DashDot, DashDotDot, Double }

    public enum ShapeKind { Rectangle, RoundRectangle, Ellipse }

    public enum SortOrder { None, Ascending, Descending }

    public enum WatermarkTextRotation { Horizontal, Vertical, ForwardDiagonal, BackwardDiagonal }

    public enum PageRange { All, Current, Numbers }

    /// <summary>On which pages of the prepared report an object or band prints.</summary>
    [Flags]
    public enum PrintOn
    {
        None = 0, FirstPage = 1, LastPage = 2, OddPages = 4, EvenPages = 8, RepeatedBand = 16, SinglePage = 32,
    }

    public abstract class FillBase { }

    public class SolidFill : FillBase
    {
        public SolidFill() : this(Color.Transparent) { }
        public SolidFill(Color color) => Color = color;
        public Color Color { get; set; }
    }

    public class Border
    {
        public BorderLines Lines { get; set; }
        public Color Color { get; set; } = Color.Black;
        public float Width { get; set; } = 1;
        public LineStyle Style { get; set; }
    }

    public class Watermark
    {
        public bool Enabled { get; set; }
        public string Text { get; set; } = "";
        public Font? Font { get; set; }
        public FillBase TextFill { get; set; } = new SolidFill(Color.FromArgb(40, Color.Gray));
        public WatermarkTextRotation TextRotation { get; set; } = WatermarkTextRotation.ForwardDiagonal;
        public bool ShowTextOnTop { get; set; } = true;
    }

    /// <summary>A named look; a data band's EvenStyle fills every second row with it.</summary>
    public class Style
    {
        public string Name { get; set; } = "";
        public FillBase? Fill { get; set; }
    }

    public class StyleCollection : List<Style>
    {
        public Style? Find(string? name) => Find(s => s.Name == name);
    }
}

namespace FastReport.Utils
{
    public static class Units
    {
        /// <summary>Report units (96 per inch) in one millimetre.</summary>
        public const float Millimeters = 96f / 25.4f;
    }
}

namespace FastReport.Format
{
    public abstract class FormatBase
    {
        public abstract string Format(object? value);
    }

    /// <summary>Formats a numeric expression value with fixed separators.</summary>
    public class NumberFormat : FormatBase
    {
        public bool UseLocale { get; set; } = true;
        public int DecimalDigits { get; set; } = 2;
        public string DecimalSeparator { get; set; } = ".";
        public string GroupSeparator { get; set; } = ",";
        /// <summary>0: (n), 1: -n.</summary>
        public int NegativePattern { get; set; } = 1;

        public override string Format(object? value)
        {
            if (value is null or DBNull) return "";
            decimal number;
            try { number = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return value.ToString() ?? ""; }
            var culture = UseLocale
                ? System.Globalization.CultureInfo.CurrentCulture
                : new System.Globalization.CultureInfo("")
                {
                    NumberFormat = { NumberDecimalSeparator = DecimalSeparator, NumberGroupSeparator = GroupSeparator },
                };
            var text = Math.Abs(number).ToString("N" + DecimalDigits, culture);
            // Only NegativePattern 0 gives (n). Every other value gives -n in this stub, whereas
            // FastReport follows the .NET number negative patterns.
            return number >= 0 ? text : NegativePattern == 0 ? "(" + text + ")" : "-" + text;
        }
    }
}
