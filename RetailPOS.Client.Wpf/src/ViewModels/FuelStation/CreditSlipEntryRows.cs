/*
 * Row models for a credit slip entry grid: a read-only product choice, and an observable row whose
 * Amount is recomputed and re-announced whenever litres or unit price change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Values can only be set at construction, through init.
/// </summary>
public sealed class CreditSlipProductOption
{
    public int ProductId { get; init; }
    public bool IsFuel { get; init; }
    public string ProductName { get; init; } = string.Empty;
}

/// <summary>
/// Single manual/OCR credit slip row.
/// </summary>
public partial class CreditSlipEntryRow : ObservableObject
{
    [ObservableProperty] private int _vehicleCode;
    [ObservableProperty] private string _vehicleDisplay = string.Empty;
    [ObservableProperty] private int _creditVehicleId;
    [ObservableProperty] private int _productId;
    [ObservableProperty] private string _productName = string.Empty;
    /// <summary>
    /// Besides its own notification, a change here also raises a change for Amount so bound totals
    /// refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Amount))]
    private decimal _liters;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Amount))]
    private decimal _unitPrice;
    [ObservableProperty] private string _source = "Manual";
    [ObservableProperty] private double? _confidence;
    [ObservableProperty] private DateTime _slipDate;
    [ObservableProperty] private string? _slipNo;
    [ObservableProperty] private bool _isEmergencyTransfer;
    [ObservableProperty] private decimal? _odometerKm;
    [ObservableProperty] private string? _couponCode;

    /// <summary>
    /// Computed on read and raised on change whenever litres or price change.
    /// Example: 12.5 L at 250 gives 3125.
    /// </summary>
    public decimal Amount => Liters * UnitPrice;

    /// <summary>
    /// Only a row that carries a confidence value can need review. For example, 0.2 gives true,
    /// 0.25 gives false, and no value gives false.
    /// </summary>
    public bool NeedsReview => Confidence.HasValue && Confidence.Value < 0.25;
}
