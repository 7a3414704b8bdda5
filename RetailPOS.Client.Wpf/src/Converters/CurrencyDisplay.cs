namespace RetailPOS.Client.Wpf.Converters;

/// <summary>
/// The currency symbol shown beside amounts, set at startup from General.CurrencySymbol and
/// again when the setting changes.
/// </summary>
public static class CurrencyDisplay
{
    public static string Symbol { get; set; } = "SAR";
}
