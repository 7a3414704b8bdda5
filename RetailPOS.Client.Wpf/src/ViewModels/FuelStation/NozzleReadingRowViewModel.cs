using System;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// One nozzle reading line: the operator enters a closing meter reading, test liters
/// and (optionally) a registered credit vehicle here.
/// </summary>
public partial class NozzleReadingRowViewModel : ObservableObject
{
    public int Id { get; init; }
    public string NozzleNumber { get; init; } = string.Empty;
    public string PumpName { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public decimal OpeningReading { get; init; }
    public decimal UnitPriceAtReading { get; init; }
    public bool IsSettled { get; init; }
    public bool IsOpen => !IsSettled;
    public string StateText { get; init; } = string.Empty;
    public int NozzleId { get; init; }

    /// <summary>
    /// Meter value at which the nozzle wraps back to zero; when set, a closing reading
    /// below the opening is treated as a rollover (see <see cref="MeterRolledOver"/>).
    /// </summary>
    public decimal? MeterRolloverAt { get; set; }

    public static decimal LikelyRollover(decimal opening)
    {
        // Example: opening 98765.43 floors to 98765, which has 5 digits, giving 99999.99. Opening
        // 0.5 floors to 0, which has 1 digit, giving 9.99.
        var digits = Math.Max(1, ((long)Math.Floor(opening)).ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
        return (decimal)Math.Pow(10, digits) - 0.01m;
    }

    /// <summary>Snapshot of the saved values for this row - used to detect unsaved edits
    /// in <see cref="HasUnsavedChange"/>.</summary>
    public decimal? SavedClosingReading { get; set; }
    public int? SavedCreditVehicleId { get; set; }
    public decimal SavedTestLiters { get; set; }

    public bool HasUnsavedChange
    {
        get
        {
            // Settled rows never report unsaved changes.
            if (IsSettled) return false;
            // Vehicle and test-liter edits count only while a closing reading is entered.
            return ClosingReading != SavedClosingReading
                || (ClosingReading is not null && (SelectedCreditVehicle?.Id != SavedCreditVehicleId
                    || TestLiters != SavedTestLiters));
        }
    }

    /// <summary>
    /// Makes the current values the baseline, so HasUnsavedChange is false until the next edit.
    /// </summary>
    public void MarkSaved()
    {
        SavedClosingReading = ClosingReading;
        SavedCreditVehicleId = SelectedCreditVehicle?.Id;
        SavedTestLiters = TestLiters;
    }

    public bool MeterRolledOver
    {
        get
        {
            var close = ClosingReading;
            // A wrap needs the closing reading below the opening one, with both at or under the
            // rollover value. Otherwise LitersSold falls back to the plain difference, which can
            // be negative.
            if (close is null || close >= OpeningReading) return false;
            var rollover = MeterRolloverAt;
            return rollover is not null && OpeningReading <= rollover && close <= rollover;
        }
    }

    /// <summary>Derived, never stored: (closing - opening) - test liters, computed
    /// across a meter rollover (see <see cref="MeterRolledOver"/>) when the closing
    /// reading is below the opening one.</summary>
    public decimal LitersSold
    {
        get
        {
            // Example: rollover 99999.99, opening 99990, closing 15 gives 9.99 + 15 = 24.99. With
            // no closing reading, dispensed is 0 and the result is minus the test liters.
            decimal dispensed = MeterRolledOver
                ? (MeterRolloverAt!.Value - OpeningReading) + ClosingReading!.Value
                : (ClosingReading ?? OpeningReading) - OpeningReading;
            return dispensed - TestLiters;
        }
    }

    public decimal SaleAmount => LitersSold * UnitPriceAtReading;

    [ObservableProperty]
    private decimal testLiters;

    [ObservableProperty]
    private decimal? closingReading;

    [ObservableProperty]
    private CreditVehicleDto? selectedCreditVehicle;

    /// <summary>
    /// LitersSold and SaleAmount are derived, so each input change has to raise their notifications
    /// itself.
    /// </summary>
    partial void OnTestLitersChanged(decimal value)
    {
        OnPropertyChanged(nameof(LitersSold));
        OnPropertyChanged(nameof(SaleAmount));
    }

    partial void OnClosingReadingChanged(decimal? value)
    {
        OnPropertyChanged(nameof(LitersSold));
        OnPropertyChanged(nameof(SaleAmount));
    }
}
