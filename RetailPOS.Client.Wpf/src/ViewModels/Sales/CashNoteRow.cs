using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Client.Wpf.Converters;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>
/// One denomination row in the Ready Cash dialog — the note's face value and
/// how many the settlement user counted for it. Reacts back into the dialog's
/// totals via the shared changed callback.
/// </summary>
public partial class CashNoteRow : ObservableObject
{
    private readonly Action _changed;

    public CashNoteRow(decimal value, Action changed)
    {
        Value = value;
        _changed = changed;
    }

    /// <summary>Face value in the store's currency.</summary>
    public decimal Value { get; }

    /// <summary>Raw text as typed — a TextBox binds straight to this; <see cref="Count"/> parses it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Count), nameof(Subtotal))]
    private string countText = string.Empty;

    /// <summary>
    /// This fires on every edit, including text that counts as 0, so the dialog totals always
    /// recompute.
    /// </summary>
    partial void OnCountTextChanged(string value) => _changed();

    /// <summary>
    /// Empty, non-numeric, zero, negative or out-of-range text counts as 0. For example, "3" on a
    /// 50 note gives a Subtotal of 150.
    /// </summary>
    public int Count => int.TryParse(CountText, out var n) && n > 0 ? n : 0;

    public decimal Subtotal => Value * Count;

    /// <summary>
    /// Denomination values for the cash strip, ordered largest first, chosen
    /// from the current currency symbol.
    /// </summary>
    public static decimal[] DefaultNotes()
    {
        // A null symbol becomes empty and ends in the fallback set. The checks run in order, so a
        // symbol matching both lists gets the SAR notes.
        var symbol = CurrencyDisplay.Symbol ?? string.Empty;

        // Saudi riyal (SAR).
        if (symbol.Contains("SAR") || symbol.Contains("ر.س") || symbol.Contains("﷼"))
        {
            return new[] { 500m, 200m, 100m, 50m, 20m, 10m, 5m, 1m, 0.5m };
        }
        // Pakistan (PKR).
        if (symbol.Contains("Rs") || symbol.Contains("₨") || symbol.Contains("PKR"))
        {
            return new[] { 5000m, 1000m, 500m, 100m, 75m, 50m, 20m, 10m, 5m, 2m, 1m };
        }
        // Fallback — unrecognized currency.
        return new[] { 100m, 50m, 20m, 10m, 5m, 2m, 1m };
    }
}
