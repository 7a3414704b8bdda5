using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation
{
    // One nozzle row of the day sheet — pump nozzle opening/closing with the
    // testing litres deducted.  The opening autofills from the suggested opening.
    public sealed partial class DaySheetReadingRow : ObservableObject
    {
        private readonly DaySheetViewModel _owner;

        public DaySheetReadingRow(DaySheetNozzleDto n, DaySheetViewModel owner)
        {
            _owner = owner;
            (NozzleId, PumpName, NozzleNumber, ProductId, ProductName, Rate) =
                (n.NozzleId, n.PumpName, n.NozzleNumber, n.ProductId, n.ProductName, n.Rate);
            // Assigning the field directly raises no change notification, so building a row does
            // not refresh the owner's totals. "0.##" rounds to at most two decimals, so 1234.567
            // shows as 1234.57.
            openingText = n.SuggestedOpening.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        }

        public int NozzleId { get; }
        public string PumpName { get; }
        public string NozzleNumber { get; }
        public int ProductId { get; }
        public string ProductName { get; }

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Amount))] private decimal rate;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Liters), nameof(Amount))] private string openingText;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Liters), nameof(Amount))] private string closingText = string.Empty;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Liters), nameof(Amount))] private string testText = string.Empty;

        // Metered sales net of the testing litres (closing − opening − testing).
        public decimal Liters
        {
            get
            {
                // Litres count as zero until both readings parse and the closing is at least the
                // opening. Testing is deducted only when it parses. Example: opening 1200, closing
                // 1450.5 and testing 5 give 245.5 litres.
                if (!DaySheetViewModel.Num(OpeningText, out var o) || !DaySheetViewModel.Num(ClosingText, out var c) || c < o) return 0m;
                return c - o - (DaySheetViewModel.Num(TestText, out var x) ? x : 0m);
            }
        }

        /// <summary>
        /// With 245.5 litres at a rate of 100, the amount is 24550.
        /// </summary>
        public decimal Amount => Liters * Rate;

        /// <summary>
        /// Each editable input refreshes the sheet totals. The attributes above cover this row's
        /// own Liters and Amount notifications.
        /// </summary>
        partial void OnRateChanged(decimal value) => _owner.RaiseTotals();
        partial void OnOpeningTextChanged(string value) => _owner.RaiseTotals();
        partial void OnClosingTextChanged(string value) => _owner.RaiseTotals();
        partial void OnTestTextChanged(string value) => _owner.RaiseTotals();
    }

    // One credit-vehicle litre slip in the Day Sheet table — amount = litres × rate.
    public sealed partial class DaySheetSlipRow : ObservableObject
    {
        private readonly DaySheetViewModel _owner;

        public DaySheetSlipRow(DaySheetViewModel owner) => _owner = owner;

        [ObservableProperty] private CreditVehicleDto? vehicle;
        [ObservableProperty] private ShiftFuelChoice? fuel;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Amount))] private string litersText = string.Empty;

        // Sale price per litre.
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Amount))] private string rateText = string.Empty;

        [ObservableProperty] private string? slipNo;

        // The rate text last prefilled from a fuel choice.
        private string? _autoRate;

        // Choosing a fuel holds its current sale price.
        partial void OnFuelChanged(ShiftFuelChoice? value)
        {
            // The rate is prefilled only while the rate box is blank or still holds the prefilled
            // rate, so a typed rate survives a fuel change. A rate of zero or less leaves it blank.
            if (value != null && (string.IsNullOrWhiteSpace(RateText) || RateText == _autoRate))
            {
                var r = _owner.RateFor(value.ProductId);
                _autoRate = r > 0 ? r.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
                RateText = _autoRate;
            }
        }

        partial void OnLitersTextChanged(string value) => _owner.RaiseTotals();
        partial void OnRateTextChanged(string value) => _owner.RaiseTotals();

        /// <summary>
        /// The amount is zero unless both litres and rate parse.
        /// </summary>
        public decimal Amount => DaySheetViewModel.Num(LitersText, out var l) && DaySheetViewModel.Num(RateText, out var r) ? l * r : 0m;
    }

    // One own-use litre line of the Day Sheet table — issued for the station's own
    // consumption.
    public sealed partial class DaySheetOwnUseRow : ObservableObject
    {
        private readonly DaySheetViewModel _owner;

        public DaySheetOwnUseRow(DaySheetViewModel owner) => _owner = owner;

        [ObservableProperty] private ShiftFuelChoice? fuel;

        // What the fuel was issued for.
        [ObservableProperty] private string? issuedTo;

        [ObservableProperty] private string litersText = string.Empty;

        /// <summary>
        /// A fuel change also refreshes the totals, not just a litres edit.
        /// </summary>
        partial void OnFuelChanged(ShiftFuelChoice? value) => _owner.RaiseTotals();
        partial void OnLitersTextChanged(string value) => _owner.RaiseTotals();

        public decimal Liters => DaySheetViewModel.Num(LitersText, out var l) ? l : 0m;
    }

    // One bank line in the Day Sheet table.
    public sealed partial class DaySheetCardRow : ObservableObject
    {
        private readonly DaySheetViewModel _owner;

        public DaySheetCardRow(DaySheetViewModel owner) => _owner = owner;

        // Payment mode, "Card" by default.
        [ObservableProperty] private string mode = "Card";

        [ObservableProperty] private string amountText = string.Empty;
        [ObservableProperty] private BankAccountOptionDto? account;
        [ObservableProperty] private string? reference;

        /// <summary>
        /// Only the amount feeds the totals, so mode, account and reference edits refresh nothing.
        /// </summary>
        partial void OnAmountTextChanged(string value) => _owner.RaiseTotals();

        public decimal Amount => DaySheetViewModel.Num(AmountText, out var a) ? a : 0m;
    }
}
