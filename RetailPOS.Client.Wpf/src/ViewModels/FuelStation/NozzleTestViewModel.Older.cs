/*
 * Drives a nozzle-test screen: it loads the nozzle list and a dated test history from the fuel
 * station API, checks and submits one test, and shows the returned pass/fail variance. The
 * constructor sets default dates and starts loading without waiting for it. Recording a test
 * checks the user's permission and the inputs, posts the test, then reloads both nozzles and
 * history. Picking a nozzle fills OpeningReading from that nozzle's LastMeterReading, so the
 * nozzle list must be fresh after each recorded test.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class NozzleTestViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly PermissionContext _permissions;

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

    public NozzleTestViewModel(IFuelStationApiClient fuelApi, PermissionContext permissions)
    {
        _fuelApi = fuelApi;
        _permissions = permissions;
        TestDate = DateTime.Today;
        // A wider default window - the test log is the audit trail, so make seeing it easy.
        FromDate = DateTime.Today.AddMonths(-3);
        ToDate = DateTime.Today;
        // The load is not awaited, so the constructor returns before the lists are filled. Its
        // errors are caught inside InitializeAsync and appear only through StatusMessage.
        _ = InitializeAsync();
    }

    [RelayCommand] private Task RefreshAsync() => InitializeAsync();

    private async Task InitializeAsync()
    {
        try
        {
            var nozzles = await _fuelApi.GetNozzlesAsync();
            NozzleOptions.Clear();
            foreach (var n in nozzles) NozzleOptions.Add(n);
            // History loads only after the nozzles load. If GetNozzlesAsync throws, the catch
            // below runs and the history is not fetched.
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
        // Checks run in this order, and the first one that fails sets its message and returns
        // before IsBusy is set.
        if (!_permissions.CanAdd(PermissionModule.NozzleTest))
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

        // Equal readings pass this check, for example 1200 and 1200, which means nothing was
        // dispensed.
        if (ClosingReading < OpeningReading)
        {
            StatusMessage = "Closing reading cannot be less than the opening reading.";
            return;
        }

        IsBusy = true;
        try
        {
            // Notes that are blank or whitespace only are sent as null. The tester name is
            // trimmed.
            var request = new RecordNozzleTestDto(
                SelectedNozzle.Id, TestDate, TesterName.Trim(),
                OpeningReading, ClosingReading, TestContainerVolume, IsRetanked,
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());

            var result = await _fuelApi.RecordNozzleTestAsync(request);
            LastResult = result;
            // The format always shows a sign with two decimals: 1.234 shows as "+1.23", -0.5 as
            // "-0.50" and zero as "+0.00".
            StatusMessage = result.Passed
                ? $"Recorded - within tolerance ({result.VariancePct:+0.00;-0.00}%)."
                : $"Recorded - OUTSIDE TOLERANCE ({result.VariancePct:+0.00;-0.00}%). This nozzle likely needs servicing.";

            // Reset for the next nozzle, keeping tester + date since those usually persist
            // for one round of testing many nozzles.
            ClosingReading = 0;
            Notes = string.Empty;

            // Refresh the nozzle list so each nozzle's LastMeterReading now reflects what
            // was just entered - otherwise the sequence check would still reject the next
            // nozzle's test as if no reading had been recorded.
            var nozzles = await _fuelApi.GetNozzlesAsync();
            NozzleOptions.Clear();
            foreach (var n in nozzles) NozzleOptions.Add(n);
            // Picking the matching nozzle from the reloaded list runs OnSelectedNozzleChanged when
            // the new instance differs, which reseeds OpeningReading from the updated totaliser.
            // If the nozzle is gone, the selection becomes null and the opening reading becomes 0.
            SelectedNozzle = NozzleOptions.FirstOrDefault(n => n.Id == result.NozzleId);

            // If this history load fails, its error message replaces the tolerance message set
            // above.
            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not record test: {ex.Message}";
        }
        finally
        {
            // This runs on success and on failure, so the screen never stays busy.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task LoadHistoryAsync()
    {
        try
        {
            var results = await _fuelApi.GetNozzleTestHistoryAsync(null, FromDate, ToDate);
            // The list is cleared only after the fetch returns, so a failed fetch leaves the
            // previous rows in place.
            History.Clear();
            foreach (var r in results) History.Add(r);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load test history: {ex.Message}";
        }
    }

    partial void OnSelectedNozzleChanged(NozzleDto? value)
    {
        // Seed the opening reading from the nozzle's last known totaliser - the tester only
        // needs to type the closing reading read off the gauge at the end of the test.
        OpeningReading = value?.LastMeterReading ?? 0;
    }
}
