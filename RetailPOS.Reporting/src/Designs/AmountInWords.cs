/*
 * Exposes amount-in-words conversion to the design layer by forwarding each call unchanged to the
 * application-layer AmountInWords service, so designs and the application share one
 * implementation.
 */
namespace RetailPOS.Reporting.Designs;

/// <summary>Amount-in-words helpers for designs, backed by the application service.</summary>
public static class AmountInWords
{
    public static string Arabic(decimal amount, string currencyCode = "SAR") =>
        RetailPOS.Application.Services.AmountInWords.Arabic(amount, currencyCode);

    public static string English(decimal amount, string currencyCode = "SAR") =>
        RetailPOS.Application.Services.AmountInWords.English(amount, currencyCode);

    public static decimal? Parse(string printed) =>
        RetailPOS.Application.Services.AmountInWords.Parse(printed);
}
