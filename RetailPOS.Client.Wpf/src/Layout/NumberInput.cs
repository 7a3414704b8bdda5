using System.Globalization;
using System.Text;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// One number typed in the panel-style window: how it may go and what to write instead of it.
/// </summary>
/// <param name="Standard">Where the mouse wheel starts from when the box is empty.</param>
/// <param name="Suggestions">Fixed levels to choose from, for font sizes. Null for a step interval.</param>
public sealed record NumberLimit(
    double Min,
    double Max,
    double Step,
    double? Standard,
    double Start,
    IReadOnlyList<double>? Suggestions = null)
{
    /// <summary>"1 – 30" for the interval, for the box's tooltip.</summary>
    public string RangeText => $"{Format(Min)} – {Format(Max)}";

    /// <summary>
    /// Rounds to one decimal, the same precision Parse keeps, so a clamped value and a typed one
    /// compare alike.
    /// </summary>
    public double Clamp(double value) => Math.Round(Math.Clamp(value, Min, Max), 1);

    /// <summary>
    /// Invariant culture, so the text always uses a point as the decimal separator whatever the
    /// machine's culture is.
    /// </summary>
    public static string Format(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}

/// <summary>
/// How one visible part of the Sales screen may be drawn: the limits of each number on it and the
/// standard value to put back.
/// </summary>
public static class LayoutLimits
{
    /// <summary>The font sizes a size box offers.</summary>
    private static readonly double[] FontSizes = [9, 10, 11, 12, 13, 14, 16, 18, 20, 22, 24, 28, 32, 36, 40, 48];

    private static IReadOnlyList<double> Sizes(double min, double max) =>
        FontSizes.Where(s => s >= min && s <= max).ToList();

    /// <summary>The margin around a panel's contents, all four sides.</summary>
    public static NumberLimit Padding { get; } = new(0, 40, 2, null, 8);
    /// <summary>The roundness of a panel's corners.</summary>
    public static NumberLimit CornerRadius { get; } = new(0, 30, 2, null, 6);

    /// <summary>How wide a product tile is and how tall the picture in it is.</summary>
    public static NumberLimit CardWidth { get; } = new(80, 400, 10, 150, 150);
    public static NumberLimit CardImageHeight { get; } = new(30, 300, 10, 100, 100);
    public static NumberLimit CardNameFontSize { get; } = new(8, 30, 1, 12, 12, Sizes(8, 30));
    public static NumberLimit CardPriceFontSize { get; } = new(8, 36, 1, 13, 13, Sizes(8, 36));

    /// <summary>How tall the category tabs' button is.</summary>
    public static NumberLimit TabHeight { get; } = new(2, 30, 2, 8, 8);
    /// <summary>The type on every category tab.</summary>
    public static NumberLimit TabFontSize { get; } = new(8, 30, 1, 12, 12, Sizes(8, 30));

    /// <summary>The height of one cart row.</summary>
    public static NumberLimit CartRowHeight { get; } = new(18, 80, 2, null, 30);
    /// <summary>How wide any one column of the cart may be made.</summary>
    public static NumberLimit ColumnWidth { get; } = new(30, 600, 10, null, 80);

    /// <summary>The type on one row of the sale and the height of its row.</summary>
    public static NumberLimit ItemFontSize { get; } = new(8, 48, 1, null, 14, Sizes(8, 48));
    public static NumberLimit ItemHeight { get; } = new(24, 120, 4, null, 44);
}

/// <summary>
/// The number behind a size box: Arabic-Indic and Persian digits, the mouse wheel turning it in steps,
/// and a unit the keyboard adds.
/// </summary>
public static class NumberInput
{
    /// <summary>
    /// Parses what is in the box. A box that is empty means the standard, and is its own state.
    /// Arabic-Indic and Persian digits are read as their Western equivalents.
    /// </summary>
    public static NumberState Parse(string? text, NumberLimit limit, out double? value)
    {
        value = null;
        var normalised = Normalize(text);
        if (normalised.Length == 0)
        {
            return NumberState.Empty;
        }
        // NaN and infinity are rejected apart from the parse, since the invariant culture also
        // accepts the words for them.
        if (!double.TryParse(normalised, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
            double.IsNaN(number) || double.IsInfinity(number))
        {
            return NumberState.NotANumber;
        }
        // Rounded before the range check, so 0.04 against a minimum of 0 counts as 0 and is valid.
        number = Math.Round(number, 1);
        value = number;
        // Out of range still hands back the value, so the box can show what was typed next to the
        // range text.
        return number < limit.Min || number > limit.Max ? NumberState.OutOfRange : NumberState.Valid;
    }

    /// <summary>
    /// The value the wheel puts in: <paramref name="direction"/> is +1 or -1. From an empty box it is
    /// one step from the limit's standard, or from its start when it has none.
    /// </summary>
    public static double Step(double? current, int direction, NumberLimit limit)
    {
        var from = current ?? (limit.Standard ?? limit.Start);
        // Only the sign of the direction counts, so a larger wheel delta still moves a single
        // step. The result is clamped, so at Max another step up stays at Max.
        return limit.Clamp(from + Math.Sign(direction) * limit.Step);
    }

    /// <summary>Arabic-Indic and Persian digits become their Western digits; a comma a decimal point; a
    /// unit the keyboard typed (px, %, pt) is dropped.</summary>
    internal static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }
        var result = new StringBuilder(text.Length);
        foreach (var ch in text.Trim())
        {
            switch (ch)
            {
                // Each digit block is contiguous, so subtracting its zero gives the digit; U+0663
                // becomes '3'.
                case >= '\u0660' and <= '\u0669':
                    result.Append((char)('0' + (ch - '\u0660')));
                    break;
                case >= '\u06F0' and <= '\u06F9':
                    result.Append((char)('0' + (ch - '\u06F0')));
                    break;
                // The comma and the Arabic separators both become a point, so "12,5" reads as
                // 12.5. No thousands grouping is possible.
                case ',' or '\u060C' or '\u066B':
                    result.Append('.');
                    break;
                // A typographic minus sign becomes the ASCII one that double.TryParse accepts.
                case '−':
                    result.Append('-');
                    break;
                default:
                    // Inner whitespace is dropped as well, so "1 2" reads as 12.
                    if (!char.IsWhiteSpace(ch))
                    {
                        result.Append(ch);
                    }
                    break;
            }
        }
        var value = result.ToString();
        // Only one unit is removed, and only at the end; a unit in any other case stays and makes
        // the box not a number.
        foreach (var unit in new[] { "px", "PX", "Px", "%", "pt" })
        {
            if (value.EndsWith(unit, StringComparison.Ordinal))
            {
                value = value[..^unit.Length];
                break;
            }
        }
        return value;
    }
}
