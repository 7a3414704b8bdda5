using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>سجل الأيام والعمل غير المكتمل فيها.</summary>
public partial class MissingDaysViewModel : ObservableObject
{
    private readonly IPumpOperationsApiClient _ops;
    private readonly LocalizationService _loc;
    private IReadOnlyList<PumpDayCheckDto> _all = Array.Empty<PumpDayCheckDto>();

    public MissingDaysViewModel(IPumpOperationsApiClient ops, LocalizationService loc)
    {
        _ops = ops;
        _loc = loc;
        // Started without awaiting. LoadAsync catches its own errors, so a failed first load ends
        // up in StatusMessage.
        _ = LoadAsync();
    }

    public ObservableCollection<MissingDayRow> Days { get; } = new();

    /// <summary>
    /// Defaults to the first of the current month through today. On the 17th that is the 1st to the
    /// 17th.
    /// </summary>
    [ObservableProperty] private DateTime fromDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private bool showAllDays;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The full result is cached so that toggling ShowAllDays can refilter without another
            // call.
            _all = await _ops.GetDayChecksAsync(FromDate, ToDate);
            Fill();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Fill()
    {
        Days.Clear();
        foreach (var d in _all.Where(d => ShowAllDays || d.HasProblem))
        {
            Days.Add(new MissingDayRow(d, _loc));
        }

        // Counted over all loaded days, not only the visible rows, so the summary is the same
        // under either filter.
        var problems = _all.Count(d => d.HasProblem);
        StatusMessage = problems == 0
            ? string.Format(_loc["MissingDays.AllComplete"], _all.Count)
            : string.Format(_loc["MissingDays.Summary"], problems, _all.Count);
    }

    partial void OnShowAllDaysChanged(bool value) => Fill();
}

/// <summary>صف في سجل الأيام.</summary>
public class MissingDayRow
{
    public MissingDayRow(PumpDayCheckDto d, LocalizationService loc)
    {
        Day = d.Day;
        var ok = loc["MissingDays.Ok"];
        Shift = d.Shifts == 0 ? loc["MissingDays.NoShift"] : d.Shifts.ToString();
        // Shows "-" only when a day has no shifts and no dip. A dip on a day with no shifts still
        // shows as ok.
        Dip = d.Shifts == 0 && !d.HasDip ? "-" : d.HasDip ? ok : loc["MissingDays.NoDip"];
        Settled = d.Shifts == 0 ? "-" : d.UnsettledShifts == 0 ? ok : string.Format(loc["MissingDays.NotSettled"], d.UnsettledShifts);
        Meter = d.MeterGaps.Count == 0 ? (d.Shifts == 0 ? "-" : ok) : string.Join("; ", d.MeterGaps);
        // Checked even on days with no shifts.
        Price = d.NoPriceFuels.Count == 0 ? ok : string.Format(loc["MissingDays.NoPrice"], string.Join(", ", d.NoPriceFuels));
        // Copied from the DTO rather than worked out from the text columns.
        HasProblem = d.HasProblem;
    }

    public DateTime Day { get; }
    public string Shift { get; }
    public string Dip { get; }
    public string Settled { get; }
    public string Meter { get; }
    public string Price { get; }
    public bool HasProblem { get; }
}

#if LEGACY_DUPLICATE // SyncInboxRowViewModel stands in SyncInboxRowViewModel.cs
public partial class SyncInboxRowViewModel : ObservableObject
{
    public int Id { get; init; }
    public DateTime SubmittedAt { get; init; }
    public string EntryType { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string PayloadJson { get; init; } = string.Empty;
    public string SubmittedByLabel { get; init; } = null!;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isDone;
}
#endif
