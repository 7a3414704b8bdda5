using System.Globalization;
using System.Windows;
using System.Windows.Data;
using RetailPOS.Client.Wpf.Layout;

namespace RetailPOS.Client.Wpf.Layout;

// Paint helpers: a category's colour and the initials drawn on a product image.

/// <summary>
/// Category → brush for the SIMPLE screen's chips and bookmarks.
///
/// The chips bind <c>Category</c> together with a <see cref="CategoryColourSource"/>;
/// without options nothing is painted. The converter parameter <c>"Text"</c> asks for
/// the readable text colour on top of the category colour instead of the colour itself.
/// </summary>
public sealed class CategoryColourConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // This needs both values and a source whose Options is set. Otherwise UnsetValue lets the
        // binding fall back to its default.
        if (values.Length < 2 || values[1] is not CategoryColourSource { Options: { } options })
            return DependencyProperty.UnsetValue;
        // A category that is not a string is passed as null.
        var hex = CategoryPalette.For(options, values[0] as string);
        // The "Text" parameter is matched case-insensitively. Any other parameter returns the
        // category colour itself.
        return string.Equals(parameter as string, "Text", StringComparison.OrdinalIgnoreCase)
            ? CategoryPalette.BrushOf(CategoryPalette.TextOn(hex))
            : CategoryPalette.BrushOf(hex);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Product name → the initials drawn on a product image that has none: first letter of
/// the first two words.
/// </summary>
public sealed class InitialsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        => Initials(value as string);

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    public static string Initials(string? name)
    {
        // Words are split on spaces only. Words not starting with a letter or digit are dropped,
        // so "- cola" counts as the single word "cola".
        var parts = (name ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).ToList();
        return parts.Count switch
        {
            0 => "",
            // One word still yields two letters.
            1 => new string(parts[0].Where(char.IsLetterOrDigit).Take(2).ToArray()).ToUpperInvariant(),
            _ => $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}",
        };
    }
}

/// <summary>
/// True when two bound values are equal and the first one is set — e.g. a category
/// and the selected category, for the SIMPLE chip and the bookmark.
/// </summary>
public sealed class SameValueConverter : IMultiValueConverter
{
    /// <summary>
    /// The UnsetValue check stops two unset values from comparing equal. A null first value always
    /// gives false.
    /// </summary>
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        => values.Length >= 2 && values[0] is not null && values[0] != DependencyProperty.UnsetValue
           && object.Equals(values[0], values[1]);

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
