using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>
/// One batch row in the stock ledger. Carries the product-level drug schedule and the derived
/// urgency tier used for colour-coding the row.
/// </summary>
public class BatchStockRowViewModel : ObservableObject
{
    public string ProductName { get; init; } = string.Empty;
    public string? DrugSchedule { get; init; }
    public string BatchNo { get; init; } = string.Empty;
    public DateTime? ExpiryDate { get; init; }
    public int? DaysToExpiry { get; init; }
    public decimal QuantityOnHand { get; init; }
    public string UnitAbbreviation { get; init; } = string.Empty;

    /// <summary>The urgency tier the row's background colour maps to — Expired, Urgent, Soon, Fine, or None.</summary>
    public string UrgenlansaRen => DaysToExpiry switch
    {
        null => "None",
        < 0 => "Expired",
        <= 30 => "Urgent",
        <= 90 => "Soon",
        _ => "Fine"
    };
}
