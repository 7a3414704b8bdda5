/*
 * A price level choice whose label is translated when a translation exists.
 */
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public sealed record PriceLevelOption(string Value, string LabelKey)
{
    /// <summary>
    /// Falls back to Value if the lookup is unavailable, empty, or returns the key itself.
    /// </summary>
    public string Label =>
        LocalizationService.Current?[LabelKey] is { Length: > 0 } text && text != LabelKey
            ? text
            : Value;
}
