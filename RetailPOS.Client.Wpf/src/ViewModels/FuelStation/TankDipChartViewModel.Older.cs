/*
 * Edits a fuel tank's dip chart, which maps dip depth in mm to volume in liters. It loads the tank
 * list, then loads the chosen tank's chart rows and calibration dimensions. The user can have the
 * server generate rows from the tank geometry, hand-edit or add rows, and save them. Each tank
 * change starts LoadChartAsync, and _loadVersion makes only the newest load apply its results.
 * _hasExistingChart is set by load, generate and save, and decides whether edit or add permission
 * is checked and whether generating asks before overwriting.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using System.Collections.ObjectModel;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class TankDipChartViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly PermissionContext _permissions;

    /// <summary>
    /// TankOptions is filled by InitializeAsync. ChartRows is the editable grid: load and generate
    /// replace it, and save sends it as it stands.
    /// </summary>
    public ObservableCollection<TankDto> TankOptions { get; } = new();
    public ObservableCollection<DipChartRowViewModel> ChartRows { get; } = new();

    /// <summary>
    /// These strings drive the Show* checks and the shape defaults, and the selected one is sent to
    /// the server as the calibration shape.
    /// </summary>
    public string[] ShapeOptions { get; } = { "HorizontalCylinder", "VerticalCylinder", "Rectangular" };
    public string[] EndCapOptions { get; } = { "Flat", "Hemispherical", "Elliptical" };

    [ObservableProperty] private TankDto? selectedTank;
    [ObservableProperty] private string selectedShape = "HorizontalCylinder";
    [ObservableProperty] private string selectedEndCap = "Flat";
    [ObservableProperty] private decimal? diameterMm;
    [ObservableProperty] private decimal? lengthMm;
    [ObservableProperty] private decimal? widthMm;
    [ObservableProperty] private decimal? heightMm;
    /// <summary>
    /// Unlike the other dimensions this is not nullable, so a failed load resets it to 0 rather
    /// than clearing it.
    /// </summary>
    [ObservableProperty] private decimal clearanceMm;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// True when the last load, generate or save had at least one row, or when the last load
    /// failed.
    /// </summary>
    private bool _hasExistingChart;
    /// <summary>
    /// Incremented by every LoadChartAsync call; a load applies its results only if the counter has
    /// not moved since it started.
    /// </summary>
    private int _loadVersion;

    // Which dimension fields each geometry actually uses, so the UI only shows what's
    // relevant instead of a blanket set of boxes that are nonsense for this shape.
    public bool ShowDiameter => SelectedShape is "HorizontalCylinder" or "VerticalCylinder";
    /// <summary>
    /// For example, Rectangular shows Length, Width and Height but not Diameter or EndCap.
    /// </summary>
    public bool ShowLength => SelectedShape is "HorizontalCylinder" or "Rectangular";
    public bool ShowWidth => SelectedShape is "Rectangular";
    public bool ShowHeight => SelectedShape is "VerticalCylinder" or "Rectangular";
    public bool ShowEndCap => SelectedShape is "HorizontalCylinder";

    /// <summary>
    /// Read only after the tank list arrives, so it takes effect if set before that; an id not in
    /// the list falls back to the first tank.
    /// </summary>
    public int? PreselectTankId { get; set; }

    public TankDipChartViewModel(IFuelStationApiClient fuelApi, PermissionContext permissions)
    {
        _fuelApi = fuelApi;
        _permissions = permissions;
        // The task is discarded, so the constructor returns before the tanks arrive.
        _ = InitializeAsync();
    }

    /// <summary>
    /// Each tank change starts a new load; a response arriving after a later tank change is
    /// discarded, so it never overwrites the fields of the tank picked later.
    /// </summary>
    partial void OnSelectedTankChanged(TankDto? value) => _ = LoadChartAsync();

    /// <summary>
    /// The Show* properties are computed from SelectedShape, so they must be raised here; this also
    /// covers a shape set by a loaded chart.
    /// </summary>
    partial void OnSelectedShapeChanged(string value)
    {
        OnPropertyChanged(nameof(ShowDiameter));
        OnPropertyChanged(nameof(ShowLength));
        OnPropertyChanged(nameof(ShowWidth));
        OnPropertyChanged(nameof(ShowHeight));
        OnPropertyChanged(nameof(ShowEndCap));
    }

    private async Task InitializeAsync()
    {
        var tanks = await _fuelApi.GetTanksAsync();
        TankOptions.Clear();
        foreach (var tank in tanks) TankOptions.Add(tank);
        // Setting SelectedTank fires OnSelectedTankChanged, which starts the chart load.
        SelectedTank = PreselectTankId.HasValue
            ? TankOptions.FirstOrDefault(t => t.Id == PreselectTankId.Value) ?? TankOptions.FirstOrDefault()
            : TankOptions.FirstOrDefault();
    }

    private async Task LoadChartAsync()
    {
        // The counter is bumped before the null check, so clearing the selection also invalidates
        // any load still in flight. Example: tank A's load gets 1, a switch to B gets 2, and A's
        // late response sees 1 != 2 and returns.
        var version = ++_loadVersion;
        if (SelectedTank is null) return;
        var chartTask = _fuelApi.GetDipChartAsync(SelectedTank.Id);
        try
        {
            // Awaited here only to catch failures; the result is read by the second await below,
            // which has already completed.
            await chartTask;
        }
        catch (Exception ex)
        {
            // A failure from a superseded load is dropped as well, so it cannot clear the newer
            // tank's fields.
            if (version != _loadVersion) return;
            ChartRows.Clear();
            DiameterMm = null;
            LengthMm = null;
            WidthMm = null;
            HeightMm = null;
            ClearanceMm = 0m;
            // Whether the server holds rows is unknown, so a generate still asks before overwriting.
            _hasExistingChart = true;
            StatusMessage = "Could not load dip chart: " + ex.Message;
            return;
        }
        if (version != _loadVersion) return;
        var chart = await chartTask;
        // A chart with no stored shape or end cap falls back to the same defaults as the fields.
        SelectedShape = chart.ShapeType ?? "HorizontalCylinder";
        SelectedEndCap = chart.EndCapType ?? "Flat";
        DiameterMm = chart.DiameterMm;
        LengthMm = chart.LengthMm;
        WidthMm = chart.WidthMm;
        HeightMm = chart.HeightMm;
        ClearanceMm = chart.ClearanceMm;
        ChartRows.Clear();
        foreach (var entry in chart.Entries)
            ChartRows.Add(new DipChartRowViewModel(entry.DipMm, entry.VolumeLiters));
        // An empty chart counts as new, so a later generate or save checks add permission and
        // skips the overwrite prompt.
        _hasExistingChart = chart.Entries.Count > 0;
        StatusMessage = chart.Entries.Count == 0
            ? "No dip chart yet for this tank - enter its dimensions below and click Generate Chart."
            : $"{chart.Entries.Count} rows loaded. You can hand-correct any row to match the tank's real manufacturer chart, then Save Chart.";
    }

    [RelayCommand]
    private async Task GenerateChartAsync()
    {
        // Editing an existing chart needs edit permission; creating one the first time
        // just needs add permission.
        if (!(_hasExistingChart ? _permissions.CanEdit(PermissionModule.FuelStation) : _permissions.CanAdd(PermissionModule.FuelStation)))
        {
            StatusMessage = "You don't have permission to set up a tank's dip chart.";
            return;
        }
        if (SelectedTank is null)
        {
            StatusMessage = "Select a tank first.";
            return;
        }
        // Re-generating replaces the whole chart, including any hand-corrections a
        // manager already made against the real manufacturer table. Don't let that
        // happen silently - confirm when one already exists.
        if (_hasExistingChart)
        {
            // Any answer other than Yes leaves the current rows untouched.
            var confirm = AppDialog.Show(
                "This tank already has a saved dip chart - generating a new one will permanently overwrite it, including any hand-corrections made against the manufacturer's certified chart. Continue?",
                "Overwrite Existing Dip Chart",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;
        }

        IsBusy = true;
        try
        {
            // End cap is sent only for a horizontal cylinder. All four dimensions are sent with
            // whatever values they hold, including those hidden for the chosen shape.
            var calibration = new TankCalibrationDto(
                SelectedShape,
                ShowEndCap ? SelectedEndCap : null,
                DiameterMm,
                LengthMm,
                WidthMm,
                HeightMm,
                ClearanceMm);
            var chart = await _fuelApi.GenerateDipChartAsync(SelectedTank.Id, calibration);
            // The returned rows replace the grid, discarding any unsaved edits.
            ChartRows.Clear();
            foreach (var entry in chart.Entries)
                ChartRows.Add(new DipChartRowViewModel(entry.DipMm, entry.VolumeLiters));
            _hasExistingChart = chart.Entries.Count > 0;
            StatusMessage = $"Generated {chart.Entries.Count} rows from these dimensions - this is a starting point, not a certified calibration. Correct any row below against the tank manufacturer's own chart if you have one, then Save Chart.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not generate chart: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveChartAsync()
    {
        // Same rule as generate: edit permission when rows already exist, add permission
        // otherwise.
        if (!(_hasExistingChart ? _permissions.CanEdit(PermissionModule.FuelStation) : _permissions.CanAdd(PermissionModule.FuelStation)))
        {
            StatusMessage = "You don't have permission to save a tank's dip chart.";
            return;
        }
        if (SelectedTank is null)
        {
            StatusMessage = "Select a tank first.";
            return;
        }
        // An empty grid is refused, so a save always sends at least one row.
        if (ChartRows.Count == 0)
        {
            StatusMessage = "Generate a chart first, or add at least one row.";
            return;
        }

        IsBusy = true;
        try
        {
            // Takes each row's current values, including hand edits and rows added with zeros.
            var entries = ChartRows.Select(r => new TankDipChartEntryDto(r.DipMm, r.VolumeLiters)).ToList();
            await _fuelApi.SaveDipChartEntriesAsync(SelectedTank.Id, entries);
            _hasExistingChart = entries.Count > 0;
            StatusMessage = $"Saved {entries.Count} rows. Tank Dip Reading will now auto-calculate liters from a dip stick reading in mm for this tank.";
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

    [RelayCommand]
    private void AddRow() => ChartRows.Add(new DipChartRowViewModel(0m, 0m));

    [RelayCommand]
    private void RemoveRow(DipChartRowViewModel? row)
    {
        // A null argument is ignored.
        if (row is not null) ChartRows.Remove(row);
    }
}
