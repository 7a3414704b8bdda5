/*
 * Holds one reading's identity, opening meter value and old price, fixed by the constructor. The
 * meter value typed as text is the only observable, editable field.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class PriceSplitRow : ObservableObject
{
    public PriceSplitRow(int readingId, string nozzleName, decimal openingReading, decimal oldPrice)
    {
        ReadingId = readingId;
        NozzleName = nozzleName;
        OpeningReading = openingReading;
        OldPrice = oldPrice;
    }

    public int ReadingId { get; }
    public string NozzleName { get; }
    public decimal OpeningReading { get; }
    public decimal OldPrice { get; }

    [ObservableProperty]
    private string meterNowText = string.Empty;
}
