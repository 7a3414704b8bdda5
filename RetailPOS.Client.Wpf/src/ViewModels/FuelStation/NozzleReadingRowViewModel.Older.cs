using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// One nozzle row on the shift-end grid. Fields in the "identity" group are fixed when the
/// grid loads; fields in the "entry" group are what the cashier actually edits.
/// </summary>
public partial class NozzleReadingRowViewModel : ObservableObject
{
    // ----- Identity: fixed at load, never edited -----
    public int Id { get; init; }
    public string NozzleNumber { get; init; } = string.Empty;
    public string PumpName { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    /// <summary>
    /// OpeningReading is the baseline for litres sold; with no closing reading entered, litres and
    /// amount both come out as zero.
    /// </summary>
    public decimal OpeningReading { get; init; }

    /// <summary>Unit price used to compute the sale amount for this nozzle.</summary>
    public decimal UnitPriceAtReading { get; init; }

    /// <summary>True once this nozzle has already been closed - it then never counts as having unsaved changes.</summary>
    public bool IsSettled { get; init; }

    /// <summary>Meter roll-over threshold - null means no roll-over to apply.</summary>
    public decimal? MeterRolloverAt { get; init; }

    // ----- Entry: what the cashier actually edits -----

    [ObservableProperty]
    private decimal? closingReading;

    [ObservableProperty]
    private CreditVehicleDto? selectedCreditVehicle;

    // ----- Change tracking for draft-save (shift end) -----

    public decimal? SavedClosingReading { get; set; }

    /// <summary>
    /// The credit vehicle only counts toward unsaved changes once a closing reading is entered;
    /// before that, changing the vehicle alone never marks the row dirty.
    /// </summary>
    public int? SavedCreditVehicleId { get; set; }

    /// <summary>Whether this row's draft values differ from what was last saved to the server.</summary>
    public bool HasUnsavedChange =>
        !IsSettled && (ClosingReading != SavedClosingReading
            || (ClosingReading.HasValue && SelectedCreditVehicle?.Id != SavedCreditVehicleId));

    /// <summary>
    /// After this runs, HasUnsavedChange is false until the closing reading or the vehicle is
    /// edited again.
    /// </summary>
    public void MarkSaved()
    {
        SavedClosingReading = ClosingReading;
        SavedCreditVehicleId = SelectedCreditVehicle?.Id;
    }

    /// <summary>
    /// True when the electronic counter wrapped past its configured maximum before reaching the
    /// new closing figure. Liters sold then = (rollover - opening) + closing, instead of
    /// the plain closing - opening. Only meaningful with <see cref="MeterRolloverAt"/> configured
    /// on the product.
    /// </summary>
    public bool MeterRolledOver =>
        ClosingReading is { } c
        && c < OpeningReading
        && MeterRolloverAt is { } rollover
        && OpeningReading <= rollover
        && c <= rollover;

    /// <summary>Liters sold since the opening reading; zero while no closing reading is entered.</summary>
    public decimal LitersSold => MeterRolledOver
        ? (MeterRolloverAt!.Value - OpeningReading) + ClosingReading!.Value
        : (ClosingReading ?? OpeningReading) - OpeningReading;

    /// <summary>
    /// With opening 99950, closing 30 and roll-over at 100000, litres are (100000 - 99950) + 30 =
    /// 80, and at 2.00 a litre the amount is 160.00.
    /// </summary>
    public decimal SaleAmount => LitersSold * UnitPriceAtReading;

    // --- Cascading recompute triggers ---
    partial void OnClosingReadingChanged(decimal? value)
    {
        // Opening, roll-over and price are init-only, so the closing reading is the only input
        // that can change litres and amount, and both are announced here.
        OnPropertyChanged(nameof(LitersSold));
        OnPropertyChanged(nameof(SaleAmount));
    }
}
