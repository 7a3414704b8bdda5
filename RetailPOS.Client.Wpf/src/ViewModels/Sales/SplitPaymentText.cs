using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>
/// The text of a split payment — the one-line summary of its parts, and whether those
/// parts still settle a bill.
/// </summary>
public static class SplitPaymentText
{
    /// <summary>
    /// Describes the tendered parts the way a cashier reads them after the modal closes —
    /// "CASH 4000.00 + CARD 3000.00". Empty when there is no split, so a caller can bind
    /// the result straight to a label.
    /// </summary>
    public static string Describe(IEnumerable<PaymentPartDto>? parts)
    {
        if (parts is null)
        {
            return string.Empty;
        }

        // Without a localization service, or with no text for a key, the mode name itself is used,
        // as it is for modes not listed here.
        var loc = LocalizationService.Current;
        string Word(string mode) => mode switch
        {
            nameof(PaymentMode.Cash) => loc?["Common.Cash"],
            nameof(PaymentMode.Card) => loc?["Common.Card"],
            nameof(PaymentMode.Bank) => loc?["UI.Split.Bank"],
            nameof(PaymentMode.Wallet) => loc?["Common.Wallet"],
            nameof(PaymentMode.UpiQr) => loc?["UI.Split.UpiQr"],
            nameof(PaymentMode.Cheque) => loc?["UI.Split.Cheque"],
            _ => null,
        } ?? mode;

        // An empty list also gives an empty string. Amounts use the current culture's N2 format,
        // so separators follow the machine's locale.
        return string.Join(" + ", parts.Select(p => $"{Word(p.Mode)} {p.Amount:N2}"));
    }

    /// <summary>
    /// Whether a parked split still settles a bill of the given total. False when there
    /// are no parts or when the parts do not resolve against the total.
    /// </summary>
    public static bool StillFits(decimal total, IReadOnlyList<PaymentPartDto>? parts, bool allowChange)
    {
        if (parts is null || parts.Count == 0)
        {
            return false;
        }

        // Any exception, including a mode name Enum.Parse cannot read, counts as not fitting
        // rather than escaping to the caller.
        try
        {
            SplitPayment.Resolve(
                total,
                parts.Select(p => new PaymentPart(Enum.Parse<PaymentMode>(p.Mode), p.Amount, p.Reference))
                    .ToList(),
                allowChange);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
