using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class TankDipViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly IBubbleSheetUploadService _bubbleSheetUpload;
    private readonly FuelWorkflowModeContext _mode;
    private readonly Func<string, bool> _confirm;

    [ObservableProperty] private TankDto? selectedTank;
    [ObservableProperty] private DateTime dipDate;
    [ObservableProperty] private decimal? dipReadingMm;
    [ObservableProperty] private decimal dipValueLiters;
    [ObservableProperty] private decimal? waterLevelMm;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool tankHasDipChart;

    // The dip being corrected from the History grid's Edit button; null while recording a new one.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditing))] private int? editingDipId;
    public bool IsEditing => EditingDipId is not null;

    /// <summary>Whether bubble-sheet scanning is enabled in the current fuel workflow mode.</summary>
    public bool BubbleSheetsEnabled => _mode.BubbleSheetsEnabled;

    // Latest-wins token for dip-MM lookups - keeps a slower older call from overwriting
    // the result of a newer one.
    private int _dipMmLookupVersion;

    // Serializes calls to the fuel API client.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ObservableCollection<TankDto> TankOptions { get; } = new();
    public ObservableCollection<TankDipReadingDto> DipHistory { get; } = new();

    public TankDipViewModel(IFuelStationApiClient fuelApi, UserSessionService session, PermissionContext permissions,
        IBubbleSheetUploadService bubbleSheetUpload, FuelWorkflowModeContext mode, Func<string, bool>? confirm = null)
    {
        _confirm = confirm ?? ConfirmPrompt.Ask;
        _fuelApi = fuelApi;
        _session = session;
        _permissions = permissions;
        _bubbleSheetUpload = bubbleSheetUpload;
        _mode = mode;

        // The static lambda gets the view model as its argument, so the handler captures no
        // instance of this class.
        WeakEvents.FuelMode<TankDipViewModel>(_mode, this, static (vm) =>
            vm.OnPropertyChanged(nameof(BubbleSheetsEnabled)));

        DipDate = DateTime.Now;

        // Not awaited. InitializeAsync catches its own load errors and reports them in
        // StatusMessage.
        RunExclusiveAsync(InitializeAsync);
    }

    // Runs one operation at a time against the API client.
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); } finally { _dbGate.Release(); }
    }

    /// <summary>What <see cref="CancelEditCommand"/> resets <see cref="DipDate"/> to. Defaults to
    /// <see cref="DateTime.Now"/> when unset.</summary>
    public Func<DateTime>? DefaultDipDate { get; set; }

    // ==================== EDIT ====================

    [RelayCommand]
    private void EditDip(TankDipReadingDto? dip)
    {
        if (dip is null) return;

        // Loading a reading back into the form for correction needs edit permission.
        if (!_permissions.CanEdit(PermissionModule.TankDip))
        {
            StatusMessage = "You don't have permission to change dips.";
            return;
        }

        EditingDipId = dip.Id;
        DipDate = dip.DipDate;
        // This starts a chart lookup. On a tank with a chart, its result replaces the liters set
        // on the next line once it returns.
        DipReadingMm = dip.DipReadingMm;
        DipValueLiters = dip.DipValueLiters;
        WaterLevelMm = dip.WaterLevelMm;
        Notes = dip.Notes;
        StatusMessage = $"Editing the dip of {dip.DipDate:g} - change it and press Save, or Cancel edit.";
    }

    [RelayCommand]
    private void CancelEdit()
    {
        EditingDipId = null;
        // An unset DefaultDipDate, or clearing the form on save, falls back to the current time.
        DipDate = DefaultDipDate?.Invoke() ?? DateTime.Now;
        DipReadingMm = null;
        DipValueLiters = 0m;
        WaterLevelMm = null;
        Notes = null;
        StatusMessage = null;
    }

    // ==================== MM -> LITERS ====================

    partial void OnDipReadingMmChanged(decimal? value)
    {
        _ = LookupLitersFromMmAsync(value);
    }

    [RelayCommand]
    private Task RefreshTanksAsync() => RunExclusiveAsync(InitializeAsync);

    private async Task InitializeAsync()
    {
        // Load failures end "- press Refresh to try again"; the refresh button runs
        // through the same gate.
        try
        {
            var tanks = await _fuelApi.GetTanksAsync();
            TankOptions.Clear();
            foreach (var t in tanks) TankOptions.Add(t);
            // This fires OnSelectedTankChanged while the gate is still held. Its history load is
            // queued without being awaited, so it runs once InitializeAsync releases the gate.
            // Awaiting it here would deadlock, because the gate allows only one holder and cannot
            // be re-entered.
            SelectedTank = TankOptions.FirstOrDefault();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load tanks: {ex.Message} - press Refresh to try again.";
        }
    }

    // ==================== HISTORY ====================

    partial void OnSelectedTankChanged(TankDto? value)
    {
        // Clears the previous tank's mm reading. The lookup this triggers returns at once because
        // the value is null.
        DipReadingMm = null;
        // Lookups typed during the reload are skipped until the new tank's chart availability is
        // known.
        TankHasDipChart = false;
        _ = RunExclusiveAsync(async () =>
        {
            try
            {
                await LoadHistoryAsync();
                await LoadDipChartAvailabilityAsync();
            }
            catch (Exception ex)
            {
                DipHistory.Clear();
                StatusMessage = $"Could not load this tank's dips: {ex.Message} - press Refresh to try again.";
            }
        });
    }

    [RelayCommand]
    private async Task DeleteDipAsync(TankDipReadingDto? dip)
    {
        if (dip is null) return;
        if (!_permissions.CanDelete(PermissionModule.TankDip))
        {
            StatusMessage = "You don't have permission to delete dips.";
            return;
        }
        if (!_confirm($"Delete the dip of {dip.TankName} taken {dip.DipDate:g} ({dip.DipValueLiters:N2} L)?")) return;

        try
        {
            await _fuelApi.DeleteTankDipAsync(dip.Id);
            await LoadHistoryAsync();
            StatusMessage = "Dip deleted.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private async Task LoadHistoryAsync()
    {
        // With no tank selected, the previous tank's history stays in the grid.
        if (SelectedTank is null) return;

        var history = await _fuelApi.GetTankDipHistoryAsync(SelectedTank.Id);
        DipHistory.Clear();
        foreach (var dip in history)
            DipHistory.Add(dip);
    }

    // An empty chart just means liters-only readings are all there's ever been for this
    // tank.
    private async Task LoadDipChartAvailabilityAsync()
    {
        if (SelectedTank is null) return;

        var chart = await _fuelApi.GetDipChartAsync(SelectedTank.Id);
        TankHasDipChart = chart.Entries.Count > 0;
    }

    // ==================== BUBBLE SHEET UPLOAD ====================

    [RelayCommand]
    private Task UploadBubbleSheetAsync(string? photoPath) =>
        RunExclusiveAsync(() => UploadBubbleSheetCoreAsync(photoPath));

    private async Task UploadBubbleSheetCoreAsync(string? photoPath)
    {
        IsBusy = true;
        try
        {
            // CancellationToken.None: once started, a scan cannot be cancelled from this screen.
            var outcome = await _bubbleSheetUpload.ScanAsync("TankDip", photoPath, CancellationToken.None);

            // Fields the photo didn't contain are left alone rather than zeroed out, so
            // whatever the operator had already typed by hand survives.
            foreach (var field in outcome.Fields)
            {
                // The current culture parses these values. Values that fail to parse are skipped
                // like absent fields.
                if (field.HostFieldKey == "DipValue" && decimal.TryParse(field.Value, out var liters))
                    DipValueLiters = liters;
                else if (field.HostFieldKey == "WaterLevel" && decimal.TryParse(field.Value, out var waterMm))
                    WaterLevelMm = waterMm;
            }

            StatusMessage = outcome.ConfidenceSummary;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not read this photo: {ex.Message}";
        }
        finally
        {
            // Cleared even when the scan throws, so the busy state never sticks.
            IsBusy = false;
        }
    }

    // ==================== SAVE ====================

    [RelayCommand]
    private Task SaveAsync() => RunExclusiveAsync(SaveCoreAsync);

    private async Task SaveCoreAsync()
    {
        // New readings need add permission; corrections need edit permission.
        if (!(IsEditing ? _permissions.CanEdit(PermissionModule.TankDip) : _permissions.CanAdd(PermissionModule.TankDip)))
        {
            StatusMessage = "You don't have permission to record dip readings.";
            return;
        }
        // Two valid shapes: a finished mm reading (liters is filled in automatically from
        // the tank's dip chart), or a dry reading in liters alone when this tank has no
        // chart yet.
        if (SelectedTank is null || (TankHasDipChart && DipReadingMm is null))
        {
            StatusMessage = "Select a tank and enter the dip stick reading in mm.";
            return;
        }
        // Negative liters are always rejected. Zero is accepted only when correcting an existing
        // dip.
        if (DipValueLiters < 0 || (DipValueLiters == 0 && !IsEditing))
        {
            StatusMessage = TankHasDipChart
                ? "That mm reading didn't resolve to a liters value - check it's within the tank's chart range."
                : "Enter a dip value greater than zero. For a tank run dry (0 L) use Fuel Station > Tank Dry-out Count.";
            return;
        }
        // A dip can never exceed the tank's capacity.
        if (DipValueLiters > SelectedTank.CapacityLiters)
        {
            StatusMessage = $"Dip value ({DipValueLiters:N2} L) exceeds this tank's capacity ({SelectedTank.CapacityLiters:N2} L). Check the reading.";
            return;
        }
        // Caught here rather than only after a round trip and a "Save failed" status.
        if (DipDate > DateTime.Now)
        {
            StatusMessage = "Dip date/time cannot be in the future.";
            return;
        }
        IsBusy = true;
        try
        {
            var request = new CreateTankDipReadingDto(
                SelectedTank.Id,
                DipDate,
                DipValueLiters,
                WaterLevelMm,
                _session.UserId ?? 1,
                Notes,
                DipReadingMm);

            if (EditingDipId is int editId)
            {
                await _fuelApi.UpdateTankDipAsync(editId, request);
                // CancelEdit clears StatusMessage and the form, so the success message must be set
                // after it.
                CancelEdit();
                StatusMessage = "Dip corrected.";
            }
            else
            {
                var result = await _fuelApi.RecordTankDipAsync(request);
                // The warnings suffix is added only when the result carries at least one warning.
                StatusMessage = $"Saved. System qty: {result.SystemQtyLiters:N2} L, Variance: {result.VarianceLiters:N2} L." +
                                (result.Warnings is { Count: > 0 } w ? $" ⚠ {string.Join(" ", w)}" : "");

                // Clear only what was submitted: DipDate is left alone so back-to-back
                // dips of the same tank default to the operator's last date/time pick.
                DipReadingMm = null;
                DipValueLiters = 0m;
                WaterLevelMm = null;
                Notes = null;
            }
            // Runs after both update and insert, so the grid shows the saved values.
            try { await LoadHistoryAsync(); }
            catch (Exception historyEx)
            {
                StatusMessage += " Could not reload dip history: " + historyEx.Message;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LookupLitersFromMmAsync(decimal? mm)
    {
        // The version is taken before the early return and before waiting on the gate. A reset
        // to null also supersedes an earlier lookup, and a lookup queued behind a save or history
        // load still loses to any keystroke made after it.
        int version = ++_dipMmLookupVersion;
        if (!TankHasDipChart || SelectedTank is null || mm is null) return;
        await _dbGate.WaitAsync();
        decimal? liters;
        // Any failure leaves DipValueLiters and StatusMessage as they were.
        try { liters = await _fuelApi.ConvertDipMmToLitersAsync(SelectedTank.Id, mm.Value); }
        catch { return; } // the field is left unchanged
        finally { _dbGate.Release(); }
        // A newer keystroke has started a newer lookup while this one was awaiting the
        // API - this result is stale, let the newer one own StatusMessage/DipValueLiters.
        if (version != _dipMmLookupVersion) return;

        // A null result means the mm value is outside the chart. DipValueLiters is reset to zero,
        // so a liters value from an earlier reading is not saved with this one.
        if (liters is null)
        {
            DipValueLiters = 0m;
            StatusMessage = $"{mm:N0} mm is outside this tank's calibrated dip chart range - check the reading, or extend the chart on the Tank Dip Chart screen.";
            return;
        }

        DipValueLiters = liters.Value;

        // Clear any "out of range" warning left over from a previous mm reading, so the
        // warning tracks the operator's latest entry.
        StatusMessage = null;
    }
}
