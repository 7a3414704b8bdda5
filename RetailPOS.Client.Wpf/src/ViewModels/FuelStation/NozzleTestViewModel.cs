/*
 * Records a nozzle meter test, shows whether it passed and lists past tests. The constructor
 * starts loading the nozzle list and then the history without waiting, and Refresh repeats that
 * load. Recording checks permission and input, sends the reading, reloads the nozzles and
 * reselects the tested one, then reloads the history. Deleting asks through the injected
 * confirmation callback. NozzleOptions and History are rebuilt by clearing and re-adding after
 * each fetch.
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
/// Nozzle meter tests: records a test against a nozzle's meter readings, reports
/// whether it came out within tolerance, and lists the test history for a date range.
/// </summary>
public partial class NozzleTestViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// Returns whether the user agreed to the prompt text. It defaults to ConfirmPrompt.Ask, and
    /// tests can pass their own callback; false cancels a delete.
    /// </summary>
    private readonly Func<string, bool> _confirm;

    public ObservableCollection<NozzleDto> NozzleOptions { get; } = new();
    public ObservableCollection<NozzleTestResultDto> History { get; } = new();

    [ObservableProperty] private NozzleDto? selectedNozzle;
    [ObservableProperty] private DateTime testDate;
    [ObservableProperty] private string testerName = string.Empty;
    [ObservableProperty] private decimal openingReading;
    [ObservableProperty] private decimal closingReading;
    [ObservableProperty] private decimal testContainerVolume = 5m;
    [ObservableProperty] private bool isRetanked = true;
    [ObservableProperty] private string notes = string.Empty;
    [ObservableProperty] private NozzleTestResultDto? lastResult;

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public NozzleTestViewModel(IFuelStationApiClient fuelApi, PermissionContext permissions, Func<string, bool>? confirm = null)
    {
        _fuelApi = fuelApi;
        _permissions = permissions;
        _confirm = confirm ?? ConfirmPrompt.Ask;
        TestDate = DateTime.Today;
        // The history filter opens on the last three months up to today.
        FromDate = DateTime.Today.AddMonths(-3);
        ToDate = DateTime.Today;
        // The task is discarded. InitializeAsync catches its own exceptions, so a failed first
        // load shows only in StatusMessage.
        _ = InitializeAsync();
    }

    /// <summary>
    /// This also runs when RecordTestAsync reselects the nozzle after reloading. A null selection
    /// resets the opening reading to 0.
    /// </summary>
    partial void OnSelectedNozzleChanged(NozzleDto? value)
    {
        // Next test opens where the last left off.
        OpeningReading = value?.LastMeterReading ?? 0m;
    }

    /// <summary>
    /// Deletes a mistaken meter test after confirmation and shows the warning the API
    /// returns, if any.
    /// </summary>
    [RelayCommand]
    private async Task DeleteTestAsync(NozzleTestResultDto? test)
    {
        if (test is null) return;

        if (!_permissions.CanDelete(PermissionModule.FuelStation))
        {
            StatusMessage = "You don't have permission to delete a meter test.";
            return;
        }

        // If the user declines, nothing is sent and StatusMessage stays as it was.
        if (!_confirm($"Delete the meter test of {test.NozzleLabel} on {test.TestDate:d} ({test.DispensedVolume:N2} L)?"))
            return;

        try
        {
            var warning = await _fuelApi.DeleteNozzleTestAsync(test.Id);
            await LoadHistoryAsync();
            // An API warning replaces the default success text.
            StatusMessage = warning ?? "Meter test deleted.";
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    /// <summary>
    /// Reloads the nozzle list and the test history, the only way back where the
    /// first-open fetch in the constructor has no retry.
    /// </summary>
    [RelayCommand]
    private Task RefreshAsync() => InitializeAsync();

    private async Task InitializeAsync()
    {
        try
        {
            var nozzles = await _fuelApi.GetNozzlesAsync();
            // The list is cleared only after the fetch succeeds, so a failed fetch leaves the
            // previous options in place.
            NozzleOptions.Clear();
            foreach (var nozzle in nozzles) NozzleOptions.Add(nozzle);
            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this screen: {ex.Message} - press Refresh to try again.";
        }
    }

    [RelayCommand]
    private async Task RecordTestAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.FuelStation))
        {
            StatusMessage = "You don't have permission to record a nozzle test.";
            return;
        }

        if (SelectedNozzle is null)
        {
            StatusMessage = "Select a nozzle first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(TesterName))
        {
            StatusMessage = "Enter who performed this test.";
            return;
        }

        // Equal readings pass this check, so a zero-volume test is accepted; for example, opening
        // 1200.50 and closing 1205.50 dispenses 5.00.
        if (ClosingReading < OpeningReading)
        {
            StatusMessage = "Closing reading cannot be less than the opening reading.";
            return;
        }

        IsBusy = true;
        try
        {
            var dto = new RecordNozzleTestDto(
                SelectedNozzle.Id,
                TestDate,
                TesterName.Trim(),
                OpeningReading,
                ClosingReading,
                TestContainerVolume,
                IsRetanked,
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());

            LastResult = await _fuelApi.RecordNozzleTestAsync(dto);
            // The custom format always shows a sign. For example, 0.4 shows as "+0.40", -1.25 as
            // "-1.25" and zero as "+0.00".
            StatusMessage = LastResult.Passed
                ? $"Recorded - within tolerance ({LastResult.VariancePct:+0.00;-0.00}%)."
                : $"Recorded - OUTSIDE TOLERANCE ({LastResult.VariancePct:+0.00;-0.00}%). This nozzle likely needs servicing.";

            // Clear the entry; reselecting the reloaded nozzle sets the next opening reading.
            ClosingReading = 0m;
            // Date, tester, container volume and the retank flag are kept for the next test.
            Notes = string.Empty;

            var nozzles = await _fuelApi.GetNozzlesAsync();
            NozzleOptions.Clear();
            foreach (var n in nozzles) NozzleOptions.Add(n);
            // Reassigning the selection from the reloaded list lets the change handler set
            // OpeningReading from that nozzle's new LastMeterReading. If the nozzle is no longer
            // listed, the selection becomes null and the opening reading becomes 0.
            SelectedNozzle = NozzleOptions.FirstOrDefault(n => n.Id == LastResult.NozzleId);

            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not record test: {ex.Message}";
        }
        finally
        {
            // Validation failures return before IsBusy is set, so only the API path needs this
            // reset.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task LoadHistoryAsync()
    {
        try
        {
            // Uses the FromDate and ToDate values bound at the time of the call. History is
            // cleared only after the fetch returns, so a failure leaves the shown rows unchanged.
            var entries = await _fuelApi.GetNozzleTestHistoryAsync(null, FromDate, ToDate);
            History.Clear();
            foreach (var e in entries) History.Add(e);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load test history: {ex.Message}";
        }
    }
}
