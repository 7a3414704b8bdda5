using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// One tank's row in the shift-close opening/closing dip entry: the tank itself,
/// a summary of its saved readings, and the pending mm/litre inputs the cashier
/// is typing right now. The litres beside an mm reading are the mm converted
/// through the tank's dip chart (see <see cref="TankShiftDipViewModel"/>).
/// </summary>
public partial class TankShiftDipRowViewModel : ObservableObject
{
    public int TankId { get; init; }
    public string TankName { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public decimal CapacityLiters { get; init; }
    public decimal BookStockLiters { get; init; }

    /// <summary>False when the tank has no dip chart entries - this row is then litres-only.</summary>
    public bool HasChart { get; init; }

    [ObservableProperty] private decimal? openingMm;
    [ObservableProperty] private decimal? openingLiters;
    [ObservableProperty] private decimal? closingMm;
    [ObservableProperty] private decimal? closingLiters;
    [ObservableProperty] private decimal? waterMm;
    [ObservableProperty] private string savedText = string.Empty;
    [ObservableProperty] private string? statusText;
    [ObservableProperty] private bool isError;

    /// <summary>
    /// Latest-wins counters for the mm to liters dip-chart lookup - every mm
    /// change fires a lookup, but only the newest one for a given side (opening
    /// or closing) is allowed to fill in that side, so an older in-flight response
    /// can never overwrite a newer reading.
    /// </summary>
    internal int OpeningLookupVersion;
    internal int ClosingLookupVersion;

    public bool HasAnyInput => OpeningMm is not null || OpeningLiters is not null
        || ClosingMm is not null || ClosingLiters is not null || WaterMm is not null;
}

#if LEGACY_DUPLICATE // another version of TankShiftDipViewModel, which stands in TankShiftDipViewModel.cs
/// <summary>
/// Opening and closing dip readings of every active tank for one shift, found
/// again in each tank's dip history by their <c>[Shift #n - Opening]</c>/<c>[Shift #n - Closing]</c> tags.
/// </summary>
public partial class TankShiftDipViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private int _shiftSessionId;
    private DateTime _shiftOpenedAt = DateTime.Now;

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool hasNoTanks;

    public ObservableCollection<TankShiftDipRowViewModel> Rows { get; } = new();

    /// <summary>
    /// Serializes loading, mm-change dip-chart lookups and saving, so they never
    /// interleave on the shared API client.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public TankShiftDipViewModel(IFuelStationApiClient fuelApi, UserSessionService session, PermissionContext permissions)
    {
        _fuelApi = fuelApi;
        _session = session;
        _permissions = permissions;
    }

    /// <summary>The note fragment a saved Opening reading carries, so it can be found again in the tank's dip history.</summary>
    public string OpeningTag => $"[Shift #{_shiftSessionId} - Opening]";
    public string ClosingTag => $"[Shift #{_shiftSessionId} - Closing]";

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    public Task LoadAsync(int shiftSessionId, DateTime shiftOpenedAt)
    {
        _shiftSessionId = shiftSessionId;
        _shiftOpenedAt = shiftOpenedAt;
        // The shift id must be set before loading because OpeningTag/ClosingTag are built from it
        // when history entries are matched.
        return RunExclusiveAsync(LoadCoreAsync);
    }

