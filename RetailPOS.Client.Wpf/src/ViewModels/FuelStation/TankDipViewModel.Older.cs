using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class TankDipViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly IBubbleSheetUploadService _bubbleSheetUpload;
    private readonly FuelWorkflowModeContext _mode;

    public bool BubbleSheetsEnabled => _mode.BubbleSheetsEnabled;

    public ObservableCollection<TankDto> TankOptions { get; } = new();
    public ObservableCollection<TankDipReadingDto> DipHistory { get; } = new();

    /// <summary>
    /// Serializes every round-trip on this ViewModel's single shared <see cref="IFuelStationApiClient"/>,
    /// so two of its calls are never in flight at the same moment.
    /// <para>
    /// Button click handlers are partly covered already, because WPF disables a button's <c>ICommand</c>
    /// while <c>ExecuteAsync</c> is still awaiting. But some paths here AREN'T button clicks:
    /// <c>LoadHistoryAsync</c> and <c>LoadDipChartAvailabilityAsync</c> both fire from the
    /// <c>SelectedTank</c> setter (<c>OnSelectedTankChanged</c>, below), and <c>LookupLitersFromMmAsync</c>
    /// fires from <c>DipReadingMm</c>'s own change notification - none of them disabled by any command.
    /// Picking a different tank right after hitting Save could otherwise interleave
    /// <c>GetTankDipHistoryAsync</c> with Save's still-in-flight <c>RecordTankDipAsync</c> call.
    /// Every entry point below, including <c>RefreshTanksAsync</c>, takes this gate.
    /// </para>
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    [ObservableProperty] private TankDto? _selectedTank;
    [ObservableProperty] private DateTime _dipDate;
    [ObservableProperty] private decimal? _dipReadingMm;
    [ObservableProperty] private decimal _dipValueLiters;
    [ObservableProperty] private decimal? _waterLevelMm;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;

    /// <summary>Whether the selected tank has a calibrated mm -> liters dip chart.</summary>
    [ObservableProperty] private bool _tankHasDipChart;

    /// <summary>
    /// Guards against two overlapping mm->liters lookups writing their results out of order (each one
    /// is its own async HTTP round-trip with no request ordering of its own). Only the most recent
    /// call's result is applied; an older one still in flight when a newer one starts is silently ignored.
    /// </summary>
    private int _dipMmLookupVersion;

    public TankDipViewModel(IFuelStationApiClient fuelApi, UserSessionService session, PermissionContext permissions,
        IBubbleSheetUploadService bubbleSheetUpload, FuelWorkflowModeContext mode)
    {
        _fuelApi = fuelApi;
        _session = session;
        _permissions = permissions;
        _bubbleSheetUpload = bubbleSheetUpload;
        _mode = mode;
        // Refreshes BubbleSheetsEnabled, which is computed from the mode object rather than stored
        // here, whenever the mode changes.
        WeakEvents.FuelMode(_mode, this, vm => vm.OnPropertyChanged(nameof(BubbleSheetsEnabled)));
        DipDate = DateTime.Now;
        // Not awaited, since a constructor can't be. Failures are caught inside InitializeAsync
        // and shown in StatusMessage.
        _ = RunExclusiveAsync(() => InitializeAsync());
    }

    /// <summary>Runs <paramref name="operation"/> holding <see cref="_dbGate"/> - no overlapping round-trip can be in flight.</summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        // Released in finally, so a throwing operation never leaves the gate held and blocks every
        // later call.
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    /// <summary>
    /// Re-runs the dip-mm -> liters lookup whenever the operator edits the mm reading directly,
    /// not only when a bubble-sheet scan populates it. Does nothing for a flat-dipstick tank
    /// (<see cref="TankHasDipChart"/> false), which enters a raw liters value directly via
    /// <see cref="DipValueLiters"/> instead, or while no tank is selected yet. Takes <see cref="_dbGate"/>
    /// before its own HTTP round-trip, since it fires from an ordinary <c>DipReadingMm</c> data-binding
    /// edit rather than a button click.
    /// </summary>
    private async Task LookupLitersFromMmAsync(decimal? mm)
    {
        // A null mm also arrives from the resets in Save and in OnSelectedTankChanged. It returns
        // here before touching the gate, so a reset made while Save holds the gate never waits on
        // it.
        // Incremented before the early return and before waiting on the gate, so a reset also
        // supersedes any earlier lookup, and the order of edits sets which result wins, not the
        // order in which calls get the gate.
        var version = ++_dipMmLookupVersion;
        if (!TankHasDipChart || SelectedTank is null || mm is null) return;
        decimal? liters;
        await _dbGate.WaitAsync();
        try
        {
            liters = await _fuelApi.ConvertDipMmToLitersAsync(SelectedTank.Id, mm.Value);
        }
        catch
        {
            // Dip-chart lookup failing (no network, etc) isn't worth blocking entry over - the operator
            // can always fall back to typing a raw liters value directly.
            return;
        }
        finally
        {
            _dbGate.Release();
        }
        // Checked only after the gate is released, because waiting for the gate can take longer
        // than the HTTP call itself. A lookup queued behind Save or a tank change may otherwise
        // overwrite a newer reading's liters.
        if (version != _dipMmLookupVersion) return;

        // DipValueLiters is reset to zero when the mm value is outside the chart, so a liters value
        // from an earlier reading is not saved with this one.
        if (liters is null)
        {
            DipValueLiters = 0;
            StatusMessage = $"{mm:N0} mm is outside this tank's calibrated dip chart range - check the reading, or extend the chart on the Tank Dip Chart screen.";
        }
        else
        {
            DipValueLiters = liters.Value;
            StatusMessage = null;
        }
    }

    [RelayCommand]
    private Task RefreshTanksAsync() => RunExclusiveAsync(() => InitializeAsync());

    private async Task InitializeAsync()
    {
        try
        {
            var tanks = await _fuelApi.GetTanksAsync();
            TankOptions.Clear();
            foreach (var t in tanks)
                TankOptions.Add(t);
            // Null when the server returns no tanks. OnSelectedTankChanged then skips both loads,
            // because each returns on a null SelectedTank.
            SelectedTank = TankOptions.FirstOrDefault();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load tanks: " + ex.Message + " - press Refresh to try again.";
        }
    }

    private async Task LoadHistoryAsync()
    {
        if (SelectedTank is null) return;
        var history = await _fuelApi.GetTankDipHistoryAsync(SelectedTank.Id);
        DipHistory.Clear();
        foreach (var d in history)
            DipHistory.Add(d);
    }

    private async Task LoadDipChartAvailabilityAsync()
    {
        if (SelectedTank is null) return;
        var chart = await _fuelApi.GetDipChartAsync(SelectedTank.Id);
        // An empty chart counts as no chart. The tank is then treated as flat-dipstick, and liters
        // are entered directly.
        TankHasDipChart = chart.Entries.Count > 0;
    }

    /// <summary>
    /// Sends a bubble-sheet photo for recognition and populates this form from the recognized fields.
    /// </summary>
    [RelayCommand]
    private Task UploadBubbleSheetAsync(string photoPath) => RunExclusiveAsync(() => UploadBubbleSheetCoreAsync(photoPath));

    private async Task UploadBubbleSheetCoreAsync(string photoPath)
    {
        IsBusy = true;
        try
        {
            var outcome = await _bubbleSheetUpload.ScanAsync("TankDip", photoPath);
            foreach (var field in outcome.Fields)
            {
                // Only these two keys are applied. Unparseable values are skipped silently, and
                // the fields they would set keep their current contents.
                if (field.HostFieldKey == "DipValue" && decimal.TryParse(field.Value, out var liters))
                    DipValueLiters = liters;
                else if (field.HostFieldKey == "WaterLevel" && decimal.TryParse(field.Value, out var water))
                    WaterLevelMm = water;
            }
            StatusMessage = outcome.ConfidenceSummary;
        }
        catch (Exception ex)
        {
            // The form keeps whatever values it had before the scan, including any fields set by
            // earlier scans.
            StatusMessage = "Could not read this photo: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task SaveAsync() => RunExclusiveAsync(() => SaveCoreAsync());

    private async Task SaveCoreAsync()
    {
        // The command itself has no CanExecute gate, so the Add permission is checked here.
        if (!_permissions.CanAdd(PermissionModule.FuelTanks))
        {
            StatusMessage = "You don't have permission to record dip readings.";
            return;
        }
        // mm is only required when the tank has a chart. A flat-dipstick tank may save with
        // DipReadingMm left null.
        if (SelectedTank is null || (TankHasDipChart && DipReadingMm is null))
        {
            StatusMessage = "Select a tank and enter the dip stick reading in mm.";
            return;
        }
        // Only meaningful as a direct entry for a flat-dipstick tank (no chart) - always re-checked
        // even though mm->liters normally supplies it, since DipValueLiters's initial value for a
        // chart-based tank is just the last lookup's result rather than operator input.
        if (DipValueLiters <= 0)
        {
            StatusMessage = TankHasDipChart
                ? "That mm reading didn't resolve to a liters value - check it's within the tank's chart range."
                : "Enter a dip value greater than zero.";
            return;
        }
        // Compared against the tank as it was loaded. A capacity of 500 rejects 500.01 L but
        // accepts exactly 500 L.
        if (DipValueLiters > SelectedTank.CapacityLiters)
        {
            StatusMessage = $"Dip value ({DipValueLiters:N2} L) exceeds this tank's capacity ({SelectedTank.CapacityLiters:N2} L). Check the reading.";
            return;
        }
        // Compared against local time, the same clock that DipDate is set from in the constructor.
        if (DipDate > DateTime.Now)
        {
            StatusMessage = "Dip date/time cannot be in the future.";
            return;
        }

        IsBusy = true;
        try
        {
            var dto = new CreateTankDipReadingDto(
                TankId: SelectedTank.Id,
                DipDateTime: DipDate,
                ValueLiters: DipValueLiters,
                WaterLevelMm: WaterLevelMm,
                RecordedByUserId: _session.UserId ?? 1,
                Notes: Notes,
                DipReadingMm: DipReadingMm);
            var result = await _fuelApi.RecordTankDipAsync(dto);
            // Warnings is null-safe here. A null or empty list adds nothing to the message.
            StatusMessage = $"Saved. System qty: {result.SystemQtyLiters:N2} L, Variance: {result.VarianceLiters:N2} L." +
                            (result.Warnings is { Count: > 0 } ? $" ⚠ {string.Join(" ", result.Warnings)}" : "");
            // Clear ALL form state after a successful save - leaving the previous reading
            // sitting in the fields invites an accidental double-save, and the new row already shows up
            // in DipHistory below.
            DipReadingMm = null;
            // Zero, not null, because the property is non-nullable. The <= 0 check then blocks
            // saving again until a new value is supplied.
            DipValueLiters = 0;
            WaterLevelMm = null;
            Notes = null;
            // Runs inside the same gate as the save, so the history is never fetched while
            // RecordTankDipAsync is still in flight.
            try { await LoadHistoryAsync(); }
            catch (Exception historyEx)
            {
                StatusMessage += " Could not reload dip history: " + historyEx.Message;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedTankChanged(TankDto? value)
    {
        // Clears the old tank's reading. The null goes through OnDipReadingMmChanged, which
        // returns early, so no lookup runs for it.
        DipReadingMm = null;
        // Reset before the chart check runs, so any mm edit made while it is in flight skips the
        // lookup rather than converting against the previous tank's chart.
        TankHasDipChart = false;
        // Both of these are HTTP round-trips too (an ordinary ComboBox selection, not a button's ICommand,
        // so nothing else stops them running concurrently with Save) - they take the same gate
        // InitializeAsync/Save/Upload do.
        _ = RunExclusiveAsync(async () =>
        {
            try { await LoadHistoryAsync(); await LoadDipChartAvailabilityAsync(); }
            catch (Exception ex)
            {
                StatusMessage = "Could not load tank history or dip chart: " + ex.Message;
            }
        });
    }

    partial void OnDipReadingMmChanged(decimal? value) => LookupLitersFromMmAsync(value);
}
