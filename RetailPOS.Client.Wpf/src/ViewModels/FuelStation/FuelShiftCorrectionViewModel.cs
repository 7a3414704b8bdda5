using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// A fuel that can be picked for a credit slip, by product id and display name.
/// </summary>
public sealed record ShiftFuelChoice(int ProductId, string Name);

/// <summary>
/// One pump shift in the history list - its session plus a state text computed once
/// and not per render.
/// </summary>
public sealed class PumpShiftRow
{
    public PumpShiftRow(PumpShiftDto dto, string stateText)
    {
        Dto = dto;
        StateText = stateText;
    }

    public PumpShiftDto Dto { get; }
    public string StateText { get; }
}

/// <summary>
/// One counter fuel sale, kept together with its two editable cells: liters and payment mode.
/// </summary>
public sealed partial class CorrectionCounterSaleRow : ObservableObject
{
    public CorrectionCounterSaleRow(CounterSaleResultDto dto)
    {
        Dto = dto;
        litersText = dto.Liters.ToString("0.###", CultureInfo.CurrentCulture);
        paymentMode = dto.PaymentMode;
    }

    public CounterSaleResultDto Dto { get; }

    [ObservableProperty] private string litersText;
    [ObservableProperty] private string paymentMode;
}

/// <summary>
/// One nozzle of the shift being corrected, with its editable opening, closing and test
/// readings. <see cref="IsDirty"/> tells whether any of them differs from the loaded value.
/// </summary>
public sealed partial class CorrectionReadingRow : ObservableObject
{
    private readonly string _openingWas;
    private readonly string _closingWas;
    private readonly string _testWas;

    public CorrectionReadingRow(NozzleShiftReadingDto dto, string stateText)
    {
        Id = dto.Id;
        PumpName = dto.PumpName;
        NozzleNumber = dto.NozzleNumber;
        ProductName = dto.ProductName;
        Price = dto.UnitPriceAtReading;
        IsSettled = dto.SalesInvoiceId.HasValue;
        StateText = stateText;
        // The baseline texts are formatted exactly as the cells are, so IsDirty compares text to
        // text and a freshly loaded row starts clean. A changed format here would mark every row
        // dirty.
        _openingWas = openingText = dto.OpeningReading.ToString("0.##", CultureInfo.CurrentCulture);
        _closingWas = closingText = dto.ClosingReading?.ToString("0.##", CultureInfo.CurrentCulture) ?? string.Empty;
        // A zero test volume shows as a blank cell, and the blank is also the baseline, so leaving
        // it blank stays clean.
        _testWas = testText = dto.TestLiters == 0m ? string.Empty : dto.TestLiters.ToString("0.##", CultureInfo.CurrentCulture);
    }

    public int Id { get; }
    public string PumpName { get; }
    public string NozzleNumber { get; }
    public string ProductName { get; }

    /// <summary>
    /// The unit price recorded with the reading.
    /// </summary>
    public decimal Price { get; }

    /// <summary>
    /// A reading is settled once it has a sales invoice.
    /// </summary>
    public bool IsSettled { get; }
    public bool IsEditable => !IsSettled;
    public string StateText { get; }

    public bool IsDirty =>
        OpeningText != _openingWas || ClosingText != _closingWas || TestText != _testWas;

    /// <summary>
    /// Sold volume as the cells stand right now - closing minus opening minus test;
    /// zero when a reading is not a number or the closing is below the opening.
    /// </summary>
    public decimal Liters
    {
        get
        {
            // A blank closing, as on a nozzle with no closing reading, fails to parse, so Liters
            // is zero.
            if (!decimal.TryParse(OpeningText, NumberStyles.Number, CultureInfo.CurrentCulture, out var opening) ||
                !decimal.TryParse(ClosingText, NumberStyles.Number, CultureInfo.CurrentCulture, out var closing) ||
                closing < opening)
            {
                return 0m;
            }

            // A blank or non-numeric test cell leaves test at zero. For example, opening 1200,
            // closing 1450.5 and test 5 give 245.5.
            _ = decimal.TryParse(TestText, NumberStyles.Number, CultureInfo.CurrentCulture, out var test);
            return closing - opening - test;
        }
    }

    /// <summary>
    /// Liters and IsDirty are computed on each read, so every edit raises a change for both to
    /// refresh the bound cells.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Liters), nameof(IsDirty))]
    private string openingText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Liters), nameof(IsDirty))]
    private string closingText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Liters), nameof(IsDirty))]
    private string testText;
}

/// <summary>
/// One nozzle's credit slip with its editable vehicle, fuel, liters, price, slip number
/// and date. <see cref="IsDirty"/> tells whether any of them differs from the loaded value.
/// </summary>
public sealed partial class CorrectionSlipRow : ObservableObject
{
    private readonly (int? VehicleId, int? FuelId, string Liters, string Price, string SlipNo, DateTime SlipDate) _was;

    public CorrectionSlipRow(NozzleCreditSaleDto dto, CreditVehicleDto? vehicle, ShiftFuelChoice? fuel)
    {
        Dto = dto;
        this.vehicle = vehicle;
        this.fuel = fuel;
        litersText = dto.LitersSold.ToString("0.##", CultureInfo.CurrentCulture);
        priceText = dto.UnitPrice.ToString("0.##", CultureInfo.CurrentCulture);
        slipNo = dto.SlipNo;
        slipDate = dto.SlipDate;
        // The baseline is taken from the formatted texts just assigned, not from the DTO numbers.
        _was = (vehicle?.Id, fuel?.ProductId, litersText, priceText, slipNo, slipDate);
    }

    public NozzleCreditSaleDto Dto { get; }
    public int Id => Dto.Id;
    public bool IsSettled => Dto.IsSettled;
    public bool IsEditable => !IsSettled;

    public string InvoiceNo => Dto.InvoiceNo;

    /// <summary>
    /// Tuples compare field by field, so vehicle and fuel count as changed only when their ids
    /// differ. The texts compare as strings, so "5" against "5.00" counts as a change.
    /// </summary>
    public bool IsDirty =>
        (Vehicle?.Id, Fuel?.ProductId, LitersText, PriceText, SlipNo, SlipDate) != _was;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private CreditVehicleDto? vehicle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private ShiftFuelChoice? fuel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty), nameof(Amount))]
    private string litersText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty), nameof(Amount))]
    private string priceText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private string slipNo;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private DateTime slipDate;

    /// <summary>
    /// The amount the slip bills at, liters times price as the cells stand right now;
    /// zero when either is not a number.
    /// </summary>
    public decimal Amount
    {
        get
        {
            if (!decimal.TryParse(LitersText, NumberStyles.Number, CultureInfo.CurrentCulture, out var liters) ||
                !decimal.TryParse(PriceText, NumberStyles.Number, CultureInfo.CurrentCulture, out var price))
            {
                return 0m;
            }
            // No rounding is applied. For example, 40 litres at 95.5 gives 3820.
            return liters * price;
        }
    }
}
