using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>One unsettled nozzle reading shown on the price screen for the "split now" fields.</summary>
public partial class PriceSplitRow : ObservableObject
{
    /// <summary>
    /// ReadingId is what the split call sends. OpeningReading is the lowest meter value accepted,
    /// and the other fields are only shown.
    /// </summary>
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

    /// <summary>The nozzle's meter reading typed at the moment of the price change; left empty, the row is not split.</summary>
    [ObservableProperty]
    private string meterNowText = string.Empty;
}
