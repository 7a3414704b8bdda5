using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>Fuel Margin screen.</summary>
public partial class FuelMarginsViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly IPumpOperationsApiClient _ops;
    private readonly IFuelStationApiClient _fuel;

    public FuelMarginsViewModel(IPumpRoutineApiClient routine, IPumpOperationsApiClient ops,
        IFuelStationApiClient fuel)
    {
        _routine = routine;
        _ops = ops;
        _fuel = fuel;
        // This is not awaited. Failures show up in StatusMessage, not in the constructor.
        InitAsync();
    }

    public ObservableCollection<FuelMarginDto> Margins { get; } = new();
    public ObservableCollection<FuelProductPriceDto> Fuels { get; } = new();
    public ObservableCollection<PriceChangeEffectDto> PriceEffects { get; } = new();

    // ---- Filter ---------------------------------------------------------------------------------
    [ObservableProperty] private decimal priceEffectTotal;
    [ObservableProperty] private System.DateTime fromDate = new(System.DateTime.Today.Year, 1, 1);
    [ObservableProperty] private System.DateTime toDate = System.DateTime.Today;

    // ---- Price Change Effect chart ---------------------------------------------------------------
    [ObservableProperty] private FuelProductPriceDto? chartFuel;
    [ObservableProperty] private PointCollection chartPoints = new();
    [ObservableProperty] private string? chartLow;
    [ObservableProperty] private string? chartHigh;
    [ObservableProperty] private string? chartRange;

    /// <summary>Chart canvas size (DIPs) — the polyline is emitted in this space.</summary>
    public const double ChartWidth = 640;
    public const double ChartHeight = 200;

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    private async Task InitAsync()
    {
        try
        {
            foreach (var f in await _ops.GetFuelProductPricesAsync())
                Fuels.Add(f);
            // Setting this already starts a chart draw through OnChartFuelChanged.
            ChartFuel = Fuels.FirstOrDefault();
            await LoadAsync();
        }
        catch (System.Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Cleared before the fetch, so a failed call leaves the list empty rather than stale.
            Margins.Clear();
            foreach (var m in await _routine.GetFuelMarginAsync(FromDate, ToDate))
                Margins.Add(m);

            PriceEffects.Clear();
            foreach (var e in await _routine.GetPriceChangeEffectAsync(FromDate, ToDate))
                PriceEffects.Add(e);
            // An empty list sums to 0.
            PriceEffectTotal = PriceEffects.Sum(e => e.Effect);

            await DrawChartAsync();
        }
        catch (System.Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnChartFuelChanged(FuelProductPriceDto? value) => _ = DrawChartAsync();

    /// <summary>The sale rate over time is a step line — flat until a price
    /// change, then an instant jump. We have <c>EffectiveFrom</c> per price version, so we draw
    /// those segments exactly (no interpolation) between the chosen From date and now.</summary>
    private async Task DrawChartAsync()
    {
        if (ChartFuel == null)
        {
            ChartPoints = new PointCollection();
            return;
        }

        // Versions starting before the range still set the rate at its start, so carry them in
        // as the opening level rather than drawing nothing until the first change.
        var history = (await _fuel.GetFuelPriceHistoryAsync(ChartFuel.ProductId))
            .OrderBy(h => h.EffectiveFrom).ToList();

        ChartPoints = BuildSteps(
            history.Select(h => (h.EffectiveFrom, h.PricePerLiter)).ToList(),
            FromDate, System.DateTime.Now, out var low, out var high);
        ChartLow = low?.ToString("N2");
        ChartHigh = high?.ToString("N2");
        // The label ends at today, while the plotted line runs to the current time.
        ChartRange = $"{FromDate:dd-MMM-yyyy}  -  {System.DateTime.Today:dd-MMM-yyyy}";
    }

    /// <summary>Maps (time, price) points onto the chart canvas as step-polyline points.</summary>
    public static PointCollection BuildSteps(
        System.Collections.Generic.IReadOnlyList<(System.DateTime At, decimal Price)> history,
        System.DateTime from, System.DateTime to,
        out decimal? low, out decimal? high)
    {
        var points = new PointCollection();
        low = high = null;
        // Returns an empty line with low and high left null, which also keeps a zero or negative
        // span from being divided by.
        if (history.Count == 0 || to <= from)
            return points;

        // The rate at the start of the range: the last change at or before `from`.
        var opening = history.LastOrDefault(h => h.At <= from);
        // Strictly after From, so a change exactly at From is used once, as the opening level.
        var inRange = history.Where(h => h.At > from && h.At <= to).ToList();

        var series = new System.Collections.Generic.List<(System.DateTime At, decimal Price)>();
        // LastOrDefault yields a default tuple when no version starts at or before the range, so
        // an opening level is added only when a real one was found.
        if (opening.At != default || opening.Price != 0m)
            series.Add((from, opening.Price));
        series.AddRange(inRange);
        if (series.Count == 0)
            return points;

        low = series.Min(s => s.Price);
        high = series.Max(s => s.Price);
        var span = (to - from).TotalSeconds;
        var range = (double)(high.Value - low.Value);

        for (var i = 0; i < series.Count; i++)
        {
            // A version at From lands at x = 0. With a 10-day range, a change on day 5 gives x =
            // 0.5 × 640 = 320.
            var x = (Math.Max(0, (series[i].At - from).TotalSeconds) / span) * ChartWidth;
            // Higher price sits higher on the chart (smaller y).
            var y = range <= 0
                ? ChartHeight / 2
                : ChartHeight - ((double)(series[i].Price - low.Value) / range) * ChartHeight;

            if (i > 0)
            {
                // The horizontal run at the previous level until this change takes effect.
                var prevY = range <= 0
                    ? ChartHeight / 2
                    : ChartHeight - ((double)(series[i - 1].Price - low.Value) / range) * ChartHeight;
                // Ends the flat run at the old price, so the next point makes a vertical jump at
                // the same x rather than a slope.
                points.Add(new System.Windows.Point(x, prevY));
            }
            points.Add(new System.Windows.Point(x, y));
        }

        // Carry the final level out to the end of the range.
        var lastY = range <= 0
            ? ChartHeight / 2
            : ChartHeight - ((double)(series[^1].Price - low.Value) / range) * ChartHeight;
        // The last point sits at the right edge, because `to` is always the end of the canvas.
        points.Add(new System.Windows.Point(ChartWidth, lastY));
        return points;
    }
}
