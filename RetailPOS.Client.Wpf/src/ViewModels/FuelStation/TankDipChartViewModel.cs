/*
 * Edits one tank's dip chart, the table that maps a dip-stick depth in mm to a volume in liters.
 * The constructor starts loading the tank list, and selecting a tank loads that tank's chart into
 * the dimension fields and ChartRows. Generate, paste and import each replace ChartRows with rows
 * the server builds or parses, and Save sends the rows back. The shared _hasExistingChart flag
 * decides whether generating or saving needs the add or the edit permission, and whether
 * generating asks before it overwrites. Paste and import change only the grid, so nothing is
 * stored until Save.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Tank calibration / dip-chart editor.
/// </summary>
public partial class TankDipChartViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly PermissionContext _permissions;

    public ObservableCollection<TankDto> TankOptions { get; } = new();
    public ObservableCollection<DipChartRowViewModel> ChartRows { get; } = new();
    /// <summary>
    /// These shape strings are the same literals the Show* properties compare against and
    /// LoadChartAsync falls back to, so renaming one means renaming all of them.
    /// </summary>
    public string[] ShapeOptions { get; } = ["HorizontalCylinder", "VerticalCylinder", "Rectangular"];
    public string[] EndCapOptions { get; } = ["Flat", "Hemispherical", "Elliptical"];

    [ObservableProperty]
    private TankDto? selectedTank;
    [ObservableProperty]
    private string selectedShape = "HorizontalCylinder";
    [ObservableProperty]
    private string selectedEndCap = "Flat";
    /// <summary>
    /// Null means the dimension was not entered; the value is passed unchanged to the server when a
    /// chart is generated, and a failed load resets it to null.
    /// </summary>
    [ObservableProperty]
    private decimal? diameterMm;
    [ObservableProperty]
    private decimal? lengthMm;
    [ObservableProperty]
    private decimal? widthMm;
    [ObservableProperty]
    private decimal? heightMm;
    /// <summary>
    /// Unlike the other dimensions this cannot be empty, and a failed load resets it to 0.
    /// </summary>
    [ObservableProperty]
    private decimal clearanceMm;
    [ObservableProperty]
    private string? statusMessage;
    [ObservableProperty]
    private bool isBusy;
    // True once the selected tank has chart rows that were loaded, generated or saved; decides
    // whether setting up the chart needs the add or the edit permission.
    private bool _hasExistingChart;

    /// <summary>
    /// Which dimension inputs apply to the selected tank shape.
    /// </summary>
    public bool ShowDiameter => SelectedShape is "HorizontalCylinder" or "VerticalCylinder";
    /// <summary>
    /// For example, Rectangular shows Length, Width and Height, while VerticalCylinder shows
    /// Diameter and Height.
    /// </summary>
    public bool ShowLength => SelectedShape is "HorizontalCylinder" or "Rectangular";
    public bool ShowWidth => SelectedShape is "Rectangular";
    public bool ShowHeight => SelectedShape is "VerticalCylinder" or "Rectangular";
    public bool ShowEndCap => SelectedShape is "HorizontalCylinder";

    // Tank to select once the tank list has loaded; falls back to the first tank when absent or
    // not found.
    public int? PreselectTankId { get; set; }

    // Clipboard/file IO is injected so tests can drive the paste/import paths without a desktop
    // session or a real dialog; defaults to the real WPF clipboard and Win32 file dialog. A
    // clipboard read needs the UI thread, which commands already run on.
    private readonly Func<string?> _clipboardText;
    private readonly Func<(string FileName, byte[] Content)?> _pickFile;

    public TankDipChartViewModel(
        IFuelStationApiClient fuelApi,
        PermissionContext permissions,
        Func<string?>? clipboardText = null,
        Func<(string FileName, byte[] Content)?>? pickFile = null)
    {
        _fuelApi = fuelApi;
        _permissions = permissions;
        // The default reader returns null when the clipboard holds no text, which
        // PasteFromExcelAsync treats the same as empty text.
        _clipboardText = clipboardText ?? (() => System.Windows.Clipboard.ContainsText()
            ? System.Windows.Clipboard.GetText() : null);
        _pickFile = pickFile ?? PickChartFile;

        // Loading is started without being awaited, so the constructor returns before any tanks
        // arrive.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        var tanks = await _fuelApi.GetTanksAsync();
        TankOptions.Clear();
        foreach (var tank in tanks) TankOptions.Add(tank);
        // Setting SelectedTank triggers OnSelectedTankChanged, which loads that tank's chart. If
        // PreselectTankId is 7 and no tank has Id 7, the first tank is chosen; an empty list
        // leaves SelectedTank null, and LoadChartAsync then returns at once.
        SelectedTank = PreselectTankId.HasValue
            ? TankOptions.FirstOrDefault(t => t.Id == PreselectTankId.Value) ?? TankOptions.FirstOrDefault()
            : TankOptions.FirstOrDefault();
    }

    /// <summary>
    /// The Show* properties are computed, so their change notifications must be raised here;
    /// without them the view would keep showing the previous shape's inputs.
    /// </summary>
    partial void OnSelectedShapeChanged(string value)
    {
        OnPropertyChanged(nameof(ShowDiameter));
        OnPropertyChanged(nameof(ShowLength));
        OnPropertyChanged(nameof(ShowWidth));
        OnPropertyChanged(nameof(ShowHeight));
        OnPropertyChanged(nameof(ShowEndCap));
    }

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so picking the same
    /// tank again does not reload it.
    /// </summary>
    partial void OnSelectedTankChanged(TankDto? value) =>
        _ = LoadChartAsync();

    private async Task LoadChartAsync()
    {
        // The tank is captured before the await so the result can be checked against a later
        // switch.
        var tank = SelectedTank;
        if (tank is null)
        {
            return;
        }

        try
        {
            var chart = await _fuelApi.GetDipChartAsync(tank.Id);
            // If the user picked another tank while this request was pending, the stale result is
            // dropped so it cannot overwrite the newer tank's fields.
            if (!ReferenceEquals(tank, SelectedTank))
            {
                return;
            }

            // Setting SelectedShape here also refreshes the Show* flags through
            // OnSelectedShapeChanged.
            SelectedShape = chart.ShapeType ?? "HorizontalCylinder";
            SelectedEndCap = chart.EndCapType ?? "Flat";
            DiameterMm = chart.DiameterMm;
            LengthMm = chart.LengthMm;
            WidthMm = chart.WidthMm;
            HeightMm = chart.HeightMm;
            ClearanceMm = chart.ClearanceMm;

            ChartRows.Clear();
            foreach (var entry in chart.Entries)
            {
                ChartRows.Add(new DipChartRowViewModel(entry.DipMm, entry.VolumeLiters));
            }

            // A stored chart with dimensions but no rows still counts as new, so the add
            // permission applies.
            _hasExistingChart = chart.Entries.Count > 0;

            StatusMessage = chart.Entries.Count == 0
                ? "No dip chart yet for this tank - enter its dimensions below and click Generate Chart."
                : $"{chart.Entries.Count} rows loaded. You can hand-correct any row to match the tank's real manufacturer chart, then Save Chart.";
        }
        catch (Exception ex)
        {
            // The same stale-result check applies to failures, so an error for an old tank does
            // not clear the current one.
            if (!ReferenceEquals(tank, SelectedTank))
            {
                return;
            }
            ChartRows.Clear();
            DiameterMm = null;
            LengthMm = null;
            WidthMm = null;
            HeightMm = null;
            ClearanceMm = 0m;
            // Whether the server holds rows is unknown, so a generate still asks before overwriting.
            _hasExistingChart = true;
            StatusMessage = "Could not load chart: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task GenerateChartAsync()
    {
        if (!(_hasExistingChart
            ? _permissions.CanEdit(PermissionModule.Fuel_TankGauging)
            : _permissions.CanAdd(PermissionModule.Fuel_TankGauging)))
        {
            StatusMessage = "You don't have permission to set up a tank's dip chart.";
            return;
        }
        if (SelectedTank is null)
        {
            StatusMessage = "Select a tank first.";
            return;
        }
        // Generating rewrites this tank's whole chart, erasing any hand-corrections already made.
        if (_hasExistingChart && AppDialog.Show(
            "This tank already has a saved dip chart - generating a new one will permanently overwrite it, including any hand-corrections made against the manufacturer's certified chart. Continue?",
            "Overwrite Existing Dip Chart",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // IsBusy is raised only once the request goes ahead, and the finally block clears it
        // whether the call succeeds or throws.
        IsBusy = true;

        try
        {
            // Only a horizontal cylinder sends an end cap. All four dimensions are sent whatever
            // the shape, so a hidden field still carries any value left over from an earlier
            // chart.
            var shape = new TankCalibrationDto(
                SelectedShape,
                ShowEndCap ? SelectedEndCap : null,
                DiameterMm, LengthMm, WidthMm, HeightMm, ClearanceMm);

            var chart = await _fuelApi.GenerateDipChartAsync(SelectedTank.Id, shape);

            ChartRows.Clear();
            foreach (var entry in chart.Entries)
            {
                ChartRows.Add(new DipChartRowViewModel(entry.DipMm, entry.VolumeLiters));
            }

            // An empty generated chart resets the flag, so the next generate does not ask before
            // overwriting.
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
        // Same rule as generating: an existing chart needs the edit permission, and a new one
        // needs the add permission.
        if (!(_hasExistingChart
            ? _permissions.CanEdit(PermissionModule.Fuel_TankGauging)
            : _permissions.CanAdd(PermissionModule.Fuel_TankGauging)))
        {
            StatusMessage = "You don't have permission to save a tank's dip chart.";
            return;
        }
        if (SelectedTank is null)
        {
            StatusMessage = "Select a tank first.";
            return;
        }
        // Save refuses an empty grid, so a chart cannot be cut down to zero rows from here.
        if (ChartRows.Count == 0)
        {
            StatusMessage = "Generate a chart first, or add at least one row.";
            return;
        }

        IsBusy = true;

        try
        {
            // Rows are sent in grid order as they stand, without sorting or checks here; an added
            // row stays 0 mm / 0 L unless it is edited.
            var entries = ChartRows
                .Select(r => new TankDipChartEntryDto(r.DipMm, r.VolumeLiters))
                .ToList();

            await _fuelApi.SaveDipChartEntriesAsync(SelectedTank.Id, entries);
            // The guard above ensures at least one row, so this always sets the flag to true.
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

    /// <summary>
    /// A new row starts at 0 mm / 0 L, which RemoveRow treats as filler and removes without asking.
    /// </summary>
    [RelayCommand]
    private void AddRow() => ChartRows.Add(new DipChartRowViewModel(0, 0));

    /// <summary>
    /// Loads the manufacturer's chart - two columns, mm then liters - into ChartRows, either pasted
    /// from the clipboard or imported from a file (.xlsx / .csv); parsing happens server-side, one
    /// path for both.
    /// </summary>
    [RelayCommand]
    private async Task PasteFromExcelAsync()
    {
        var text = _clipboardText();
        if (string.IsNullOrWhiteSpace(text))
        {
            StatusMessage = "Copy the chart's two columns (mm, liters) in Excel first, then press Paste.";
            return;
        }
        // The clipboard text is encoded as UTF-8 under a fixed .txt name, so it goes through the
        // same parse call as a picked file.
        await LoadImportAsync("paste.txt", System.Text.Encoding.UTF8.GetBytes(text));
    }

    [RelayCommand]
    private async Task ImportFileAsync()
    {
        (string FileName, byte[] Content)? picked;
        try
        {
            // Errors from the dialog or from reading the file are turned into a status message
            // instead of escaping the command.
            picked = _pickFile();
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
            return;
        }
        // Null means the dialog was cancelled, which sets no message.
        if (picked is null)
        {
            return;
        }
        await LoadImportAsync(picked.Value.FileName, picked.Value.Content);
    }

    private async Task LoadImportAsync(string name, byte[] content)
    {
        try
        {
            var imported = await _fuelApi.ParseDipChartAsync(name, content);
            // When nothing could be read, the server's warnings become the message and the rows
            // already in the grid stay as they are.
            if (imported.Entries.Count == 0)
            {
                StatusMessage = string.Join(" ", imported.Warnings);
                return;
            }

            // Import replaces the rows only in memory and leaves _hasExistingChart alone, so
            // Save's permission check still follows the chart that was loaded.
            ChartRows.Clear();
            foreach (var entry in imported.Entries)
            {
                ChartRows.Add(new DipChartRowViewModel(entry.DipMm, entry.VolumeLiters));
            }

            // For 250 entries from 0 to 2500 mm with 2 skipped lines, this reads "250 rows read (0
            // - 2,500 mm), 2 heading / empty lines skipped. Check them and press Save." The range
            // uses the first and last entries as returned, not the smallest and largest.
            StatusMessage = $"{imported.Entries.Count} rows read ({imported.Entries[0].DipMm:N0} - {imported.Entries[^1].DipMm:N0} mm)"
                + (imported.SkippedLines > 0 ? $", {imported.SkippedLines} heading / empty lines skipped" : string.Empty)
                + ". Check them and press Save."
                + (imported.Warnings.Count > 0 ? " " + string.Join(" ", imported.Warnings) : string.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    private static (string FileName, byte[] Content)? PickChartFile()
    {
        // The first filter shows the chart formats, and "All files" lets any file through for the
        // server parser to judge.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Dip chart (*.xlsx;*.csv;*.txt)|*.xlsx;*.csv;*.txt|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true)
        {
            return null;
        }
        // Only the bare file name is sent along with the bytes; the folder path stays on this
        // machine.
        return (System.IO.Path.GetFileName(dialog.FileName),
            System.IO.File.ReadAllBytes(dialog.FileName));
    }

    [RelayCommand]
    private void RemoveRow(DipChartRowViewModel row)
    {
        // Empty filler rows go silently; rows with real data confirm once.
        if ((row.DipMm == 0 && row.VolumeLiters == 0)
            || ConfirmPrompt.Ask($"Remove the row {row.DipMm:N0} mm = {row.VolumeLiters:N2} L? (Save keeps the change.)"))
        {
            // Removal changes only the grid; the stored chart changes only when Save runs.
            ChartRows.Remove(row);
        }
    }
}