    [RelayCommand]
    private Task RefreshAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        IsBusy = true;
        try
        {
            // Rows are rebuilt on every load; detaching first stops discarded rows from still
            // firing lookups through this view model.
            foreach (var row in Rows) row.PropertyChanged -= OnRowPropertyChanged;
            Rows.Clear();

            var tanks = await _fuelApi.GetTanksAsync();
            foreach (var t in tanks.Where(t => t.IsActive))
            {
                // Two sequential calls per active tank, all under the gate, so mm lookups and
                // saves wait until every tank has loaded.
                var chart = await _fuelApi.GetDipChartAsync(t.Id);
                var history = await _fuelApi.GetTankDipHistoryAsync(t.Id);
                // FirstOrDefault takes whichever tagged entry the history lists first, so if a
                // shift was saved more than once, the order the history comes back in decides
                // which one is shown.
                var opening = history.FirstOrDefault(h => h.Notes?.Contains(OpeningTag) == true);
                var closing = history.FirstOrDefault(h => h.Notes?.Contains(ClosingTag) == true);
                var row = new TankShiftDipRowViewModel
                {
                    TankId = t.Id,
                    TankName = t.Name,
                    ProductName = t.ProductName,
                    CapacityLiters = t.CapacityLiters,
                    BookStockLiters = t.CurrentStockLiters,
                    HasChart = chart.Entries.Count > 0,
                    SavedText = BuildSavedText(opening, closing)
                };
                row.PropertyChanged += OnRowPropertyChanged;
                Rows.Add(row);
            }
            // Also true after a failed load that cleared the rows before the exception, alongside
            // the error message.
            HasNoTanks = Rows.Count == 0;
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load tanks: {ex.Message} - press Refresh to try again.";
        }
        finally { IsBusy = false; }
    }

    private static string BuildSavedText(Application.DTOs.TankDipReadingDto? opening, Application.DTOs.TankDipReadingDto? closing)
    {
        var parts = new List<string>();
        // N0 rounds for display only, e.g. 4,321.6 L shows as "Opening 4,322 L".
        if (opening is not null) parts.Add($"Opening {opening.DipValueLiters:N0} L");
        if (closing is not null) parts.Add($"Closing {closing.DipValueLiters:N0} L");
        return string.Join("  |  ", parts);
    }

    private void OnRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not TankShiftDipRowViewModel row) return;
        if (e.PropertyName == nameof(TankShiftDipRowViewModel.OpeningMm))
            RunExclusiveAsync(() => LookupLitersAsync(row, isOpening: true));
        else if (e.PropertyName == nameof(TankShiftDipRowViewModel.ClosingMm))
            RunExclusiveAsync(() => LookupLitersAsync(row, isOpening: false));
    }

    /// <summary>
    /// Fills the row's litres from its mm against this tank's own calibrated dip chart.
    /// Latest-wins through <c>OpeningLookupVersion</c>/<c>ClosingLookupVersion</c>.
    /// </summary>
    private async Task LookupLitersAsync(TankShiftDipRowViewModel row, bool isOpening)
    {
        var mm = isOpening ? row.OpeningMm : row.ClosingMm;
        // Litres-only rows and cleared mm inputs never call the chart, and their typed litres are
        // left untouched.
        if (!row.HasChart || mm is null) return;

        // Incremented before the await; the lookup runs inside the gate, so this capture and the
        // check after the response see a consistent counter for this side.
        var version = isOpening ? ++row.OpeningLookupVersion : ++row.ClosingLookupVersion;
        try
        {
            var liters = await _fuelApi.ConvertDipMmToLitersAsync(row.TankId, mm.Value);
            // A newer mm change for the same side has bumped the counter since this lookup
            // started, so its result is stale and must not overwrite the newer reading or its
            // message.
            if (version != (isOpening ? row.OpeningLookupVersion : row.ClosingLookupVersion)) return;

            if (liters is null)
            {
                SetRowMessage(row, $"{mm:N0} mm is outside this tank's calibrated dip chart range - check the reading.", error: true);
                // An out-of-range mm clears that side's litres so an earlier conversion can't
                // linger beside the new reading and pass validation.
                if (isOpening) row.OpeningLiters = null; else row.ClosingLiters = null;
                return;
            }

            if (isOpening) row.OpeningLiters = liters.Value;
            else row.ClosingLiters = liters.Value;
            row.StatusText = null;
            row.IsError = false;
        }
        catch (Exception ex)
        {
            SetRowMessage(row, $"Could not convert mm to litres: {ex.Message}", error: true);
        }
    }

    private static void SetRowMessage(TankShiftDipRowViewModel row, string text, bool error)
    {
        row.StatusText = text;
        row.IsError = error;
    }

    [RelayCommand]
    private Task SaveRowAsync(TankShiftDipRowViewModel row) =>
        row is null ? Task.CompletedTask : RunExclusiveAsync(async () =>
        {
            IsBusy = true;
            try { await SaveRowCoreAsync(row); }
            finally { IsBusy = false; }
        });

    [RelayCommand]
    private Task SaveAllAsync() => RunExclusiveAsync(async () =>
    {
        IsBusy = true;
        try
        {
            var saved = 0;
            var failed = 0;
            // ToList snapshots the rows so a collection change during the awaited saves can't
            // break the enumeration.
            foreach (var row in Rows.Where(r => r.HasAnyInput).ToList())
            {
                if (await SaveRowCoreAsync(row)) saved++; else failed++;
            }
            // When no row has input, no save runs and both counters stay zero; otherwise each row
            // with input counts as saved or failed, including rows only partly filled.
            StatusMessage = saved == 0 && failed == 0
                ? "Nothing to save - enter at least one dip reading."
                : $"Saved {saved} tank(s)" + (failed > 0 ? $", {failed} need attention (see the rows marked in red)." : ".");
        }
        finally { IsBusy = false; }
    });

    private static string? Validate(TankShiftDipRowViewModel row, string label, decimal? mm, decimal? liters, bool wanted)
    {
        // A side the caller isn't saving is never validated, so one side can be saved without the
        // other.
        if (!wanted) return null;
        // Chart-backed tanks need the mm reading as the source; litres alone are not accepted for
        // them.
        if (row.HasChart && mm is null) return $"{label}: enter the dip stick reading in mm.";
        // Zero or negative litres are rejected too, e.g. a chart lookup that returned 0 for an
        // empty tank.
        if (liters is null or <= 0)
            return row.HasChart
                ? $"{label}: that mm reading didn't resolve to litres - check it is within the tank's chart range."
                : $"{label}: enter litres greater than zero.";
        // Capacity is the upper bound, e.g. 12,500 L against a 12,000 L tank fails; exactly 12,000
        // passes.
        if (liters > row.CapacityLiters) return $"{label}: {liters:N2} L exceeds this tank's capacity ({row.CapacityLiters:N2} L). Check the reading.";
        return null;
    }
}
#endif
