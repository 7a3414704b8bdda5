/*
 * Drives a per-shift tank dip screen by loading each active tank as a row, converting typed
 * dip-stick millimetres to litres through the API, and saving or deleting the shift's opening and
 * closing readings. A reading belongs to the shift only through a tag built from the shift id that
 * its notes must contain, so LoadAsync has to set the shift before loading, saving or clearing.
 * Loading, lookups, saves and clearing all pass through one semaphore and so run one at a time.
 * Rows are subscribed to on load, and those subscriptions drive the mm-to-litres lookups.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class TankShiftDipViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly UserSessionService    _session;
    private readonly PermissionContext     _permissions;

    /// <summary>
    /// Stays zero until LoadAsync sets it; both tags are built from it.
    /// </summary>
    private int            _shiftSessionId;
    public ObservableCollection<TankShiftDipRowViewModel> Rows { get; } = new();
    /// <summary>
    /// Returns true to go ahead with a prompt's action; ConfirmPrompt.Ask is used when the
    /// constructor gets none.
    /// </summary>
    private readonly Func<string, bool> _confirm;

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool    isBusy;

    /// <summary>True when there are no active tanks to dip.</summary>
    [ObservableProperty] private bool    hasNoTanks;

    /// <summary>
    /// Parsed by TankDryOutCountViewModel.TryParseTime at save time; when it does not parse, the
    /// closing dip is dated now.
    /// </summary>
    [ObservableProperty] private string  closingDipTimeText = string.Empty;
    /// <summary>
    /// Date given to every saved opening dip; it holds the construction time until LoadAsync
    /// supplies the shift's opening.
    /// </summary>
    private DateTime _shiftOpenedAt = DateTime.Now;
    /// <summary>
    /// A count of one lets a single operation use the API at a time, so lookups fired by typing
    /// queue behind a running save or load.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public TankShiftDipViewModel(IFuelStationApiClient fuelApi, UserSessionService session, PermissionContext permissions, Func<string, bool>? confirm = null)
    {
        _confirm = confirm ?? ConfirmPrompt.Ask;
        _fuelApi     = fuelApi;
        _session     = session;
        _permissions = permissions;
    }

    [RelayCommand]
    private async Task ClearRowAsync(TankShiftDipRowViewModel? row)
    {
        // Runs inside the gate so a load cannot rebuild Rows and a save cannot rewrite these
        // readings while they are being deleted.
        await RunExclusiveAsync(async () =>
        {
            if (row is null) return;
            if (!_permissions.CanDelete(PermissionModule.TankDips))
            {
                StatusMessage = "You don't have permission to delete dips.";
                return;
            }
            IEnumerable<Application.DTOs.TankDipReadingDto> readings;
            try { readings = await _fuelApi.GetTankDipHistoryAsync(row.TankId); }
            catch (Exception ex) { StatusMessage = UserMessage.From(ex); return; }
            // Both tags of the current shift are matched, so opening and closing are deleted
            // together; for shift 12, notes containing "[Shift #12 - Opening]" match but "[Shift
            // #1 - Opening]" does not.
            var mine = readings.Where(h => h.Notes?.Contains(OpeningTag) == true || h.Notes?.Contains(ClosingTag) == true).ToList();
            if (mine.Count == 0) { StatusMessage = "Nothing saved for this tank in this shift yet."; return; }
            if (!_confirm($"Delete the {mine.Count} saved dip(s) of {row.TankName} for this shift?")) return;
            try
            {
                // Deletes one reading at a time; if one fails, those already deleted stay gone,
                // the catch shows the error and SavedText is left unchanged.
                foreach (var h in mine) await _fuelApi.DeleteTankDipAsync(h.Id);
                // With neither reading, BuildSavedText returns an empty string.
                row.SavedText = BuildSavedText(null, null);
                StatusMessage = $"Dips of {row.TankName} deleted - enter them again and Save.";
            }
            catch (Exception ex) { StatusMessage = UserMessage.From(ex); }
        });
    }

    /// <summary>
    /// The same text is written into saved readings and searched for later, so readings saved under
    /// any other text are not found by this screen.
    /// </summary>
    public string OpeningTag => $"[Shift #{_shiftSessionId} - Opening]";
    public string ClosingTag => $"[Shift #{_shiftSessionId} - Closing]";

    /// <summary>
    /// Releasing in finally keeps a throwing operation from leaving the gate held; the exception
    /// still reaches the caller.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            _dbGate.Release();
        }
    }

    /// <summary>
    /// Stores the shift's id and opening time, then loads through the gate so it waits for any
    /// operation already running.
    /// </summary>
    public Task LoadAsync(int shiftSessionId, DateTime shiftOpenedAt)
    {
        _shiftSessionId = shiftSessionId;
        _shiftOpenedAt  = shiftOpenedAt;
        return RunExclusiveAsync(LoadCoreAsync);
    }

    [RelayCommand]
    private Task RefreshAsync() => RunExclusiveAsync(LoadCoreAsync);

    /// <summary>
    /// Fetches each active tank's chart and then its history in turn; if any call throws, rows
    /// added so far stay, HasNoTanks keeps its old value and the message asks for Refresh.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        IsBusy = true;
        try
        {
            // Unhooks the old rows before clearing so discarded rows can no longer start lookups.
            foreach (var r in Rows) r.PropertyChanged -= OnRowPropertyChanged;
            Rows.Clear();
            var tanks = await _fuelApi.GetTanksAsync();
            foreach (var t in tanks.Where(t => t.IsActive))
            {
                var chart    = await _fuelApi.GetDipChartAsync(t.Id);
                var readings = await _fuelApi.GetTankDipHistoryAsync(t.Id);
                // When several readings carry the same tag, only the first one returned is shown.
                var opening  = readings.FirstOrDefault(h => h.Notes?.Contains(OpeningTag) == true);
                var closing  = readings.FirstOrDefault(h => h.Notes?.Contains(ClosingTag) == true);

                var row = new TankShiftDipRowViewModel
                {
                    TankId         = t.Id,
                    TankName       = t.Name,
                    ProductName    = t.ProductName,
                    CapacityLiters = t.CapacityLiters,
                    BookStockLiters = t.CurrentStockLiters,
                    HasChart       = chart.Entries.Count > 0,
                    SavedText      = BuildSavedText(opening, closing),
                };
                // Hooked only after the initializer has set the values, so building the row starts
                // no lookup.
                row.PropertyChanged += OnRowPropertyChanged;
                Rows.Add(row);
            }
            HasNoTanks = Rows.Count == 0;
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load tanks: {ex.Message} - press Refresh to try again.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Example: an opening of 12345.6 and a closing of 8000 give "Opening 12,346 L  |  Closing
    /// 8,000 L" under a culture with comma grouping; with neither reading, Join over an empty list
    /// gives an empty string.
    /// </summary>
    private static string? BuildSavedText(Application.DTOs.TankDipReadingDto? opening, Application.DTOs.TankDipReadingDto? closing)
    {
        var parts = new List<string>();
        if (opening is not null) parts.Add($"Opening {opening.DipValueLiters:N0} L");
        if (closing is not null) parts.Add($"Closing {closing.DipValueLiters:N0} L");
        return string.Join("  |  ", parts);
    }

    /// <summary>
    /// Only changes to the mm fields start a lookup; the returned task is discarded, and
    /// LookupLitersAsync catches its own API errors.
    /// </summary>
    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not TankShiftDipRowViewModel row) return;
        if (e.PropertyName == nameof(TankShiftDipRowViewModel.OpeningMm))
            _ = RunExclusiveAsync(() => LookupLitersAsync(row, isOpening: true));
        else if (e.PropertyName == nameof(TankShiftDipRowViewModel.ClosingMm))
            _ = RunExclusiveAsync(() => LookupLitersAsync(row, isOpening: false));
    }

    private async Task LookupLitersAsync(TankShiftDipRowViewModel row, bool isOpening)
    {
        var mm = isOpening ? row.OpeningMm : row.ClosingMm;
        // Without a chart or an mm value, nothing is looked up and the litres stay as they are.
        if (!row.HasChart || mm is not { } m) return;

        // A per-field version token so a stale keystroke's result can't overwrite a newer one.
        var version = isOpening ? ++row.OpeningLookupVersion : ++row.ClosingLookupVersion;
        try
        {
            var stock = await _fuelApi.ConvertDipMmToLitersAsync(row.TankId, m);
            if (version != (isOpening ? row.OpeningLookupVersion : row.ClosingLookupVersion)) return;
            // A null result means the mm value lies outside the tank's chart.
            if (stock is null)
            {
                SetRowMessage(row, $"{m:N0} mm is outside this tank's calibrated dip chart range - check the reading.", error: true);
                // Clearing the litres makes Validate refuse the save instead of storing litres
                // from an earlier reading.
                if (isOpening) row.OpeningLiters = null; else row.ClosingLiters = null;
                return;
            }
            if (isOpening) row.OpeningLiters = stock; else row.ClosingLiters = stock;
            // A good conversion clears any error left on the row by an earlier reading.
            row.StatusText = null;
            row.IsError    = false;
        }
        catch (Exception ex)
        {
            // On failure the litres keep their previous value.
            SetRowMessage(row, $"Could not convert mm to litres: {ex.Message}", error: true);
        }
    }

    private static void SetRowMessage(TankShiftDipRowViewModel row, string text, bool error)
    {
        row.StatusText = text;
        row.IsError    = error;
    }

    [RelayCommand]
    private Task SaveRowAsync(TankShiftDipRowViewModel? row)
    {
        // A null row does nothing and never waits on the gate.
        if (row is null) return Task.CompletedTask;
        return RunExclusiveAsync(async () =>
        {
            IsBusy = true;
            try { await SaveRowCoreAsync(row); }
            finally { IsBusy = false; }
        });
    }

    [RelayCommand]
    private Task SaveAllAsync() => RunExclusiveAsync(async () =>
    {
        IsBusy = true;
        try
        {
            var saved = 0; var failed = 0;
            // Calls SaveRowCoreAsync directly because the gate is already held and SemaphoreSlim
            // is not re-entrant, so calling through SaveRowAsync would wait forever. ToList takes
            // a fixed list of rows with input before saving begins.
            foreach (var row in Rows.Where(r => r.HasAnyInput).ToList())
            {
                if (await SaveRowCoreAsync(row)) saved++; else failed++;
            }
            // Example: three rows with input, two saved and one failing, give "Saved 2 tank(s), 1
            // need attention (see the rows marked in red)."
            StatusMessage = (saved == 0 && failed == 0)
                ? "Nothing to save - enter at least one dip reading."
                : $"Saved {saved} tank(s)" + (failed > 0 ? $", {failed} need attention (see the rows marked in red)." : ".");
        }
        finally { IsBusy = false; }
    });

    /// <summary>
    /// Saves the row's typed opening and/or closing dip as this shift's tagged readings (a reading
    /// already saved under the tag is updated, not added again); the water level goes with the
    /// closing dip when there is one. The opening is dated at the shift's opening, the closing at
    /// the closing dip time when one is typed, else now. False when the row fails a check or the
    /// save fails; the row shows why.
    /// </summary>
    private async Task<bool> SaveRowCoreAsync(TankShiftDipRowViewModel row)
    {
        // A side counts as entered when either its mm or its litres has a value.
        var wantOpening = row.OpeningMm is not null || row.OpeningLiters is not null;
        var wantClosing = row.ClosingMm is not null || row.ClosingLiters is not null;
        // The first problem found wins, with opening checked before closing; a row with neither
        // side entered gets the last message.
        var problem = Validate(row, "Opening", row.OpeningMm, row.OpeningLiters, wantOpening)
            ?? Validate(row, "Closing", row.ClosingMm, row.ClosingLiters, wantClosing)
            ?? (wantOpening || wantClosing ? null : "Enter an opening or closing dip first.");
        if (problem is not null)
        {
            SetRowMessage(row, problem, error: true);
            return false;
        }
        var closingAt = TankDryOutCountViewModel.TryParseTime(ClosingDipTimeText, out var typed) ? typed : DateTime.Now;
        try
        {
            var history = await _fuelApi.GetTankDipHistoryAsync(row.TankId);
            async Task SaveAsync(string tag, DateTime at, decimal liters, decimal? mm, decimal? water)
            {
                // A session with no user id records user 1; the tag sent here is what later
                // lookups search for in the notes.
                var dto = new Application.DTOs.CreateTankDipReadingDto(row.TankId, at, liters, water, _session.UserId ?? 1, tag, mm);
                // Updates the reading already saved under this tag, else records a new one, so
                // saving twice never adds duplicates; both saves search the history fetched once
                // above.
                if (history.FirstOrDefault(h => h.Notes?.Contains(tag) == true) is { } saved)
                    await _fuelApi.UpdateTankDipAsync(saved.Id, dto);
                else
                    await _fuelApi.RecordTankDipAsync(dto);
            }
            if (wantOpening)
                await SaveAsync(OpeningTag, _shiftOpenedAt, row.OpeningLiters!.Value, row.OpeningMm, wantClosing ? null : row.WaterMm);
            if (wantClosing)
                await SaveAsync(ClosingTag, closingAt, row.ClosingLiters!.Value, row.ClosingMm, row.WaterMm);
            // Reads the history again so the row shows what the server now holds.
            history = await _fuelApi.GetTankDipHistoryAsync(row.TankId);
            row.SavedText = BuildSavedText(
                history.FirstOrDefault(h => h.Notes?.Contains(OpeningTag) == true),
                history.FirstOrDefault(h => h.Notes?.Contains(ClosingTag) == true)) ?? string.Empty;
            SetRowMessage(row, "Saved.", error: false);
            return true;
        }
        catch (Exception ex)
        {
            SetRowMessage(row, UserMessage.From(ex), error: true);
            return false;
        }
    }

    /// <summary>
    /// Checks run in order: no entry is no problem, then a missing mm on a charted tank, then
    /// missing or negative litres, then capacity. Zero litres passes, for a dry tank; for example,
    /// with a capacity of 10000, a reading of 10500 fails the last check.
    /// </summary>
    private static string? Validate(TankShiftDipRowViewModel row, string label, decimal? mm, decimal? liters, bool wanted)
    {
        if (!wanted) return null;
        if (row.HasChart && mm is null) return $"{label}: enter the dip stick reading in mm.";
        if (liters is null or < 0) return row.HasChart
            ? $"{label}: that mm reading didn't resolve to litres - check it is within the tank's chart range."
            : $"{label}: enter the litres (0 for a dry tank).";
        if (liters > row.CapacityLiters) return $"{label}: {liters:N2} L exceeds this tank's capacity ({row.CapacityLiters:N2} L). Check the reading.";
        return null;
    }
}
